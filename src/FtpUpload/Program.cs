/*
 * Uploads one local file, or every top-level file of a folder that matches a pattern, to an FTP
 * directory and reports progress and elapsed time on the console. OnExecute validates the URL and
 * falls back to the current directory when no input is given. It then picks the single-file or
 * folder branch and calls FtpUploadFile once per file. Each call builds its own FtpWebRequest with
 * the same credentials and SSL flag. A failing upload throws out of the loop, so the remaining
 * files are not sent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using ConsoleLibrary;
using InternalLibrary;

namespace FtpUpload
{
    class Program : TfsBuildTool<FtpUploadArgs>
    {
        protected override ExitCodes OnExecute()
        {
            string inputPath = Arguments.InputPath;
            string searchPattern = Arguments.SearchPattern;
            string uploadUrl = Arguments.FtpUploadUrl;
            string userName = Arguments.FtpUserName;
            string password = Arguments.FtpPassword;
            bool useSsl = Arguments.UseSsl;
            var sw = Stopwatch.StartNew();

            if (uploadUrl.StartsWith("ftps://"))
            {
                WriteWarning("To use FTPS, please set /usessl parameter and start URL with ftp://.");
                return ExitCodes.UnrecognizedCommand;
            }

            if (!Uri.IsWellFormedUriString(uploadUrl, UriKind.Absolute))
            {
                WriteWarning("The FTP Upload URL needs to be a valid URL.");
                return ExitCodes.UnrecognizedCommand;
            }

            var uri = new Uri(uploadUrl);
            if (uri.Scheme != Uri.UriSchemeFtp)
            {
                WriteWarning("The URL needs to start with ftp://");
                return ExitCodes.UnrecognizedCommand;
            }

            if (!uploadUrl.EndsWith("/"))
            {
                uploadUrl += "/";
            }

            var credentials = new NetworkCredential(userName, password);

            if (string.IsNullOrEmpty(inputPath))
            {
                inputPath = System.IO.Directory.GetCurrentDirectory();
                WriteLine("Path not specified. Using current directory: {0}", inputPath);
            }

            // A file is tested before a folder; a path that is neither falls through to the final
            // warning.
            if (File.Exists(inputPath))
            {
                WriteLine("Path is a single file.");
                uploadUrl += Path.GetFileName(inputPath);

                FtpUploadFile(inputPath, uploadUrl, credentials, useSsl);

                WriteLine(ConsoleColor.Green, "Done. 1 file uploaded successfully. Time elapsed: {0}", sw.Elapsed);
                return ExitCodes.Success;
            }

            if (System.IO.Directory.Exists(inputPath))
            {
                WriteLine("Path is a directory.");
                string[] files = System.IO.Directory.GetFiles(inputPath, searchPattern,
                    SearchOption.TopDirectoryOnly);

                WriteLine("Found {0:N0} {1}.", files.Length, files.Length == 1 ? "file" : "files");
                // An empty match returns NothingSucceeded rather than Success, so a run that
                // uploads nothing can be told apart by its exit code.
                if (files.Length == 0)
                {
                    WriteWarning("No files found to upload in the specified input folder.");
                    return ExitCodes.NothingSucceeded;
                }

                foreach (string s in files)
                {
                    FtpUploadFile(s, uploadUrl + Path.GetFileName(s), credentials, useSsl);
                }

                WriteLine(ConsoleColor.Green, "Done. {0} file{1} uploaded successfully. Time elapsed: {2}", files.Length,
                    files.Length > 1 ? "s" : "", sw.Elapsed);
                return ExitCodes.Success;
            }

            WriteWarning("A valid local file or folder path needs to be specified.");
            return ExitCodes.UnrecognizedCommand;
        }

        /// <summary>
        /// Reads the whole file into memory, so ContentLength is exact and a single write sends it;
        /// any I/O or FTP error leaves this method and ends the caller's loop.
        /// </summary>
        internal void FtpUploadFile(string localFilePath, string ftpUploadUrl, ICredentials credentials, bool useSsl)
        {
            byte[] fileBytes = File.ReadAllBytes(localFilePath);

            Write("Uploading {0} to {1}...", Path.GetFileName(localFilePath), ftpUploadUrl);

            var request = (FtpWebRequest) WebRequest.Create(ftpUploadUrl);
            request.Method = WebRequestMethods.Ftp.UploadFile;
            request.Credentials = credentials;
            request.ContentLength = fileBytes.Length;
            request.EnableSsl = useSsl;

            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(fileBytes, 0, fileBytes.Length);
                // Closing the request stream ends the data transfer, which has to happen before
                // GetResponse reads the server's final reply.
                requestStream.Close();

                using (var response = (FtpWebResponse) request.GetResponse())
                {
                    string statusDescription = response.StatusDescription;
                    response.Close();

                    // Trims one trailing newline so the prefixing below does not leave an empty
                    // prefixed line at the end.
                    if (statusDescription.EndsWith(Environment.NewLine))
                    {
                        statusDescription = statusDescription.Substring(0,
                            statusDescription.Length - Environment.NewLine.Length);
                    }

                    WriteLine(ConsoleColor.Green, " done", ftpUploadUrl);
                    // Each remaining line break is followed by the prefix, so every line of a
                    // multi-line server reply is marked as an FTP response.
                    WriteLine(ConsoleColor.Cyan, "[FTP Response] {0}",
                        statusDescription.Replace(Environment.NewLine, Environment.NewLine + "[FTP Response]  "));
                }
            }
        }

        static void Main(string[] args)
        {
            new Program().Run();
        }
    }
}
