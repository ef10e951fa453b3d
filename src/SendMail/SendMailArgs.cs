/*
 * Declares the SendMail command-line options as public fields, one per option. Each field carries
 * a Parameter attribute with its help text and, where set, a long name, an alias and a value
 * placeholder. Program reads these fields directly and does its own cross-checks, such as
 * requiring UserName and Password together.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;
using System.Web;
using System.Runtime.Serialization.Json;
using ConsoleLibrary;
using InternalLibrary;
namespace SendMail
{
    public class SendMailArgs : ArgumentsBase
    {
        [Parameter("Host name of SMTP server",
            ParameterName = "Host",
            Alias = "smtp",
            ValueName = "<name>")]
        public string SmtpHostName;

        [Parameter("Sender's e-mail address",
            ParameterName = "From",
            Alias = "f",
            ValueName = "<address>")]
        public string FromAddress;

        [Parameter("Receipient's e-mail addressr",
            ParameterName = "To",
            Alias = "t",
            ValueName = "<address>")]
        public string ToAddress;

        [Parameter("Subject of e-mail",
            Alias = "s",
            ValueName = "<text>")]
        public string Subject;

        [Parameter("Message of e-mail",
            Alias = "m",
            ValueName = "<text>")]
        public string Message;

        [Parameter("Username for SMTP-AUTH",
            Alias = "u",
            ValueName = "<name>",
            Required = false)]
        public string UserName;

        /// <summary>
        /// IsSensitive is set only here, on the password, and its ValueName is a mask rather than a
        /// placeholder word.
        /// </summary>
        [Parameter("Password for SMTP-AUTH",
            Alias = "p",
            ValueName = "*****",
            IsSensitive = true,
            Required = false)]
        public string Password;

        [Parameter("Enables SSL",
            Alias = "ssl",
            Required = false)]
        public bool UseSsl;
        
        /// <summary>
        /// Program checks this path with File.Exists before it sends anything.
        /// </summary>
        [Parameter("File to attach",
            Alias = "Attach",
            Required = false)]
        public string Attachment;

        /// <summary>
        /// The field starts at 25, the default that the help text names.
        /// </summary>
        [Parameter("Port number of SMTP host (default: 25)",
            ParameterName = "port",
            ValueName = "<number>",
            Required = false)]
        public int PortNumber = 25;
    }
}
