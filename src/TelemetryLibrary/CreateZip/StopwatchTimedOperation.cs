/*
 * Wraps a Stopwatch that the caller has already started, as a timed operation with no analytics
 * behind it. End and Cancel only stop the watch, and Dispose releases nothing.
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
            if (featureName == null) { throw new ArgumentNullException("featureName"); }
            if (watch == null) { throw new ArgumentNullException("watch"); }

            _featureName = featureName;
            _watch = watch;
        }

        public string FeatureName { get { return _featureName; } }

        public TimeSpan Elapsed { get { return _watch.Elapsed; } }

        /// <summary>
        /// A second End returns the same value, because the stopped watch no longer advances.
        /// </summary>
        public TimeSpan End()
        {
            _watch.Stop();
            return _watch.Elapsed;
        }

        public void Cancel()
        {
            _watch.Stop();
        }

        public void Dispose()
        {
            // no-op
        }
    }
}
