#define SERVER2013
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using ConsoleLibrary;
using InternalLibrary;
using Microsoft.TeamFoundation.Build.Client;
using Microsoft.TeamFoundation.Client;


namespace TfbNuGet
{
    public class TfbNuGetArgs : ArgumentsBase
    {
#if SERVER2013
		[Parameter("URL of Team Project Collection.", ParameterName = "Collection", Alias = "c", ValueName = "<URL>",
			Required = false, ExampleUsage = "e.g. http://servername:8080/tfs/collection", Hidden = true)]
		public Uri CollectionUrl;
#endif

        [Parameter("URL to NuGet server.", ParameterName = "server", Alias = "s", ValueName = "<url>",
            Required = false, ExampleUsage = "e.g. http://mynugetserver")]
        public Uri NuGetServerUrl;

        [Parameter("NuGet API Key used to publish.", ParameterName = "key", Alias = "k",
            Required = false, ExampleUsage = "e.g. MYSECRETKEY")]
        public string NuGetServerApiKey;

        [Parameter("Specify to override the <copyright> tag.", ParameterName = "copyright",
            Required = false, ExampleUsage = "Hint: use $(Year) for the current year.")]
        public string Copyright;

        [Parameter("Specify to override the <version> tag.", ParameterName = "version",
            Required = false, ExampleUsage = "Hint: use $(Year) for the current year.", Hidden = true)]
        public string Version;

        [Parameter("Specify to override the <id> tag.", ParameterName = "id",
            Required = false, ExampleUsage = "Hint: use $(Filename) for name of .nuspec file.", Hidden = true)]
        public string PackageID;

        [Parameter("Specify to override the <title> tag.", ParameterName = "title",
            Required = false, ExampleUsage = "Hint: use $(Filename) for name of .nuspec file.", Hidden = true)]
        public string Title;

        [Parameter("Specify a prerelease version tag.", ParameterName = "prerelease",
            Required = false, ExampleUsage = "Example: 1.1.1-prerelease0001", Hidden=true)]
        public string PrereleaseTag;

        [Parameter("URL to symbol server.", ParameterName = "SymbolServer",
            Required = false, Hidden=true)]
        public Uri SymbolServerUrl;

        [Parameter("If set, writes changeset comment to release notes.", ParameterName = "ReleaseNotes",
            Required = false, Hidden=true)]
        public bool WriteReleaseNotes;

        [Parameter("Shows depricated warning.", ParameterName = "cr",
            Required = false, Hidden = true)]
        public string DepricatedAliasCr;

        [Parameter("If set, fails if more than one .nuspec file found.", ParameterName = "FailIfMoreThanOneFileFound",
            Required = false, Hidden=true)]
        public bool FailIfMoreThanOneFileFound = true;

        [Parameter("Excludes the specified paths when looking for .nuspec files.", ParameterName = "Exclude",
            Required = false, Hidden = true)]
        public string Exclude = @"\packages\";
    }

    class TfbNuGetApplication : TfsBuildTool<TfbNuGetArgs>
    {
        string changeComment;

