/*
 * Runs the TfbEnv tool against the collection written by Collection.SetUp, with the workspace
 * mapped to the test's src folder. It checks the values the tool derives from the build in three
 * ways: the SetVars.bat file written with /full, scripts run with those values in their
 * environment, and the errors when the build or the collection variables are missing. PATH is
 * prefixed with the stubs' bin folder, so programs the tool starts by name are looked up there
 * first.
 */
using System.IO;
using Xunit;

namespace BuildTools.Tests
{
    public class TfbEnvTests
    {
        private readonly Tool tool = new Tool("TfbEnv");
        private readonly string folder = Tool.NewFolder();

        public TfbEnvTests()
        {
            Collection.SetUp(this.tool, this.folder, Path.Combine(this.folder, "src"));
            this.tool.Environment["PATH"] = Path.Combine(Tool.Root, "stubs", "bin") + ":" + System.Environment.GetEnvironmentVariable("PATH");
        }

        [Fact]
        public void WritesTheBuildStatusWithCoverageAndEscapedComments()
        {
            // /full writes SetVars.bat into the test folder.
            Assert.Equal(0, this.tool.Run(this.folder, "/full"));

            var lines = File.ReadAllLines(Path.Combine(this.folder, "SetVars.bat"));
            Assert.Contains("SET TFB_COMPILATIONSTATUS=Succeeded", lines);
            // Compilation status Succeeded maps to TFB_COMPILATION_SUCCESS=1, and test status
            // Failed maps to TFB_TEST_FAILED=1.
            Assert.Contains("SET TFB_COMPILATION_SUCCESS=1", lines);
            Assert.Contains("SET TFB_TEST_FAILED=1", lines);
            // Only completed coverage counts: 82 of 103 blocks, 65 of 110 lines, truncated.
            Assert.Contains("SET TFB_CODECOVERAGE_BLOCKS=79", lines);
            // Partly covered lines count only in the total: (60+5) over (60+30+10+5+5+0).
            Assert.Contains("SET TFB_CODECOVERAGE_LINES=59", lines);
            // The comments of changesets 17 and 16 are joined in that order, each followed by a
            // space, and escaped for cmd: % is doubled and ^ goes before (, ) and &.
            Assert.Contains("SET TFB_CHANGESET_COMMENT=50%% more ^(tests^) ^& notes Fix the parser ", lines);
            // The Computing coverage entry is skipped, with this notice.
            Assert.Contains("Code Coverage data was not yet completed", this.tool.Output);
        }

        [Fact]
        public void RunsAScriptWithTheValuesInItsEnvironment()
        {
            // Both scripts read the TFB_ values as environment variables, so the tool must set
            // them for the child process.
            File.WriteAllText(Path.Combine(this.folder, "ok.bat"), "echo compiled: $TFB_COMPILATIONSTATUS tests: $TFB_TESTSTATUS\n");
            File.WriteAllText(Path.Combine(this.folder, "fail.bat"), "echo broken >&2\nexit 3\n");
            File.WriteAllText(Path.Combine(this.folder, "report.ps1"), "Write-Output \"tests: $env:TFB_TESTSTATUS\"\nexit 4\n");

            Assert.Equal(0, this.tool.Run(this.folder, "/run:ok.bat"));
            Assert.Contains("[cmd.exe] compiled: Succeeded tests: Failed", this.tool.Output);
            // /run without /full writes no SetVars.bat.
            Assert.False(File.Exists(Path.Combine(this.folder, "SetVars.bat")));

            // A non-zero script exit code gives tool exit code 1, tags the script's stderr lines
            // as errors, and prints the script's exit code. /OnErrorResumeNext turns the same run
            // into a success.
            Assert.Equal(1, this.tool.Run(this.folder, "/run:fail.bat"));
            Assert.Contains("ERROR: [cmd.exe] broken", this.tool.Error);
            Assert.Contains("Exit Code = 3", this.tool.Output);

            Assert.Equal(0, this.tool.Run(this.folder, "/run:fail.bat", "/OnErrorResumeNext"));
            Assert.Contains("Ignoring exit code.", this.tool.Output);

            // A .ps1 script runs through powershell.exe, and its exit code is handled the same
            // way.
            Assert.Equal(1, this.tool.Run(this.folder, "/run:report.ps1"));
            Assert.Contains("[powershell.exe] tests: Failed", this.tool.Output);
            Assert.Contains("Exit Code = 4", this.tool.Output);
        }

        [Fact]
        public void RunsAScriptWithLongOutputFromAPathWithSpaces()
        {
            // A value left from an earlier run is replaced, and more output than a pipe holds is
            // echoed whole.
            Directory.CreateDirectory(Path.Combine(this.folder, "build scripts"));
            File.WriteAllText(Path.Combine(this.folder, "build scripts", "long.bat"), "seq 1 20000\necho tests: $TFB_TESTSTATUS\n");
            this.tool.Environment["TFB_TESTSTATUS"] = "Stale";

            // The /run value contains a space and must still reach the runner as one path.
            Assert.Equal(0, this.tool.Run(this.folder, "/run:build scripts/long.bat"));
            Assert.Contains("[cmd.exe] 20000", this.tool.Output);
            Assert.Contains("[cmd.exe] tests: Failed", this.tool.Output);
        }

        [Fact]
        public void NeedsTheCollectionAndAnExistingBuild()
        {
            // Starting from a valid setup, the variables are broken one at a time, and each case
            // exits with 1 and its own message. The last case has both URIs missing yet reports
            // the collection, so the collection variable is checked first.
            this.tool.Environment["TF_BUILD_BUILDURI"] = "vstfs:///Build/Build/404";
            Assert.Equal(1, this.tool.Run(this.folder));
            Assert.Contains("Build vstfs:///Build/Build/404 does not exist", this.tool.Error);

            this.tool.Environment.Remove("TF_BUILD_BUILDURI");
            Assert.Equal(1, this.tool.Run(this.folder));
            Assert.Contains("TF_BUILD_BUILDURI environment variable is missing.", this.tool.Error);

            this.tool.Environment.Remove("TF_BUILD_COLLECTIONURI");
            Assert.Equal(1, this.tool.Run(this.folder));
            Assert.Contains("TF_BUILD_COLLECTIONURI environment variable is missing.", this.tool.Error);
        }
    }
}
