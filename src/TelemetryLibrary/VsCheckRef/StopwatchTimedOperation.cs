/*
 * Timed operation backed only by a Stopwatch that is passed in already running; it reports to no
 * back end and keeps no state flags.
 */
using System;
using System.Diagnostics;

namespace TelemetryLibrary
{
    public class StopwatchTimedOperation : ITelemetryTimedOperation
    {
        #region Fields

        private Stopwatch _watch;
        string _featureName;

        #endregion

        #region Constructor

        internal StopwatchTimedOperation(string featureName, Stopwatch watch)
        {
            // Only null is rejected; an empty name is accepted here.
            if (featureName == null) { throw new ArgumentNullException("featureName"); }
            if (watch == null) { throw new ArgumentNullException("watch"); }

            _featureName = featureName;
            _watch = watch;
        }

        #endregion

        #region ITelemetryTimedOperation

        public string FeatureName { get { return _featureName; } }
        public TimeSpan Elapsed { get { return _watch.Elapsed; } }

        public TimeSpan End()
        {
            // End can be called any number of times: Stop on a stopped watch changes nothing, so
            // each call returns the same frozen total.
            _watch.Stop();
            return _watch.Elapsed;
        }

        public void Cancel()
        {
            _watch.Stop();
        }

        public void Dispose()
        {
            // NoOp
        }

        #endregion
    }
}
