/*
 * Tests the shared libraries the tools build on. Through a sample ArgumentsBase subclass it checks
 * argument parsing, error messages and usage text. It also checks the GetFiles pattern helper and
 * TimeSpan formatting. Through real tool runs it checks the usage screen, the refusal of bad
 * command lines, and the analytics trail written to the error stream. SampleArgs declares one
 * required field and optional fields of several types, with one field's name reused as another
 * field's alias.
 */
using System;
using System.IO;
using System.Linq;
using BaseLibrary;
using ConsoleLibrary;
using Xunit;

namespace BuildTools.Tests
{
    public class SharedBaseTests
    {
#pragma warning disable 0649 // filled by reflection
        /// <summary>
        /// Parse sets these public fields by reflection, which is why the warning for
        /// never-assigned fields is suppressed. Names and aliases match without regard to case, and
        /// a field without ParameterName is known by its field name, as with Number and Url.
        /// </summary>
        private class SampleArgs : ArgumentsBase
        {
            [Parameter("A text.", ParameterName = "Text", Alias = "t")]
            public string Text;

            /// <summary>
            /// /a goes to this field, whose name is a, and not to AliasA, whose alias is a. An
            /// exact name wins over an alias.
            /// </summary>
            [Parameter("Owns the name a.", ParameterName = "a", Required = false)]
            public string OwnName;

            [Parameter("Has the alias a.", ParameterName = "Other", Alias = "a", Required = false)]
            public string AliasA;

            /// <summary>
            /// The initializer is the value kept when /Number is not given.
            /// </summary>
            [Parameter("A number.", Required = false)]
            public int Number = 25;

            /// <summary>
            /// A bare /Switch with no value sets this to true, while a bare /Text is an error.
            /// </summary>
            [Parameter("A switch.", Required = false)]
            public bool? Switch;

            [Parameter("A URL.", Required = false)]
            public Uri Url;

            /// <summary>
            /// IsSensitive makes GetValues show five asterisks in place of the value.
            /// </summary>
            [Parameter("A secret.", Required = false, IsSensitive = true)]
            public string Secret;

            /// <summary>
            /// Hidden keeps the parameter out of GetUsage.
            /// </summary>
            [Parameter("A hidden one.", Required = false, Hidden = true)]
            public string Concealed;
        }
#pragma warning restore 0649

        [Fact]
        public void ArgumentsAreFilledByNameOrAliasIgnoringCase()
        {
            var args = new SampleArgs();

            // Parse returns null on success and an error message otherwise. Only the first ':'
            // splits name from value, so /T:x:y gives x:y and the URL keeps its file: scheme.
            // /verbose is not declared here, so Verbose comes from ArgumentsBase.
            Assert.Null(args.Parse(new[] { "/T:x:y", "/a:own", "/other:aliased", "/SWITCH", "/url:file:///tmp/c.xml", "/secret:pw", "/verbose" }));

            Assert.Equal("x:y", args.Text);
            Assert.Equal("own", args.OwnName);
            Assert.Equal("aliased", args.AliasA);
            Assert.Equal(25, args.Number);
            Assert.True(args.Switch);
            Assert.Equal("/tmp/c.xml", args.Url.AbsolutePath);
            Assert.True(args.Verbose);
            Assert.Contains("Secret = *****", args.GetValues());
            Assert.DoesNotContain("pw", string.Join(" ", args.GetValues()));
        }

        [Theory]
        [InlineData("Missing required parameter: /Text", "/Number:3")]
        [InlineData("Unknown parameter: /Nope", "/t:x", "/Nope:1")]
        [InlineData("Unrecognized argument: loose", "/t:x", "loose")]
        [InlineData("Parameter /Text needs a value.", "/Text")]
        [InlineData("Invalid value for parameter /Number: ten", "/t:x", "/Number:ten")]
        [InlineData("Invalid value for parameter /Url: not a url", "/t:x", "/Url:not a url")]
        public void BadArgumentsAreReported(string error, params string[] commandLine)
        {
            // A missing required field is reported under its ParameterName. A value the field's
            // type can't take is echoed back in the message.
            Assert.Equal(error, new SampleArgs().Parse(commandLine));
        }

        [Fact]
        public void UsageLeavesOutHiddenParameters()
        {
            var usage = new SampleArgs().GetUsage("Sample");

            // Required parameters appear bare, with their alias in parentheses. Optional ones are
            // in brackets.
            Assert.Contains("/Text:<value> (/t)", usage);
            Assert.Contains("[/Number:<value>]", usage);
            Assert.DoesNotContain("Concealed", usage);
        }

