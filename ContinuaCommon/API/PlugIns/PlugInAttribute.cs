using System;

namespace Continua.API.PlugIns
{
    /// <summary>
    /// Marks a class as a plug-in and names it in the editor's category list.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PlugInAttribute : Attribute
    {
        public PlugInAttribute(string category, string name)
        {
            Category = category;
            Name = name;
        }

        public string Category { get; }
        public string Name { get; }
        public string HelpUrlKey { get; set; }
        public string HelpUrlResource { get; set; }
    }

    /// <summary>
    /// The position of a property group in the plug-in's editor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PlugInGroupOrderAttribute : Attribute
    {
        public PlugInGroupOrderAttribute(string group, int order)
        {
            Group = group;
            Order = order;
        }

        public string Group { get; }
        public int Order { get; }
    }

    /// <summary>
    /// The text shown under a property category in the plug-in's editor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PlugInCategoryDescriptionAttribute : Attribute
    {
        public PlugInCategoryDescriptionAttribute(string category, string description)
        {
            Category = category;
            Description = description;
        }

        public string Category { get; }
        public string Description { get; }
    }
}
