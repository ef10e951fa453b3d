/*
 * Times one feature for the EQATEC monitor by pairing its TimingScope with a local stopwatch that
 * starts in the constructor. _isRunning lets only the first End or Cancel reach the scope, so any
 * later End returns TimeSpan.Zero. _isDisposed makes Dispose run only once, and an operation
 * disposed while still running is cancelled, not completed, before its scope is disposed.
 */
using System;
using System.Diagnostics;
using EQATEC.Analytics.Monitor;

namespace TelemetryLibrary
{
    public class EqatecTelemetryTimedOperation : ITelemetryTimedOperation
    {
        internal EqatecTelemetryTimedOperation(string featureName, TimingScope timingScope)
        {
            // An empty name is rejected as well, with the same exception type as a null name.
            if (string.IsNullOrEmpty(featureName))
                throw new ArgumentNullException("featureName");
            if (timingScope == null)
                throw new ArgumentNullException("timingScope");

            this.FeatureName = featureName;
            _timingScope = timingScope;
            _isRunning = true;
            _watch = Stopwatch.StartNew();
        }

        public string FeatureName { get; private set; }
        public TimeSpan Elapsed { get { return _watch.Elapsed; } }

        public TimeSpan End()
        {
            if (_isRunning)
            {
                // Elapsed is read before the stopwatch stops, so the returned span covers the time
                // up to this call.
                var elapsed = _watch.Elapsed;
                _watch.Stop();
                _timingScope.Complete();
                _isRunning = false;
                return elapsed;
            }
            else
                return TimeSpan.Zero;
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
            if (!this._isDisposed)
            {
                if (_isRunning)
                    Cancel();
                _timingScope.Dispose();
                _isDisposed = true;
            }
        }

        private bool _isRunning;
        private bool _isDisposed;
        private Stopwatch _watch;
        private TimingScope _timingScope;
    }
}
