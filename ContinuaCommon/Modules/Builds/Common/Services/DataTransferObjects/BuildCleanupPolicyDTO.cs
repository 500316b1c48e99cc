using System;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// How many builds of a project to keep (0: all); a project's policy overrides the server's
    /// when Override is set.
    /// </summary>
    public class BuildCleanupPolicyDTO : DataTransferObject
    {
        public Guid Id { get; set; }
        public Guid ProjectId { get; set; }
        public bool? Override { get; set; }
        public int KeepBuilds { get; set; }
        public DateTime? LastRun { get; set; }
    }
}
