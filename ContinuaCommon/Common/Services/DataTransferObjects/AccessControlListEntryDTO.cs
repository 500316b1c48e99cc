using System;
using System.Collections.Generic;
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    /// <summary>
    /// Grants a user or group (SecurityEntity) the roles on one securable.
    /// </summary>
    public class AccessControlListEntryDTO : DataTransferObject
    {
        public Guid Id { get; set; }
        public EntityDTO SecurityEntity { get; set; }
        public List<EntityDTO> Roles { get; set; } = new List<EntityDTO>();
    }
}
