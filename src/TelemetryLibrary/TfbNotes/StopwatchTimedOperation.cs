/*
 * Wraps an already-running Stopwatch as an ITelemetryTimedOperation that reports nothing anywhere.
 * End and Cancel only stop the watch, and Dispose does nothing.
 */
using System;
using System.Diagnostics;

namespace TelemetryLibrary
{
    public class StopwatchTimedOperation : ITelemetryTimedOperation
    {
        private Stopwatch _watch;
        private string _featureName;

        internal StopwatchTimedOperation(string featureName, Stopwatch watch)
        {
            if (featureName == null) throw new ArgumentNullException("featureName");
            if (watch == null) throw new ArgumentNullException("watch");

            _featureName = featureName;
            _watch = watch;
        }

        public string FeatureName
        {
            get { return _featureName; }
        }

        public TimeSpan Elapsed
        {
            get { return _watch.Elapsed; }
        }

        /// <summary>
        /// Calling End again returns the same span rather than zero, because stopping a stopped
        /// watch changes nothing.
        /// </summary>
        public TimeSpan End()
        {
            _watch.Stop();
            return _watch.Elapsed;
        }

        public void Cancel()
        {
            // Elapsed stays readable after Cancel, and a later End returns the span measured up to
            // the cancel.
            _watch.Stop();
        }

        public void Dispose()
        {
            // nothing to do
        }
    }
}
