// Stand-in server (see Program.cs): the operations of IBuildExpirationPolicyService that the parts
// call. Running a policy deletes the records of a project's builds beyond the newest KeepBuilds
// (0 keeps them all).
using System;
using System.Linq;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace ContinuaServer
{
    public class BuildExpirationPolicyService
    {
        private readonly ServerState _state;

        public BuildExpirationPolicyService(ServerState state)
        {
            _state = state;
        }

        /// <summary>
        /// The project's own policy, or else a copy of the server's that does not override it.
        /// </summary>
        public BuildCleanupPolicyDTO GetEffectivePolicyForProject(Guid projectId)
        {
            _state.RequireUser();
            var own = _state.CleanupPolicies.FirstOrDefault(p => p.ProjectId == projectId);
            if (own != null)
                return own;
            var policy = ServerState.Copy(_state.CleanupPolicies.FirstOrDefault(p => p.ProjectId == Guid.Empty) ?? new BuildCleanupPolicyDTO());
            policy.Id = Guid.Empty;
            policy.ProjectId = projectId;
            policy.Override = false;
            return policy;
        }

        public void CreatePolicy(BuildCleanupPolicyDTO policy, bool runNow)
        {
            _state.RequirePermission(policy.ProjectId, "Projects.Edit");
            if (_state.CleanupPolicies.Any(p => p.ProjectId == policy.ProjectId))
                throw new InvalidOperationException("The project already has a cleanup policy.");
            policy.Id = Guid.NewGuid();
            _state.CleanupPolicies.Add(policy);
            if (runNow)
                RunPolicy(policy.Id, policy.ProjectId);
        }

        public void UpdatePolicy(BuildCleanupPolicyDTO policy, bool runNow)
        {
            _state.RequirePermission(policy.ProjectId, "Projects.Edit");
            var index = _state.CleanupPolicies.FindIndex(p => p.Id == policy.Id);
            if (index < 0)
                throw new InvalidOperationException("The cleanup policy does not exist.");
            _state.CleanupPolicies[index] = policy;
            if (runNow)
                RunPolicy(policy.Id, policy.ProjectId);
        }

        public void RemovePolicyForProject(Guid projectId, bool runNow)
        {
            _state.RequirePermission(projectId, "Projects.Edit");
            _state.CleanupPolicies.RemoveAll(p => p.ProjectId == projectId);
            if (runNow)
                RunPolicy(null, projectId);
        }

        /// <summary>
        /// Runs the given policy, or the project's effective one, on the project's builds.
        /// </summary>
        public void RunPolicy(Guid? policyId, Guid projectId)
        {
            _state.RequirePermission(projectId, "Projects.Edit");
            var policy = policyId.HasValue
                ? _state.CleanupPolicies.FirstOrDefault(p => p.Id == policyId) ?? throw new InvalidOperationException("The cleanup policy does not exist.")
                : GetEffectivePolicyForProject(projectId);
            var configurations = _state.Configurations.Where(c => c.Project.Id == projectId).Select(c => c.Id).ToList();
            var expired = _state.Builds.Where(b => b.Configuration != null && configurations.Contains(b.Configuration.Id))
                .OrderByDescending(b => b.Id).Skip(policy.KeepBuilds).ToList();
            if (policy.KeepBuilds > 0)
                _state.Builds.RemoveAll(expired.Contains);
            policy.LastRun = DateTime.UtcNow;
        }
    }
}
