using System;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// What a clone does with one repository: share it with the clone, or copy it.
    /// </summary>
    public class RepositoryCloneActionDTO : DataTransferObject
    {
        public Guid RepositoryId { get; set; }
        public bool Copy { get; set; }
    }
}
