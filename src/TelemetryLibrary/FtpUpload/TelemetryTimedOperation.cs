/*
 * Pairs an EQATEC timing scope and an Application Insights timed event with a local stopwatch. One
 * feature timing goes to both back ends, and callers can read the elapsed time locally.
 */
using System;
using System.Diagnostics;
using EQATEC.Analytics.Monitor;
using Microsoft.ApplicationInsights.Telemetry.Services;

namespace TelemetryLibrary
{
    public class TelemetryTimedOperation : ITelemetryTimedOperation, IDisposable
    {
        /// <summary>
        /// Cleared by the first End or Cancel, so only one of them reaches the scope and the event,
        /// and later calls do nothing.
        /// </summary>
        private bool _isRunning;
        private bool _isDisposed;
        private Stopwatch _watch;
        private TimingScope _timingScope;
        private ITimedAnalyticsEvent _timedEvent;

        /// <summary>
        /// A null or empty name, a null scope and a null event are all rejected; timing starts
        /// here.
        /// </summary>
        internal TelemetryTimedOperation(string featureName, TimingScope timingScope,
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
                throw new ArgumentNullException("event");
            }

            this.FeatureName = featureName;
            this._timingScope = timingScope;
            this._timedEvent = timedEvent;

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
                _timedEvent.End();

                return result;
            }

            // Returns zero on any call after the first End or a Cancel.
            return TimeSpan.Zero;
        }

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
        /// An operation still running is cancelled rather than completed, then the scope and the
        /// event are each disposed once.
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
                _timedEvent.Dispose();
                _isDisposed = true;
            }
        }
    }
}
