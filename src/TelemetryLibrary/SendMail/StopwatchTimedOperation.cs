/*
 * Times a feature with only a stopwatch, which the caller passes in already running. There is no
 * running flag, so End can be called repeatedly and returns the same stopped total rather than
 * Zero. Cancel only stops the watch, and Dispose has nothing to release.
 */
using System;
using System.Diagnostics;

namespace TelemetryLibrary
{
    public class StopwatchTimedOperation : ITelemetryTimedOperation
    {
        internal StopwatchTimedOperation(string featureName, Stopwatch watch)
        {
            if (featureName == null)
                throw new ArgumentNullException("featureName");
            if (watch == null)
                throw new ArgumentNullException("watch");

            _featureName = featureName;
            _watch = watch;
        }

        public string FeatureName { get { return _featureName; } }
        public TimeSpan Elapsed { get { return _watch.Elapsed; } }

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
        }

        private Stopwatch _watch;
        private string _featureName;
    }
}
