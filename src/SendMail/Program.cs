/*
 * Checks the parsed command-line options and then sends one plain-text e-mail over SMTP, with
 * optional SMTP-AUTH credentials, SSL and a single file attachment. Program inherits Arguments,
 * the console writers and Run from TfsBuildTool<SendMailArgs>, and Main only constructs it and
 * calls Run. OnExecute first reads every option into locals and rejects bad combinations before
 * any connection is made. It then builds the client and the message and sends synchronously.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.IO;
using ConsoleLibrary;
using InternalLibrary;

namespace SendMail
{
    class Program : TfsBuildTool<SendMailArgs>
    {
        /// <summary>
        /// Returns UnrecognizedCommand for inconsistent credentials or a missing attachment file,
        /// and returns Success only after Send comes back; exceptions from address parsing or from
        /// Send are not caught here.
        /// </summary>
        protected override ExitCodes OnExecute()
        {
            // Get parameters

            string smtp = Arguments.SmtpHostName;
            int port = Arguments.PortNumber;

            string fromUser = Arguments.FromAddress;
            string toUser = Arguments.ToAddress;

            string subject = Arguments.Subject;
            string message = Arguments.Message;

            string userName = Arguments.UserName;
            string password = Arguments.Password;
            bool ssl = Arguments.UseSsl;

            string fileName = Arguments.Attachment;

            // Validate arguments

            if (userName != null && password == null)
            {
                // Error: Required argument missing
                WriteWarning("Please also specify a value for parameter: password");
                // Credentials must come as a pair, so a lone user name or a lone password stops
                // the tool before any mail work starts.
                return ExitCodes.UnrecognizedCommand;
            }

            if (userName == null && password != null)
            {
                // Error: Required argument missing
                WriteWarning("Please also specify a value for parameter: username");
                return ExitCodes.UnrecognizedCommand;
            }

            if (!string.IsNullOrEmpty(fileName)
                && !File.Exists(fileName))
            {
                WriteWarning("Please also specify a valid file name for parameter: attachment");
                return ExitCodes.UnrecognizedCommand;
            }

            // Send e-mail

            WriteLine("Sending mail...");
            WriteLine();

            using (var client = new SmtpClient())
            {
                using (var mailMessage = new MailMessage())
                {
                    client.Host = smtp;
                    client.Port = port;

                    // Empty strings pass the null checks above but leave the credentials unset, so
                    // a user name of "" with any password sends without SMTP-AUTH.
                    if (!string.IsNullOrEmpty(userName)
                        && !string.IsNullOrEmpty(password))
                    {
                        client.UseDefaultCredentials = false;
                        client.Credentials = new NetworkCredential(userName, password);
                    }

                    client.EnableSsl = ssl;

                    mailMessage.To.Add(toUser);
                    mailMessage.From = new MailAddress(fromUser);
                    mailMessage.Subject = subject;
                    mailMessage.IsBodyHtml = false;
                    mailMessage.Body = message;

                    // Precedence: bulk and Auto-Submitted: yes mark the mail as machine-generated,
                    // which receiving systems commonly use to hold back automatic replies.
                    mailMessage.Headers.Add("Precedence", "bulk");
                    mailMessage.Headers.Add("Auto-Submitted", "yes");

                    if (!string.IsNullOrEmpty(fileName))
                    {
                        // The attachment holds the file open until mailMessage is disposed, which
                        // the using block ensures after Send.
                        mailMessage.Attachments.Add(new Attachment(fileName));
                    }

                    client.Send(mailMessage);
                }
            }

            WriteLine(ConsoleColor.Green, "The e-mail was sent successfully.");
            WriteLine();

            return ExitCodes.Success;
        }

        [STAThread]
        static void Main()
        {
            new Program().Run();
        }
    }
}
