/*
 * Builds zip archives from a single file or from a folder's matching files, and fills in the input
 * and output paths it was not given. OnExecute reads the option values from Arguments and falls
 * back to the build binaries variable, then the current directory, for the input. It then takes
 * the single-file or folder branch, and each branch ends in CreateZipFile. In folder mode it
 * writes either one archive with all matched files or one archive per file. A Stopwatch started at
 * the top times the whole run for the final message, and the exit code reports success, no
 * matching files, or a path that is neither a file nor a folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using BaseLibrary;
using ConsoleLibrary;
using InternalLibrary;
using System.Linq;

namespace CreateZip
{
    class Program : TfsBuildTool<CreateZipArgs>
    {
        protected override ExitCodes OnExecute()
        {
            var outputFile = Arguments.OutputFile;
            var inputPath = Arguments.InputPath;
            var searchPattern = Arguments.SearchPattern;
            // A missing Separate option counts as false here, but the raw nullable is still
            // checked later to warn when the option was given for a single file.
            var separateOutputFiles = Arguments.SeparateOutputFiles ?? false;

            var sw = new Stopwatch();
            sw.Start();

            // 1) Figure out where to get the binaries at
            // If the input isn't specified, let's try some env variables:
            if (string.IsNullOrEmpty(inputPath))
            {
                // Output folder from build:
                var envPath = Environment.GetEnvironmentVariable("TF_BUILD_BINARIESDIRECTORY");
                if (string.IsNullOrEmpty(envPath))
                {
                    // Use current dir:
                    inputPath = Directory.GetCurrentDirectory();
                    WriteLine("Path not specified. Using current directory: {0}", inputPath);
                }
                else
                {
                    inputPath = envPath;
                    WriteLine("Path not specified. Using TF_BUILD_BINARIESDIRECTORY: {0}", inputPath);

                    // The output goes inside the binaries folder only when that variable supplied
                    // the input. It is named after the build number when one is set, else
                    // Output.zip. A bare name with no backslash, such as out.zip, becomes
                    // envPath\out.zip, and a value containing a backslash is kept as given.
                    if (string.IsNullOrEmpty(outputFile))
                    {
                        // Output file is not supplied
                        // Other:
                        var buildNum = Environment.GetEnvironmentVariable("TF_BUILD_BUILDNUMBER");
                        // Set inside the input folder:
                        outputFile = Path.Combine(envPath, string.IsNullOrEmpty(buildNum) ? "Output.zip" : buildNum + ".zip");

                        WriteLine("Output set to: {0}", outputFile);
                    }
                    else if (!outputFile.Contains('\\')) // if a path is specified, don't mess with it!
                    {
                        // Output file was specified but is not a path, then put it inside the input folder
                        outputFile = Path.Combine(envPath, outputFile);

                        WriteLine("Output set to: {0}", outputFile);
                    }
                }
            }

            // Try single file:
            if (File.Exists(inputPath))
            {
                WriteLine("Path is a single file.");

                // Example: C:\drop\app.exe gives C:\drop\app.zip, beside the input.
                if (string.IsNullOrEmpty(outputFile))
                {
                    // Basically same name as path entered:
                    outputFile = Path.ChangeExtension(inputPath, ".zip");

                    WriteLine("Output set to: {0}", outputFile);
                }

                // Show warnings:
                if (!string.IsNullOrEmpty(searchPattern) && searchPattern != "*.*")
                {
                    // Warns only for a pattern other than the *.* default, so an empty pattern
                    // gives no warning.
                    WriteLine(@"Search Pattern was specified, but it's ignored when zipping a single file.");
                }
                // HasValue is true even when the option was given as false, so giving it at all
                // triggers the warning.
                if (Arguments.SeparateOutputFiles.HasValue)
                {
                    WriteLine(@"/separate option was specified, but it's ignored when zipping a single file.");
                }

                // Create it!
                CreateZipFile(outputFile, inputPath);

                WriteLine(ConsoleColor.Green, "Done. Archive created: {0}. Time elapsed: {1}", outputFile, sw.Elapsed);
                WriteLine();

                return ExitCodes.Success;
            }

            // Rock and roll!
            else if (Directory.Exists(inputPath))
            {
                WriteLine("Path is a directory.");
                var files = DirectoryEx.GetFiles(inputPath, searchPattern, false);

                // An empty match list ends the run with NothingSucceeded before any archive is
                // opened.
                if (files.Length == 0)
                {
                    this.WriteWarning("No files found to zip in the specified input folder.");
                    return ExitCodes.NothingSucceeded;
                }

                // Basically same name as directory:
                if (string.IsNullOrEmpty(outputFile))
                {
                    // Example: "C:\drop" or "C:\drop\" gives "drop.zip", relative to the current
                    // directory rather than inside the input folder.
                    outputFile = Path.GetFileName(inputPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) + ".zip";
                    WriteLine("Output set to: {0}", outputFile);
                }

                // Each per-file archive goes in the directory of outputFile and is named after the
                // input file without its extension. For a bare name like drop.zip that directory
                // is empty, so the archives land in the current directory. Files sharing a base
                // name, such as a.txt and a.dll, both end up in a.zip, because CreateZipFile opens
                // an existing archive for update.
                if (separateOutputFiles)
                {
                    foreach (var file in files)
                    {
                        var output = Path.Combine(Path.GetDirectoryName(outputFile), Path.GetFileNameWithoutExtension(file) + ".zip");

                        CreateZipFile(output, file);
                        WriteLine("  Created archive: " + output);
                    }

                    WriteLine();
                    WriteLine(ConsoleColor.Green, "Done. {0} archive(s) created. Time elapsed: {1}", files.Length, sw.Elapsed);
                    WriteLine();
                }
                else
                {
                    // The params array lets every matched file go into one archive in a single
                    // call.
                    CreateZipFile(outputFile, files);

                    WriteLine();
                    WriteLine(ConsoleColor.Green, "Done. {0} file(s) archived to: {1}. Time elapsed: {2}", files.Length, outputFile, sw.Elapsed);
                    WriteLine();
                }

                return ExitCodes.Success;
            }
            else
            {
                WriteWarning("A valid directory or file path needs to be supplied.");
                return ExitCodes.UnrecognizedCommand;
            }
        }

        /// <summary>
        /// Adds each file as a top-level entry named by its file name alone, so folder structure is
        /// dropped and inputs that share a name are all added under that name.
        /// </summary>
        private void CreateZipFile(string outputFile, params string[] files)
        {
            // The output is resolved against the current directory so it can be compared with the
            // input paths. Path.Combine returns outputFile unchanged when it is already rooted.
            // Example: out.zip with current directory C:\drop gives C:\drop\out.zip.
            var outputPath = Path.Combine(Directory.GetCurrentDirectory(), outputFile);

            // OpenOrCreate with Update mode opens an existing archive and adds to it, so entries
            // from an earlier run stay in the file.
            using (var stream = new FileStream(outputFile, FileMode.OpenOrCreate))
                using (var arch = new ZipArchive(stream, ZipArchiveMode.Update))
                {
                    foreach (var file in files)
                    {
                        // Never zip the output, rather, I want this to be a no-op if it is part of the input binaries:
                        if (String.Compare(file, outputPath, true) == 0)
                        {
                            WriteLine(@"Skipped: The output file was part of the input set. Ignoring.");
                        }
                        else
                        {
                            arch.CreateEntryFromFile(file, Path.GetFileName(file), CompressionLevel.Optimal);
                            WriteLine(@"Added: " + file);
                        }
                    }
                }
        }

        static void Main(string[] args)
        {
            // Control passes to the inherited Run, and this class supplies OnExecute and its
            // helper.
            new Program().Run();
        }
    }
}
