using System.IO;
using System.Linq;
using Xunit;

namespace BuildTools.Tests
{
    public class VsCheckRefTests
    {
        private const string Project = @"<?xml version=""1.0"" encoding=""utf-8""?>
<Project ToolsVersion=""12.0"" xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"">
  <ItemGroup>
    <Reference Include=""Microsoft.TeamFoundation.Client, Version=12.0.0.0, Culture=neutral"" />
    <Reference Include=""Microsoft.TeamFoundation.Build.Client, Version={0}, Culture=neutral"" />
    <Reference Include=""System"" />
  </ItemGroup>
  <Import Project=""$(SolutionDir)\.nuget\NuGet.targets"" Condition=""Exists('$(SolutionDir)\.nuget\NuGet.targets')"" />
  <Target Name=""EnsureNuGetPackageBuildImports"" BeforeTargets=""PrepareForBuild"">
    <Error Text=""Missing packages."" />
  </Target>
</Project>";

        private readonly Tool tool = new Tool("VsCheckRef");
        private readonly string folder = Tool.NewFolder();

        private string WriteProject(string path, string version)
        {
            path = Path.Combine(this.folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, string.Format(Project, version));
            return path;
        }

        [Fact]
        public void FlagsReferencesOfAnotherVersion()
        {
            this.WriteProject("a/A.csproj", "11.0.0.0");
            this.WriteProject("b/c/B.csproj", "10.0.0.0");
            this.WriteProject("C.csproj", "12.0.0.0");

            Assert.Equal(1, this.tool.Run(this.folder, "/Name:Microsoft.TeamFoundation.", "/v:12.0.0.0"));
            Assert.Equal(2, this.tool.Output.Split('\n').Count(l => l.Contains("Illegal reference")));
            Assert.Contains("Microsoft.TeamFoundation.Build.Client, Version=10.0.0.0, Culture=neutral [Project: B.csproj]", this.tool.Output);

            Assert.Equal(0, this.tool.Run(this.folder, "/n:Microsoft.TeamFoundation.Client", "/v:12.0.0.0"));
            Assert.Contains("Checked 3 projects. No invalid references.", this.tool.Output);
        }

        [Fact]
        public void RemovesTheNuGetImportAndTargetFromAReadOnlyProject()
        {
            var project = this.WriteProject("A.csproj", "12.0.0.0");
            File.SetAttributes(project, FileAttributes.ReadOnly);

            Assert.Equal(0, this.tool.Run(this.folder, "/n:Microsoft.", "/v:12.0.0.0", "/nuget"));

            var content = File.ReadAllText(project);
            Assert.DoesNotContain("NuGet.targets", content);
            Assert.DoesNotContain("EnsureNuGetPackageBuildImports", content);
            Assert.Contains("Microsoft.TeamFoundation.Build.Client", content);
            Assert.Contains("Made writable", this.tool.Output);
        }
    }
}