        protected override ExitCodes OnExecute()
        {
            if (!string.IsNullOrEmpty(Arguments.DepricatedAliasCr))
            {
                WriteWarning("/cr was depricated. Please use /copyright instead.");
                return ExitCodes.NothingSucceeded;
            }

            Uri nugetServerUrl = Arguments.NuGetServerUrl;
            string nugetServerApiKey = Arguments.NuGetServerApiKey;

            Uri symbolServerUrl = Arguments.SymbolServerUrl;

            // TF_BUILD_COLLECTIONURI=http://servername:8080/tfs/DefaultCollection/
            var tfBuildCollectionUri = Arguments.CollectionUrl;

            if (tfBuildCollectionUri == null)
            {
                var receivedCollectionUrl = Environment.GetEnvironmentVariable("TF_BUILD_COLLECTIONURI");
                if (string.IsNullOrEmpty(receivedCollectionUrl))
                {
                    WriteError("TF_BUILD_COLLECTIONURI environment variable is missing.");
                    WriteError("Please make sure TFS 2013 Update 2 is installed or use /collection:<URL> parameter.");
                    return ExitCodes.NothingSucceeded;
                }
                tfBuildCollectionUri = new Uri(receivedCollectionUrl);
            }

            // TF_BUILD_BUILDURI=vstfs:///Build/Build/1476
            var tfBuildBuildUri = Environment.GetEnvironmentVariable("TF_BUILD_BUILDURI");

            if (string.IsNullOrEmpty(tfBuildBuildUri))
            {
                WriteError("TF_BUILD_BUILDURI environment variable is missing.");
                return ExitCodes.NothingSucceeded;
            }

            // TF_BUILD_BUILDNUMBER=BuildToNuGet_20140625.6
            var tfBuildBuildNumber = Environment.GetEnvironmentVariable("TF_BUILD_BUILDNUMBER");

            // TF_BUILD_SOURCESDIRECTORY=C:\Build2\s
            var tfBuildSourcesDirectory = Environment.GetEnvironmentVariable("TF_BUILD_SOURCESDIRECTORY");

            // TF_BUILD_BINARIESDIRECTORY=C:\Build2\a
            var tfBuildBinariesDirectory = Environment.GetEnvironmentVariable("TF_BUILD_BINARIESDIRECTORY");

            if (string.IsNullOrEmpty(tfBuildBuildNumber))
            {
                WriteError("TF_BUILD_BUILDNUMBER environment variable is missing.");
                return ExitCodes.NothingSucceeded;
            }
            
            if (string.IsNullOrEmpty(tfBuildSourcesDirectory))
            {
                WriteError("TF_BUILD_SOURCESDIRECTORY environment variable is missing.");
                return ExitCodes.NothingSucceeded;
            }

            if (!Directory.Exists(tfBuildSourcesDirectory))
            {
                WriteError("Source Directory does not exist: " + tfBuildSourcesDirectory);
                return ExitCodes.NothingSucceeded;
            }

            if (string.IsNullOrEmpty(tfBuildBinariesDirectory))
            {
                WriteError("TF_BUILD_BINARIESDIRECTORY environment variable is missing.");
                return ExitCodes.NothingSucceeded;
            }

            if (!Directory.Exists(tfBuildBinariesDirectory))
            {
                WriteError("Binaries Directory does not exist: " + tfBuildBinariesDirectory);
                return ExitCodes.NothingSucceeded;
            }

            if (nugetServerUrl == null && string.IsNullOrEmpty(nugetServerApiKey))
            {
                WriteLine("The resulting packages will not be published.");
                WriteLine("To publish, please specify NuGet server and the API Key as two separate parameters.");
            }
            else if (nugetServerUrl == null || string.IsNullOrEmpty(nugetServerApiKey))
            {
                WriteWarning("Please specify both the NuGet server URL and the API Key.");
                return ExitCodes.NothingSucceeded;
            }

            Stopwatch sw = new Stopwatch();
            sw.Start();

            Version version = ExtractVersionNumberFromString(tfBuildBuildNumber);

            if (version == null)
            {
                return ExitCodes.NothingSucceeded;
            }
            WriteLine("Extracted version: " + version.ToString());

            string prereleaseTag = Arguments.PrereleaseTag;
            string versionString = version.ToString();

            if (string.IsNullOrEmpty(prereleaseTag))
            {
                versionString = version.ToString();
            }
            else
            {
                versionString = CreatePrereleaseVersionString(version, prereleaseTag);
                Console.WriteLine("Added prerelease tag. Now version is: " + versionString);
            }

            string nuGetExePath = GetNuGetExePath(tfBuildSourcesDirectory);
            if (nuGetExePath == null)
            {
                WriteError("Could not find NuGet.exe");
                return ExitCodes.NothingSucceeded;
            }

            Console.WriteLine("NuGet.exe found in: " + nuGetExePath);

            string[] nuSpecFiles = Directory.GetFiles(tfBuildSourcesDirectory, "*.nuspec", SearchOption.AllDirectories);

            // Exclude specific directories from being multiply packed or leading to side effects like raising the build number
            IEnumerable<string> excludedFiles = nuSpecFiles.Where(f => f.ToLower().Contains(Arguments.Exclude)).ToList();
            var numExcludedFiles = excludedFiles.Count();

            if (numExcludedFiles == 0)
            {
                WriteLine("Found {0:N0} NuSpec {1}. No excludes.", nuSpecFiles.Length, Pluralize(nuSpecFiles.Length, "file", "files"));
            }
            else
            {
                WriteLine("Found {0:N0} NuSpec {1}. {2} excluded.", nuSpecFiles.Length, Pluralize(nuSpecFiles.Length, "file", "files"), numExcludedFiles);
            }

            nuSpecFiles = nuSpecFiles.Except(excludedFiles).ToArray();

            if (nuSpecFiles.Length == 0)
            {    
                WriteWarning("No files were updated.");
                return ExitCodes.NothingSucceeded;
            }

            if (nuSpecFiles.Length > 1 && Arguments.FailIfMoreThanOneFileFound)
            {
                WriteWarning("More than one .nuspec file was found.");
                return ExitCodes.NothingSucceeded;
            }

            if (Arguments.WriteReleaseNotes)
            {
                changeComment = this.GetLastChangeComment(
                    tfBuildCollectionUri,
                    tfBuildBuildUri);
            }

            int fileCounter = 0;

            foreach (string nuSpecFile in nuSpecFiles)
            {
                fileCounter++;
                WriteLine("BEGIN file {1} of {2}: {0}", nuSpecFile, fileCounter, nuSpecFiles.Length);

                string nuGetTargetProject = nuSpecFile;

                string versionToUpdate = versionString;

                // when .csproj file is present, don't override version by default
                string projFile = Path.ChangeExtension(nuSpecFile, "csproj");

                if (File.Exists(projFile))
                {
                    nuGetTargetProject = projFile;
                    versionToUpdate = string.Empty;
                    WriteLine("Found .csproj file: {0}. Will not set <version> by default.", projFile);
                }

                projFile = Path.ChangeExtension(nuSpecFile, "vbproj");

                if (File.Exists(projFile))
                {
                    nuGetTargetProject = projFile;
                    versionToUpdate = string.Empty;
                    WriteLine("Found .vbproj file: {0}. Will not set <version> by default.", projFile);
                }

                if (string.IsNullOrEmpty(versionToUpdate) && !string.IsNullOrEmpty(Arguments.Version))
                {
                    versionToUpdate = Arguments.Version;
                    Console.WriteLine("Will override <version> with " + Arguments.Version);
                }

                UpdateNuSpecFile(nuSpecFile, versionToUpdate, this.Arguments.Copyright, this.Arguments.Title, this.Arguments.PackageID);

                if (!RunNuGetPack(nuGetExePath, nuGetTargetProject, tfBuildBinariesDirectory, Arguments.Verbose, symbolServerUrl == null))
                {
                    WriteError("Error after running nuget.exe pack. Exiting.");
                    return ExitCodes.NothingSucceeded; 
                }

                WriteLine("END: " + nuSpecFile);
            }

            // Only publish if the arguments are set
            if (nugetServerUrl != null && !string.IsNullOrEmpty(nugetServerApiKey))
            {
                foreach (string nuPkgFile in Directory.GetFiles(tfBuildBinariesDirectory, "*.nupkg", SearchOption.AllDirectories))
                {
                    Uri currentTargetServer;
                    if (nuPkgFile.EndsWith("symbols.nupkg", StringComparison.InvariantCultureIgnoreCase))
                    {
                        currentTargetServer = symbolServerUrl;
                    }
                    else
                    {
                        currentTargetServer = nugetServerUrl;
                    }

                    if(!RunNuGetPublish(nuGetExePath, nuPkgFile, currentTargetServer, nugetServerApiKey, Arguments.Verbose))
                    {
                        WriteError("Error running nuget.exe publish. Exiting.");
                        return ExitCodes.NothingSucceeded;
                    }

                    WriteLine("Published: " + nuPkgFile);
                }

                WriteLine("Done. {0:N0} {2} published. Time elapsed: {1}", nuSpecFiles.Length, sw.Elapsed, Pluralize(nuSpecFiles.Length, "file", "files"));
            }
            else
            {
                WriteLine("WARNING: Skipped publishing as no server/API key were specified.");
                WriteLine("Done. {0:N0} {2} packed. Time elapsed: {1}", nuSpecFiles.Length, sw.Elapsed, Pluralize(nuSpecFiles.Length, "file", "files"));
            }

            return ExitCodes.Success;
        }

