/*
 * Declares the command-line options for the zip tool as fields tagged with Parameter. OutputFile
 * and InputPath stay null when omitted so Program can fill in defaults. SearchPattern starts as
 * *.*, and SeparateOutputFiles is nullable so Program can tell an omitted option apart from one
 * given as false.
 */
using ConsoleLibrary;

namespace CreateZip
{
    public class CreateZipArgs : ArgumentsBase
    {
        [Parameter(
            "Name of the output zip file.",
            ParameterName = "Output",
            Alias = "out",
            Required = false,
            ExampleUsage = "(default: Output.zip)"
            )]
        public string OutputFile;

        [Parameter(
            "File or folder path to put into zip file.",
            ParameterName = "Input",
            Alias = "in",
            Required = false
            )]
        public string InputPath;

        [Parameter(
           "If specified, separate ZIP files will be created.",
           ParameterName = "Separate",
           Required = false
           )]
        public bool? SeparateOutputFiles;

        [Parameter(
            "If input is a folder, pattern is used.",
            ParameterName = "Pattern",
            Required = false,
            ExampleUsage = "(default: *.*)"
            )]
        public string SearchPattern = "*.*";
    }
}
