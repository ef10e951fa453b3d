/*
 * Runs the CreateZip tool in a fresh folder whose drop subfolder holds three small files, then
 * opens the archives it made to check entry names and content. xUnit builds a new instance for
 * each test, so every test gets its own Tool and folder. Entries sorts entry names so that
 * comparisons don't depend on the order inside the archive. The cases cover a pattern filter, one
 * archive per file, a single-file input, the fallback to TF_BUILD_* variables, and the exit codes
 * for an empty match and a missing path.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace BuildTools.Tests
{
    public class CreateZipTests
    {
        private readonly Tool tool = new Tool("CreateZip");
        private readonly string folder = Tool.NewFolder();

        public CreateZipTests()
        {
            Directory.CreateDirectory(Path.Combine(this.folder, "drop"));
            foreach (var file in new[] { "app.exe", "lib.dll", "readme.txt" })
            {
                File.WriteAllText(Path.Combine(this.folder, "drop", file), "content of " + file);
            }
        }

        private string[] Entries(string zipFile)
        {
            // The path is relative to the test folder. The archive is disposed before returning,
            // so the file isn't left open for later runs.
            using (var archive = ZipFile.OpenRead(Path.Combine(this.folder, zipFile)))
            {
                return archive.Entries.Select(e => e.FullName).OrderBy(n => n).ToArray();
            }
        }

        [Fact]
        public void ZipsMatchingFilesOfAFolderIntoOneArchive()
        {
            // The two masks are separated by ';', which leaves readme.txt out.
            Assert.Equal(0, this.tool.Run(this.folder, "/in:drop", "/out:bin.zip", "/pattern:*.exe;*.dll"));

            Assert.Equal(new[] { "app.exe", "lib.dll" }, this.Entries("bin.zip"));
            using (var archive = ZipFile.OpenRead(Path.Combine(this.folder, "bin.zip")))
            using (var reader = new StreamReader(archive.GetEntry("lib.dll").Open()))
            {
                Assert.Equal("content of lib.dll", reader.ReadToEnd());
            }
        }

        [Fact]
        public void ZipsEachFileSeparately()
        {
            // With /separate, each file becomes its own archive named after the file, here in the
            // test folder, and all.zip itself is never written. Three input files give three
            // archives.
            Assert.Equal(0, this.tool.Run(this.folder, "/in:drop", "/out:all.zip", "/separate"));

            Assert.Equal(new[] { "app.exe" }, this.Entries("app.zip"));
            Assert.Equal(new[] { "readme.txt" }, this.Entries("readme.zip"));
            Assert.False(File.Exists(Path.Combine(this.folder, "all.zip")));
            Assert.Contains("3 archive(s) created", this.tool.Output);
        }

        [Fact]
        public void ZipsASingleFileBesideIt()
        {
            // With no /out, the archive takes the file's name with .zip and is placed in the
            // file's own folder.
            Assert.Equal(0, this.tool.Run(this.folder, "/in:drop/readme.txt"));

            Assert.Equal(new[] { "readme.txt" }, this.Entries("drop/readme.zip"));
        }

        [Fact]
        public void FallsBackToTheBuildFoldersAndNumber()
        {
            var binaries = Path.Combine(this.folder, "drop");
            this.tool.Environment["TF_BUILD_BINARIESDIRECTORY"] = binaries;
            this.tool.Environment["TF_BUILD_BUILDNUMBER"] = "Nightly_20131023.2";

            // With neither /in nor /out, the tool zips TF_BUILD_BINARIESDIRECTORY and names the
            // archive after the build number, inside that folder.
            Assert.Equal(0, this.tool.Run(this.folder));

            Assert.Contains("Using TF_BUILD_BINARIESDIRECTORY", this.tool.Output);
            Assert.Equal(new[] { "app.exe", "lib.dll", "readme.txt" }, this.Entries("drop/Nightly_20131023.2.zip"));
        }

        [Fact]
        public void FailsOnAnEmptyMatchOrAMissingPath()
        {
            // A match with no files gives exit code 1 and leaves no archive. A path that doesn't
            // exist gives 2.
            Assert.Equal(1, this.tool.Run(this.folder, "/in:drop", "/pattern:*.pdb"));
            Assert.Contains("No files found to zip", this.tool.Output);
            Assert.False(File.Exists(Path.Combine(this.folder, "drop.zip")));

            Assert.Equal(2, this.tool.Run(this.folder, "/in:missing"));
            Assert.Contains("A valid directory or file path needs to be supplied.", this.tool.Output);
        }
    }
}
