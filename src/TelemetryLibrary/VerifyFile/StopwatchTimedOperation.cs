/*
 * Times a feature with a stopwatch that the caller has already started, and reports the time
 * nowhere else.
 */
using System;
using System.Diagnostics;

namespace TelemetryLibrary
{
    public class StopwatchTimedOperation : ITelemetryTimedOperation, IDisposable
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

        /// <summary>
        /// There is no running flag, so a second End stops nothing and returns the same elapsed
        /// time rather than TimeSpan.Zero.
        /// </summary>
        public TimeSpan End()
        {
            this._watch.Stop();
            return this._watch.Elapsed;
        }

        /// <summary>
        /// Cancel only stops the watch, and Elapsed still reports the time up to that point.
        /// </summary>
        public void Cancel()
        {
            this._watch.Stop();
        }

        /// <summary>
        /// Disposing leaves the watch running if neither End nor Cancel was called.
        /// </summary>
        public void Dispose()
        {
            //do nothing
        }
    }
}