        string GetLastChangeComment(Uri tfBuildCollectionUri, string tfBuildBuildUri)
        {
            using (var tfsConnection = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(tfBuildCollectionUri))
            {
                tfsConnection.EnsureAuthenticated();
                WriteLine("Connected to {0} as {1}.", tfsConnection.Name,
                    tfsConnection.AuthorizedIdentity.DisplayName);
                WriteLine();

                var teamBuild = tfsConnection.GetService<IBuildServer>();

                var build = teamBuild.GetBuild(new Uri(tfBuildBuildUri));

                int numAttempts;

                var associatedChangesets = QueryAssociatedChangesets(
                    tfBuildBuildUri,
                    teamBuild,
                    ref build,
                    out numAttempts);

                WriteVerbose("QueryAssociatedChangesets: Found {0} after {1} attempts", associatedChangesets.Count, numAttempts);

                string collectedComment = string.Empty;

                foreach (var item in associatedChangesets)
                {
                    collectedComment += item.Comment + Environment.NewLine;
                }

                return collectedComment;
            }
        }

        private static List<IChangesetSummary> QueryAssociatedChangesets(
            string tfBuildBuildUri,
            IBuildServer teamBuild,
            ref IBuildDetail build,
            out int numAttempts)
        {
            List<IChangesetSummary> associatedChangesets = null;
            numAttempts = 0;

            int maxAttempts = 6; // 30 seconds (every 5 seconds)
            int intervalInSeconds = 5;

            // we are more patient if the build was triggered automatically
            switch (build.Reason)
            {
                case BuildReason.IndividualCI:
                case BuildReason.BatchedCI:
                case BuildReason.CheckInShelveset:
                    maxAttempts = 12; // 60 seconds (every 5 seconds)
                    break;
            }

            while (numAttempts < maxAttempts)
            {
                numAttempts++;
                build = teamBuild.GetBuild(new Uri(tfBuildBuildUri));
                associatedChangesets = InformationNodeConverters.GetAssociatedChangesets(build);
                if ((associatedChangesets != null) && (associatedChangesets.Count > 0))
                {
                    break;
                }

                Thread.Sleep(1000 * intervalInSeconds);
            }

            return associatedChangesets;
        }

