/*
 * Declares the command-line options of the version-setting tool, and each public field is bound to
 * the parameter named in its attribute. Fields with a default hold templates whose $(...) tokens,
 * such as $(Version), $(Source) or $(Year), are expanded for each attribute in
 * TfbSetVersionApplication.ReplaceOrAddAttribute. A field left null or empty leaves its attribute
 * untouched in every file. The hidden Depricated fields only catch the old short switches: any
 * non-empty value makes the run warn and stop with NothingSucceeded. When CollectionUrl is null,
 * the collection comes from TF_BUILD_COLLECTIONURI.
 */
using System;
using BaseLibrary;
using InternalLibrary;
using ConsoleLibrary;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Build.Client;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace TfbSetVersion
{
    /// <summary>
    /// Contains the application parameters/arguments
    /// </summary>
    /// <remarks>This class inherits from ConsoleLibrary.ArgumentsBase.
    /// See <see cref="ConsoleLibrary.ArgumentsBase"/>.</remarks>
    public class TfbSetVersionArguments : ConsoleLibrary.ArgumentsBase
    {
        /// <summary>
        /// Also feeds the $(Company) token, so other templates can reuse this value.
        /// </summary>
        [Parameter("Value for AssemblyCompany attribute.", ParameterName = "Company", Alias = "Author", Required = false)]
        public string AssemblyCompany;

        [Parameter("Value for AssemblyConfiguration attribute.", ParameterName = "Configuration", Alias = "Config", Required = false)]
        public string AssemblyConfiguration;

        /// <summary>
        /// $(Source) expands to the SourceGetVersion of the current build, read from the build
        /// server.
        /// </summary>
        [Parameter("Value for AssemblyDescription attribute.", ParameterName = "Description", Alias = "d", Required = false)]
        public string AssemblyDescription = "Source version: $(Source)";

        /// <summary>
        /// For build number QA_Build_20131023.2 in the default format, $(Version) gives
        /// 2013.10.23.2.
        /// </summary>
        [Parameter("Value for AssemblyFileVersion attribute.", ParameterName = "FileVersion", Alias = "FileVer", Required = false)]
        public string AssemblyFileVersion = "$(Version)";

        /// <summary>
        /// Expands to 2013.10.23.2- followed by the build's source get version, for example.
        /// </summary>
        [Parameter("Value for AssemblyInformationalVersion attribute.", ParameterName = "InfoVer", Alias = "InfoVer", Required = false)]
        public string AssemblyInformationalVersion = "$(Version)-$(Source)";

        [Parameter("Value for AssemblyProduct attribute.", ParameterName = "Product", Alias = "p", Required = false)]
        public string AssemblyProduct;

        [Parameter("Value for AssemblyTitle attribute.", ParameterName = "Title", Alias = "t", Required = false)]
        public string AssemblyTitle;

        [Parameter("Value for AssemblyTrademark attribute.", ParameterName = "Trademark", Alias = "tm", Required = false)]
        public string AssemblyTrademark;

        [Parameter("Value for AssemblyCulture attribute.", ParameterName = "Culture", Required = false, Hidden = true)]
        public string AssemblyCulture;

        /// <summary>
        /// Team Project to operate against
        /// </summary>
        [Parameter("URL of Team Project Collection.", ParameterName = "Collection", Alias = "c", ValueName = "<URL>", Required = false, ExampleUsage = "e.g. http://servername:8080/tfs/collection")]
        public Uri CollectionUrl;

        [Parameter("Shows depricated warning.", ParameterName = "c", Required = false, Hidden = true)]
        public string DepricatedAliasC;

        [Parameter("Shows depricated warning.", ParameterName = "cu", Required = false, Hidden = true)]
        public string DepricatedAliasCu;

        [Parameter("Shows depricated warning.", ParameterName = "cr", Required = false, Hidden = true)]
        public string DepricatedAliasCr;

        [Parameter("Shows depricated warning.", ParameterName = "v", Required = false, Hidden = true)]
        public string DepricatedAliasV;

        [Parameter("Shows depricated warning.", ParameterName = "fv", Required = false, Hidden = true)]
        public string DepricatedAliasFv;

        [Parameter("Shows depricated warning.", ParameterName = "iv", Required = false, Hidden = true)]
        public string DepricatedAliasIv;

        [Parameter("Shows depricated warning.", ParameterName = "cfg", Required = false, Hidden = true)]
        public string DepricatedAliasCfg;

        /// <summary>
        /// $(Year) is the current year on the build machine, so a build in 2013 gets "(C) 2013. All
        /// rights reserved."
        /// </summary>
        [Parameter("Value for AssemblyCopyright attribute.", ParameterName = "Copyright", Required = false)]
        public string AssemblyCopyright = @"(C) $(Year). All rights reserved.";

        /// <summary>
        /// Drops the revision: version 2013.10.23.2 gives 2013.10.23.
        /// </summary>
        [Parameter("Value for AssemblyVersion attribute.", ParameterName = "Version", Alias = "Ver", Required = false)]
        public string AssemblyVersion = @"$(Major).$(Minor).$(Build)";

        /// <summary>
        /// Passed to DirectoryEx.GetFiles, which searches the sources directory recursively.
        /// Matched files with a .cs extension get C# attribute syntax, and all other files get VB
        /// syntax.
        /// </summary>
        [Parameter("Pattern used to find AssemblyInfo files.", Required = false, Hidden = true)]
        public string SearchPattern = "AssemblyInfo.cs;AssemblyInfo.vb";
    }
}
