/*
 * Exercises the SendMail tool in two ways. One run goes to a local SMTP debugging server that
 * prints each message it receives. Other runs go to port 1, where nothing is expected to listen,
 * to cover argument and address errors. Mail builds the shared command line and appends each
 * case's extra options after the defaults.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace BuildTools.Tests
{
    public class SendMailTests
    {
        private readonly Tool tool = new Tool("SendMail");
        private readonly string folder = Tool.NewFolder();

        private string[] Mail(int port, params string[] args)
        {
            return new[] { "/Host:127.0.0.1", "/port:" + port, "/From:build@example.com", "/To:dev@example.com", "/Subject:Build done", "/m:All green" }
                .Concat(args).ToArray();
        }

        [Fact]
        public void SendsAMailWithItsAttachment()
        {
            File.WriteAllText(Path.Combine(this.folder, "log.txt"), "build log");
            // -n keeps aiosmtpd from switching user. Each received message is printed and ends
            // with an END MESSAGE line, which WaitForOutput waits for.
            using (var server = new Server("-m aiosmtpd -n -l 127.0.0.1:{0}"))
            {
                Assert.Equal(0, this.tool.Run(this.folder, this.Mail(server.Port, "/Attach:log.txt", "/u:builder", "/p:secret")));

                // A successful send must not record the analytics feature as cancelled.
                Assert.DoesNotContain("TrackFeatureCancel", this.tool.Error);

                var mail = server.WaitForOutput("END MESSAGE");
                Assert.Contains("Subject: Build done", mail);
                // These two headers mark the mail as automated.
                Assert.Contains("Precedence: bulk", mail);
                Assert.Contains("Auto-Submitted: yes", mail);
                Assert.Contains("All green", mail);
                Assert.Contains("attachment; filename=log.txt", mail);
                Assert.Contains("YnVpbGQgbG9n", mail);
            }
        }

        [Theory]
        [InlineData("/u:builder")]
        [InlineData("/p:secret")]
        [InlineData("/Attach:missing.txt")]
        public void RefusesIncompleteOptionsBeforeSending(string option)
        {
            // Any one of a username without a password, a password without a username, or a
            // missing attachment exits with 2 before sending, so port 1 is never tried.
            Assert.Equal(2, this.tool.Run(this.folder, this.Mail(1, option)));
            Assert.Contains("Please also specify", this.tool.Output);
            Assert.DoesNotContain("Sending mail", this.tool.Output);
        }

        [Fact]
        public void ReportsABadAddressOrAnUnreachableServer()
        {
            // A malformed address surfaces as a FormatException, both on the error stream and in
            // analytics. A valid address sent to port 1 surfaces as an SmtpException.
            Assert.Equal(1, this.tool.Run(this.folder, this.Mail(1, "/To:dev@@example")));
            Assert.Contains("ERROR: FormatException", this.tool.Error);
            Assert.Contains("[Analytics] TrackException System.FormatException", this.tool.Error);

            Assert.Equal(1, this.tool.Run(this.folder, this.Mail(1)));
            Assert.Contains("ERROR: SmtpException", this.tool.Error);
        }
    }
}
