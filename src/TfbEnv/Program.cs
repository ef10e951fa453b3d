/*
 * Command-line build step that reads the status of the running team build and hands it to a script
 * as environment variables. OnExecute resolves the collection and build URIs from arguments or the
 * environment, connects, and collects compilation and test flags. When the hidden full switch is
 * set, it also collects code coverage and changeset comments. The collected pairs are then either
 * written to SetVars.bat or set on a child cmd or PowerShell process, whose output is echoed. The
 * script's exit code decides the tool's own exit code unless errors are ignored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ConsoleLibrary;
using InternalLibrary;
using Microsoft.TeamFoundation.Build.Client;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.TestManagement.Client;

namespace TfbEnv
{
    public class TfsEnvArgs : ArgumentsBase
    {
        /// <summary>
        /// When omitted, OnExecute falls back to the TF_BUILD_COLLECTIONURI environment variable.
        /// </summary>
        [Parameter("URL of Team Project Collection.",
            Required = false,
            ParameterName = "Collection",
            Alias = "c",
            ValueName = "<URL>",
            ExampleUsage = "e.g. http://servername:8080/tfs/collection")]
        public Uri CollectionUrl;

        [Parameter("Name of a script file to execute.",
            Required = false,
            ParameterName = "Script",
            Alias = "Run",
            ValueName = "<path>",
            ExampleUsage = "e.g. MyScript.bat")]
        public string ScriptToRun;

        /// <summary>
        /// Besides turning a failing script into success, this prints the script's stderr lines as
        /// normal output instead of as errors.
        /// </summary>
        [Parameter("Ignores errors and exit code.",
            Required = false,
            Alias = "OnErrorResumeNext")]
        public bool IgnoreErrors = false;

        /// <summary>
        /// Turns on the coverage query and the changeset lookup; the lookup can wait up to about a
        /// minute for changesets to appear.
        /// </summary>
        [Parameter("Include code coverage etc. in build report.",
            Required = false,
            ParameterName = "full",
            Hidden = true)]
        public bool FullDetails = false;
    }

    internal class Program : TfsBuildTool<TfsEnvArgs>
    {
        protected override ExitCodes OnExecute()
        {
            // check collection & Uri
            var tfsCollection = this.Arguments.CollectionUrl;
            // An explicit collection argument wins; the environment variable is read only when the
            // argument is absent.
            if (tfsCollection == null)
            {
                string tfsCollectionUri = Environment.GetEnvironmentVariable("TF_BUILD_COLLECTIONURI");
                if (string.IsNullOrEmpty(tfsCollectionUri))
                {
                    this.WriteError("TF_BUILD_COLLECTIONURI environment variable is missing.");
                    this.WriteError("Please make sure TFS 2013 Update 2 is installed or use /collection:<URL> parameter.");
                    return ExitCodes.NothingSucceeded;
                }

                // A malformed value here throws UriFormatException rather than returning an exit
                // code.
                tfsCollection = new Uri(tfsCollectionUri);
            }

            // The build URI has no command-line alternative, so the tool only works where this
            // variable is set.
            string tfBuildBuildUri = Environment.GetEnvironmentVariable("TF_BUILD_BUILDURI");
            if (string.IsNullOrEmpty(tfBuildBuildUri))
            {
                this.WriteError("TF_BUILD_BUILDURI environment variable is missing.");
                return ExitCodes.NothingSucceeded;
            }

            // The timing covers the server queries and then the script run or file write, and is
            // printed only on success.
            Stopwatch timing = new Stopwatch();
            timing.Start();

            Dictionary<string, string> environmentVariables = new Dictionary<string, string>();
            using (TfsTeamProjectCollection tpc = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(tfsCollection))
            {
                // Make sure to connect to the collection before calling this method
                tpc.EnsureAuthenticated();

                WriteLine("Connected to {0} as {1}.", tpc.Name, tpc.AuthorizedIdentity.DisplayName);
                WriteLine();

                // Get the build server
                IBuildServer teamBuild = tpc.GetService<IBuildServer>();
                // The build is fetched once here; the changeset lookup below may replace it with
                // fresher copies through its ref parameter.
                IBuildDetail build = teamBuild.GetBuild(new Uri(tfBuildBuildUri));

                // Each phase yields its status name plus two flags. Any status other than
                // succeeded or failed gives 0 for both flags.
                environmentVariables.Add("TFB_COMPILATIONSTATUS", build.CompilationStatus.ToString());
                environmentVariables.Add("TFB_COMPILATION_SUCCESS", (build.CompilationStatus == BuildPhaseStatus.Succeeded) ? "1" : "0");
                environmentVariables.Add("TFB_COMPILATION_FAILED", (build.CompilationStatus == BuildPhaseStatus.Failed) ? "1" : "0");

                environmentVariables.Add("TFB_TESTSTATUS", build.TestStatus.ToString());
                environmentVariables.Add("TFB_TEST_SUCCESS", (build.TestStatus == BuildPhaseStatus.Succeeded) ? "1" : "0");
                environmentVariables.Add("TFB_TEST_FAILED", (build.TestStatus == BuildPhaseStatus.Failed) ? "1" : "0");

                if (this.Arguments.FullDetails)
                {
                    int percentageBlocksCovered;
                    int percentageLinesCovered;
                    // Both percentages come back as 0 when no completed coverage exists.
                    this.GetTotalCodeCoveragePercentageForBuild(tpc, new Uri(tfBuildBuildUri), out percentageBlocksCovered, out percentageLinesCovered);
                    environmentVariables.Add("TFB_CODECOVERAGE_BLOCKS", percentageBlocksCovered.ToString());
                    environmentVariables.Add("TFB_CODECOVERAGE_LINES", percentageLinesCovered.ToString());

                    // need to wait a few seconds, because is isn't immediately available (sometimes)
                   
                    int numAttempts;
                    var changesets = QueryAssociatedChangesets(tfBuildBuildUri, teamBuild, ref build, out numAttempts);
                    this.WriteVerbose("QueryAssociatedChangesets: Found {0} after {1} attempts", changesets.Count, numAttempts);

                    string changesetComments = string.Empty;
                    foreach (var set in changesets)
                    {
                        // A newline follows each comment, so two changesets "Fix" and "Tidy" give
                        // "Fix\r\nTidy\r\n" on Windows. The batch writer later flattens these
                        // newlines to spaces.
                        changesetComments += set.Comment + Environment.NewLine;
                    }
                    // The length is 0 only when no changesets came back, because each changeset
                    // adds at least a newline.
                    if (changesetComments.Length > 0)
                    {
                        environmentVariables.Add("TFB_CHANGESET_COMMENT", changesetComments);
                    }
                }
            }

            // Without a script, the values are saved for a later "call SetVars.bat"; with one,
            // they go straight into the script's environment.
            if (string.IsNullOrEmpty(this.Arguments.ScriptToRun))
            {
                WriteBatchFile(environmentVariables);
                WriteLine(ConsoleColor.Green, "Done. Time elapsed: " + timing.Elapsed);
            }
            else
            {
                if (!RunProgram(environmentVariables, this.Arguments.ScriptToRun, this.Arguments.IgnoreErrors))
                {
                    // With IgnoreErrors, a nonzero exit code still ends in Success.
                    if (this.Arguments.IgnoreErrors)
                    {
                        WriteLine("Ignoring exit code.");
                        return ExitCodes.Success;
                    }

                    WriteError("Script indicated an error (exit code != 0). Exiting.");
                    return ExitCodes.NothingSucceeded;
                }

                WriteLine(ConsoleColor.Green, "Done. Script executed successfully. Time elapsed: " + timing.Elapsed);
            }

            return ExitCodes.Success;
        }

        private void WriteBatchFile(Dictionary<string, string> envVars)
        {
            // The name is relative, so the file lands in the current working directory and
            // replaces any earlier copy there.
            const string fileName = "SetVars.bat";

            StringBuilder batchFile = new StringBuilder();
            foreach (KeyValuePair<string, string> env in envVars)
            {
                this.WriteLine("{0} = {1}", env.Key, env.Value);
                // A batch SET line holds a single line, so line breaks of any style become spaces.
                string value = Regex.Replace(env.Value ?? string.Empty, "\r\n|\r|\n", " ");
                // A caret goes before each of cmd's special characters, and percent signs are
                // doubled, so a&b (50%) is written as a^&b ^(50%%^).
                value = Regex.Replace(value, "[\\^&|<>()\"]", "^$0").Replace("%", "%%");
                batchFile.AppendFormat("SET {0}={1}{2}", env.Key, value, Environment.NewLine);
            }

            File.WriteAllText(fileName, batchFile.ToString());

            WriteLine(ConsoleColor.Cyan, "Written to file: " + fileName);
            WriteLine("Run \"call SetVars.bat\" from your script to get the environment variables.");
        }

        private bool RunProgram(Dictionary<string, string> envVars, string scriptToRun, bool ignoreErrors)
        {
            if (envVars == null)
            {
                throw new ArgumentNullException("envVars");
            }

            if (string.IsNullOrEmpty(scriptToRun))
            {
                throw new ArgumentNullException("scriptToRun");
            }

            string exe;
            string arguments;
            // The extension check ignores case, so ".CMD" runs through cmd.exe. Any unlisted
            // extension, such as ".py", falls to the PowerShell branch.
            switch (Path.GetExtension(scriptToRun).ToLower())
            {
                case ".bat":
                case ".cmd":
                    exe = "cmd.exe";
                    // /c runs the script and then exits. The quotes keep a path with spaces as one
                    // argument.
                    arguments = string.Format("/c \"{0}\"", scriptToRun);
                    break;

                default:
                    this.WriteLine("Unkown file extension. Will try to run using PowerShell.");
                    // C# does not allow falling through between cases, so goto case reuses the
                    // PowerShell setup for unknown extensions.
                    goto case ".ps1";

                case ".ps1":
                    exe = "powershell.exe";
                    // The path is quoted, so a path containing spaces stays one argument.
                    arguments = string.Format("-ExecutionPolicy RemoteSigned -NoProfile -NonInteractive -File \"{0}\"", scriptToRun);
                    break;
            }

            ProcessStartInfo startInfo = new ProcessStartInfo();
            // A new ProcessStartInfo starts with a copy of this process's environment, so the
            // script sees everything inherited plus these values.
            foreach (KeyValuePair<string, string> env in envVars)
            {
                this.WriteLine("{0} = {1}", env.Key, env.Value);
                // A variable already in the inherited environment, for example when the tool runs
                // nested inside another run, takes the new value.
                startInfo.EnvironmentVariables[env.Key] = env.Value;
            }

            startInfo.FileName = exe;
            startInfo.Arguments = arguments;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            // Redirecting the output streams requires UseShellExecute to be false.
            startInfo.UseShellExecute = false;

            this.WriteLine("Running: {0} {1}", startInfo.FileName, startInfo.Arguments);
            using (Process process = Process.Start(startInfo))
            {
                // Both streams are read while the script runs, so a full pipe cannot block it. The
                // script gets at most 30 seconds before it is killed.
                var output = process.StandardOutput.ReadToEndAsync();
                var errors = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(30000))
                {
                    process.Kill();
                }

                // Echoed lines are tagged with the interpreter name, for example "[cmd.exe] Build
                // ok".
                string prefix = Path.GetFileName(exe);

                string line;

                // echo stdout
                using (StringReader reader = new StringReader(output.Result))
                {
                    this.WriteLine();
                    // Stdout is echoed only after the process has finished or been killed, not
                    // live.
                    while (null != (line = reader.ReadLine()))
                    {
                        this.WriteLine("[{0}] {1}", prefix, line);
                    }
                    Write(line);
                }

                // echo stderr
                using (StringReader reader = new StringReader(errors.Result))
                {
                    this.WriteLine();
                    while (null != (line = reader.ReadLine()))
                    {
                        // Stderr lines are printed as errors unless errors are ignored. Either way
                        // they leave the result alone, which depends only on the exit code.
                        if (ignoreErrors)
                        {
                            this.WriteLine("[{0}] {1}", prefix, line);
                        }
                        else
                        {
                            this.WriteError("[{0}] {1}", prefix, line);
                        }
                    }
                    Write(line);
                }

                this.WriteLine("Exit Code = {0}", process.ExitCode);
                // Only exit code 0 counts as success.
                return process.ExitCode == 0;
            }
        }

        /// <summary>
        /// Polls the server for changesets linked to the build, because they may appear only some
        /// seconds after the build starts. Each attempt refetches the build through the ref
        /// parameter, so the caller keeps the newest copy. The loop stops at the first non-empty
        /// list or at the retry limit, and returns the last result.
        /// </summary>
        static List<IChangesetSummary> QueryAssociatedChangesets(
            string tfBuildBuildUri,
            IBuildServer teamBuild,
            ref IBuildDetail build,
            out int numAttempts)
        {
            List<IChangesetSummary> result = null;

            numAttempts = 0;
            int maxRetries = 6;
            int secDelayBetweenRetries = 5; // exponential? nah, linear is simpler to guess total

            // Builds triggered by check-ins or shelvesets get 12 tries instead of 6, so up to
            // about 60 rather than 30 seconds of waiting.
            if ((build.Reason == BuildReason.IndividualCI) || (build.Reason == BuildReason.BatchedCI) ||
               (build.Reason == BuildReason.CheckInShelveset))
            {
                maxRetries = 12;
            }

            while (numAttempts < maxRetries)
            {
                ++numAttempts;
                build = teamBuild.GetBuild(new Uri(tfBuildBuildUri));
                result = build.GetAssociatedChangesets();
                if ((result != null) && (result.Count > 0))
                {
                    break;
                }

                // A sleep also follows the last failed attempt, so a build without changesets
                // always costs the full wait.
                Thread.Sleep(1000 * secDelayBetweenRetries); // 5 = 5s => max. 1 min. until we're done
            }

            return result;
        }

        /// <summary>
        /// Sums block and line counts over every completed coverage result for the build and
        /// returns whole-number percentages. Incomplete results are skipped with a note.
        /// </summary>
        private void GetTotalCodeCoveragePercentageForBuild(
            TfsTeamProjectCollection tpc,
            Uri tfBuildBuildUri,
            out int percentageBlocksCovered,
            out int percentageLinesCovered)
        {
            IBuildServer buildServer = tpc.GetService<IBuildServer>();

            // Get the test management service
            ITestManagementService testMgtService = tpc.GetService<ITestManagementService>();

            // Get the build we are producing coverage for - for a given URI
            IBuildDetail build = buildServer.GetBuild(tfBuildBuildUri);

            // Get the test management team project for the build
            ITestManagementTeamProject testMgtTeamProject = testMgtService.GetTeamProject(build.TeamProject);

            // Get the coverage analysis manager
            ICoverageAnalysisManager covMgr = testMgtTeamProject.CoverageAnalysisManager;

            // Get the coverage from the build number
            IBuildCoverage[] coverages = covMgr.QueryBuildCoverage(build.Uri.ToString(), CoverageQueryFlags.Modules);
            if (coverages != null)
            {
                int blocksCovered = 0;
                int linesCovered = 0;
                int totalBlocks = 0;
                int totalLines = 0;

                foreach (IBuildCoverage coverage in coverages)
                {
                    if (coverage.State == CoverageState.Completed)
                    {
                        foreach (IModuleCoverage module in coverage.Modules)
                        {
                            blocksCovered += module.Statistics.BlocksCovered;
                            linesCovered += module.Statistics.LinesCovered;

                            totalBlocks += module.Statistics.BlocksCovered + module.Statistics.BlocksNotCovered;
                            // Partly covered lines count toward the total but not as covered: 30
                            // covered, 5 not covered and 5 partial give 30 of 40, which is 75
                            // percent.
                            totalLines += module.Statistics.LinesCovered + module.Statistics.LinesNotCovered + module.Statistics.LinesPartiallyCovered;
                        }
                    }
                    else
                    {
                        WriteLine(ConsoleColor.DarkGray, "Note: Code Coverage data was not yet completed, so the value will be 0.");
                    }
                }

                // Both totals must be positive, which keeps the divisions below from dividing by
                // zero. Otherwise both percentages fall to 0.
                if ((totalBlocks > 0) && (totalLines > 0))
                {
                    // Decimal division followed by an int cast truncates: 37 of 40 blocks is 92.5,
                    // reported as 92.
                    percentageBlocksCovered = (int)((decimal)blocksCovered / totalBlocks * 100);
                    percentageLinesCovered = (int)((decimal)linesCovered / totalLines * 100);
                    return;
                }
            }

            percentageBlocksCovered = 0;
            percentageLinesCovered = 0;
        }

        static void Main(string[] args)
        {
            new Program().Run();
        }
    }
}
