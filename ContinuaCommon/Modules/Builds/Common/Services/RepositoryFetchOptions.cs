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
            ProjectAndGlobal,
            /// <summary>The project's repositories, its configurations' and the global ones.</summary>
            AllForProject,
            /// <summary>The project's repositories and its configurations'.</summary>
            AssociatedWithProject
        }

        public FetchType Type { get; set; }
        public Guid ProjectId { get; set; }
    }
}
