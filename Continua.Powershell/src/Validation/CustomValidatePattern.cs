/*
 * Provides a parameter attribute that checks each element's string form against Pattern, using
 * Options, which default to IgnoreCase. A null element or a failed match throws
 * ValidationMetadataException carrying Message. The Pattern and Message setters reject null or
 * empty values.
 */
using Continua.Common;
using System;
using System.Management.Automation;
using System.Text.RegularExpressions;

namespace Continua.Powershell.Validation
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    internal class CustomValidatePattern : ValidateEnumeratedArgumentsAttribute
    {
        #region Fields

        private string _pattern;
        /// <summary>
        /// Case is ignored unless Options is assigned, and assigning Options replaces the whole
        /// value rather than adding flags to it.
        /// </summary>
        private RegexOptions _regexOptions = RegexOptions.IgnoreCase;
        private string _message;

        #endregion

        #region Properties

        public RegexOptions Options
        {
            get { return _regexOptions; }
            set { _regexOptions = value; }
        }

        public string Pattern
        {
            get { return _pattern; }
            set
            {
                if (String.IsNullOrEmpty(value))
                    throw new ArgumentException("RegularExpression Pattern is null or empty");
                _pattern = value;
            }
        }

        public string Message
        {
            get { return _message; }
            set
            {
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentException("Error Message is null or empty");
                _message = value;
            }

        }

        #endregion

        #region Methods

        protected override void ValidateElement(object element)
        {
            if (element == null)
                throw new ValidationMetadataException(_message);


            string elem = element.ToString();
            // A new Regex is built for each element. Match succeeds on any substring unless the
            // pattern is anchored, so a pattern such as \d+ accepts "abc1".
            Regex regex = new Regex(_pattern, _regexOptions);
            if (!regex.Match(elem).Success)
                throw new ValidationMetadataException(_message);
        }

        #endregion
    }
}
