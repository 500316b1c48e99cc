using System;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// How many builds to keep; a project's policy overrides the server's when Override is set.
    /// </summary>
    public class BuildCleanupPolicyDTO : DataTransferObject
    {
        public Guid Id { get; set; }
        public Guid ProjectId { get; set; }
        public bool? Override { get; set; }
        public int KeepBuilds { get; set; }
        public int KeepDays { get; set; }
        public DateTime? LastRun { get; set; }
    }
}
