/*
 * Provides a parameter attribute that accepts an element only when its string form matches a name
 * of the enum set through EnumType. The comparison ignores case under the current culture. A
 * mismatch throws MetadataException, and the message lists every valid name. EnumType has to be
 * set before validation runs, and its setter rejects null and non-enum types.
 */
using System;
using System.Linq;
using System.Management.Automation;

namespace Continua.Powershell.Validation
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class CustomValidateEnum : ValidateEnumeratedArgumentsAttribute
    {
        #region Fields

        private Type _enumType;

        #endregion

        #region Properties

        public Type EnumType
        {
            get
            {
                return _enumType;
            }
            set
            {
                if (value == null || !value.IsEnum) throw new ArgumentException("EnumType is not a valid enum");
                _enumType = value;
            }
        }

        #endregion

        #region Methods

        protected override void ValidateElement(object element)
        {
            string elem = element.ToString();
            if (String.IsNullOrEmpty(elem)) throw new MetadataException("Parameter is null or empty");
            // The element is valid as soon as at least one name matches. For example, with names
            // Debug and Release, the input "release" passes.
            if (!Enum.GetNames(_enumType).Where(enumName => enumName.Equals(elem, StringComparison.CurrentCultureIgnoreCase)).Count().Equals(0)) return;
            throw new MetadataException(String.Format("Parameter value '{0}' is not a valid member of the '{1}' enum type. Valid values are: '{2}'",
                elem, _enumType.Name, GetValidValues()));
        }

        private String GetValidValues()
        {
            // Joining with "', '" and the quotes in the message template produces a list such as
            // 'Debug', 'Release'.
            return String.Join("', '", Enum.GetNames(EnumType));
        }

        #endregion
    }
}
