using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace BuildTools.Tests
{
    public class TfbNotesTests
    {
        private readonly Tool tool = new Tool("TfbNotes");
        private readonly string folder = Tool.NewFolder();

        public TfbNotesTests()
        {
            Collection.SetUp(this.tool, this.folder, Path.Combine(this.folder, "src"));
        }

        [Fact]
        public void WritesTheNotesOfTheBuild()
        {
            Assert.Equal(0, this.tool.Run(this.folder, "/cc", "/txt:notes.txt", "/xml:notes.xml"));
            // The binaries directory does not exist yet; the tool creates it.
            Assert.Contains("Binaries directory created.", this.tool.Output);

            var text = File.ReadAllText(Path.Combine(this.folder, "bin", "notes.txt"));
            Assert.Contains("  BuildNumber      : Nightly_1.2.3.4", text);
            Assert.Contains("  TestStatus       : Failed", text);
            Assert.Contains("  17: 50% more (tests) & notes (by Bob)", text);
            // \r is removed so the check holds with either line ending.
            Assert.Contains("Changed Files:\n  $/Tools/Main/src/a.cs\n  $/Tools/Main/src/b.cs\n", text.Replace("\r", string.Empty));
            Assert.Contains("  101: Parser fails (State is Resolved and it's assigned to Ann)", text);
            // 79% is 82 of 103 blocks, truncated.
            Assert.Contains("2 binaries instrumented - 79% of all code blocks covered", text);
            // 2 of 3 blocks is 66.7%, truncated to 66%.
            Assert.Contains("  Core.dll - 66% of 3 code blocks covered", text);

            var xml = XDocument.Load(Path.Combine(this.folder, "bin", "notes.xml"));
            // Matched by LocalName so the XML namespace does not matter.
            Assert.Equal(new[] { "$/Tools/Main/src/a.cs", "$/Tools/Main/src/b.cs" }, xml.Descendants().Where(e => e.Name.LocalName == "File").Select(e => e.Value));
            var coverage = xml.Descendants().Single(e => e.Name.LocalName == "CodeCoverageResults");
            Assert.Equal(2, coverage.Elements().Count());
        }

        [Fact]
        public void LeavesCoverageOutOfTheTextUnlessAsked()
        {
            Assert.Equal(0, this.tool.Run(this.folder));

            // Without /txt and /xml the files are Notes.txt and Notes.xml; coverage goes into the
            // text only with /cc, and the XML has it always.
            Assert.DoesNotContain("Code Coverage:", File.ReadAllText(Path.Combine(this.folder, "bin", "Notes.txt")));
            Assert.Contains("Tools.dll", File.ReadAllText(Path.Combine(this.folder, "bin", "Notes.xml")));
        }

        [Theory]
        [InlineData("TF_BUILD_COLLECTIONURI")]
        [InlineData("TF_BUILD_BUILDURI")]
        [InlineData("TF_BUILD_BINARIESDIRECTORY")]
        public void NeedsEachBuildVariable(string variable)
        {
            // Only this one variable is removed; the rest stay as Collection.SetUp set them.
            this.tool.Environment.Remove(variable);

            Assert.Equal(1, this.tool.Run(this.folder));
            Assert.Contains(variable + " environment variable is missing.", this.tool.Error);
        }
    }
}
