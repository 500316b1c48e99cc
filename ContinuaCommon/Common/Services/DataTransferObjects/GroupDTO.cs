/*
 * A user group. Members and MemberOf are EntityDTO references for both directions of membership,
 * while Roles holds full RoleDTOs. All three lists start empty rather than null.
 */
using System;
using System.Collections.Generic;
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    public class GroupDTO : DataTransferObject
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public List<EntityDTO> Members { get; set; } = new List<EntityDTO>();
        public List<EntityDTO> MemberOf { get; set; } = new List<EntityDTO>();
        public List<RoleDTO> Roles { get; set; } = new List<RoleDTO>();
    }
}