        internal string CreatePrereleaseVersionString(Version version, string prereleaseTag)
        {
            return string.Format("{0}-{1}{2}", version.ToString(3), prereleaseTag, version.Revision.ToString("D4"));
        }

        void UpdateNuSpecFile(string nuSpecFile, string newVersion, string newCopyright, string newTitle, string newID)
        {
            if (FileHelpers.IsReadOnly(nuSpecFile))
            {
                FileHelpers.RemoveReadOnlyFlag(nuSpecFile);
                WriteLine("Made writable: " + nuSpecFile);
            }

            XmlDocument doc = new XmlDocument();
            doc.Load(nuSpecFile);

            if (!string.IsNullOrEmpty(newVersion))
            {
                XmlNode versionNode = doc.SelectSingleNode("package/metadata/version");
                if (versionNode == null)
                {
                    throw new ApplicationException("<version> Tag missing in .nuspec file");
                }

                WriteLine("Current <version> is: " + versionNode.InnerText);
                versionNode.InnerText = newVersion;
                WriteLine("New <version> is: " + versionNode.InnerText);
            }

            string fileName = Path.GetFileNameWithoutExtension(nuSpecFile);

            if (!String.IsNullOrEmpty(newCopyright))
            {
                UpdateTagInNuSpec(doc, fileName, "copyright", newCopyright, true);
            }

            if (!String.IsNullOrEmpty(newTitle))
            {
                UpdateTagInNuSpec(doc, fileName, "title", newTitle, true);
            }

            if (!string.IsNullOrEmpty(newID))
            {
                UpdateTagInNuSpec(doc, fileName, "id", newID, false);
            }

            if (!String.IsNullOrEmpty(changeComment))
            {
                UpdateTagInNuSpec(doc, fileName, "releaseNotes", changeComment, false);
            }

            doc.Save(nuSpecFile);

            WriteLine("Updated: " + nuSpecFile);
        }

