/*
 * Command-line tool that scans matching project files for assembly references whose name starts
 * with a given prefix but carries a version other than the required one, and warns about each.
 * With the nuget option it also removes the first NuGet.targets import and the first
 * EnsureNuGetPackageBuildImports target from each file, saving the file only when something was
 * removed. Files are handled one at a time. The run ends with NothingSucceeded when no files
 * match, when a Reference has no Include, or when any illegal reference was found.
 */
using BaseLibrary;
using ConsoleLibrary;
using InternalLibrary;
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace VsCheckRef
{
    class VsCheckRefArgs : ArgumentsBase
    {
        [Parameter("If specified, removes reference to nuget.targets file.", ParameterName = "nuget", Required = false, Hidden = true,
            ExampleUsage = "(default is false")]
        public bool RemoveNuGet = false;

        [Parameter("Check references that start with this name.", ParameterName = "Name", Alias = "n", Required = true,
            ExampleUsage = "(e.g. Microsoft.TeamFoundation.)")]
        public string ReferenceNameStartsWith = "";

        [Parameter("Check for this version.", ParameterName = "Version", Alias = "v",
            Required = true, ExampleUsage = "(e.g. 12.0.0.0)")]
        public string ReferenceContainsVersion = "";

        [Parameter("Folder to search for project files.", ParameterName = "path", Required = false, Hidden = true,
            ExampleUsage = "(default is \".\")")]
        public string SearchFolder = ".";

        [Parameter("Search pattern for project files.", ParameterName = "pattern", Required = false, Hidden = true,
            ExampleUsage = "(default is *.csproj)")]
        public string SearchPattern = "*.csproj";
    }

    class Program : TfsBuildTool<VsCheckRefArgs>
    {
        protected override ExitCodes OnExecute()
        {
            string searchFolder = Arguments.SearchFolder;
            string searchPattern = Arguments.SearchPattern;
            string startsWith = Arguments.ReferenceNameStartsWith;
            string contains = "Version=" + Arguments.ReferenceContainsVersion;
            bool verbose = Arguments.Verbose;

            // Times the whole scan for the summary line at the end.
            Stopwatch watch = new Stopwatch();
            watch.Start();

            string[] files = BaseLibrary.DirectoryEx.GetFiles(searchFolder, searchPattern, true);
            if (files.Length == 0)
            {
                WriteWarning("No files were found. Aborting.");
                WriteLine();
                return ExitCodes.NothingSucceeded;
            }
            else
            {
                WriteLine();
            }

            int count = 0;
            foreach (var file in files)
            {
                var name = Path.GetFileName(file);
                WriteLine("Checking project: " + name);

                XmlDocument doc = new XmlDocument();
                // With no resolver, loading does not fetch external DTDs or entities that the file
                // references.
                doc.XmlResolver = null;
                doc.Load(file);
                // Matches elements by tag name anywhere in the document.
                var nodes = doc.GetElementsByTagName("Reference");

                foreach (XmlNode node in nodes)
                {
                    var include = node.Attributes.GetNamedItem("Include");
                    if (include == null)
                    {
                        WriteError("The file format does not look like expected. Exiting");
                        // Ends the whole run at once, leaving the remaining files unchecked and
                        // the NuGet step for this file undone.
                        return ExitCodes.NothingSucceeded;
                    }

                    var value = node.Attributes.GetNamedItem("Include").InnerText;
                    WriteVerbose("  ref: " + value);
                    if (value.StartsWith(startsWith) && value.Contains("Version=") && !value.Contains(contains))
                    {
                        WriteWarning(string.Format("  Illegal reference: {0} [Project: {1}]", value, name));
                        // count totals illegal references across all files, not the number of
                        // projects that contain one.
                        count++;
                    }
                }

                if (Arguments.RemoveNuGet)
                {
                    WriteLine(ConsoleColor.DarkGray, "  Checking for NuGet.targets reference...");
                    bool dirty = false;

                    var nugetImports = doc.GetElementsByTagName("Import");
                    foreach (XmlNode node in nugetImports)
                    {
                        var projectNode = node.Attributes.GetNamedItem("Project");
                        // Lowercasing makes the file-name test case-insensitive; e.g.
                        // "..\.nuget\NuGet.targets" matches.
                        if (projectNode != null && projectNode.InnerText.ToLower().Contains("nuget.targets"))
                        {
                            WriteLine(ConsoleColor.DarkGray, "  Found: <Import> tag.");
                            node.ParentNode.RemoveChild(node);
                            WriteLine(ConsoleColor.DarkGray, "  Removed: <Import> tag.");
                            dirty = true;
                            // Stops after the first match, so at most one Import is removed per
                            // file, and the list is not walked any further after it has been
                            // changed.
                            break;
                        }
                    }

                    var nugetTarget = doc.GetElementsByTagName("Target");
                    foreach (XmlNode node in nugetTarget)
                    {
                        var targetName = node.Attributes.GetNamedItem("Name");
                        if (targetName != null && String.Compare(targetName.InnerText, "EnsureNuGetPackageBuildImports", true) == 0)
                        {
                            WriteLine(ConsoleColor.DarkGray, "  Found: <Target> tag.");
                            node.ParentNode.RemoveChild(node);
                            WriteLine(ConsoleColor.DarkGray, "  Removed: <Target> tag.");
                            dirty = true;
                            // Likewise, only the first matching Target is removed.
                            break;
                        }
                    }

                    if (dirty)
                    {
                        // Saving to a read-only file would fail, so the flag is cleared first.
                        if (FileHelpers.IsReadOnly(file))
                        {
                            FileHelpers.RemoveReadOnlyFlag(file);
                            WriteLine(ConsoleColor.DarkGray, "Made writable: " + file);
                        }

                        // Runs only when a node was removed, and rewrites the whole file from the
                        // loaded document.
                        doc.Save(file);
                    }
                }
            }

            // The exit status depends only on whether any illegal reference was found.
            if (count > 0)
            {
                WriteLine();
                WriteLine(ConsoleColor.Cyan, "Checked {0:N0} projects. {1:N0} invalid references. Time elapsed: {2}", files.Length, count, watch.Elapsed);
                WriteLine();
                return ExitCodes.NothingSucceeded;
            }
            else
            {
                WriteLine();
                WriteLine(ConsoleColor.Green, "Checked {0:N0} projects. No invalid references. Time elapsed: {1}", files.Length, watch.Elapsed);
                WriteLine();
                return ExitCodes.Success;
            }
        }

        static void Main(string[] args)
        {
            new Program().Run();
        }
    }
}
