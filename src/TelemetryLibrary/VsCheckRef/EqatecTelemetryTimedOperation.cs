/*
 * Times one feature use against an EQATEC TimingScope supplied by the recorder, with a local
 * Stopwatch beside it so callers can read the duration. The _isRunning flag lets only the first
 * End or Cancel act. Dispose cancels a still-running operation, then disposes the scope once.
 */
using EQATEC.Analytics.Monitor;
using System;
using System.Diagnostics;

namespace TelemetryLibrary
{
    public class EqatecTelemetryTimedOperation : ITelemetryTimedOperation
    {
        #region Fields

        private bool _isRunning;
        private bool _isDisposed;
        private Stopwatch _watch;
        private TimingScope _timingScope;

        #endregion

        #region Constructor

        internal EqatecTelemetryTimedOperation(string featureName, TimingScope timingScope)
        {
            // An empty name is rejected too, with the same exception type as null.
            if (string.IsNullOrEmpty(featureName)) { throw new ArgumentNullException("featureName"); }
            if (timingScope == null) { throw new ArgumentNullException("timingScope"); }

            this.FeatureName = featureName;
            _timingScope = timingScope;
            _isRunning = true;
            _watch = Stopwatch.StartNew();
        }

        #endregion

        #region ITelemetryTimedOperation

        public string FeatureName { get; private set; }
        public TimeSpan Elapsed { get { return _watch.Elapsed; } }

        public TimeSpan End()
        {
            // A second End, or End after Cancel, returns zero and leaves the scope untouched.
            if (_isRunning == false)
            {
                return TimeSpan.Zero;
            }

            TimeSpan elapsed = _watch.Elapsed;
            _watch.Stop();
            _timingScope.Complete();
            _isRunning = false;
            return elapsed;
        }

        public void Cancel()
        {
            if (_isRunning)
            {
                _watch.Stop();
                _timingScope.Cancel();
                _isRunning = false;
            }
        }

        public void Dispose()
        {
            if (_isDisposed == false)
            {
                if (_isRunning)
                {
                    // Disposing without End counts as a cancellation, not a completion.
                    this.Cancel();
                }

                _timingScope.Dispose();
                _isDisposed = true;
            }
        }

        #endregion
    }
}
