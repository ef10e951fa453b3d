/*
 * Checks the FtpUpload tool against a real FTP server started by Server, which serves a second,
 * empty folder. It also checks the argument errors that stop the tool before it connects. The
 * source folder holds a text file, a binary file with every byte value from 0 to 255, and a log
 * that no run selects. Comparing the binary file byte for byte would catch any line-ending
 * conversion during transfer.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace BuildTools.Tests
{
    public class FtpUploadTests
    {
        private readonly Tool tool = new Tool("FtpUpload");
        private readonly string folder = Tool.NewFolder();
        private readonly string served = Tool.NewFolder();

        public FtpUploadTests()
        {
            File.WriteAllText(Path.Combine(this.folder, "a.txt"), "first");
            File.WriteAllBytes(Path.Combine(this.folder, "b.bin"), Enumerable.Range(0, 256).Select(i => (byte)i).ToArray());
            File.WriteAllText(Path.Combine(this.folder, "c.log"), "not uploaded");
        }

        [Fact]
        public void UploadsAFileAndAFolderByteForByte()
        {
            // -w allows uploads, -d sets the served folder, -u and -P set the login, and {0} takes
            // the free port Server picks.
            using (var server = new Server("-m pyftpdlib -i 127.0.0.1 -p {0} -w -d " + this.served + " -u builder -P secret"))
            {
                var url = "/Url:ftp://127.0.0.1:" + server.Port + "/";

                Assert.Equal(0, this.tool.Run(this.folder, url, "/u:builder", "/p:secret", "/in:a.txt", "/Verbose"));
                Assert.Contains("[FTP Response] 226", this.tool.Output);
                // With /Verbose, the tool echoes its arguments with the password masked. The next
                // check makes sure the password appears nowhere in the output.
                Assert.Contains("Password = *****", this.tool.Output);
                Assert.DoesNotContain("secret", this.tool.Output);
                Assert.Equal("first", File.ReadAllText(Path.Combine(this.served, "a.txt")));

                // a.txt is deleted first, so the later listing proves the pattern run uploaded
                // b.bin alone.
                File.Delete(Path.Combine(this.served, "a.txt"));
                Assert.Equal(0, this.tool.Run(this.folder, url, "/u:builder", "/p:secret", "/Pattern:*.bin"));
                Assert.Equal(File.ReadAllBytes(Path.Combine(this.folder, "b.bin")), File.ReadAllBytes(Path.Combine(this.served, "b.bin")));
                Assert.Equal(new[] { "b.bin" }, Directory.GetFiles(this.served).Select(Path.GetFileName));

                // A wrong password gives exit code 1, with the server's 530 reply on the error
                // stream.
                Assert.Equal(1, this.tool.Run(this.folder, url, "/u:builder", "/p:wrong", "/in:a.txt"));
                Assert.Contains("530", this.tool.Error);
            }
        }

        [Theory]
        [InlineData(2, "To use FTPS", "/Url:ftps://127.0.0.1/", "/in:a.txt")]
        [InlineData(2, "needs to be a valid URL", "/Url:not a url", "/in:a.txt")]
        [InlineData(2, "needs to start with ftp://", "/Url:http://127.0.0.1/", "/in:a.txt")]
        [InlineData(2, "A valid local file or folder path", "/Url:ftp://127.0.0.1/", "/in:missing")]
        [InlineData(1, "No files found to upload", "/Url:ftp://127.0.0.1/", "/in:.", "/Pattern:*.pdb")]
        public void RefusesBeforeConnecting(int exitCode, string message, params string[] args)
        {
            // The login is appended after the case's own arguments. Every case is expected to stop
            // before connecting, so no server is started.
            Assert.Equal(exitCode, this.tool.Run(this.folder, args.Concat(new[] { "/u:builder", "/p:secret" }).ToArray()));
            Assert.Contains(message, this.tool.Output);
        }
    }
}
