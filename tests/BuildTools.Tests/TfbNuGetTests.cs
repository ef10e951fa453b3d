using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace BuildTools.Tests
{
    public class TfbNuGetTests
    {
        private const string NuSpec = @"<?xml version=""1.0""?>
<package>
  <metadata>
    <id>Example.Tools</id>
    <version>0.0.0</version>
    <title>Tools</title>
    <authors>Build Agent</authors>
    <description>Example package.</description>
    <copyright>Nobody</copyright>
    <releaseNotes>none</releaseNotes>
  </metadata>
  <files>
    <file src=""BaseLibrary.dll"" target=""lib/net48"" />
    <file src=""BaseLibrary.pdb"" target=""lib/net48"" />
  </files>
</package>";

        private readonly Tool tool = new Tool("TfbNuGet");
        private readonly string folder = Tool.NewFolder();
        private readonly string nuSpecFile;

        public TfbNuGetTests()
        {
            Collection.SetUp(this.tool, this.folder, Path.Combine(this.folder, "src"));
            this.tool.Environment["TF_BUILD_BUILDNUMBER"] = "Pkg_1.2.3.4";
            var binaries = Path.Combine(this.folder, "bin");
            Directory.CreateDirectory(binaries);
            foreach (var file in new[] { "BaseLibrary.dll", "BaseLibrary.pdb" })
            {
                // The packed files come from the BaseLibrary build, so that project must be built
                // first.
                File.Copy(Path.Combine(Tool.Root, "src", "BaseLibrary", "bin", "Debug", "net48", file), Path.Combine(binaries, file));
            }

            this.nuSpecFile = Path.Combine(this.folder, "src", "Example.Tools.nuspec");
            File.WriteAllText(this.nuSpecFile, NuSpec);
            // Read-only, so the tool must make the nuspec writable before it updates it.
            File.SetAttributes(this.nuSpecFile, FileAttributes.ReadOnly);
        }

        [Fact]
        public void PacksAndPublishesWithSymbols()
        {
            // $(Value) is the element's current value and $(Filename) the nuspec name without its
            // extension: title "Tools" becomes "Example.Tools Tools", and id becomes
            // "Example.Tools.Beta".
            Assert.Equal(0, this.tool.Run(this.folder, "/prerelease:beta", "/copyright:(C) $(Year) Example", "/title:$(Filename) $(Value)", "/id:$(Value).Beta", "/ReleaseNotes"));

            var nuSpec = File.ReadAllText(this.nuSpecFile);
            Assert.Contains("<version>1.2.3-beta0004</version>", nuSpec);
            Assert.Contains("<copyright>(C) " + DateTime.Today.Year + " Example</copyright>", nuSpec);
            Assert.Contains("<title>Example.Tools Tools</title>", nuSpec);
            Assert.Contains("50% more (tests) &amp; notes", nuSpec);
            // No /server was given, so the package is only created.
            Assert.Contains("Skipped publishing", this.tool.Output);
            Assert.True(File.Exists(Path.Combine(this.folder, "bin", "Example.Tools.Beta.1.2.3-beta0004.nupkg")));

            var feed = Directory.CreateDirectory(Path.Combine(this.folder, "feed")).FullName;
            var symbols = Directory.CreateDirectory(Path.Combine(this.folder, "symbols")).FullName;
            Assert.Equal(0, this.tool.Run(this.folder, "/server:" + new Uri(feed).AbsoluteUri, "/key:secret", "/SymbolServer:" + new Uri(symbols).AbsoluteUri));

            // Without /prerelease all four parts are kept. The id written by the first run stays
            // in the nuspec, so the package is still named Example.Tools.Beta.
            Assert.Contains("<version>1.2.3.4</version>", File.ReadAllText(this.nuSpecFile));
            Assert.True(File.Exists(Path.Combine(feed, "Example.Tools.Beta.1.2.3.4.nupkg")));
            using (var package = ZipFile.OpenRead(Directory.GetFiles(symbols).Single()))
            {
                Assert.Contains(package.Entries, e => e.FullName == "lib/net48/BaseLibrary.pdb");
            }
        }

        [Fact]
        public void PacksVerboselyAPackageOfManyFiles()
        {
            // nuget's detailed pack lists every file, more than a pipe holds.
            Directory.CreateDirectory(Path.Combine(this.folder, "bin", "many"));
            for (var i = 0; i < 1500; i++)
            {
                File.WriteAllText(Path.Combine(this.folder, "bin", "many", "file_with_a_reasonably_long_name_number_" + i + ".txt"), "x");
            }

            // Read-only is cleared so the test itself can rewrite the nuspec.
            File.SetAttributes(this.nuSpecFile, FileAttributes.Normal);
            File.WriteAllText(this.nuSpecFile, NuSpec.Replace("</files>", "<file src=\"many/*.txt\" target=\"content\" /></files>"));

            Assert.Equal(0, this.tool.Run(this.folder, "/Verbose"));
            Assert.Contains("Successfully created package", this.tool.Output);
            Assert.True(File.Exists(Path.Combine(this.folder, "bin", "Example.Tools.1.2.3.4.nupkg")));
        }

        [Theory]
        [InlineData("/cr was depricated.", "/cr:Example")]
        [InlineData("Please specify both the NuGet server URL and the API Key.", "/server:file:///tmp/feed")]
        [InlineData("Please specify both the NuGet server URL and the API Key.", "/key:secret")]
        [InlineData("Could not find a version number in TF_BUILD_BUILDNUMBER.", "TF_BUILD_BUILDNUMBER=Pkg_1.2.3")]
        [InlineData("Found more than once version number in TF_BUILD_BUILDNUMBER.", "TF_BUILD_BUILDNUMBER=Pkg_1.2.3.4_1.2.3.5")]
        [InlineData("TF_BUILD_BUILDNUMBER environment variable is missing.", "TF_BUILD_BUILDNUMBER=")]
        [InlineData("TF_BUILD_BUILDURI environment variable is missing.", "TF_BUILD_BUILDURI=")]
        [InlineData("TF_BUILD_SOURCESDIRECTORY environment variable is missing.", "TF_BUILD_SOURCESDIRECTORY=")]
        [InlineData("TF_BUILD_BINARIESDIRECTORY environment variable is missing.", "TF_BUILD_BINARIESDIRECTORY=")]
        [InlineData("Source Directory does not exist", "TF_BUILD_SOURCESDIRECTORY=/nowhere")]
        [InlineData("Binaries Directory does not exist", "TF_BUILD_BINARIESDIRECTORY=/nowhere")]
        [InlineData("No files were updated.", "none")]
        [InlineData("More than one .nuspec file was found.", "second")]
        [InlineData("<version> Tag missing in .nuspec file", "<version>0.0.0</version>")]
        [InlineData("<id> tag was not found", "<id>Example.Tools</id>", "/id:$(Filename)")]
        public void RefusesBeforePacking(string message, string change, params string[] args)
        {
            // change names what to break: an environment variable set as NAME=value (an empty
            // value counts as missing), "none" to delete the nuspec, "second" to add another
            // nuspec, an element to cut from the nuspec, and anything else as an extra argument.
            var index = change.IndexOf('=');
            if (change.StartsWith("TF_BUILD_"))
            {
                this.tool.Environment[change.Substring(0, index)] = change.Substring(index + 1);
            }
            else if (change == "none")
            {
                File.SetAttributes(this.nuSpecFile, FileAttributes.Normal);
                File.Delete(this.nuSpecFile);
            }
            else if (change == "second")
            {
                File.WriteAllText(Path.Combine(this.folder, "src", "Other.nuspec"), NuSpec);
            }
            else if (change.StartsWith("<"))
            {
                File.SetAttributes(this.nuSpecFile, FileAttributes.Normal);
                File.WriteAllText(this.nuSpecFile, NuSpec.Replace(change, string.Empty));
            }
            else
            {
                args = args.Concat(new[] { change }).ToArray();
            }

            Assert.Equal(1, this.tool.Run(this.folder, args));

            // The message can be on either stream.
            Assert.Contains(message, this.tool.Output + this.tool.Error);
            // A refused run must leave no package behind.
            Assert.Empty(Directory.GetFiles(Path.Combine(this.folder, "bin"), "*.nupkg"));
        }
    }
}
