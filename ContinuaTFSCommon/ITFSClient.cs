namespace Continua.TFS.Common
{
    /// <summary>
    /// A TFS client of one version, as the TFS helper program loads it from Continua.TFS.&lt;version&gt;.dll.
    /// </summary>
    public interface ITFSClient
    {
        void Connect(string server, string username, string password, bool useBasicAuth);

        void Validate(string repositoryPath, string relativeFolder);

        bool CheckForChanges(int revision, string repositoryPath, string relativeFolder, string branch, string relativeFolderUnderBranch);

        void GetSource(string workingDirectory, int revision, string repositoryPath, string relativeFolder, bool includeRelativeFolder, string branch, string relativeFolderUnderBranch, bool includeBranchPath, bool includeRelativeFolderUnderBranch, bool excludeBranchChanges);
    }
}
