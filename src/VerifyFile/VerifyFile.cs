using BaseLibrary;
using ConsoleLibrary;
using InternalLibrary;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace VerifyFile
{
    /// <summary>
    /// Case-insensitive substring test, because string.Contains in .NET Framework 4.5 has no
    /// StringComparison overload; a null source contains nothing.
    /// </summary>
    [Obsolete("Move extension method to BaseLibrary", false)]
    public static class FxExtensions
    {
        /// <summary>
        /// Calls that pass a StringComparison bind here. An empty value matches any non-null
        /// source, since IndexOf returns 0 for it.
        /// </summary>
        public static bool Contains(this string source, string value, StringComparison comparisonType)
        {
            return source != null && source.IndexOf(value, comparisonType) >= 0;
        }
    }

    public class VerifyFileArgs : ArgumentsBase
    {
        [Parameter("File or folder to be verified.",
            ParameterName = "Input", Alias = "in",
            Required = false)]
        public string InputPath;

        [Parameter("If input is a folder, pattern is used.",
            ParameterName = "Pattern", Required = false,
            ExampleUsage = "(default: *.exe)")]
        public string SearchPattern = "*.exe";

        [Parameter("Checks if file description contains specified string.",
            ParameterName = "Desc", Alias = "d",
            Required = false)]
        public string FileDescription;

        [Parameter("Checks if product name contains specified string.",
            ParameterName = "Name", Alias = "p",
            Required = false)]
        public string ProductName;

        [Parameter("Checks if legal copyright contains specified string.",
            ParameterName = "Copyright", Alias = "copyright",
            Required = false)]
        public string LegalCopyright;

        /// <summary>
        /// When set, the file version is written next to each file that passes the three content
        /// checks, even if the original-name check then fails.
        /// </summary>
        [Parameter("If specified, writes file version to a text file.",
            Required = false, Hidden = true)]
        public bool CreateVersionFile;
    }

    internal class Program : TfsBuildTool<VerifyFileArgs>
    {
        protected override ExitCodes OnExecute()
        {
            var path = Arguments.InputPath;
            var pattern = Arguments.SearchPattern;
            // The timing covers path resolution, the search and all checks, and it is printed only
            // on success.
            var sw = new Stopwatch();
            sw.Start();

            // An explicit path wins, then the build binaries variable, then the current directory.
            if (string.IsNullOrEmpty(path))
            {
                // If no path specified, use env variable to get binaries folder.
                var binariesDirectory = Environment.GetEnvironmentVariable("TF_BUILD_BINARIESDIRECTORY");
                if (string.IsNullOrEmpty(binariesDirectory))
                {
                    path = Directory.GetCurrentDirectory();                    
                    WriteLine("Path not specified. Using current directory: {0}", path);
                }
                else
                {
                    path = binariesDirectory;
                    WriteLine("Path not specified. Using TF_BUILD_BINARIESDIRECTORY: {0}", path);
                }
            }

            var verifiedFileCount = 0;
            if (Directory.Exists(path))
            {
                var fileNames = path.GetFiles(pattern,false);
                WriteLine("Found {0:N0} {1} matching {2}.", fileNames.Length, (fileNames.Length == 1) ? "file" : "files", pattern);

                // An empty folder counts as a failure, not as zero files verified.
                if (fileNames.Length == 0)
                {
                    WriteError("No files found. Aborting");
                    WriteLine();
                    return ExitCodes.NothingSucceeded;
                }

                // The loop stops at the first failing file, so later files are not checked and no
                // partial count is printed.
                foreach (var fileName in fileNames)
                {
                    WriteLine();
                    if (!VerifyFile(fileName))
                    {
                        WriteLine();
                        return ExitCodes.NothingSucceeded;
                    }
                    
                }
                // Reached only when every file passed, so the count equals the number found.
                verifiedFileCount = fileNames.Length;
            }
            else if (File.Exists(path))
            {
                // If only one file, just verify it
                if (!VerifyFile(path))
                {
                    WriteLine();
                    return ExitCodes.NothingSucceeded;
                }
                verifiedFileCount = 1;
            }
            else
            {
                // A path that is neither an existing folder nor an existing file ends here,
                // including a default path that no longer exists.
                WriteError("Input needs to be a valid file or folder name.");
                WriteLine();
                return ExitCodes.NothingSucceeded;
            }


            WriteLine();
            // Example: three files that pass print "Done. 3 files verified." with the stopwatch
            // time.
            WriteLine(ConsoleColor.Green, "Done. {0:N0} files verified. Time elapsed: {1}", verifiedFileCount, sw.Elapsed);
            WriteLine();
            return ExitCodes.Success;
        }

        private bool VerifyFile(string fileName)
        {
            var name = Path.GetFileName(fileName);
            var fileVersionInfo = FileVersionInfo.GetVersionInfo(fileName);
            if (Arguments.Verbose)
            {
                WriteLine("*** File version info for: {0} ***", name);
                WriteLine("  File description  : {0}", fileVersionInfo.FileDescription);
                WriteLine("  File version      : {0}", fileVersionInfo.FileVersion);
                WriteLine("  Product name      : {0}", fileVersionInfo.ProductName);
                WriteLine("  Product version   : {0}", fileVersionInfo.ProductVersion);
                WriteLine("  Company name      : {0}", fileVersionInfo.CompanyName);
                WriteLine("  Legal trademarks  : {0}", fileVersionInfo.LegalTrademarks);
                WriteLine("  Legal copyright   : {0}", fileVersionInfo.LegalCopyright);
                WriteLine("  Language          : {0}", fileVersionInfo.Language);
                WriteLine("  Comments          : {0}", fileVersionInfo.Comments);
                WriteLine("  Private build     : {0}", fileVersionInfo.PrivateBuild);
                WriteLine("  Special build     : {0}", fileVersionInfo.SpecialBuild);
                WriteLine("  Is Debug          : {0}", fileVersionInfo.IsDebug ? "Yes" : "No");
                WriteLine("  Is Private build  : {0}", fileVersionInfo.IsPrivateBuild ? "Yes" : "No");
                WriteLine("  Is Special build  : {0}", fileVersionInfo.IsSpecialBuild ? "Yes" : "No");
                WriteLine("  Internal name     : {0}", fileVersionInfo.InternalName);
            }
            else
            {
                WriteLine("Verifying: {0}", name);
            }
            
            // Each check runs only when its argument is non-empty. In quiet mode the value is
            // printed just before it is tested, because verbose mode has already printed every
            // field.
            if (!string.IsNullOrEmpty(Arguments.FileDescription))
            {
                if (!Arguments.Verbose)
                {
                    WriteLine("  File description  : {0}", fileVersionInfo.FileDescription);
                }

                // FileDescription is null when the file has no version resource, and the check then
                // fails. The same holds for ProductName and LegalCopyright below.
                if (!fileVersionInfo.FileDescription.Contains(Arguments.FileDescription,StringComparison.CurrentCultureIgnoreCase))
                {
                    WriteLine();
                    WriteError("Failed: The file description does not contain the expected string.");
                    WriteLine();
                    return false;
                }
            }

            if (!string.IsNullOrEmpty(Arguments.ProductName))
            {
                if (!Arguments.Verbose)
                {
                    WriteLine("  Product name      : {0}", fileVersionInfo.ProductName);
                }

                if (!fileVersionInfo.ProductName.Contains(Arguments.ProductName, StringComparison.CurrentCultureIgnoreCase))
                {
                    WriteLine();
                    WriteError("Failed: The product name does not contain the expected string.");
                    WriteLine();
                    return false;
                }
            }

            if (!string.IsNullOrEmpty(Arguments.LegalCopyright))
            {
                if (!Arguments.Verbose)
                {
                    WriteLine("  Legal copyright   : {0}", fileVersionInfo.LegalCopyright);
                }

                if (!fileVersionInfo.LegalCopyright.Contains(Arguments.LegalCopyright, StringComparison.CurrentCultureIgnoreCase))
                {
                    WriteLine();
                    WriteError("Failed: The legal copyright does not contain the expected string.");
                    WriteLine();
                    return false;
                }
            }

            if (Arguments.CreateVersionFile)
            {
                // ChangeExtension replaces only the last extension, so "Tool.exe" becomes
                // "Tool.Version.txt". An existing file of that name is overwritten.
                var filePath = Path.ChangeExtension(fileName, ".Version.txt");
                File.WriteAllText(filePath,fileVersionInfo.FileVersion);
                WriteLine("  Created : {0}", filePath);
            }

            // This is printed and checked for every file, whatever options are set.
            WriteLine("  Original filename : {0}", fileVersionInfo.OriginalFilename);
            // The comparison ignores case, so "TOOL.EXE" matches an OriginalFilename of
            // "tool.exe", but a renamed copy fails. A null OriginalFilename never compares equal
            // to a name, so such files fail.
            if (string.Compare(fileVersionInfo.OriginalFilename, name, true) == 0) return true;

            WriteLine();
            WriteError("Failed: The file name has been changed from its original name. Aborting.");
            WriteLine();
            return false;
        }

        static void Main(string[] args)
        {
            new Program().Run();
        }
    }
}
