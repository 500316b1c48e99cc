using System;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
    public interface IBuildService
    {
        /// <summary>
        /// Queues a new build of the configuration.
        /// </summary>
        BuildDTO Start(Guid configurationId);

        BuildDTO Stop(int buildId);
    }
}
