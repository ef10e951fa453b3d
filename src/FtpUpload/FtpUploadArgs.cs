/*
 * Declares the FTP upload tool's command-line options as public fields. A ConsoleLibrary.Parameter
 * attribute on each field gives its name, alias, help text and whether it is required. The URL,
 * user name and password are required, and the password is marked sensitive.
 */
using System.IO;

namespace FtpUpload
{
    public class FtpUploadArgs : ConsoleLibrary.ArgumentsBase
    {
        [ConsoleLibrary.Parameter("FTP path where to upload the file or folder.",
            ParameterName = "Url", ValueName = "<url>", Required = true)]
        public string FtpUploadUrl;

        [ConsoleLibrary.Parameter("Username to log onto FTP site.", ParameterName = "Username", Alias = "u",
            ValueName = "<name>", Required = true)]
        public string FtpUserName;

        [ConsoleLibrary.Parameter("Password to log onto FTP site.", ParameterName = "Password", Alias = "p",
            IsSensitive = true, ValueName = "<pwd>", Required = true)]
        public string FtpPassword;

        [ConsoleLibrary.Parameter("File or folder path to upload to ftp site.", ParameterName = "Input",
            Alias = "in", ValueName = "<path>", Required = false)]
        public string InputPath;

        [ConsoleLibrary.Parameter("If specified, uses SSL.", ParameterName = "UseSSL", Alias = "SSL", Required = false)]
        public bool UseSsl;

        /// <summary>
        /// Defaults to *.* when not given, and is only used when the input path is a folder.
        /// </summary>
        [ConsoleLibrary.Parameter("If input is a folder, pattern is used.", ParameterName = "Pattern",
            Required = false, ExampleUsage = "(default: *.*)")]
        public string SearchPattern = "*.*";
    }
}
