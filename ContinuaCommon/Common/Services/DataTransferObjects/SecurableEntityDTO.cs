using System;
using System.Collections.Generic;

namespace Continua.Common.Services.DataTransferObjects
{
    /// <summary>
    /// A reference to a securable entity that has a slug, such as a project.
    /// </summary>
    public class SecurableEntityDTO : EntityDTO
    {
        public SecurableEntityDTO()
        {
        }

        public SecurableEntityDTO(Guid id, string name, string slug)
            : base(id, name, slug)
        {
        }

        /// <summary>
        /// The permissions the caller holds on the entity.
        /// </summary>
        public List<PermissionDTO> Permissions { get; set; } = new List<PermissionDTO>();
    }
}
