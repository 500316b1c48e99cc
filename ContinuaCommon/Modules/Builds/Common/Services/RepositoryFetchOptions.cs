using System;

namespace Continua.Modules.Builds.Common.Services
{
    /// <summary>
    /// Which repositories GetRepositories returns.
    /// </summary>
    public class RepositoryFetchOptions
    {
        public enum FetchType
        {
            All,
            OnlyActive,
            Global,
            ProjectAndGlobal
        }

        public FetchType Type { get; set; }
        public Guid ProjectId { get; set; }
    }
}
