/*
 * Timed operation backed only by a stopwatch that the caller has already started. Nothing is
 * reported anywhere.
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
            if (featureName == null)
            {
                throw new ArgumentNullException("featureName");
            }

            if (watch == null)
            {
                throw new ArgumentNullException("watch");
            }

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
            // Stopping a stopwatch that is already stopped has no effect. Repeated End calls
            // therefore return the same span, and End after Cancel returns the time up to the
            // Cancel.
            this._watch.Stop();
            return this._watch.Elapsed;
        }

        public void Cancel()
        {
            this._watch.Stop();
        }

        /// <summary>
        /// Nothing to release here; if neither End nor Cancel was called, the stopwatch keeps
        /// running.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
