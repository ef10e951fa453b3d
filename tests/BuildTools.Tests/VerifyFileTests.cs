using System.IO;
using Xunit;

namespace BuildTools.Tests
{
    public class VerifyFileTests
    {
        private readonly Tool tool = new Tool("VerifyFile");
        private readonly string folder = Tool.NewFolder();

        public VerifyFileTests()
        {
            // The suite's own built tools carry the version resources to verify.
            File.Copy(new Tool("CreateZip").ExePath, Path.Combine(this.folder, "CreateZip.exe"));
            File.Copy(new Tool("VsCheckRef").ExePath, Path.Combine(this.folder, "VsCheckRef.exe"));
        }

        [Fact]
        public void VerifiesTheBuiltToolsOfAFolder()
        {
            Assert.Equal(0, this.tool.Run(this.folder, "/in:.", "/Name:buildtools", "/Copyright:Copyright", "/Verbose", "/CreateVersionFile"));

            Assert.Contains("2 files verified", this.tool.Output);
            Assert.Contains("[Analytics] TrackFeatureStop VerifyFile", this.tool.Error);
            Assert.DoesNotContain("TrackFeatureCancel", this.tool.Error);
            Assert.Contains("File version      : 1.0.0.0", this.tool.Output);
            Assert.Equal("1.0.0.0", File.ReadAllText(Path.Combine(this.folder, "VsCheckRef.Version.txt")));
        }

        [Fact]
        public void ChecksFailAsGiven()
        {
            Assert.Equal(0, this.tool.Run(this.folder, "/in:CreateZip.exe", "/Desc:createzip"));
            Assert.Equal(1, this.tool.Run(this.folder, "/in:CreateZip.exe", "/Desc:VsCheckRef"));
            Assert.Contains("The file description does not contain the expected string.", this.tool.Error);
            Assert.Equal(1, this.tool.Run(this.folder, "/in:.", "/p:Other Product"));
            Assert.Contains("The product name does not contain the expected string.", this.tool.Error);
            Assert.Equal(1, this.tool.Run(this.folder, "/in:.", "/Copyright:Someone Else"));
        }

        [Fact]
        public void FailsOnARenamedCopyOrAnEmptyFolder()
        {
            File.Move(Path.Combine(this.folder, "CreateZip.exe"), Path.Combine(this.folder, "Renamed.exe"));
            Assert.Equal(1, this.tool.Run(this.folder, "/in:Renamed.exe"));
            Assert.Contains("The file name has been changed from its original name.", this.tool.Error);

            Assert.Equal(1, this.tool.Run(Tool.NewFolder()));
            Assert.Contains("No files found.", this.tool.Error);
        }
    }
}
