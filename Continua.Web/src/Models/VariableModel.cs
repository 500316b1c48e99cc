using System;
using Continua.Common.Expressions;
using Continua.Variables.Common.DataTransferObjects;
using Continua.Web.Utils;

namespace Continua.Web.Models
{
    /// <summary>
    /// A variable as the page shows it.
    /// </summary>
    public class VariableModel
    {
        public VariableModel()
        {
        }

        public VariableModel(VariableDTO variable)
        {
            Id = variable.Id;
            Name = variable.Name;
            Description = variable.Description;
            Value = variable.Value;
            ElementType = variable.ElementType;
        }

        public VariableModel(TimeZoneOffsetInfo timeZone, VariableDTO variable)
            : this(variable)
        {
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Value { get; set; }
        public ElementType ElementType { get; set; }
        public string GetUrl { get; set; }
        public string DeleteUrl { get; set; }
    }
}
