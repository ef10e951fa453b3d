/*
 * Runs a console tool from start to finish. Run reads the process arguments and prints usage when
 * "/?" is among them. Otherwise Execute parses the arguments, echoes their values when verbose,
 * and calls the subclass's OnExecute inside a timed telemetry operation. An exception from
 * OnExecute is written to the console, sent to telemetry and turned into NothingSucceeded. The
 * recorder is started first and stopped in a finally block, and the result reaches the process
 * through Environment.ExitCode rather than a return value.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ConsoleLibrary;
using TelemetryLibrary;

namespace InternalLibrary
{
    /// <summary>
    /// Base of every tool: reads and checks the command line, runs OnExecute with the run timed
    /// and failures reported through the tool's own telemetry recorder, and sets the exit code.
    /// </summary>
    public abstract class TfsBuildTool<T> where T : ArgumentsBase, new()
    {
        private const string TelemetryKey = "BuildTools";

        protected TfsBuildTool()
        {
            // Run takes the tool name from this path, e.g. "Tools/Foo.exe" gives "Foo".
            this.ExeName = Assembly.GetEntryAssembly().Location;
            // Created with its initial values so that GetUsage works before any parsing.
            this.Arguments = new T();
        }

        protected T Arguments { get; private set; }

        /// <summary>
        /// Full path of the running .exe.
        /// </summary>
        protected string ExeName { get; private set; }

        protected abstract ExitCodes OnExecute();

        public void Run()
        {
            var toolName = Path.GetFileNameWithoutExtension(this.ExeName);
            // Skip(1) drops the executable path, which GetCommandLineArgs puts first.
            var args = Environment.GetCommandLineArgs().Skip(1).ToList();
            var exitCode = ExitCodes.Success;

            ITelemetryRecorder recorder = new EqatecTelemetryRecorder(TelemetryKey);
            recorder.Start();
            try
            {
                // "/?" anywhere on the line prints usage and runs nothing; the exit code stays
                // Success.
                if (args.Contains("/?"))
                {
                    this.WriteLine(this.Arguments.GetUsage(toolName));
                }
                else
                {
                    exitCode = this.Execute(recorder, toolName, args.ToArray());
                }
            }
            finally
            {
                // Stopped even when Execute throws, e.g. when Parse meets an exception it does not
                // catch.
                recorder.Stop();
            }

            // Set only after the recorder has stopped; the process ends with this code once Main
            // returns.
            Environment.ExitCode = (int)exitCode;
        }

        private ExitCodes Execute(ITelemetryRecorder recorder, string toolName, string[] args)
        {
            // A parse error prints the error, a blank line and the usage, and returns
            // UnrecognizedCommand (2) without calling OnExecute.
            var error = this.Arguments.Parse(args);
            if (error != null)
            {
                this.WriteError(error);
                this.WriteLine();
                this.WriteLine(this.Arguments.GetUsage(toolName));
                return ExitCodes.UnrecognizedCommand;
            }

            foreach (var value in this.Arguments.GetValues())
            {
                // Passed with no arguments, so braces inside a value are written as they are.
                this.WriteVerbose(value);
            }

            // Disposing an operation that was not ended cancels it, so a failed run is not timed.
            using (var operation = recorder.TrackFeatureUsageStarted(toolName))
            {
                try
                {
                    var exitCode = this.OnExecute();
                    // Reached only when OnExecute returns normally.
                    operation.End();
                    return exitCode;
                }
                catch (Exception ex)
                {
                    // Writes only the exception's type name and message, not its stack.
                    this.WriteError("{0}: {1}", ex.GetType().Name, ex.Message);
                    recorder.TrackException(ex);
                    // Any exception becomes exit code 1.
                    return ExitCodes.NothingSucceeded;
                }
            }
        }

        protected void Write(string format, params object[] args)
        {
            Console.Write(Format(format, args));
        }

        protected void WriteLine()
        {
            Console.WriteLine();
        }

        protected void WriteLine(string format, params object[] args)
        {
            Console.WriteLine(Format(format, args));
        }

        protected void WriteLine(ConsoleColor color, string format, params object[] args)
        {
            // The colour is reset afterwards so that later output uses the default colour.
            Console.ForegroundColor = color;
            Console.WriteLine(Format(format, args));
            Console.ResetColor();
        }

        protected void WriteWarning(string format, params object[] args)
        {
            // The text is formatted once here and passed on with no arguments, so braces coming
            // from the arguments are not formatted a second time.
            this.WriteLine(ConsoleColor.Yellow, "WARNING: " + Format(format, args));
        }

        protected void WriteError(string format, params object[] args)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            // Errors go to standard error, in red.
            Console.Error.WriteLine("ERROR: " + Format(format, args));
            Console.ResetColor();
        }

        protected void WriteVerbose(string format, params object[] args)
        {
            // Before Parse this reads the field's initial value, which is false.
            if (this.Arguments.Verbose)
            {
                this.WriteLine(ConsoleColor.DarkGray, format, args);
            }
        }

        /// <summary>
        /// A text given without arguments is written as it is, braces and all.
        /// </summary>
        private static string Format(string format, object[] args)
        {
            // E.g. WriteLine("{0}") prints "{0}" as it is, while with arguments string.Format
            // applies.
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }
    }
}
