/*
 * Fetches a configuration's build summary, found by project slug and configuration name, with
 * fetch type and paging.
 */
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
    public interface IBuildUIService
    {
        GlobalSummaryDTO GetConfigurationSummary(string projectSlug, string configurationName, SummaryFetchType fetchType, Paging paging);
    }
}
