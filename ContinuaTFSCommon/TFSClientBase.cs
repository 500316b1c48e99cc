using System;
using System.IO;
using System.Net;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace Continua.TFS.Common
{
    /// <summary>
    /// The work of a TFS client on the TFS client object model. The client of each TFS version
    /// derives from it and may change how it connects.
    /// </summary>
    public abstract class TFSClientBase : ITFSClient
    {
        private VersionControlServer _versionControl;

        public void Connect(string server, string username, string password, bool useBasicAuth)
        {
            try
            {
                _versionControl = GetTeamProjectCollection(server, username, password, useBasicAuth).GetService<VersionControlServer>();
            }
            catch (Exception ex) when (!(ex is TFSClientException))
            {
                throw new TFSClientException("Failed to connect to server {0} : {1}", server, ex.Message);
            }
        }

        public void Validate(string repositoryPath, string relativeFolder)
        {
            string path = CombinePath(repositoryPath, relativeFolder);
            if (!_versionControl.ServerItemExists(path, ItemType.Any))
            {
                throw new TFSClientException("The server path {0} does not exist.", path);
            }
        }

        /// <summary>
        /// Logs the changesets after the revision under the path and, with a branch, under the
        /// branch; with revision -1 (none known yet) the newest one. Returns whether there were any.
        /// </summary>
        public bool CheckForChanges(int revision, string repositoryPath, string relativeFolder, string branch, string relativeFolderUnderBranch)
        {
            bool changed = LogChanges(revision, CombinePath(repositoryPath, relativeFolder));
            if (!string.IsNullOrEmpty(branch))
            {
                changed |= LogChanges(revision, CombinePath(branch, relativeFolderUnderBranch));
            }
            return changed;
        }

        /// <summary>
        /// Gets the files of the revision (-1: the newest) into the working directory: those under the
        /// path and, with a branch whose changes are not excluded, those under the branch. The
        /// include options keep the relative folder, the branch path (from the repository path) and
        /// the relative folder under the branch as folders of the working directory.
        /// </summary>
        public void GetSource(string workingDirectory, int revision, string repositoryPath, string relativeFolder, bool includeRelativeFolder, string branch, string relativeFolderUnderBranch, bool includeBranchPath, bool includeRelativeFolderUnderBranch, bool excludeBranchChanges)
        {
            VersionSpec version = revision < 0 ? VersionSpec.Latest : new ChangesetVersionSpec(revision);
            Get(CombinePath(repositoryPath, relativeFolder), Path.Combine(workingDirectory, includeRelativeFolder ? LocalPath(relativeFolder) : ""), version);

            if (!string.IsNullOrEmpty(branch) && !excludeBranchChanges)
            {
                string root = repositoryPath.TrimEnd('/') + "/";
                string branchPath = branch.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? branch.Substring(root.Length) : branch.Substring(2);
                string localFolder = Path.Combine(workingDirectory, includeBranchPath ? LocalPath(branchPath) : "", includeRelativeFolderUnderBranch ? LocalPath(relativeFolderUnderBranch) : "");
                Get(CombinePath(branch, relativeFolderUnderBranch), localFolder, version);
            }
        }

        protected virtual TfsTeamProjectCollection GetTeamProjectCollection(string server, string username, string password, bool useBasicAuth)
        {
            // Without a user name the account that runs the program signs in.
            if (string.IsNullOrEmpty(username))
            {
                return new TfsTeamProjectCollection(new Uri(server));
            }
            return new TfsTeamProjectCollection(new Uri(server), GetCredentials(username, password));
        }

        protected ICredentials GetCredentials(string username, string password)
        {
            return new NetworkCredential(username, password);
        }

        private bool LogChanges(int revision, string path)
        {
            if (revision >= _versionControl.GetLatestChangesetId())
            {
                return false;
            }

            VersionSpec from = revision < 0 ? null : new ChangesetVersionSpec(revision + 1);
            bool found = false;
            foreach (Changeset changeset in _versionControl.QueryHistory(path, VersionSpec.Latest, 0, RecursionType.Full, null, from, VersionSpec.Latest, revision < 0 ? 1 : int.MaxValue, true, false))
            {
                found = true;
                Utils.LogMessage(MessageType.Info, "Changeset {0} by {1} on {2:yyyy-MM-dd HH:mm:ss}: {3}", changeset.ChangesetId, changeset.Owner, changeset.CreationDate, changeset.Comment);
                foreach (Change change in changeset.Changes)
                {
                    Utils.LogMessage(MessageType.Info, "{0} {1}", change.ChangeType, change.Item.ServerItem);
                }
            }
            return found;
        }

        private void Get(string serverFolder, string localFolder, VersionSpec version)
        {
            Utils.LogMessage(MessageType.Info, "Getting {0} into {1}", serverFolder, localFolder);
            foreach (Item item in _versionControl.GetItems(serverFolder, version, RecursionType.Full).Items)
            {
                string localItem = Path.Combine(localFolder, LocalPath(item.ServerItem.Substring(serverFolder.Length)));
                if (item.ItemType == ItemType.Folder)
                {
                    Directory.CreateDirectory(localItem);
                }
                else
                {
                    item.DownloadFile(localItem);
                }
            }
        }

        private static string CombinePath(string serverPath, string folder)
        {
            return string.IsNullOrEmpty(folder) ? serverPath : serverPath.TrimEnd('/') + "/" + folder.Trim('/');
        }

        private static string LocalPath(string folder)
        {
            return (folder ?? "").Trim('/').Replace('/', Path.DirectorySeparatorChar);
        }
    }
}
