/*
 * A timed operation backed only by a stopwatch the caller supplies, with no external monitor to
 * notify.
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
            get { return _featureName; }
        }

        public TimeSpan Elapsed
        {
            get { return _watch.Elapsed; }
        }

        /// <summary>
        /// There is no running flag: every call stops the watch and returns its elapsed time.
        /// Repeated calls, or End after Cancel, return the same frozen value rather than zero.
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

        /// <summary>
        /// Nothing is owned that needs releasing, and the stopwatch is not stopped here.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
