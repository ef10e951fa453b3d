using BaseLibrary;
using ConsoleLibrary;
using InternalLibrary;
using Microsoft.TeamFoundation.Build.Client;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace TfbSetVersion
{
    /// <summary>
    /// TfbSetVersion Application class
    /// </summary>
    /// <remarks>This class inherits from TfsBuildTool.
    /// See <see cref="TfsBuildTool{T}"/>.</remarks>
    internal class TfbSetVersionApplication : TfsBuildTool<TfbSetVersionArguments>
    {
        /// <summary>
        /// Called to execute the application
        /// </summary>
        /// <returns>
        /// <see cref="ExitCodes.Success"/> if sucessful; otherwise, <see cref="ExitCodes.NothingSucceeded"/>
        /// </returns>
        protected override ExitCodes OnExecute()
        {
            // these parameters are only here to show a friendly message to those upgrading existing workflows
            #region Depricated
            if (!string.IsNullOrEmpty(Arguments.DepricatedAliasC))
            {
                WriteWarning(@"/c was depricated. Please use /company instead.");
                return ExitCodes.NothingSucceeded;
            }

            if (!string.IsNullOrEmpty(Arguments.DepricatedAliasCr))
            {
                WriteWarning(@"/cr was depricated. Please use /copyright instead.");
                return ExitCodes.NothingSucceeded;
            }

            if (!string.IsNullOrEmpty(Arguments.DepricatedAliasCu))
            {
                WriteWarning(@"/cu was depricated. Please use /culture instead.");
                return ExitCodes.NothingSucceeded;
            }

            if (!string.IsNullOrEmpty(Arguments.DepricatedAliasV))
            {
                WriteWarning(@"/v was depricated. Please use /version instead.");
                return ExitCodes.NothingSucceeded;
            }

            if (!string.IsNullOrEmpty(Arguments.DepricatedAliasFv))
            {
                WriteWarning(@"/fv was depricated. Please use /filever instead.");
                return ExitCodes.NothingSucceeded;
            }

            if (!string.IsNullOrEmpty(Arguments.DepricatedAliasIv))
            {
                WriteWarning(@"/iv was depricated. Please use /infover instead.");
                return ExitCodes.NothingSucceeded;
            }

            if (!string.IsNullOrEmpty(Arguments.DepricatedAliasCfg))
            {
                WriteWarning(@"/cfg was depricated. Please use /configuration instead.");
                return ExitCodes.NothingSucceeded;
            }
            #endregion

            // Check build environment variables
            #region TFS Environment Variables
            var tfsCollectionUrl = Arguments.CollectionUrl;
            // An explicit /collection argument takes precedence over the build agent's environment
            // variable.
            if (tfsCollectionUrl == null)
            {
                var tfCollectionUrlStr = Environment.GetEnvironmentVariable("TF_BUILD_COLLECTIONURI");
                if (string.IsNullOrEmpty(tfCollectionUrlStr))
                {
                    WriteError("TF_BUILD_COLLECTIONURI environment variable is missing.");
                    WriteError("Please make sure TFS 2013 Update 2 is installed or use /collection:<URL> parameter.");
                    return ExitCodes.NothingSucceeded;
                }

                // Throws UriFormatException if the variable holds a value that is not a valid URI.
                tfsCollectionUrl = new Uri(tfCollectionUrlStr);
            }

            var tfBuildNumber = Environment.GetEnvironmentVariable("TF_BUILD_BUILDNUMBER");
            if (string.IsNullOrEmpty(tfBuildNumber))
            {
                WriteError("TF_BUILD_BUILDNUMBER environment variable is missing.");
                return ExitCodes.NothingSucceeded;
            }

            var tfBuildSourcesDirectory = Environment.GetEnvironmentVariable("TF_BUILD_SOURCESDIRECTORY");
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

            var tfBuildBinariesDirectory = Environment.GetEnvironmentVariable("TF_BUILD_BINARIESDIRECTORY");
            if (string.IsNullOrEmpty(tfBuildBinariesDirectory))
            {
                WriteError("TF_BUILD_BINARIESDIRECTORY environment variable is missing.");
                return ExitCodes.NothingSucceeded;
            }

            // Missing binaries folder is created, not treated as an error, because version.txt is
            // written there later.
            if (!Directory.Exists(tfBuildBinariesDirectory))
            {
                WriteLine("Binaries directory does not exist: {0}", tfBuildBinariesDirectory);
                Directory.CreateDirectory(tfBuildBinariesDirectory);
                WriteLine("Binaries directory created.");
            }

            var tfBuildUri = Environment.GetEnvironmentVariable("TF_BUILD_BUILDURI");
            if (string.IsNullOrEmpty(tfBuildUri))
            {
                WriteError("TF_BUILD_BUILDURI environment variable is missing.");
                return ExitCodes.NothingSucceeded;
            }

            var tfBuildBuildDefinitionName = Environment.GetEnvironmentVariable("TF_BUILD_BUILDDEFINITIONNAME");
            if (string.IsNullOrEmpty(tfBuildBuildDefinitionName))
            {
                WriteError("TF_BUILD_BUILDDEFINITIONNAME environment variable is missing.");
                return ExitCodes.NothingSucceeded;
            }
            #endregion

            // Find Version
            #region Version Number Discovery
            var numberList = ExtractVersionNumberFromString(tfBuildNumber);
            // ExtractVersionNumberFromString never returns null, so the Add inside this branch
            // works on the empty list it returned.
            if (numberList == null || numberList.Count == 0)
            {
                // Check if build is using the default build number format
                if (IsUsingDefaultBuildNumberFormat(tfBuildNumber, tfBuildBuildDefinitionName))
                {
                    WriteLine("No version number was found in TF_BUILD_BUILDNUMBER, assuming default number format.");
                    // For example, QA_Build_20131023.2 becomes 2013.10.23.2. The revision is the
                    // text after the last dot.
                    numberList.Add(GenerateVersionFromBuildNumber(tfBuildNumber));
                }
                else
                {
                    WriteError("Could not find a version number in TF_BUILD_BUILDNUMBER. Aborting.");
                    WriteError("Hint: Change the \"Build Number Format\" setting in your build definition to include a version number.");
                    WriteError(@"Example: $(BuildDefinitionName)_$(Year:yyyy).$(Month).$(DayOfMonth)$(Rev:.r)");
                    return ExitCodes.NothingSucceeded;
                }
            }
            else if (numberList.Count > 1)
            {
                WriteError("Found more than one version number in TF_BUILD_BUILDNUMBER. Aborting.");
                return ExitCodes.NothingSucceeded;
            }
            #endregion

            // Set a version
            #region Extract version
            var version = numberList[0];
            WriteLine("Extracted version: " + version.ToString());
            #endregion

            // Searching files
            #region Find Assembly Info Files
            var watch = new Stopwatch();
            watch.Start();
            // The search order of files decides fileList[0], which is the only file used to detect
            // the branch below.
            var fileList = DirectoryEx.GetFiles(tfBuildSourcesDirectory, Arguments.SearchPattern, true);
            WriteLine("Found {0:N0} Assembly Info {1}.", fileList.Length, fileList.Length == 1 ? "file" : "files");
            if (fileList.Length == 0)
            {
                WriteLine();
                WriteWarning("No files were updated.");
                return ExitCodes.NothingSucceeded;
            }
            #endregion

            // Replace attributes
            #region Initialize Defaults
            var sourceGetVersion = GetSourceGetVersion(tfsCollectionUrl, tfBuildUri);
            // The branch comes from the first file found only. Every file gets the same $(Branch)
            // value.
            var branch = GetBranchFromFilename(tfsCollectionUrl, tfBuildSourcesDirectory, fileList[0]);

            // Add Variables
            _variables = new Dictionary<string, string>();
            // Dictionary.Add throws on a duplicate key, so each token may be listed once.
            _variables.Add("$(Year)", DateTime.Today.Year.ToString());
            _variables.Add("$(Today)", DateTime.Today.ToShortDateString());
            _variables.Add("$(Version)", version.ToString());
            _variables.Add("$(Major)", version.Major.ToString());
            _variables.Add("$(Minor)", version.Minor.ToString());
            _variables.Add("$(Build)", version.Build.ToString());
            _variables.Add("$(Rev)", version.Revision.ToString());
            // A null Company stores a null value. String.Replace with a null value removes the
            // token instead of throwing.
            _variables.Add("$(Company)", Arguments.AssemblyCompany);
            _variables.Add("$(Source)", sourceGetVersion);
            if (!String.IsNullOrEmpty(branch))
            {
                // When no branch is found, $(Branch) is not registered, and any $(Branch) in a
                // value stays as literal text.
                _variables.Add("$(Branch)", branch);
            }
            #endregion

            foreach (var filename in fileList)
            {
                // Unlock file if locked as Read-Only
                if (FileHelpers.IsReadOnly(filename))
                {
                    // TFVC workspaces leave files read-only, so File.WriteAllText would throw
                    // without this step.
                    FileHelpers.RemoveReadOnlyFlag(filename);
                    WriteLine(ConsoleColor.DarkGray, "Made writable: " + filename);
                }

                // Load file
                var content = File.ReadAllText(filename);
                // Any extension other than .cs, including .vb, gets the Visual Basic <Assembly:
                // ...> syntax.
                var isCSharpFile = string.Compare(Path.GetExtension(filename), ".cs", true) == 0;

                // Set defaults
                content = ReplaceOrAddAttribute(content, isCSharpFile, "AssemblyVersion", Arguments.AssemblyVersion);
                content = ReplaceOrAddAttribute(content, isCSharpFile, "AssemblyFileVersion", Arguments.AssemblyFileVersion);
                content = ReplaceOrAddAttribute(content, isCSharpFile, "AssemblyDescription", Arguments.AssemblyDescription);
                content = ReplaceOrAddAttribute(content, isCSharpFile, "AssemblyInformationalVersion", Arguments.AssemblyInformationalVersion);

                // Set assembly info values
                content = ReplaceOrAddAttribute(content, isCSharpFile, "AssemblyTitle", Arguments.AssemblyTitle);
                content = ReplaceOrAddAttribute(content, isCSharpFile, "AssemblyProduct", Arguments.AssemblyProduct);
                content = ReplaceOrAddAttribute(content, isCSharpFile, "AssemblyTrademark", Arguments.AssemblyTrademark);
                content = ReplaceOrAddAttribute(content, isCSharpFile, "AssemblyCompany", Arguments.AssemblyCompany);
                content = ReplaceOrAddAttribute(content, isCSharpFile, "AssemblyCopyright", Arguments.AssemblyCopyright);
                content = ReplaceOrAddAttribute(content, isCSharpFile, "AssemblyConfiguration", Arguments.AssemblyConfiguration);
                content = ReplaceOrAddAttribute(content, isCSharpFile, "AssemblyCulture", Arguments.AssemblyCulture);

                // Save file
                File.WriteAllText(filename, content);
                WriteLine("Updated: " + filename);
            }

            #region Write Version.txt File
            var versionFile = Path.Combine(tfBuildBinariesDirectory, "version.txt");
            // Overwrites any earlier version.txt in the binaries folder.
            File.WriteAllText(versionFile, "Version in this folder: " + version.ToString());
            WriteLine("Version written to file: " + versionFile);
            #endregion

            // Done
            WriteLine(ConsoleColor.Green, "Done. Updated {0:N0} file{1}. Time elapsed: {2}", fileList.Length, fileList.Length != 1 ? "s" : "", watch.Elapsed);
            return ExitCodes.Success;
        }

        // converts QA_Build_20131023.2 to 2013.10.23.2
        // the revision may have any amount of digits
        internal Version GenerateVersionFromBuildNumber(string tfBuildNumber)
        {
            int tfMajor = Int32.Parse(tfBuildNumber.Substring((tfBuildNumber.LastIndexOf("_") + 1), 4));
            int tfMinor = Int32.Parse(tfBuildNumber.Substring((tfBuildNumber.LastIndexOf("_") + 1 + 4), 2));
            int tfBuild = Int32.Parse(tfBuildNumber.Substring((tfBuildNumber.LastIndexOf("_") + 1 + 4 + 2), 2));
            // Revision digits beyond Int32.MaxValue cause an OverflowException.
            int tfRevision = Int32.Parse(tfBuildNumber.Substring((tfBuildNumber.LastIndexOf(".") + 1)));

            return new Version(tfMajor, tfMinor, tfBuild, tfRevision);
        }

        // Return true if the tfBuildNumber is the same as the default
        //        automatically named build number
        // always parse the Build Number as Revision no matter the amount of digits.
        internal bool IsUsingDefaultBuildNumberFormat(string tfBuildNumber, string tfBuildBuildDefinitionName)
        {
            // Default build number looks like: 
            // QA_Build_YYYYMMDD.R[RRRR]... where R is any digit and RRRR is the REVISION
            int idx = tfBuildBuildDefinitionName.Length;
            // The length check runs first so that the indexed reads up to idx + 10 stay in range.
            if (tfBuildNumber.StartsWith(tfBuildBuildDefinitionName) && (tfBuildNumber.Length >= idx + 11)     /* prefix and format is at least 11 chars */
                && tfBuildNumber[idx] == '_'                          // check underscore
                && (Char.IsNumber(tfBuildNumber, idx + 1))            // 1st char in yyyy is number
                && (Char.IsNumber(tfBuildNumber, idx + 2))            // 2nd char in yyyy is number
                && (Char.IsNumber(tfBuildNumber, idx + 3))            // 3rd char in yyyy is number
                && (Char.IsNumber(tfBuildNumber, idx + 4))            // 4th char in yyyy is number
                && (Char.IsNumber(tfBuildNumber, idx + 5))            // 1st char in mm is number
                && (Char.IsNumber(tfBuildNumber, idx + 6))            // 2nd char in mm is number
                && (Char.IsNumber(tfBuildNumber, idx + 7))            // 1st char in dd is number
                && (Char.IsNumber(tfBuildNumber, idx + 8))            // 2nd char in dd is number
                && tfBuildNumber[idx + 9] == '.'                      // check '.'
                && (Char.IsNumber(tfBuildNumber, idx + 10))           // first char in revision is a number
                )
            {
                if (tfBuildNumber.Length <= idx + 11)
                {
                    return true;
                }

                // test the rest is a number too
                foreach (char c in tfBuildNumber.Substring(idx + 11))
                {
                    if (!Char.IsNumber(c))
                        return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the source get version associated with the specified build
        /// </summary>
        /// <param name="tfsCollectionUrl">TFS team project collection URL</param>
        /// <param name="buildUri">Build to check</param>
        /// <returns>Source get version</returns>
        private string GetSourceGetVersion(Uri tfsCollectionUrl, string buildUri)
        {
            using (var collection = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(tfsCollectionUrl))
            {
                // find buid server
                var buildServer = collection.GetService<IBuildServer>();

                // get build details
                var buildDetail = buildServer.GetBuild(new Uri(buildUri));

                return buildDetail.SourceGetVersion;
            }
        }

        /// <summary>
        /// Gets the current branch from a specific filename
        /// </summary>
        /// <param name="tfsCollectionUrl">TFS team project collection URL</param>
        /// <param name="tfBuildSourcesDirectory">Sources directory for the build</param>
        /// <param name="filename">Local filename to lookup</param>
        /// <returns>Branch name</returns>
        private string GetBranchFromFilename(Uri tfsCollectionUrl, string tfBuildSourcesDirectory, string filename)
        {
            var result = String.Empty;
            using (var collection = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(tfsCollectionUrl))
            {
                // get request service
                var versionControl = collection.GetService<VersionControlServer>();
                var workspace = versionControl.TryGetWorkspace(tfBuildSourcesDirectory);
                if (workspace == null)
                {
                    WriteLine("Could not detect branch name (no build workspace found). This is normal for Git-based builds. {Branch} will not work.");
                    return result;
                }

                WriteLine(ConsoleColor.DarkGray, "  Workspace: " + workspace.Name);

                // try to find the server file path
                var serverFile = workspace.TryGetServerItemForLocalItem(filename);
                if (String.IsNullOrEmpty(serverFile))
                {
                    WriteWarning("TryGetServerItemForLocalItem failed.");
                    return result;
                }

                // lookup all branches
                var branches = versionControl.QueryRootBranchObjects(RecursionType.Full);
                foreach (var branch in branches)
                {
                    var branchPath = branch.Properties.RootItem.Item;
                    // Server paths ignore case, and the prefix ends at a separator, so "$/Proj/Main"
                    // does not match "$/Proj/Main2/...".
                    if (serverFile.StartsWith(branchPath + "/", StringComparison.OrdinalIgnoreCase))
                    {
                        var branchName = branchPath.Substring(branchPath.LastIndexOf("/") + 1);
                        WriteLine(ConsoleColor.DarkGray, "  Branch: " + branchName);
                        return branchName;
                    }
                }

                WriteLine(ConsoleColor.DarkGray, "  No branch found.");
                return result;
            }
        }

        /// <summary>
        /// Replaces or adds an attribute in the content
        /// </summary>
        /// <param name="content">Content of the source file</param>
        /// <param name="isCSharp">If it should use C# syntax</param>
        /// <param name="name">Attribute name</param>
        /// <param name="value">Attribute value.</param>
        /// <returns>New content</returns>
        private string ReplaceOrAddAttribute(string content, bool isCSharp, string name, string value)
        {
            // A null or empty value leaves the file untouched, so unset parameters keep the
            // existing attribute text.
            if (String.IsNullOrEmpty(value))
            {
                return content;
            }

            // do variable replace here so this can be used with multiple assemblies or files
            if (value.Contains("$"))
            {
                foreach (var kvp in _variables)
                {
                    value = value.Replace(kvp.Key, kvp.Value);
                }
            }

            string pattern, replacement;
            if (isCSharp)
            {
                // The greedy ".*" stops at the line end, because "." does not match newlines. The
                // pattern requires exactly one space after the colon. A file written as
                // "[assembly:AssemblyVersion(...)]" gets a second attribute added instead.
                pattern = string.Format(@"\[assembly\: {0}\(\"".*\""\)\]", name);
                // The value is inserted raw, so a quote or backslash in it changes the generated
                // source text.
                replacement = string.Format(@"[assembly: {0}(""{1}"")]", name, value);
            }
            else
            {
                pattern = string.Format(@"\<Assembly\: {0}\(\"".*\""\)\>", name);
                replacement = string.Format(@"<Assembly: {0}(""{1}"")>", name, value);
            }

            // test pattern
            var expression = new Regex(pattern);
            var match = expression.Match(content);

            // replace or add
            string result;
            if (match.Success)
            {
                // Replaces every matching line, not just the first one.
                result = expression.Replace(content, replacement);
                WriteLine("  Updated: {0} = {1}", name, value);
            }
            else
            {
                // Adds the attribute at the end of the file. In VB the file must already import
                // System.Reflection for it to compile.
                result = content + Environment.NewLine + replacement;
                WriteLine("  Added: {0} = {1}", name, value);
            }

            return result;
        }

        /// <summary>
        /// List of variables for value expansion
        /// </summary>
        private Dictionary<string, string> _variables { get; set; }

        /// <summary>
        /// Extract the version from the input string
        /// </summary>
        /// <param name="input">Input string</param>
        /// <returns>A list of versions that where found in the input string</returns>
        internal List<Version> ExtractVersionNumberFromString(string input)
        {
            // Only four-part versions match. For example, "1.2.3" gives no result. A part beyond
            // Int32 range makes Version.Parse throw.
            const string pattern = @"\d+\.\d+\.\d+\.\d+";
            var result = new List<Version>();
            var matches = Regex.Matches(input, pattern);
            foreach (Match match in matches)
            {
                result.Add(System.Version.Parse(match.Value));
            }
            return result;
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            (new TfbSetVersionApplication()).Run();
        }
    }
}
