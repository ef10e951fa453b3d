// Stand-in for the Team Foundation Server client, which no registry serves and whose server cannot
// be had here. The collection URL is a file: URI naming an XML file that holds the collection's
// state (builds, changesets, work items, coverage, workspaces, branches; see SampleCollection.xml);
// every lookup is answered from that file. Only the members the tools call.
using System;
using System.Linq;
using System.Xml.Linq;
using Microsoft.TeamFoundation.Build.Client;
using Microsoft.TeamFoundation.TestManagement.Client;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace Microsoft.TeamFoundation.Client
{
    public static class TfsTeamProjectCollectionFactory
    {
        public static TfsTeamProjectCollection GetTeamProjectCollection(Uri collectionUri)
        {
            return new TfsTeamProjectCollection(collectionUri);
        }
    }

    public class TfsTeamProjectCollection : IDisposable
    {
        private readonly Uri uri;
        private XElement state;

        internal TfsTeamProjectCollection(Uri uri)
        {
            this.uri = uri;
        }

        public string Name
        {
            get { return (string)this.State.Attribute("Name"); }
        }

        public TeamFoundationIdentity AuthorizedIdentity
        {
            get { return new TeamFoundationIdentity((string)this.State.Attribute("User")); }
        }

        /// <summary>
        /// The collection's state, read from the file on first use.
        /// </summary>
        internal XElement State
        {
            get
            {
                this.EnsureAuthenticated();
                return this.state;
            }
        }

        /// <summary>
        /// Reading the collection's file stands for connecting to its server.
        /// </summary>
        public void EnsureAuthenticated()
        {
            if (this.state == null)
            {
                if (!this.uri.IsFile)
                {
                    throw new NotSupportedException("TF400324: The collection " + this.uri + " is not available (only file: collections are).");
                }

                this.state = XDocument.Load(this.uri.LocalPath).Root;
            }
        }

        public T GetService<T>()
        {
            object service = null;
            if (typeof(T) == typeof(IBuildServer))
            {
                service = new BuildServer(this);
            }
            else if (typeof(T) == typeof(VersionControlServer))
            {
                service = new VersionControlServer(this);
            }
            else if (typeof(T) == typeof(ITestManagementService))
            {
                service = new TestManagementService(this);
            }

            return (T)service;
        }

        /// <summary>
        /// The element of the given name whose attribute Id (or Uri) has the value; it throws as a
        /// server does for an item that does not exist.
        /// </summary>
        internal XElement Find(string elementName, string key, string value)
        {
            var element = this.State.Elements(elementName).FirstOrDefault(e => string.Equals((string)e.Attribute(key), value, StringComparison.OrdinalIgnoreCase));
            if (element == null)
            {
                throw new InvalidOperationException(string.Format("{0} {1} does not exist or you do not have permission to read it.", elementName, value));
            }

            return element;
        }

        public void Dispose()
        {
        }
    }

    public class TeamFoundationIdentity
    {
        internal TeamFoundationIdentity(string displayName)
        {
            this.DisplayName = displayName;
        }

        public string DisplayName { get; private set; }
    }
}
