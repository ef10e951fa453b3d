using System;
using System.Diagnostics;
using EQATEC.Analytics.Monitor;

namespace TelemetryLibrary
{
    /// <summary>
    /// Times one feature through a Telerik timing scope. The scope is completed or cancelled at
    /// most once.
    /// </summary>
    public class EqatecTelemetryTimedOperation : ITelemetryTimedOperation, IDisposable
    {
        private bool _isRunning;
        private bool _isDisposed;
        private Stopwatch _watch;
        private TimingScope _timingScope;

        internal EqatecTelemetryTimedOperation(
            string featureName,
            TimingScope timingScope)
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
            _timingScope = timingScope;

            // Starts running immediately; there is no separate start call.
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
            // Only the first End or Cancel reaches the scope. Any later End returns zero.
            if (_isRunning)
            {
                var timeElapsed = _watch.Elapsed;
                _watch.Stop();
                _isRunning = false;

                _timingScope.Complete();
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
            }
        }

        /// <summary>
        /// Cancels the current if necessary and cleares the event
        /// </summary>
        public void Dispose()
        {
            // Dispose is idempotent. A still-running operation is cancelled first, so Dispose
            // without End records a cancel, not a completion.
            if (!_isDisposed)
            {
                if (_isRunning)
                {
                    this.Cancel();
                }

                _timingScope.Dispose();
                _isDisposed = true;
            }
        }
    }
}
