using System;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
    /// <summary>
    /// The cleanup policies of builds: the server's default, and a project's overriding one.
    /// </summary>
    public interface IBuildExpirationPolicyService
    {
        BuildCleanupPolicyDTO GetEffectivePolicyForProject(Guid projectId);
        void CreatePolicy(BuildCleanupPolicyDTO policy, bool runNow);
        void UpdatePolicy(BuildCleanupPolicyDTO policy, bool runNow);
        void RemovePolicyForProject(Guid projectId, bool runNow);
        void RunPolicy(Guid? policyId, Guid projectId);
    }
}
