/*
 * Contract for working with an Octopus Deploy server: setting up the client and space, resolving
 * names to ids, creating releases and build information, deploying, and reading task status. The
 * signatures fit together: the string from GetSpaceId fits SetSpace, GetDeploymentPackageVersions
 * yields the List<PackageVersion> that CreateRelease takes, and the project, channel, environment
 * and machine id lookups supply the arguments of DeployRelease. Messages is a settable list of
 * strings on the manager.
 */
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.EventHandlers.PlugIns;
using Continua.Modules.Builds.EventHandlers.PlugIns.OctopusDeploy;
using System.Collections.Generic;

namespace Continua.Modules.Builds.EventHandlers.OctopusDeploy
{
    public interface IOctopusDeployManager
    {
        /// <summary>
        /// overwriteMode takes an OctopusDeployOverwriteMode: fail, overwrite or ignore when the
        /// item already exists.
        /// </summary>
        string CreateBuildInformation(string projectId, string packageId, string releaseVersionNumber, IBuildInformation buildInformation, OctopusDeployOverwriteMode overwriteMode);
        List<string> Messages { get; set; }
        void SetUpClient(string octopusApiUrl, string apiKey);
        void SetSpace(string spaceId);
        string GetSpaceId(string spaceName);
        ProjectDetails GetProjectDetails(string projectName);
        List<PackageVersion> GetDeploymentPackageVersions(string deploymentProcessId, string defaultPackageVersion, Dictionary<string, string> suppliedPackageVersions);
        string GetReleaseVersion(string projectId, string versionNumber);
        string GetLatestReleaseVersion(string projectId, string channelId);
        List<string> GetEnvironmentIds(List<string> environmentNames, string releaseId);
        List<string> GetMachineIds(List<string> specificMachines);
        /// <summary>
        /// Returns a list and also hands back nonEditableVariableNames as an out parameter, which
        /// an implementation must assign before returning normally.
        /// </summary>
        List<string> UpdateProjectVariableSet(string projectVariableSetId, Dictionary<string, string> projectVariablesDict, out List<string> nonEditableVariableNames);
        DeploymentTaskStatusDetails GetDeploymentTaskStatusDetails(string deploymentTaskId);
        string CreateRelease(string projectId, string channelId, string releaseVersionNumber, List<PackageVersion> deploymentPackageVersions, string releaseNotes);
        string DeployRelease(string projectId, string releaseId, string deployToEnvironmentId, List<string> specificMachineIds, bool forcePackageDownload, bool forceRedeployment, string deploymentActionType);
        string GetCurrentEnvironmentRelease(string projectId, string environmentId);
        string GetEnvironmentId(string environmentName);
        string GetChannelId(string projectId, string channelName);
    }
}
