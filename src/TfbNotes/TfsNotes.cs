/*
 * Command-line build-notes tool that runs inside a TFS build. It takes the collection, build and
 * binaries-directory locations from arguments or TF_BUILD_* environment variables, connects to the
 * team project collection, and gathers the build's details into one BuildNotes object: associated
 * changesets with their changed files, work items and module code coverage. That object is written
 * twice into the binaries directory, once as aligned plain text and once as XML through
 * XmlSerializer. The changeset lookup is retried with pauses because the association may still be
 * pending. The BuildNotes, changeset, work item and coverage classes give the XML output its
 * shape.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;
using ConsoleLibrary;
using BaseLibrary;
using InternalLibrary;
using Microsoft.TeamFoundation.Build.Client;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.TestManagement.Client;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace TfbNotes
{
    /// <summary>
    /// The command line arguments supported by the build notes tool.
    /// </summary>
    public class TfsNotesArgs : ArgumentsBase
    {
        /// <summary>
        /// When this is not given, OnExecute falls back to the TF_BUILD_COLLECTIONURI environment
        /// variable.
        /// </summary>
        [Parameter("URL of Team Project Collection.", ParameterName = "Collection", Alias = "c", ValueName = "<URL>", Required = false, ExampleUsage = "e.g. http://servername:8080/tfs/collection")]
        public Uri CollectionUrl;

        /// <summary>
        /// Controls only the coverage section of the text report; coverage is gathered and put into
        /// BuildNotes either way.
        /// </summary>
        [Parameter("Include code coverage.", ParameterName = "IncludeCodeCoverage", Alias = "cc", Required = false, Hidden = true)]
        public bool IncludeCodeCoverage;

        /// <summary>
        /// Setting this also switches IncludeCodeCoverage on at the start of OnExecute.
        /// </summary>
        [Parameter("Include all details.", ParameterName = "full", Required = false, Hidden = true)]
        public bool FullDetails;

        /// <summary>
        /// Both file names go through Path.Combine with the binaries directory: a relative name
        /// lands inside that directory, and an absolute path replaces it.
        /// </summary>
        [Parameter("Name for the .TXT file to write output to.", ParameterName = "textfile", Alias = "txt", ValueName = "<name>", Required = false, ExampleUsage = "default: Notes.txt")]
        public string TextFileName = "Notes.txt";

        [Parameter("Name for the .XML file to write output to.", ParameterName = "xmlfile", Alias = "xml", ValueName = "<name>", Required = false, ExampleUsage = "default: Notes.xml")]
        public string XmlFileName = "Notes.xml";
    }

    /// <summary>
    /// Main only creates the tool and calls Run; the work itself is in OnExecute.
    /// </summary>
    class Program : TfsBuildTool<TfsNotesArgs>
    {
        static void Main(string[] args)
        {
            new Program().Run();
        }

        /// <summary>
        /// Returns NothingSucceeded without connecting when a required location is missing, and
        /// Success after both files are written. The build detail is fetched once, then refreshed
        /// by QueryAssociatedChangesets, and every field copied into the notes comes from the
        /// refreshed object.
        /// </summary>
        protected override ExitCodes OnExecute()
        {
            // full details implies the inclusion of code coverage details
            if (Arguments.FullDetails) Arguments.IncludeCodeCoverage = true;

            // TF_BUILD_COLLECTIONURI must have been set by the System - it IS so long as the server is TFS 2013 U2+
            var teamProjectCollectionUri = Arguments.CollectionUrl;
            // An explicit collection argument wins, and the environment variable is read only when
            // it is absent.
            if (teamProjectCollectionUri == null)
            {
                string tfBuildCollectionUri = Environment.GetEnvironmentVariable("TF_BUILD_COLLECTIONURI");
                if (string.IsNullOrEmpty(tfBuildCollectionUri))
                {
                    WriteError("TF_BUILD_COLLECTIONURI environment variable is missing.");
                    WriteError("Please make sure TFS 2013 Update 2 is installed or use /collection:<URL> parameter.");
                    return ExitCodes.NothingSucceeded;
                }
                teamProjectCollectionUri = new Uri(tfBuildCollectionUri);
            }

            // make sure to exit if build uri is missing because it's probably a test run
            string tfBuildBuildUri = Environment.GetEnvironmentVariable("TF_BUILD_BUILDURI");
            if (string.IsNullOrEmpty(tfBuildBuildUri))
            {
                WriteError("TF_BUILD_BUILDURI environment variable is missing.");
                return ExitCodes.NothingSucceeded;
            }

            string tfBuildBinariesDirectory = Environment.GetEnvironmentVariable("TF_BUILD_BINARIESDIRECTORY");
            if (string.IsNullOrEmpty(tfBuildBinariesDirectory))
            {
                WriteError("TF_BUILD_BINARIESDIRECTORY environment variable is missing.");
                return ExitCodes.NothingSucceeded;
            }

            // A missing binaries directory is created rather than treated as an error, so the
            // output files have a place to go.
            if (!Directory.Exists(tfBuildBinariesDirectory))
            {
                WriteLine("Binaries directory does not exist: {0}", tfBuildBinariesDirectory);
                Directory.CreateDirectory(tfBuildBinariesDirectory);
                WriteLine("Binaries directory created.");
            }

            //
            // connect and collect the build information
            //
            Stopwatch sw = new Stopwatch();
            // The stopwatch covers connecting, querying and writing both files, and it is reported
            // in the final message.
            sw.Start();
            // All server work happens inside this block, and the connection is disposed only after
            // both files are written.
            using (TfsTeamProjectCollection projectCollection = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(teamProjectCollectionUri))
            {
                // Connect to the server.
                projectCollection.EnsureAuthenticated();
                WriteLine("Connected to {0} as {1}.", projectCollection.Name, projectCollection.AuthorizedIdentity.DisplayName);
                WriteLine();

                // Get the build information.
                VersionControlServer vcs = projectCollection.GetService<VersionControlServer>();
                IBuildServer teamBuild = projectCollection.GetService<IBuildServer>();
                ITestManagementService tms = projectCollection.GetService<ITestManagementService>();

                // get the build detail object
                IBuildDetail buildDetail = teamBuild.GetBuild(new Uri(tfBuildBuildUri));

                // The "ago" span is the local time now minus the build's StartTime, printed in the
                // general short TimeSpan format.
                WriteLine(ConsoleColor.DarkGray, "Build {0}, started at: {1} ({2:g} ago)",
                    buildDetail.BuildNumber, buildDetail.StartTime, DateTime.Now - buildDetail.StartTime);

                // Get the changesets associated with the build.
                // Do not worry if no changesets were returned when the build was created with
                // CI opt-in, because changesets are populated by an asynchonous task (AssociateChangesetsTask)
                // that's started towards the end of the build so it can happen for a while after the build completes.
                int numAttempts;
                // buildDetail is passed by ref because the query fetches the build again on each
                // attempt, and the object used below is the latest fetch.
                var changesets = QueryAssociatedChangesets(tfBuildBuildUri, teamBuild, ref buildDetail, out numAttempts);
                WriteVerbose("QueryAssociatedChangesets: Found {0} after {1} attempts", changesets.Count, numAttempts);

                BuildNotes notes = new BuildNotes();
                // ToString(4) asks for all four version parts (major.minor.build.revision).
                notes.Generator = string.Format("Created using {0} {1}", ExeName, Assembly.GetExecutingAssembly().GetName().Version.ToString(4));
                notes.BuildNumber = buildDetail.BuildNumber;
                notes.BuildController = buildDetail.BuildController.Name;
                notes.BuildDefinition = buildDetail.BuildDefinition.Name;
                notes.SourceGetVersion = buildDetail.SourceGetVersion;
                notes.Reason = buildDetail.Reason.ToString();
                notes.StartTime = buildDetail.StartTime;
                notes.CompilationStatus = buildDetail.CompilationStatus.ToString();
                notes.TestStatus = buildDetail.TestStatus.ToString();
                notes.TeamProject = buildDetail.TeamProject;
                notes.RequestedFor = buildDetail.RequestedFor;
                notes.RequestedBy = buildDetail.RequestedBy;

                // changesets
                if (changesets != null)
                {
                    foreach (var changesetSummary in changesets)
                    {
                        var bc = new BuildChangesetInfo();
                        bc.ChangesetID = changesetSummary.ChangesetId;
                        bc.Comment = changesetSummary.Comment;
                        bc.CheckedInBy = changesetSummary.CheckedInBy;
                        notes.AssociatedChangeSets.Add(bc);

                        // get the changed files
                        var changeset = vcs.GetChangeset(changesetSummary.ChangesetId);
                        if (changeset.Changes != null)
                        {
                            foreach (var change in changeset.Changes)
                            {
                                var serverPath = change.Item.ServerItem;
                                // A file touched by several changesets is listed once; duplicates
                                // are found by exact, case-sensitive string comparison.
                                if (!notes.ChangedFiles.Contains(serverPath))
                                {
                                    notes.ChangedFiles.Add(serverPath);
                                }
                            }
                            // The list is sorted after each changeset, which leaves the same final
                            // order as a single sort at the end.
                            notes.ChangedFiles.Sort();
                        }
                    }
                }

                // work items
                var associatedWorkItems = InformationNodeConverters.GetAssociatedWorkItems(buildDetail);
                // Work items are read from the same refreshed build detail, once and without
                // retries.
                if (associatedWorkItems != null)
                {
                    foreach (var workItemSummary in associatedWorkItems)
                    {
                        var bwi = new BuildWorkItemInfo();
                        bwi.WorkItemID = workItemSummary.WorkItemId;
                        bwi.Title = workItemSummary.Title;
                        // The summary's Status is stored as State, which is also its XML attribute
                        // name.
                        bwi.State = workItemSummary.Status;
                        bwi.AssignedTo = workItemSummary.AssignedTo;
                        notes.AssociatedWorkItems.Add(bwi);
                    }
                }

                Console.WriteLine("Found {0} associated changeset(s) and {1} associated work items.", changesets.Count, associatedWorkItems.Count);
                var testManagementTeamProject = tms.GetTeamProject(buildDetail.TeamProject);
                var coverageAnalysisManager = testManagementTeamProject.CoverageAnalysisManager;
                // Coverage is queried by build URI at module level, so each result carries
                // statistics for each module.
                var buildCoverageList = coverageAnalysisManager.QueryBuildCoverage(buildDetail.Uri.ToString(), CoverageQueryFlags.Modules);
                if (buildCoverageList != null)
                {
                    int BlocksCovered = 0;
                    int LinesCovered = 0;
                    int TotalBlocks = 0;
                    int TotalLines = 0;

                    foreach (var cov in buildCoverageList)
                    {
                        // Only completed coverage runs count; any other state adds nothing to the
                        // list or the totals and only prints a note.
                        if (cov.State == CoverageState.Completed)
                        {
                            foreach (var m in cov.Modules)
                            {
                                var bccr = new BuildCodeCoverageResultInfo();
                                bccr.Name = m.Name;
                                bccr.BlocksCovered = m.Statistics.BlocksCovered;
                                bccr.BlocksNotCovered = m.Statistics.BlocksNotCovered;
                                bccr.LinesCovered = m.Statistics.LinesCovered;
                                bccr.LinesNotCovered = m.Statistics.LinesNotCovered;
                                bccr.LinesPartiallyCovered = m.Statistics.LinesPartiallyCovered;
                                // The totals are derived rather than read: blocks are covered plus
                                // not covered, and lines are covered plus not covered plus
                                // partially covered, so a partial line counts toward the total but
                                // not as covered.
                                bccr.TotalBlocks = bccr.BlocksCovered + bccr.BlocksNotCovered;
                                bccr.TotalLines = bccr.LinesCovered + bccr.LinesNotCovered + bccr.LinesPartiallyCovered;
                                // Each percentage is set when its own total is non-zero; otherwise
                                // it stays 0.
                                if (bccr.TotalBlocks > 0)
                                {
                                    // Decimal division keeps the fraction before scaling, and the
                                    // int cast truncates: 2 of 3 blocks gives 66.66… and stores
                                    // 66.
                                    bccr.PercentageBlocksCovered = (int)((decimal)bccr.BlocksCovered / bccr.TotalBlocks * 100);
                                }
                                if (bccr.TotalLines > 0)
                                {
                                    bccr.PercentageLinesCovered = (int)((decimal)bccr.LinesCovered / bccr.TotalLines * 100);
                                }
                                notes.CodeCoverageResults.Add(bccr);
                                // Module counts are summed over every completed run, so a module
                                // that appears in two runs counts twice.
                                BlocksCovered += bccr.BlocksCovered;
                                LinesCovered += bccr.LinesCovered;
                                TotalBlocks += bccr.TotalBlocks;
                                TotalLines += bccr.TotalLines;
                            }
                        }
                        else
                        {
                            WriteLine("Note: Code Coverage data was not yet completed, so it will be missing in the report.");
                        }
                    }

                    // The totals are set even when no run completed, which leaves all four at 0
                    // and both percentages unset.
                    notes.CodeCoverageResults.BlocksCovered = BlocksCovered;
                    notes.CodeCoverageResults.LinesCovered = LinesCovered;
                    notes.CodeCoverageResults.TotalBlocks = TotalBlocks;
                    notes.CodeCoverageResults.TotalLines = TotalLines;
                    // Each overall percentage is set when its own total is non-zero.
                    if (TotalBlocks > 0)
                    {

                        // The overall percentage comes from the summed counts, not from an average
                        // of module percentages: modules with 1 of 1 and 0 of 9 blocks covered
                        // give 10%, not 50%.
                        notes.CodeCoverageResults.PercentageBlocksCovered = (int)((decimal)BlocksCovered / TotalBlocks * 100);
                    }
                    if (TotalLines > 0)
                    {
                        notes.CodeCoverageResults.PercentageLinesCovered = (int)((decimal)LinesCovered / TotalLines * 100);
                    }
                }
                
                //
                // write output files
                //
                string textFilePath = Path.Combine(tfBuildBinariesDirectory, Arguments.TextFileName);
                // The text file is written first, so if that write throws, the XML file is not
                // written.
                WriteNotesToFile(textFilePath, notes);
                WriteLine("Written to: " + textFilePath);

                string xmlFilePath = Path.Combine(tfBuildBinariesDirectory, Arguments.XmlFileName);
                WriteNotesToXml(xmlFilePath, notes);
                WriteLine("Written to: " + xmlFilePath);
            }
            
            // This is reached only after both writes have returned.
            WriteLine("Done. 2 files written. Time elapsed: " + sw.Elapsed.ToHumanReadableString());
            return ExitCodes.Success;
        }

        /// <summary>
        /// Fetches the build again and reads its associated changesets until a non-empty list comes
        /// back or the attempt limit is reached, sleeping 5 seconds after each empty attempt,
        /// including the last one. CI and shelveset check-in builds get 12 attempts (up to 60
        /// seconds of sleeping) and all other builds get 6 (up to 30 seconds). The last result is
        /// returned even when it is empty or null, and numAttempts reports how many fetches ran.
        /// </summary>
        static List<IChangesetSummary> QueryAssociatedChangesets(string tfBuildBuildUri, IBuildServer teamBuild, ref IBuildDetail build, out int numAttempts)
        {
            List<IChangesetSummary> changesets = null;
            numAttempts = 0;

            int maxAttempts = 6;
            int secondsBetweenAttempts = 5;

            if (build.Reason == BuildReason.IndividualCI ||
                build.Reason == BuildReason.BatchedCI ||
                build.Reason == BuildReason.CheckInShelveset)
            {
                maxAttempts = 12;
            }

            while (numAttempts < maxAttempts)
            {
                numAttempts++;
                // Fetching the build again, instead of reusing the first object, lets changesets
                // that were associated after the first fetch show up.
                build = teamBuild.GetBuild(new Uri(tfBuildBuildUri));
                changesets = InformationNodeConverters.GetAssociatedChangesets(build);
                if ((changesets != null) && (changesets.Count > 0)) break;
                Thread.Sleep(1000 * secondsBetweenAttempts);
            }

            return changesets;
        }

        /// <summary>
        /// Builds the whole text report in memory and writes it in one call, replacing any existing
        /// file. Sections come in a fixed order: build properties, optional coverage, changesets
        /// with changed files, work items, and the generator line.
        /// </summary>
        void WriteNotesToFile(string path, BuildNotes notes)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("About the Build:");

            Dictionary<string, string> properties = new Dictionary<string,string>();
            int maxL = 0;
            // Every public property of BuildNotes except the four collection properties is listed
            // through reflection, so a new scalar property shows up without changes here.
            // Generator is one of them, so it also appears in this block.
            foreach (PropertyInfo pi in typeof(BuildNotes).GetProperties())
            {
                if (pi.Name == "AssociatedChangeSets") continue;
                if (pi.Name == "ChangedFiles") continue;
                if (pi.Name == "AssociatedWorkItems") continue;
                if (pi.Name == "CodeCoverageResults") continue;

                properties.Add(pi.Name, pi.GetValue(notes).ToString());
                // maxL is the longest property name and sets the padding: if the longest name has
                // 17 characters, the format becomes "  {0,-17}: {1}" and shorter names are padded
                // to 17 so the colons line up.
                if (pi.Name.Length > maxL) maxL = pi.Name.Length;
            }

            foreach (var kvp in properties)
            {
                sb.AppendLine(string.Format("  {0,-" + maxL + "}: {1}", kvp.Key, kvp.Value));
            }

            //
            // code coverage
            //
            sb.AppendLine();
            if (Arguments.IncludeCodeCoverage)
            {
                sb.AppendLine("Code Coverage:");
                if (notes.CodeCoverageResults.Count == 0)
                {
                    sb.AppendLine("  Not available.");
                    sb.AppendLine();
                }
                else
                {
                    // {1:N0} prints the overall block percentage with no decimals, while the
                    // module lines below print theirs as plain integers.
                    sb.AppendFormat("  {0} binaries instrumented - {1:N0}% of all code blocks covered", notes.CodeCoverageResults.Count, notes.CodeCoverageResults.PercentageBlocksCovered);
                    sb.AppendLine();
                    foreach (var cov in notes.CodeCoverageResults)
                    {
                        sb.AppendLine(string.Format("  {0} - {1}% of {2} code blocks covered", cov.Name, cov.PercentageBlocksCovered, cov.TotalBlocks));
                    }
                }
                sb.AppendLine();
            }

            sb.AppendLine("Associated Changesets:");
            // With no changesets, the Changed Files heading still prints, followed by None.
            if (notes.AssociatedChangeSets.Count == 0)
            {
                sb.AppendLine("  None.");
                sb.AppendLine();

                sb.AppendLine("Changed Files:");
                sb.AppendLine("  None.");
            }
            else
            {
                foreach (var changeset in notes.AssociatedChangeSets)
                {
                    sb.AppendLine(string.Format("  {0}: {1} (by {2})", changeset.ChangesetID, changeset.Comment, changeset.CheckedInBy));
                }
                sb.AppendLine();

                sb.AppendLine("Changed Files:");
                foreach (var changedFile in notes.ChangedFiles)
                {
                    sb.AppendLine("  " + changedFile);
                }
            }

            sb.AppendLine();
            sb.AppendLine("Associated Work Items");
            if (notes.AssociatedWorkItems.Count == 0)
            {
                sb.AppendLine("  None.");
            }
            else
            {
                foreach (var wi in notes.AssociatedWorkItems)
                {
                    sb.AppendLine(string.Format("  {0}: {1} (State is {2} and it's assigned to {3})", wi.WorkItemID, wi.Title, wi.State, wi.AssignedTo));
                }
            }

            sb.AppendLine();
            // The generator line ends the report without a trailing newline.
            sb.AppendFormat(notes.Generator);

            File.WriteAllText(path, sb.ToString());
        }

        static void WriteNotesToXml(string path, BuildNotes notes)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(BuildNotes));
            // StreamWriter on a path replaces any existing file and writes UTF-8.
            using (TextWriter writer = new StreamWriter(path))
            {
                serializer.Serialize(writer, notes);
                writer.Close();
            }
        }
    }

    /// <summary>
    /// Data object filled by OnExecute and serialized as the XML root; the XmlRoot namespace is
    /// only an identifier in the output.
    /// </summary>
    [XmlRoot(Namespace = "http://www.buildnotes.example/buildtools/buildnotes/2014/", IsNullable = false)]
    public class BuildNotes
    {
        /// <summary>
        /// Every collection is created here and its setter is private, so callers add to these
        /// instances and never meet a null list.
        /// </summary>
        public BuildNotes()
        {
            AssociatedChangeSets = new List<BuildChangesetInfo>();
            ChangedFiles = new List<string>();
            AssociatedWorkItems = new List<BuildWorkItemInfo>();
            CodeCoverageResults = new BuildCodeCoverageData();
        }

        public string BuildNumber { get; set; }
        public string BuildController { get; set; }
        public string BuildDefinition { get; set; }
        public string SourceGetVersion { get; set; }
        public string Reason { get; set; }
        public DateTime StartTime { get; set; }
        public string CompilationStatus { get; set; }
        public string TestStatus { get; set; }
        public string TeamProject { get; set; }
        public string RequestedFor { get; set; }
        public string RequestedBy { get; set; }
        public BuildCodeCoverageData CodeCoverageResults { get; private set; }
        public List<BuildChangesetInfo> AssociatedChangeSets { get; private set; }

        /// <summary>
        /// Each changed path is written as a File element inside ChangedFiles.
        /// </summary>
        [XmlArrayItem("File")]
        public List<string> ChangedFiles { get; private set; }
        public List<BuildWorkItemInfo> AssociatedWorkItems { get; private set; }

        /// <summary>
        /// Generator is written as an attribute of the root element rather than as a child.
        /// </summary>
        [XmlAttribute]
        public string Generator { get; set; }
    }

    /// <summary>
    /// Serialized as Changeset elements that carry ID, Comment and CheckedInBy as attributes.
    /// </summary>
    [XmlType("Changeset")]
    public class BuildChangesetInfo
    {
        [XmlAttribute("ID")]
        public int ChangesetID { get; set; }
        [XmlAttribute]
        public string Comment { get; set; }
        [XmlAttribute]
        public string CheckedInBy { get; set; }
    }

    [XmlType("Workitem")]
    public class BuildWorkItemInfo
    {
        /// <summary>
        /// The ID is a child element, while the other work item fields are attributes.
        /// </summary>
        [XmlElement("ID")]
        public int WorkItemID { get; set; }
        [XmlAttribute]
        public string Title { get; set; }
        [XmlAttribute]
        public string State { get; set; }
        [XmlAttribute]
        public string AssignedTo { get; set; }
    }
    
    /// <summary>
    /// Derives from List, so the module results are its items and the summary totals sit beside
    /// them as properties; OnExecute fills both parts.
    /// </summary>
    [XmlType("IncludeCodeCoverage")]
    public class BuildCodeCoverageData : List<BuildCodeCoverageResultInfo>
    {
        [XmlAttribute]
        public int PercentageBlocksCovered { get; set; }
        [XmlAttribute]
        public int PercentageLinesCovered { get; set; }
        [XmlAttribute]
        public int TotalBlocks { get; set; }
        [XmlAttribute]
        public int TotalLines { get; set; }
        [XmlAttribute]
        public int BlocksCovered { get; set; }
        [XmlAttribute]
        public int LinesCovered { get; set; }
    }

    /// <summary>
    /// Coverage for one module; its totals and percentages are computed in OnExecute from the
    /// covered and not-covered counts.
    /// </summary>
    [XmlType("Module")]
    public class BuildCodeCoverageResultInfo
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public int PercentageBlocksCovered { get; set; }
        [XmlAttribute]
        public int PercentageLinesCovered { get; set; }
        [XmlAttribute]
        public int TotalBlocks { get; set; }
        [XmlAttribute]
        public int TotalLines { get; set; }
        [XmlAttribute]
        public int BlocksCovered { get; set; }
        [XmlAttribute]
        public int BlocksNotCovered { get; set; }
        [XmlAttribute]
        public int LinesCovered { get; set; }
        [XmlAttribute]
        public int LinesNotCovered { get; set; }
        [XmlAttribute]
        public int LinesPartiallyCovered { get; set; }
    }
}
