/*
 * Starts python3 with the given module arguments on a free loopback port, for tests that need a
 * real network peer. The constructor returns only once the port accepts connections. The port
 * comes from a TcpListener that the OS binds to port 0 and that is closed again right away.
 * Standard output is collected under a lock for WaitForOutput, and Dispose kills the server.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BuildTools.Tests
{
    /// <summary>
    /// A real server from Debian's Python packages on 127.0.0.1 and a free port, stopped on Dispose.
    /// </summary>
    public class Server : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        /// <param name="arguments">python3's arguments; {0} stands for the port.</param>
        public Server(string arguments)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            this.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // -u makes Python unbuffered, so printed lines reach OutputDataReceived as soon as
            // they are written.
            var startInfo = new ProcessStartInfo("/usr/bin/python3", "-u " + string.Format(arguments, this.Port))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            this.process = Process.Start(startInfo);
            // The handlers run on other threads, so appends and reads share the lock on output.
            // e.Data is null at the end of the stream, which appends just an empty line.
            this.process.OutputDataReceived += (sender, e) => { lock (this.output) { this.output.AppendLine(e.Data); } };
            // Standard error is read but discarded, so the child never fills that pipe.
            this.process.ErrorDataReceived += (sender, e) => { };
            this.process.BeginOutputReadLine();
            this.process.BeginErrorReadLine();

            // Polls every 100 ms. Attempts 0 to 99 swallow the SocketException, and at attempt 100
            // the filter no longer matches, so the exception leaves the constructor after about 10
            // seconds.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", this.Port))
                    {
                        return;
                    }
                }
                catch (SocketException) when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public int Port { get; private set; }

        /// <summary>
        /// What the server printed, once it holds the given text (or after 10 seconds).
        /// </summary>
        public string WaitForOutput(string text)
        {
            // Checks every 100 ms for up to 100 rounds. It returns the output whether or not the
            // text appeared, so callers assert on the content themselves.
            for (var attempt = 0; attempt < 100; attempt++)
            {
                lock (this.output)
                {
                    if (this.output.ToString().Contains(text))
                    {
                        break;
                    }
                }

                Thread.Sleep(100);
            }

            lock (this.output)
            {
                return this.output.ToString();
            }
        }

        public void Dispose()
        {
            // The server runs until it is killed, so Dispose ends it unless it has already exited.
            if (!this.process.HasExited)
            {
                this.process.Kill();
            }

            this.process.Dispose();
        }
    }
}
