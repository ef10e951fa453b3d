// Stand-in for the version control part of the Team Foundation Server client (see Client.cs).
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.TeamFoundation.Client;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    public enum RecursionType
    {
        None,
        OneLevel,
        Full
    }

    public class VersionControlServer
    {
        private readonly TfsTeamProjectCollection collection;

        internal VersionControlServer(TfsTeamProjectCollection collection)
        {
            this.collection = collection;
        }

        public Changeset GetChangeset(int changesetId)
        {
            return new Changeset(this.collection.Find("Changeset", "Id", changesetId.ToString()));
        }

        /// <summary>
        /// The workspace with a mapping whose local folder holds the path, or null.
        /// </summary>
        public Workspace TryGetWorkspace(string localPath)
        {
            return this.collection.State.Elements("Workspace")
                .Select(w => new Workspace(w))
                .FirstOrDefault(w => w.TryGetServerItemForLocalItem(localPath) != null);
        }

        public BranchObject[] QueryRootBranchObjects(RecursionType recursion)
        {
            // The recursion argument is ignored, and every Branch element is returned. The Team
            // Foundation Server client uses it to decide how far below the root branches the query
            // goes.
            return this.collection.State.Elements("Branch").Select(b => new BranchObject((string)b.Attribute("Item"))).ToArray();
        }
    }

    public class Changeset
    {
        internal Changeset(XElement changeset)
        {
            this.Changes = changeset.Elements("Change").Select(c => new Change((string)c.Attribute("ServerItem"))).ToArray();
        }

        public Change[] Changes { get; private set; }
    }

    public class Change
    {
        internal Change(string serverItem)
        {
            this.Item = new Item(serverItem);
        }

        public Item Item { get; private set; }
    }

    public class Item
    {
        internal Item(string serverItem)
        {
            this.ServerItem = serverItem;
        }

        public string ServerItem { get; private set; }
    }

    public class Workspace
    {
        private readonly XElement workspace;

        internal Workspace(XElement workspace)
        {
            this.workspace = workspace;
        }

        public string Name
        {
            get { return (string)this.workspace.Attribute("Name"); }
        }

        /// <summary>
        /// The server path of a local file or folder under one of the workspace's mappings
        /// (e.g. /build/src/a/b.cs under /build/src => $/Proj/Main gives $/Proj/Main/a/b.cs), or null.
        /// </summary>
        public string TryGetServerItemForLocalItem(string localItem)
        {
            var path = Path.GetFullPath(localItem).TrimEnd(Path.DirectorySeparatorChar);
            foreach (var mapping in this.workspace.Elements("Mapping"))
            {
                var localFolder = Path.GetFullPath((string)mapping.Attribute("LocalItem")).TrimEnd(Path.DirectorySeparatorChar);
                if (path.Equals(localFolder, StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith(localFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    return (string)mapping.Attribute("ServerItem") + path.Substring(localFolder.Length).Replace(Path.DirectorySeparatorChar, '/');
                }
            }

            return null;
        }
    }

    public class BranchObject
    {
        internal BranchObject(string item)
        {
            this.Properties = new BranchProperties { RootItem = new ItemIdentifier { Item = item } };
        }

        public BranchProperties Properties { get; private set; }
    }

    public class BranchProperties
    {
        public ItemIdentifier RootItem { get; internal set; }
    }

    public class ItemIdentifier
    {
        public string Item { get; internal set; }
    }
}
