/*
 * A named role whose Permissions are plain strings, not PermissionDTOs, in a list that starts
 * empty.
 */
using System;
using System.Collections.Generic;
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    public class RoleDTO : DataTransferObject
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public List<string> Permissions { get; set; } = new List<string>();
    }
}
