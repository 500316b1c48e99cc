using System;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
    public interface IConfigurationService
    {
        ConfigurationDTO GetConfigurationById(Guid id, bool includeStages, bool includeTriggers, bool includeRepositories);
        ConfigurationVariableDTO AddConfigurationVariable(ConfigurationVariableDTO variable, Guid configurationId, string configurationName);
    }
}
