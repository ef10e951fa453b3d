using System;
using System.Diagnostics;
using EQATEC.Analytics.Monitor;
using Microsoft.ApplicationInsights.Telemetry.Services;

namespace TelemetryLibrary
{
    /// <summary>
    /// Times one feature in both backends together. End, Cancel and Dispose always act on both at
    /// once.
    /// </summary>
    public class TelemetryTimedOperation : ITelemetryTimedOperation, IDisposable
    {
        private bool _isRunning;
        private bool _isDisposed;
        private Stopwatch _watch;
        private TimingScope _timingScope;
        private ITimedAnalyticsEvent _timedEvent;

        internal TelemetryTimedOperation(
            string featureName, 
            TimingScope timingScope,
            ITimedAnalyticsEvent timedEvent)
        {
            if (string.IsNullOrEmpty(featureName))
            {
                throw new ArgumentNullException("featureName");
            }

            if (timingScope == null)
            {
                throw new ArgumentNullException("timingScope");
            }

            if (timedEvent == null)
            {
                // The exception names "event", not the actual parameter "timedEvent".
                throw new ArgumentNullException("event");
            }

            this.FeatureName = featureName;
            _timingScope = timingScope;
            _timedEvent = timedEvent;

            _isRunning = true;
            _watch = Stopwatch.StartNew();
        }

        /// <summary>
        /// Returns the feature name.
        /// </summary>
        public string FeatureName { get; private set; }

        /// <summary>
        /// Gets a value that represents the currently elapsed time since started
        /// </summary>
        public TimeSpan Elapsed
        {
            get { return _watch.Elapsed; }
        }

        /// <summary>
        /// Ends the timed event. Call Dispose() to clear the event.
        /// </summary>
        /// <returns>Returns the time passed since begin of event</returns>
        public TimeSpan End()
        {
            // Only the first End or Cancel reaches the backends. Any later End returns zero.
            if (_isRunning)
            {
                var timeElapsed = _watch.Elapsed;
                _watch.Stop();
                _isRunning = false;

                _timingScope.Complete();
                _timedEvent.End();
                return timeElapsed;
            }

            return TimeSpan.Zero;
        }

        /// <summary>
        /// Cancels the timed event. Call Dispose() to clear the event.
        /// </summary>
        public void Cancel()
        {
            if (_isRunning)
            {
                _watch.Stop();
                _isRunning = false;
                _timingScope.Cancel();
                _timedEvent.Cancel();
            }
        }

        /// <summary>
        /// Cancels the current if necessary and cleares the event
        /// </summary>
        public void Dispose()
        {
            // Dispose is idempotent, cancels an operation that is still running, and then releases
            // both handles.
            if (!_isDisposed)
            {
                if (_isRunning)
                {
                    this.Cancel();
                }

                _timingScope.Dispose();
                _timedEvent.Dispose();
                _isDisposed = true;
            }
        }
    }
}
