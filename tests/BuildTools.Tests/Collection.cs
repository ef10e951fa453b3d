/*
 * Writes an XML collection file and points a Tool's TF_BUILD_* variables at it. The file holds one
 * build with two coverage results, two changesets, a work item, a workspace and two branches.
 * SetUp formats the template with the build URI and a mapped folder, saves it as collection.xml,
 * and then stores the file's URI and the build's values in the tool's environment. It must
 * therefore run before the tool is started.
 */
using System;
using System.IO;

namespace BuildTools.Tests
{
    /// <summary>
    /// A team project collection file for the Team Foundation Server stand-in, and the TF_BUILD_*
    /// variables a build agent would set for its build.
    /// </summary>
    public static class Collection
    {
        /// <summary>
        /// Used for the Build element's Uri and for TF_BUILD_BUILDURI, so the tool's lookup of its
        /// own build finds this element.
        /// </summary>
        public const string BuildUri = "vstfs:///Build/Build/7";

        /// <summary>
        /// This is a string.Format template: {0} becomes BuildUri and {1} the workspace's local
        /// folder, so any literal brace added here must be doubled. The first Coverage is Completed
        /// and the second Computing, so only part of the data counts as finished. Changesets lists
        /// 17 before 16, the order in which their comments are expected to appear. &amp;amp; reads
        /// back as a plain ampersand.
        /// </summary>
        private const string Template = @"<Collection Name=""TestCollection"" User=""Build Agent"">
  <Build Uri=""{0}"" BuildNumber=""Nightly_1.2.3.4"" Definition=""Nightly"" Controller=""Controller1"" TeamProject=""Tools""
         SourceGetVersion=""C17"" StartTime=""2026-12-01T08:30:00"" Reason=""Manual"" CompilationStatus=""Succeeded""
         TestStatus=""Failed"" RequestedFor=""Ann"" RequestedBy=""Agent"" Changesets=""17 16"" WorkItems=""101"">
    <Coverage State=""Completed"">
      <Module Name=""Tools.dll"" BlocksCovered=""80"" BlocksNotCovered=""20"" LinesCovered=""60"" LinesNotCovered=""30"" LinesPartiallyCovered=""10"" />
      <Module Name=""Core.dll"" BlocksCovered=""2"" BlocksNotCovered=""1"" LinesCovered=""5"" LinesNotCovered=""5"" LinesPartiallyCovered=""0"" />
    </Coverage>
    <Coverage State=""Computing"">
      <Module Name=""Late.dll"" BlocksCovered=""0"" BlocksNotCovered=""500"" LinesCovered=""0"" LinesNotCovered=""500"" LinesPartiallyCovered=""0"" />
    </Coverage>
  </Build>
  <Changeset Id=""16"" Comment=""Fix the parser"" CheckedInBy=""Ann"">
    <Change ServerItem=""$/Tools/Main/src/b.cs"" />
    <Change ServerItem=""$/Tools/Main/src/a.cs"" />
  </Changeset>
  <Changeset Id=""17"" Comment=""50% more (tests) &amp; notes"" CheckedInBy=""Bob"">
    <Change ServerItem=""$/Tools/Main/src/a.cs"" />
  </Changeset>
  <WorkItem Id=""101"" Title=""Parser fails"" State=""Resolved"" AssignedTo=""Ann"" />
  <Workspace Name=""Agent_7"">
    <Mapping ServerItem=""$/Tools/Main"" LocalItem=""{1}"" />
  </Workspace>
  <Branch Item=""$/Tools/Dev"" />
  <Branch Item=""$/Tools/Main"" />
</Collection>";

        /// <summary>
        /// Writes the collection into the folder, with its workspace mapping $/Tools/Main to
        /// mappedFolder, and sets the tool's TF_BUILD_* variables for a build of folder/src into
        /// folder/bin.
        /// </summary>
        public static void SetUp(Tool tool, string folder, string mappedFolder)
        {
            var file = Path.Combine(folder, "collection.xml");
            // The mapped folder becomes the Mapping's LocalItem, so passing folder/src makes files
            // under src resolve to $/Tools/Main.
            File.WriteAllText(file, string.Format(Template, BuildUri, mappedFolder));
            tool.Environment["TF_BUILD_COLLECTIONURI"] = new Uri(file).AbsoluteUri;
            tool.Environment["TF_BUILD_BUILDURI"] = BuildUri;
            tool.Environment["TF_BUILD_BUILDNUMBER"] = "Nightly_1.2.3.4";
            tool.Environment["TF_BUILD_BUILDDEFINITIONNAME"] = "Nightly";
            tool.Environment["TF_BUILD_SOURCESDIRECTORY"] = Path.Combine(folder, "src");
            tool.Environment["TF_BUILD_BINARIESDIRECTORY"] = Path.Combine(folder, "bin");
            // Only src is created. The bin folder is named in TF_BUILD_BINARIESDIRECTORY but not
            // created here.
            Directory.CreateDirectory(Path.Combine(folder, "src"));
        }
    }
}
