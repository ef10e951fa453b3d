using System;
using System.IO;
using Xunit;

namespace BuildTools.Tests
{
    public class TfbSetVersionTests
    {
        private readonly Tool tool = new Tool("TfbSetVersion");
        private readonly string folder = Tool.NewFolder();
        private readonly string csharpFile;
        private readonly string basicFile;

        public TfbSetVersionTests()
        {
            Collection.SetUp(this.tool, this.folder, Path.Combine(this.folder, "src"));
            this.csharpFile = Path.Combine(this.folder, "src", "App", "Properties", "AssemblyInfo.cs");
            this.basicFile = Path.Combine(this.folder, "src", "Lib", "AssemblyInfo.vb");
            Directory.CreateDirectory(Path.GetDirectoryName(this.csharpFile));
            Directory.CreateDirectory(Path.GetDirectoryName(this.basicFile));
            File.WriteAllText(this.csharpFile, "[assembly: AssemblyTitle(\"App\")]\n[assembly: AssemblyVersion(\"1.0.0.0\")]\n");
            File.WriteAllText(this.basicFile, "Imports System.Reflection\n<Assembly: AssemblyVersion(\"1.0.0.0\")>\n");
            // Read-only, so the tool must report making it writable.
            File.SetAttributes(this.basicFile, FileAttributes.ReadOnly);
        }

        [Fact]
        public void SetsTheVersionInEveryAssemblyInfo()
        {
            Assert.Equal(0, this.tool.Run(this.folder, "/Company:Example", "/InfoVer:$(Version) $(Branch) $(Company) $(Rev)"));

            var csharp = File.ReadAllText(this.csharpFile);
            Assert.Contains("[assembly: AssemblyVersion(\"1.2.3\")]", csharp);
            // Existing attributes are kept, and the missing ones are added.
            Assert.Contains("[assembly: AssemblyTitle(\"App\")]", csharp);
            Assert.Contains("[assembly: AssemblyFileVersion(\"1.2.3.4\")]", csharp);
            Assert.Contains("[assembly: AssemblyDescription(\"Source version: C17\")]", csharp);
            Assert.Contains("[assembly: AssemblyInformationalVersion(\"1.2.3.4 Main Example 4\")]", csharp);
            Assert.Contains("[assembly: AssemblyCopyright(\"(C) " + DateTime.Today.Year + ". All rights reserved.\")]", csharp);
            var basic = File.ReadAllText(this.basicFile);
            Assert.Contains("<Assembly: AssemblyVersion(\"1.2.3\")>", basic);
            Assert.Contains("<Assembly: AssemblyCompany(\"Example\")>", basic);
            Assert.Contains("Made writable: " + this.basicFile, this.tool.Output);
            Assert.Equal("Version in this folder: 1.2.3.4", File.ReadAllText(Path.Combine(this.folder, "bin", "version.txt")));
        }

        [Fact]
        public void TakesTheVersionFromTheDefaultBuildNumberFormat()
        {
            this.tool.Environment["TF_BUILD_BUILDNUMBER"] = "Nightly_20131023.12";

            // A yyyyMMdd.n build number splits into parts: 20131023.12 gives 2013, 10, 23, 12.
            Assert.Equal(0, this.tool.Run(this.folder, "/FileVer:$(Major)-$(Minor)-$(Build)-$(Rev)"));

            Assert.Contains("AssemblyFileVersion(\"2013-10-23-12\")", File.ReadAllText(this.csharpFile));
        }

        [Fact]
        public void RunsOnWithoutBranchWhereNoWorkspaceMapsTheSources()
        {
            // The sources are not mapped here, so $(Branch) stays as literal text.
            Collection.SetUp(this.tool, this.folder, "/elsewhere");

            Assert.Equal(0, this.tool.Run(this.folder, "/InfoVer:$(Branch)"));

            Assert.Contains("Could not detect branch name", this.tool.Output);
            Assert.Contains("AssemblyInformationalVersion(\"$(Branch)\")", File.ReadAllText(this.csharpFile));
        }

        [Theory]
        [InlineData("/cu was depricated.", null, "/cu:en-US")]
        [InlineData("/c was depricated.", null, "/c:Example")]
        [InlineData("Could not find a version number", "Nightly_1.2")]
        [InlineData("Found more than one version number", "Nightly_1.2.3.4_5.6.7.8")]
        [InlineData("No files were updated.", null, "/SearchPattern:Missing.cs")]
        public void RefusesWhatItCannotDo(string message, string buildNumber, params string[] args)
        {
            // null keeps the build number set by Collection.SetUp.
            if (buildNumber != null)
            {
                this.tool.Environment["TF_BUILD_BUILDNUMBER"] = buildNumber;
            }

            Assert.Equal(1, this.tool.Run(this.folder, args));

            Assert.Contains(message, this.tool.Output + this.tool.Error);
            // A refused run leaves every AssemblyInfo unchanged.
            Assert.Contains("AssemblyVersion(\"1.0.0.0\")", File.ReadAllText(this.csharpFile));
        }
    }
}
