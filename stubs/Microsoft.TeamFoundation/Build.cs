// Stand-in for the build part of the Team Foundation Server client (see Client.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.TeamFoundation.Client;

namespace Microsoft.TeamFoundation.Build.Client
{
    public enum BuildPhaseStatus
    {
        Unknown,
        Failed,
        Succeeded
    }

    /// <summary>
    /// These values run from 0 to 8 without a Flags attribute, unlike the Team Foundation client,
    /// where BuildReason is a flags enum whose reasons can be combined.
    /// </summary>
    public enum BuildReason
    {
        Manual,
        IndividualCI,
        BatchedCI,
        Schedule,
        ScheduleForced,
        UserCreated,
        ValidateShelveset,
        CheckInShelveset,
        Triggered
    }

    public interface IBuildServer
    {
        IBuildDetail GetBuild(Uri buildUri);
    }

    public interface IBuildDetail
    {
        Uri Uri { get; }

        string BuildNumber { get; }

        IBuildController BuildController { get; }

        IBuildDefinition BuildDefinition { get; }

        string TeamProject { get; }

        string SourceGetVersion { get; }

        DateTime StartTime { get; }

        BuildReason Reason { get; }

        BuildPhaseStatus CompilationStatus { get; }

        BuildPhaseStatus TestStatus { get; }

        string RequestedFor { get; }

        string RequestedBy { get; }
    }

    public interface IBuildController
    {
        string Name { get; }
    }

    public interface IBuildDefinition
    {
        string Name { get; }
    }

    public interface IChangesetSummary
    {
        int ChangesetId { get; }

        string Comment { get; }

        string CheckedInBy { get; }
    }

    public interface IWorkItemSummary
    {
        int WorkItemId { get; }

        string Title { get; }

        string Status { get; }

        string AssignedTo { get; }
    }

    public static class InformationNodeConverters
    {
        /// <summary>
        /// The changesets the build lists in its attribute Changesets (ids separated by spaces).
        /// </summary>
        public static List<IChangesetSummary> GetAssociatedChangesets(this IBuildDetail build)
        {
            // The cast works only for builds made by this stub's BuildServer; the Team Foundation
            // client reads the associated changesets and work items from the information nodes of
            // any IBuildDetail.
            var detail = (BuildDetail)build;
            return detail.Associated("Changesets", "Changeset").Select(e => (IChangesetSummary)new ChangesetSummary(e)).ToList();
        }

        /// <summary>
        /// The work items the build lists in its attribute WorkItems (ids separated by spaces).
        /// </summary>
        public static List<IWorkItemSummary> GetAssociatedWorkItems(this IBuildDetail build)
        {
            var detail = (BuildDetail)build;
            return detail.Associated("WorkItems", "WorkItem").Select(e => (IWorkItemSummary)new WorkItemSummary(e)).ToList();
        }
    }

    internal class BuildServer : IBuildServer
    {
        private readonly TfsTeamProjectCollection collection;

        internal BuildServer(TfsTeamProjectCollection collection)
        {
            this.collection = collection;
        }

        public IBuildDetail GetBuild(Uri buildUri)
        {
            return new BuildDetail(this.collection, this.collection.Find("Build", "Uri", buildUri.ToString()));
        }
    }

    internal class BuildDetail : IBuildDetail
    {
        private readonly TfsTeamProjectCollection collection;
        private readonly XElement build;

        internal BuildDetail(TfsTeamProjectCollection collection, XElement build)
        {
            this.collection = collection;
            this.build = build;
        }

        public Uri Uri
        {
            get { return new Uri((string)this.build.Attribute("Uri")); }
        }

        public string BuildNumber
        {
            get { return (string)this.build.Attribute("BuildNumber"); }
        }

        public IBuildController BuildController
        {
            get { return new NamedObject((string)this.build.Attribute("Controller")); }
        }

        public IBuildDefinition BuildDefinition
        {
            get { return new NamedObject((string)this.build.Attribute("Definition")); }
        }

        public string TeamProject
        {
            get { return (string)this.build.Attribute("TeamProject"); }
        }

        public string SourceGetVersion
        {
            get { return (string)this.build.Attribute("SourceGetVersion"); }
        }

        public DateTime StartTime
        {
            get { return (DateTime)this.build.Attribute("StartTime"); }
        }

        public BuildReason Reason
        {
            get { return (BuildReason)Enum.Parse(typeof(BuildReason), (string)this.build.Attribute("Reason")); }
        }

        public BuildPhaseStatus CompilationStatus
        {
            get { return (BuildPhaseStatus)Enum.Parse(typeof(BuildPhaseStatus), (string)this.build.Attribute("CompilationStatus")); }
        }

        public BuildPhaseStatus TestStatus
        {
            get { return (BuildPhaseStatus)Enum.Parse(typeof(BuildPhaseStatus), (string)this.build.Attribute("TestStatus")); }
        }

        public string RequestedFor
        {
            get { return (string)this.build.Attribute("RequestedFor"); }
        }

        public string RequestedBy
        {
            get { return (string)this.build.Attribute("RequestedBy"); }
        }

        internal IEnumerable<XElement> Associated(string listAttribute, string elementName)
        {
            var ids = ((string)this.build.Attribute(listAttribute) ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return ids.Select(id => this.collection.Find(elementName, "Id", id)).ToList();
        }
    }

    internal class NamedObject : IBuildController, IBuildDefinition
    {
        internal NamedObject(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }
    }

    internal class ChangesetSummary : IChangesetSummary
    {
        internal ChangesetSummary(XElement changeset)
        {
            this.ChangesetId = (int)changeset.Attribute("Id");
            this.Comment = (string)changeset.Attribute("Comment");
            this.CheckedInBy = (string)changeset.Attribute("CheckedInBy");
        }

        public int ChangesetId { get; private set; }

        public string Comment { get; private set; }

        public string CheckedInBy { get; private set; }
    }

    internal class WorkItemSummary : IWorkItemSummary
    {
        internal WorkItemSummary(XElement workItem)
        {
            this.WorkItemId = (int)workItem.Attribute("Id");
            this.Title = (string)workItem.Attribute("Title");
            this.Status = (string)workItem.Attribute("State");
            this.AssignedTo = (string)workItem.Attribute("AssignedTo");
        }

        public int WorkItemId { get; private set; }

        public string Title { get; private set; }

        public string Status { get; private set; }

        public string AssignedTo { get; private set; }
    }
}
