using System;

namespace Continua.API.PlugIns
{
    /// <summary>
    /// Describes how a plug-in property is edited: its category, label, input type, default and
    /// validation.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PlugInPropertyAttribute : Attribute
    {
        public PlugInPropertyAttribute(string category, string displayName)
        {
            Category = category;
            DisplayName = displayName;
        }

        public PlugInPropertyAttribute(string category, string displayName, string group)
            : this(category, displayName)
        {
            Group = group;
        }

        public string Category { get; }
        public string DisplayName { get; }
        public string Group { get; set; }
        public PlugInPropertyType Type { get; set; }
        public int Order { get; set; }
        public bool Expandable { get; set; }
        public string Description { get; set; }
        public string PlaceHolderText { get; set; }
        public string HoverInformation { get; set; }
        public PluginValidationType Validation { get; set; }
        public string Default { get; set; }
        public Type ValueOptionsGetterType { get; set; }
        public string ValueOptionsGetterTagFilter { get; set; }
        public string ValueOptionsGetterBlankSelectionText { get; set; }
        public bool IsRequired { get; set; }
        public bool UseSmallInputBox { get; set; }
        public bool IsUserNameField { get; set; }
        public bool HasAssociatedUserNameField { get; set; }
        public bool UseFileSpecs { get; set; }
        public string FileSpecs { get; set; }
    }

    /// <summary>
    /// Shows the property only while another property's value (or, with UseTag, one of the tags of
    /// the selected value) matches the given value or comma-separated list.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class VisibilityRuleAttribute : Attribute
    {
        public VisibilityRuleAttribute(string propertyName, PlugInRuleOperator ruleOperator, string value)
        {
            PropertyName = propertyName;
            Operator = ruleOperator;
            Value = value;
        }

        public string PropertyName { get; }
        public PlugInRuleOperator Operator { get; }
        public string Value { get; }
        public bool UseTag { get; set; }
    }
}
