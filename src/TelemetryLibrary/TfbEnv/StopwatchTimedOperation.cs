/*
 * Times an operation with a stopwatch alone and reports nothing. The creator supplies the
 * stopwatch already running.
 */
using System;
using System.Diagnostics;

namespace TelemetryLibrary
{
    public class StopwatchTimedOperation : ITelemetryTimedOperation, IDisposable
    {
        private Stopwatch _watch;
        private string _featureName;

        internal StopwatchTimedOperation(
            string featureName, Stopwatch watch)
        {
            if (featureName == null) throw new ArgumentNullException("featureName");
            if (watch == null) throw new ArgumentNullException("watch");

            this._featureName = featureName;
            this._watch = watch;
        }

        public string FeatureName
        {
            get { return this._featureName; }
        }

        public TimeSpan Elapsed
        {
            get { return this._watch.Elapsed; }
        }

        public TimeSpan End()
        {
            // End can be called repeatedly. Once the watch is stopped, each call returns the same
            // total.
            this._watch.Stop();
            return this._watch.Elapsed;
        }

        public void Cancel()
        {
            // Cancel only stops the clock, so Elapsed still shows the time up to the cancel.
            this._watch.Stop();
        }

        public void Dispose()
        {
        }
    }
}
