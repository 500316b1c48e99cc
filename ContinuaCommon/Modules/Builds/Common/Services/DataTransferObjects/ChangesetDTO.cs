using System;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// A changeset the server found by polling a repository.
    /// </summary>
    public class ChangesetDTO : DataTransferObject
    {
        public Guid Id { get; set; }
        public Guid RepositoryId { get; set; }
        public Guid UserId { get; set; }
        public string Revision { get; set; }
        public string Comment { get; set; }
    }
}