        void UpdateTagInNuSpec(XmlDocument doc, string fileName, string tagName, string newValue, bool ignoreIfNotFound)
        {
            if (doc == null)
            {
                throw new ArgumentNullException("doc");
            }
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName");
            }
            if (string.IsNullOrEmpty(tagName))
            {
                throw new ArgumentNullException("tagName");
            }
            if (string.IsNullOrEmpty(newValue))
            {
                throw new ArgumentNullException("newValue");
            }

            XmlNode node = doc.SelectSingleNode("package/metadata/" + tagName);

            if (node != null)
            {
                WriteLine("  Current <{0}> is: {1}", tagName, node.InnerText);
                newValue = newValue.Replace("$(Year)", DateTime.Today.Year.ToString());
                newValue = newValue.Replace("$(Filename)", fileName);
                newValue = newValue.Replace("$(Value)", node.InnerText);
                node.InnerText = newValue;
                WriteLine("  New <{0}> is: {1}", tagName, node.InnerText);
            }
            else
            {
                if (ignoreIfNotFound)
                {
                    WriteVerbose("  <{0}> tag was not found", tagName);
                }
                else
                {
                    WriteError("  <{0}> tag was not found", tagName);
                    throw new ApplicationException(String.Format("  <{0}> tag was not found", tagName));
                }
            }
        }

        bool RunNuGetPack(string nuGetExePath, string nuSpecOrProjFile, string binariesDirectory, bool verbose, bool doNotCreateSymbols)
        {
            string arguments = string.Format("pack {0} -BasePath {1} -OutputDirectory {1} -Prop OutputPath={1} -NonInteractive",
                QuoteArgument(nuSpecOrProjFile), QuoteArgument(binariesDirectory));

            if (!doNotCreateSymbols)
            {
                arguments = arguments + " -Symbols";
            }

            if (verbose)
            {
                arguments = arguments + " -Verbosity detailed";
                WriteLine("Running {0} {1}", nuGetExePath, arguments);
            }

            return RunExternalTool(nuGetExePath, arguments, true);
        }

        bool RunNuGetPublish(string nuGetExePath, string nuPkgFile, Uri nuGetServerUrl, string nugetServerApiKey, bool verbose)
        {
            string quotedApiKey = QuoteArgument(nugetServerApiKey);
            string arguments = string.Format("push {0} {1} -source {2} -NonInteractive",
                QuoteArgument(nuPkgFile), quotedApiKey, QuoteArgument(Convert.ToString(nuGetServerUrl)));

            if (verbose)
            {
                arguments = arguments + " -Verbosity detailed";
                WriteLine("Running {0} {1}", nuGetExePath, arguments.Replace(quotedApiKey, "<API key>"));
            }

            return RunExternalTool(nuGetExePath, arguments, true); 
        }

