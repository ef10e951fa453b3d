/*
 * Times one feature use. A Stopwatch measures the span locally, and the EQATEC timing scope handed
 * in by the recorder reports it. End completes the scope and returns the elapsed time, and Cancel
 * drops the scope. Dispose cancels an operation that is still running and then disposes the scope.
 * The _isRunning and _isDisposed flags make each of these take effect only once.
 */
using System;
using System.Diagnostics;
using EQATEC.Analytics.Monitor;

namespace TelemetryLibrary
{
    public class EqatecTelemetryTimedOperation : ITelemetryTimedOperation
    {
        /// <summary>
        /// _isRunning becomes false after the first End or Cancel, so later calls to either do
        /// nothing.
        /// </summary>
        private bool _isRunning;
        private bool _isDisposed;

        //
        // records the span of the operation, excluding any forced overhead
        //
        private Stopwatch _watch;

        //
        // our (internal) link to EQATEC Telemetry
        //
        private TimingScope _timingScope;

        internal EqatecTelemetryTimedOperation(string featureName, TimingScope timingScope)
        {
            // An empty feature name is rejected too, and it also raises ArgumentNullException.
            if (String.IsNullOrEmpty(featureName)) throw new ArgumentNullException("featureName");
            if (timingScope == null) throw new ArgumentNullException("timingScope");

            this.FeatureName = featureName;
            _timingScope = timingScope;
            _isRunning = true;
            _watch = Stopwatch.StartNew();
        }

        public string FeatureName
        {
            get;
            private set;
        }

        public TimeSpan Elapsed
        {
            get
            {
                // Still readable after End or Cancel, when it returns the stopped span.
                return _watch.Elapsed;
            }
        }

        public TimeSpan End()
        {
            if (_isRunning)
            {
                // Elapsed is read before Stop and Complete, so the returned span leaves out the
                // time spent completing the scope.
                TimeSpan elapsedTime = _watch.Elapsed;

                _watch.Stop();
                _timingScope.Complete();
                _isRunning = false;

                return elapsedTime;
            }

            // A second End, or an End after Cancel, returns zero rather than the earlier span.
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

        //
        // required for IDisposable implementation...
        //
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
