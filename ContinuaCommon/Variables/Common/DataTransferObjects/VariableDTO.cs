using System;
using Continua.Common.Expressions;
using Continua.DTO;

namespace Continua.Variables.Common.DataTransferObjects
{
    public class VariableDTO : DataTransferObject
    {
        public VariableDTO()
        {
        }

        public VariableDTO(string name, string description, string value, ElementType elementType, bool isDynamic, bool isReadOnly, bool isSecret)
        {
            Name = name;
            Description = description;
            Value = value;
            ElementType = elementType;
            IsDynamic = isDynamic;
            IsReadOnly = isReadOnly;
            IsSecret = isSecret;
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Value { get; set; }
        public ElementType ElementType { get; set; }
        public bool IsDynamic { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsSecret { get; set; }
    }
}