        static string QuoteArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "\"\"";
            }

            string escaped = value.Replace("\"", "\\\"");
            if (escaped.EndsWith("\\"))
            {
                escaped = escaped + "\\";
            }

            return "\"" + escaped + "\"";
        }

        bool RunExternalTool(string fileName, string arguments, bool ignoreBlankLines)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName");
            }
            if (string.IsNullOrEmpty(arguments))
            {
                throw new ArgumentNullException("arguments");
            }

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = fileName;
            startInfo.Arguments = arguments;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.UseShellExecute = false;
            using (Process process = Process.Start(startInfo))
            {
                // Both streams are read while the tool runs, so a full pipe cannot block it.
                var output = process.StandardOutput.ReadToEndAsync();
                var errors = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(30000))
                {
                    process.Kill();
                }

                var fileNameWithoutPath = Path.GetFileName(fileName);

                using (StringReader streamReader = new StringReader(output.Result))
                {
                    WriteLine();
                    string line;
                    while (true)
                    {
                        line = streamReader.ReadLine();
                        if (line == null)
                        {
                            break;
                        }

                        if (!ignoreBlankLines || !string.IsNullOrWhiteSpace(line))
                        {
                            WriteLine("[{0}] {1}", fileNameWithoutPath, line);
                        }
                    }
                    Write(line);
                }

                using (StringReader streamReader = new StringReader(errors.Result))
                {
                    WriteLine();
                    string line;
                    while (true)
                    {
                        line = streamReader.ReadLine();
                        if (line == null)
                        {
                            break;
                        }
                        WriteError("[{0}] {1}", fileNameWithoutPath, line);
                    }
                    Write(line);
                }

                return process.ExitCode == 0;
            }
        }

        Version ExtractVersionNumberFromString(string input)
        {
            var pattern = @"\d+\.\d+\.\d+\.\d+";
            MatchCollection matches = Regex.Matches(input, pattern);
            switch (matches.Count)
            {
                case 0:
                    WriteError("Could not find a version number in TF_BUILD_BUILDNUMBER.");
                    break;
                case 1:
                    return Version.Parse(matches[0].Value);
                default:
                    WriteError("Found more than once version number in TF_BUILD_BUILDNUMBER.");
                    break;
            }

            WriteError("Hint: Change the \"Build Number Format\" setting in your build definition to include a version number.");
            WriteError("Example: $(BuildDefinitionName)_$(Year:yyyy).$(Month).$(DayOfMonth)$(Rev:.r)");
            return null;
        }

        private string GetNuGetExePath(string searchPath)
        {
            var nuGetInSolutionFolder = @".nuget\nuget.exe";
            if (File.Exists(nuGetInSolutionFolder))
            {
                return nuGetInSolutionFolder;
            }

            string tfbNuGetDir = Path.GetDirectoryName(ExeName);
            var nuGetBesideTool = Path.Combine(tfbNuGetDir, "nuget.exe");
            if (File.Exists(nuGetBesideTool))
            {
                return nuGetBesideTool;
            }

            var candidates = Directory.GetFiles(searchPath, "nuget.exe", SearchOption.AllDirectories);
            if (candidates.Length > 0)
            {
                return candidates[0];
            }

            return null;
        }

        static void Main(string[] args)
        {
            new TfbNuGetApplication().Run();
        }

        static string Pluralize(int amount, string single, string plural)
        {
            return (amount == 1) ? single : plural;
        }
    }

    internal static class FileHelpers
    {
        internal static bool IsReadOnly(string path)
        {
            var attributes = File.GetAttributes(path);
            return ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly);
        }

        internal static void RemoveReadOnlyFlag(string path)
        {
            File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
        }
    }
}
