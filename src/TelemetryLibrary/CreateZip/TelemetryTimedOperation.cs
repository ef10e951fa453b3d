/*
 * Times one feature use against two back ends at once: an analytics TimingScope and an Application
 * Insights timed event. A local Stopwatch supplies the elapsed value. End completes both, and
 * Cancel cancels both, scope first and then event. The running flag makes only the first of these
 * calls take effect. Dispose cancels a still-running operation, then disposes the scope and the
 * event, and does this only once.
 */
using EQATEC.Analytics.Monitor;
using Microsoft.ApplicationInsights.Telemetry.Services;
using System;
using System.Diagnostics;

namespace TelemetryLibrary
{
    public class TelemetryTimedOperation : ITelemetryTimedOperation
    {
        private bool _isRunning = false;
        private bool _isDisposed = false;

        private Stopwatch _watch;

        private TimingScope _timingScope;
        private ITimedAnalyticsEvent _timedEvent;

        internal TelemetryTimedOperation(string featureName, TimingScope timingScope, ITimedAnalyticsEvent timedEvent)
        {
            if (String.IsNullOrEmpty(featureName))
                throw new ArgumentNullException("featureName");

            if (timingScope == null)
                throw new ArgumentNullException("timingScope");

            if (timedEvent == null)
                throw new ArgumentNullException("event");

            this.FeatureName = featureName;
            this._timingScope = timingScope;
            this._timedEvent = timedEvent;

            this._isRunning = true;
            this._watch = Stopwatch.StartNew();
        }

        public string FeatureName { get; private set; }

        public TimeSpan Elapsed { get { return this._watch.Elapsed; } }

        public TimeSpan End()
        {
            if (this._isRunning)
            {
                // The elapsed value is captured before anything is stopped. Once the operation is
                // no longer running, End returns TimeSpan.Zero.
                var res = this._watch.Elapsed;

                _watch.Stop();
                this._timingScope.Complete();
                this._timedEvent.End();
                this._isRunning = false;

                return res;
            }
            else
                return TimeSpan.Zero;
        }

        public void Cancel()
        {
            if (this._isRunning)
            {
                this._watch.Stop();
                this._timingScope.Cancel();
                this._timedEvent.Cancel();
                this._isRunning = false;
            }
        }

        public void Dispose()
        {
            if (!_isDisposed)
            {
                if (this._isRunning)
                {
                    this.Cancel();
                }

                // Both resources are disposed whether the operation ended, was cancelled, or was
                // cancelled just above.
                this._timingScope.Dispose();
                this._timedEvent.Dispose();
                this._isDisposed = true;
            }
        }
    }
}
