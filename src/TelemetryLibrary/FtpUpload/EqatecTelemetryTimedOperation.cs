/*
 * Wraps an EQATEC timing scope with a local stopwatch, so callers can read the elapsed time while
 * the monitor records the same feature timing.
 */
using System;
using System.Diagnostics;
using EQATEC.Analytics.Monitor;

namespace TelemetryLibrary
{
    public class EqatecTelemetryTimedOperation : ITelemetryTimedOperation, IDisposable
    {
        /// <summary>
        /// Set while the operation is live and cleared by the first End or Cancel, so only one of
        /// them reaches the timing scope and later calls do nothing.
        /// </summary>
        private bool _isRunning;
        private bool _isDisposed;
        private Stopwatch _watch;
        private TimingScope _timingScope;

        /// <summary>
        /// A null or empty name and a null scope are rejected; timing starts at construction.
        /// </summary>
        internal EqatecTelemetryTimedOperation(string featureName, TimingScope timingScope)
        {
            if (string.IsNullOrEmpty(featureName))
            {
                throw new ArgumentNullException("featureName");
            }

            if (timingScope == null)
            {
                throw new ArgumentNullException("timingScope");
            }

            this.FeatureName = featureName;
            this._timingScope = timingScope;

            _isRunning = true;
            _watch = Stopwatch.StartNew();
        }

        public string FeatureName { get; private set; }

        public TimeSpan Elapsed
        {
            get { return _watch.Elapsed; }
        }

        public TimeSpan End()
        {
            if (_isRunning)
            {
                var result = _watch.Elapsed;
                _watch.Stop();
                _isRunning = false;
                _timingScope.Complete();
                return result;
            }

            // Calls after the first End, or after a Cancel, return zero rather than the recorded
            // time.
            return TimeSpan.Zero;
        }

        public void Cancel()
        {
            if (_isRunning)
            {
                _watch.Stop();
                _isRunning = false;
                _timingScope.Cancel();
            }
        }

        /// <summary>
        /// An operation still running when disposed is cancelled, not completed, and the scope is
        /// then disposed once.
        /// </summary>
        public void Dispose()
        {
            if (!_isDisposed)
            {
                if (_isRunning)
                {
                    Cancel();
                }

                _timingScope.Dispose();
                _isDisposed = true;
            }
        }
    }
}
