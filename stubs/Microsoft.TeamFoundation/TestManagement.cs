// Stand-in for the test management part of the Team Foundation Server client (see Client.cs).
using System;
using System.Linq;
using System.Xml.Linq;
using Microsoft.TeamFoundation.Client;

namespace Microsoft.TeamFoundation.TestManagement.Client
{
    public enum CoverageState
    {
        Queued,
        Computing,
        Completed,
        Error
    }

    [Flags]
    public enum CoverageQueryFlags
    {
        Modules = 1,
        Functions = 2,
        BlockData = 4
    }

    public interface ITestManagementService
    {
        ITestManagementTeamProject GetTeamProject(string projectName);
    }

    public interface ITestManagementTeamProject
    {
        ICoverageAnalysisManager CoverageAnalysisManager { get; }
    }

    public interface ICoverageAnalysisManager
    {
        IBuildCoverage[] QueryBuildCoverage(string buildUri, CoverageQueryFlags flags);
    }

    public interface IBuildCoverage
    {
        CoverageState State { get; }

        IModuleCoverage[] Modules { get; }
    }

    public interface IModuleCoverage
    {
        string Name { get; }

        ICoverageStatistics Statistics { get; }
    }

    public interface ICoverageStatistics
    {
        int BlocksCovered { get; }

        int BlocksNotCovered { get; }

        int LinesCovered { get; }

        int LinesNotCovered { get; }

        int LinesPartiallyCovered { get; }
    }

    internal class TestManagementService : ITestManagementService, ITestManagementTeamProject, ICoverageAnalysisManager
    {
        private readonly TfsTeamProjectCollection collection;

        internal TestManagementService(TfsTeamProjectCollection collection)
        {
            this.collection = collection;
        }

        public ICoverageAnalysisManager CoverageAnalysisManager
        {
            get { return this; }
        }

        public ITestManagementTeamProject GetTeamProject(string projectName)
        {
            // This stub ignores projectName and returns itself for any name, while the Team
            // Foundation Server client returns the team project with that name.
            return this;
        }

        /// <summary>
        /// The Coverage elements of the build, each with its Module elements.
        /// </summary>
        public IBuildCoverage[] QueryBuildCoverage(string buildUri, CoverageQueryFlags flags)
        {
            // The flags are ignored here, and every module of every Coverage element is returned.
            // The Team Foundation Server client uses the flags to choose which coverage detail it
            // fills in.
            return this.collection.Find("Build", "Uri", buildUri).Elements("Coverage").Select(c => (IBuildCoverage)new BuildCoverage(c)).ToArray();
        }
    }

    internal class BuildCoverage : IBuildCoverage
    {
        internal BuildCoverage(XElement coverage)
        {
            this.State = (CoverageState)Enum.Parse(typeof(CoverageState), (string)coverage.Attribute("State"));
            this.Modules = coverage.Elements("Module").Select(m => (IModuleCoverage)new ModuleCoverage(m)).ToArray();
        }

        public CoverageState State { get; private set; }

        public IModuleCoverage[] Modules { get; private set; }
    }

    internal class ModuleCoverage : IModuleCoverage, ICoverageStatistics
    {
        internal ModuleCoverage(XElement module)
        {
            this.Name = (string)module.Attribute("Name");
            this.BlocksCovered = (int)module.Attribute("BlocksCovered");
            this.BlocksNotCovered = (int)module.Attribute("BlocksNotCovered");
            this.LinesCovered = (int)module.Attribute("LinesCovered");
            this.LinesNotCovered = (int)module.Attribute("LinesNotCovered");
            this.LinesPartiallyCovered = (int)module.Attribute("LinesPartiallyCovered");
        }

        public string Name { get; private set; }

        public ICoverageStatistics Statistics
        {
            get { return this; }
        }

        public int BlocksCovered { get; private set; }

        public int BlocksNotCovered { get; private set; }

        public int LinesCovered { get; private set; }

        public int LinesNotCovered { get; private set; }

        public int LinesPartiallyCovered { get; private set; }
    }
}
