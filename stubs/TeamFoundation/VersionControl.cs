// Stand-in for the Microsoft.TeamFoundation.VersionControl.Client members the TFS clients call,
// doing the server's work on a history folder:
//   <history>/<n>/        the whole tree after changeset n ($/ is this folder), one folder a changeset
//   <history>/<n>.txt     optional: the owner on the first line, the UTC date on the second, the comment after
//   <history>/users.txt   the user list, one "name:password" a line (see Client.cs)
// A changeset's changes are the differences between its tree and the tree of the changeset before.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    public enum RecursionType { None, OneLevel, Full }

    public enum ItemType { Any, Folder, File }

    public enum ChangeType { None, Add, Edit, Delete }

    public abstract class VersionSpec
    {
        public static readonly VersionSpec Latest = new LatestVersionSpec();
    }

    public sealed class LatestVersionSpec : VersionSpec
    {
    }

    public sealed class ChangesetVersionSpec : VersionSpec
    {
        public ChangesetVersionSpec(int changeset)
        {
            ChangesetId = changeset;
        }

        public int ChangesetId { get; }
    }

    public class Item
    {
        private readonly string _source;

        internal Item(string serverItem, ItemType itemType, string source)
        {
            ServerItem = serverItem;
            ItemType = itemType;
            _source = source;
        }

        public string ServerItem { get; }
        public ItemType ItemType { get; }

        public void DownloadFile(string localFileName)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(localFileName)));
            File.Copy(_source, localFileName, true);
        }
    }

    public class ItemSet
    {
        public Item[] Items { get; internal set; }
    }

    public class Change
    {
        public Item Item { get; internal set; }
        public ChangeType ChangeType { get; internal set; }
    }

    public class Changeset
    {
        public int ChangesetId { get; internal set; }
        public string Owner { get; internal set; }
        public DateTime CreationDate { get; internal set; }
        public string Comment { get; internal set; }
        public Change[] Changes { get; internal set; }
    }

    public class VersionControlServer
    {
        private readonly string _history;

        internal VersionControlServer(string history)
        {
            _history = history;
        }

        public int GetLatestChangesetId()
        {
            return Changesets().LastOrDefault();
        }

        public bool ServerItemExists(string path, ItemType itemType)
        {
            var local = Local(GetLatestChangesetId(), path);
            return (itemType != ItemType.Folder && File.Exists(local)) || (itemType != ItemType.File && Directory.Exists(local));
        }

        public ItemSet GetItems(string path, VersionSpec version, RecursionType recursion)
        {
            var changeset = Resolve(version);
            var local = Local(changeset, path);
            var items = new List<Item>();
            if (File.Exists(local))
                items.Add(new Item(path, ItemType.File, local));
            else if (Directory.Exists(local))
            {
                items.Add(new Item(path, ItemType.Folder, local));
                if (recursion != RecursionType.None)
                {
                    var entries = Directory.GetFileSystemEntries(local, "*", recursion == RecursionType.Full ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                    items.AddRange(entries.OrderBy(e => e, StringComparer.Ordinal).Select(e => new Item(Server(changeset, e), File.Exists(e) ? ItemType.File : ItemType.Folder, e)));
                }
            }
            return new ItemSet { Items = items.ToArray() };
        }

        /// <summary>
        /// The changesets from versionFrom to versionTo with changes under path, newest first, each
        /// holding its changes under path.
        /// </summary>
        public IEnumerable QueryHistory(string path, VersionSpec version, int deletionId, RecursionType recursion, string user, VersionSpec versionFrom, VersionSpec versionTo, int maxCount, bool includeChanges, bool slotMode)
        {
            var changesets = Changesets();
            var from = (versionFrom as ChangesetVersionSpec)?.ChangesetId ?? 1;
            var to = Resolve(versionTo ?? VersionSpec.Latest);
            var prefix = path.TrimEnd('/') + "/";
            var history = new List<Changeset>();
            for (int i = changesets.Length - 1; i >= 0 && history.Count < maxCount; i--)
            {
                var id = changesets[i];
                if (id < from || id > to)
                    continue;
                var changes = Changes(i == 0 ? 0 : changesets[i - 1], id)
                    .Where(c => string.Equals(c.Item.ServerItem, path, StringComparison.OrdinalIgnoreCase) || c.Item.ServerItem.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                if (changes.Length == 0)
                    continue;
                var details = Path.Combine(_history, id + ".txt");
                var lines = File.Exists(details) ? File.ReadAllLines(details) : new string[0];
                history.Add(new Changeset
                {
                    ChangesetId = id,
                    Owner = lines.ElementAtOrDefault(0) ?? "",
                    CreationDate = lines.Length > 1 ? DateTime.Parse(lines[1]).ToUniversalTime() : Directory.GetLastWriteTimeUtc(Path.Combine(_history, id.ToString())),
                    Comment = string.Join(Environment.NewLine, lines.Skip(2)),
                    Changes = includeChanges ? changes : new Change[0]
                });
            }
            return history;
        }

        private IEnumerable<Change> Changes(int before, int changeset)
        {
            var old = before == 0 ? new Dictionary<string, string>() : Files(before);
            var now = Files(changeset);
            foreach (var file in now)
            {
                if (!old.TryGetValue(file.Key, out var previous))
                    yield return NewChange(file.Key, ChangeType.Add, file.Value);
                else if (!File.ReadAllBytes(previous).SequenceEqual(File.ReadAllBytes(file.Value)))
                    yield return NewChange(file.Key, ChangeType.Edit, file.Value);
            }
            foreach (var file in old.Where(f => !now.ContainsKey(f.Key)))
                yield return NewChange(file.Key, ChangeType.Delete, file.Value);
        }

        private static Change NewChange(string serverItem, ChangeType changeType, string source)
        {
            return new Change { Item = new Item(serverItem, ItemType.File, source), ChangeType = changeType };
        }

        private Dictionary<string, string> Files(int changeset)
        {
            return Directory.GetFiles(Local(changeset, "$/"), "*", SearchOption.AllDirectories)
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToDictionary(f => Server(changeset, f), f => f, StringComparer.OrdinalIgnoreCase);
        }

        private int[] Changesets()
        {
            return Directory.GetDirectories(_history)
                .Select(Path.GetFileName)
                .Where(name => name.All(char.IsDigit))
                .Select(int.Parse)
                .OrderBy(id => id)
                .ToArray();
        }

        private int Resolve(VersionSpec version)
        {
            var changesets = Changesets();
            if (version is ChangesetVersionSpec wanted)
            {
                if (wanted.ChangesetId < 1 || wanted.ChangesetId > changesets.LastOrDefault())
                    throw new InvalidOperationException(string.Format("The changeset {0} does not exist.", wanted.ChangesetId));
                return changesets.Last(id => id <= wanted.ChangesetId);
            }
            return changesets.LastOrDefault();
        }

        private string Local(int changeset, string serverPath)
        {
            if (!serverPath.StartsWith("$/"))
                throw new ArgumentException(string.Format("{0} is not a server path: it must start with $/.", serverPath));
            return Path.Combine(_history, changeset.ToString(), serverPath.Substring(2).TrimStart('/'));
        }

        private string Server(int changeset, string localPath)
        {
            return "$/" + Path.GetRelativePath(Path.Combine(_history, changeset.ToString()), localPath).Replace(Path.DirectorySeparatorChar, '/');
        }
    }
}
