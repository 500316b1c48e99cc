using System;
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    /// <summary>
    /// A reference to a securable entity (user, group, role, project). Two references are equal
    /// when their ids are equal, whichever call returned them.
    /// </summary>
    public class EntityDTO : DataTransferObject
    {
        public EntityDTO()
        {
        }

        public EntityDTO(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        public EntityDTO(Guid id, string name, string slug)
            : this(id, name)
        {
            Slug = slug;
        }

        public EntityDTO(Guid id, string name, int securableType)
            : this(id, name)
        {
            SecurableType = securableType;
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Slug { get; set; }
        public int SecurableType { get; set; }

        public override bool Equals(object obj)
        {
            return obj is EntityDTO other && other.Id == Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }
}