        [Fact]
        public void GetFilesTakesSeveralPatternsAndSubfoldersWhenAsked()
        {
            var folder = Tool.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            foreach (var file in new[] { "a.cs", "b.vb", "c.txt", "sub/d.cs" })
            {
                File.WriteAllText(Path.Combine(folder, file), file);
            }

            // Patterns are split on ';' with surrounding spaces ignored, and the repeated *.cs
            // adds no duplicate file. With false, only the top folder is searched, so sub/d.cs is
            // left out. The same helper is called as an extension on the path string and through
            // DirectoryEx.
            var top = folder.GetFiles("*.cs; *.vb;*.cs", false).Select(Path.GetFileName).OrderBy(f => f);
            var all = DirectoryEx.GetFiles(folder, "*.cs;*.vb", true).Select(Path.GetFileName).OrderBy(f => f);

            Assert.Equal(new[] { "a.cs", "b.vb" }, top);
            Assert.Equal(new[] { "a.cs", "b.vb", "d.cs" }, all);
        }

        [Fact]
        public void TimeSpanReadsInTheLargestUnitThatFits()
        {
            // Each value reads in the largest unit with a non-zero amount plus the next unit. 245
            // s reads as 4 min 5 sec, 130 min as 2 h 10 min, and anything under a second in ms
            // only.
            Assert.Equal("850 ms", TimeSpan.FromMilliseconds(850).ToHumanReadableString());
            Assert.Equal("4 min 5 sec", TimeSpan.FromSeconds(245).ToHumanReadableString());
            Assert.Equal("2 h 10 min", TimeSpan.FromMinutes(130).ToHumanReadableString());
        }

        [Fact]
        public void ToolPrintsUsageForQuestionMark()
        {
            var tool = new Tool("VerifyFile");

            // /? prints usage and exits with 0. The last check makes sure CreateVersionFile is not
            // listed.
            Assert.Equal(0, tool.Run(Tool.NewFolder(), "/?"));
            Assert.Contains("Usage: VerifyFile", tool.Output);
            Assert.Contains("/Desc:<value> (/d)", tool.Output);
            Assert.DoesNotContain("CreateVersionFile", tool.Output);
        }

        [Fact]
        public void ToolRefusesBadCommandLineWithUsage()
        {
            var tool = new Tool("VsCheckRef");

            // A parse error goes to the error stream with exit code UnrecognizedCommand, and the
            // usage goes to standard output.
            Assert.Equal((int)ExitCodes.UnrecognizedCommand, tool.Run(Tool.NewFolder(), "/Version:12.0.0.0"));
            Assert.Contains("Missing required parameter: /Name", tool.Error);
            Assert.Contains("Usage: VsCheckRef", tool.Output);

            Assert.Equal((int)ExitCodes.UnrecognizedCommand, tool.Run(Tool.NewFolder(), "/Name:x", "/Version:1", "/Bogus"));
            Assert.Contains("Unknown parameter: /Bogus", tool.Error);
        }

        [Fact]
        public void ToolRunIsTimedAndItsFailureReportedScrubbed()
        {
            var folder = Tool.NewFolder();
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
            var tool = new Tool("CreateZip");

            Assert.Equal(0, tool.Run(folder, "/in:a.txt"));
            // A successful run writes exactly these four analytics events, in this order. Split('
            // ')[1] takes the event name after the [Analytics] tag.
            Assert.Equal(
                new[] { "Start", "TrackFeatureStart", "TrackFeatureStop", "Stop" },
                tool.Error.Split('\n').Where(l => l.StartsWith("[Analytics]")).Select(l => l.Split(' ')[1]));
            Assert.Contains("[Analytics] TrackFeatureStop CreateZip", tool.Error);

            // The unreachable output path includes the machine name. The TrackException line must
            // show it replaced by <value>, and the feature must end as cancelled, with exit code
            // NothingSucceeded.
            var output = Path.Combine("/nowhere", Environment.MachineName, "x.zip");
            Assert.Equal((int)ExitCodes.NothingSucceeded, tool.Run(folder, "/in:a.txt", "/out:" + output));
            Assert.Contains("ERROR: DirectoryNotFoundException", tool.Error);
            Assert.Contains("/nowhere/<value>/x.zip", tool.Error.Split('\n').Single(l => l.StartsWith("[Analytics] TrackException")));
            Assert.Contains("[Analytics] TrackFeatureCancel CreateZip", tool.Error);
        }
    }
}
