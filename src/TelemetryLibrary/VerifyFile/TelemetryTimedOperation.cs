/*
 * Times one feature in two backends at once, an EQATEC timing scope and an Application Insights
 * timed event, alongside a local stopwatch. The recorder creates it already running. End completes
 * both backends and Cancel cancels both; whichever runs first marks the operation stopped, so
 * later calls do nothing. Dispose cancels the operation if it is still running and then disposes
 * both backends once.
 */
using EQATEC.Analytics.Monitor;
using Microsoft.ApplicationInsights.Telemetry.Services;
using System;
using System.Diagnostics;

namespace TelemetryLibrary
{
    public class TelemetryTimedOperation : ITelemetryTimedOperation, IDisposable
    {
        internal TelemetryTimedOperation(string featureName, TimingScope timingScope, ITimedAnalyticsEvent timedEvent)
        {
            // Empty names are rejected like null ones, and a null timed event is reported under
            // the parameter name "event".
            if (string.IsNullOrEmpty(featureName))
            {
                throw new ArgumentNullException("featureName");
            }
            else if (timingScope == null)
            {
                throw new ArgumentNullException("timingScope");
            }
            else if (timedEvent == null)
            {
                throw new ArgumentNullException("event");
            }

            //Set output arguments
            this.FeatureName = featureName;

            //Set fields
            this._timingScope = timingScope;
            this._timedEvent = timedEvent;
            this._isRunning = true;

            //Start watch as the last operation
            this._watch = Stopwatch.StartNew();
        }

        public string FeatureName { get; private set; }

        /// <summary>
        /// This reads the frozen time once End or Cancel has stopped the watch.
        /// </summary>
        public TimeSpan Elapsed { get { return this._watch.Elapsed; } }

        public TimeSpan End()
        {
            if (this._isRunning)
            {
                // Elapsed is taken before either backend is told to stop, so their work is not
                // counted. Calls after the first return TimeSpan.Zero.
                var elapsed = this._watch.Elapsed;

                this._watch.Stop();
                this._timingScope.Complete();
                this._timedEvent.End();
                this._isRunning = false;

                return elapsed;
            }

            return TimeSpan.Zero;
        }

        public void Cancel()
        {
            if (this._isRunning)
            {
                this._watch.Stop();
                this._timingScope.Cancel();
                // The scope is cancelled before the timed event; if the scope throws, the event
                // stays open and _isRunning stays true.
                this._timedEvent.Cancel();
                this._isRunning = false;
            }
        }

        /// <summary>
        /// Cancels both backends if still running, then disposes them once. The scope is disposed
        /// before the timed event.
        /// </summary>
        public void Dispose()
        {
            if (!this._isDisposed)
            {
                if (this._isRunning)
                {
                    this.Cancel();
                }

                this._timingScope.Dispose();
                this._timedEvent.Dispose();
                this._isDisposed = true;
            }
        }

        /// <summary>
        /// _isRunning guards End and Cancel, while _isDisposed guards Dispose, so a stopped
        /// operation can still be disposed exactly once.
        /// </summary>
        private bool _isRunning;
        private bool _isDisposed;
        private Stopwatch _watch;
        private TimingScope _timingScope;
        private ITimedAnalyticsEvent _timedEvent;
    }
}
