/*
 * Times one feature use in both back ends by pairing an EQATEC TimingScope with an Application
 * Insights timed event, plus a local Stopwatch for the caller. End completes both, Cancel cancels
 * both, and the _isRunning flag lets only the first of these calls act. Dispose cancels a
 * still-running operation before disposing both, and _isDisposed makes later calls do nothing.
 */
using EQATEC.Analytics.Monitor;
using Microsoft.ApplicationInsights.Telemetry.Services;
using System;
using System.Diagnostics;

namespace TelemetryLibrary
{
    public class TelemetryTimedOperation : ITelemetryTimedOperation
    {
        #region Fields

        private bool _isRunning;
        private bool _isDisposed;
        private Stopwatch _watch;
        private TimingScope _timingScope;
        private ITimedAnalyticsEvent _timedEvent;

        #endregion

        #region Constructor

        internal TelemetryTimedOperation(string featureName, TimingScope timingScope, ITimedAnalyticsEvent timedEvent)
        {
            if (string.IsNullOrEmpty(featureName)) { throw new ArgumentNullException("featureName"); }
            if (timingScope == null) { throw new ArgumentNullException("timingScope"); }
            // Every argument must be present; an empty feature name is rejected like null.
            if (timedEvent == null) { throw new ArgumentNullException("event"); }

            this.FeatureName = featureName;
            _timingScope = timingScope;
            _timedEvent = timedEvent;
            _isRunning = true;
            _watch = Stopwatch.StartNew();
        }

        #endregion

        #region ITelemetryTimedOperation

        public string FeatureName { get; private set; }
        /// <summary>
        /// After End or Cancel this keeps returning the duration at which the watch stopped.
        /// </summary>
        public TimeSpan Elapsed { get { return _watch.Elapsed; } }

        public TimeSpan End()
        {
            if (_isRunning == false)
            {
                // Repeated End, or End after Cancel, returns zero without touching either timer.
                return TimeSpan.Zero;
            }

            TimeSpan elapsed = _watch.Elapsed;
            _watch.Stop();
            _timingScope.Complete();
            _timedEvent.End();
            _isRunning = false;
            return elapsed;
        }

        public void Cancel()
        {
            if (_isRunning)
            {
                _watch.Stop();
                _timingScope.Cancel();
                _timedEvent.Cancel();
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
                _timedEvent.Dispose();
                _isDisposed = true;
            }
        }

        #endregion
    }
}
