/*
 * Times one feature with a local stopwatch and with an EQATEC timing scope: End completes the
 * scope, Cancel cancels it and Dispose releases it. Timing starts in the constructor, and only the
 * first End or Cancel has any effect.
 */
using EQATEC.Analytics.Monitor;
using System;
using System.Diagnostics;

namespace TelemetryLibrary
{
    public class EqatecTelemetryTimedOperation : ITelemetryTimedOperation
    {
        private bool _isRunning;
        /// <summary>
        /// Guards Dispose so the timing scope is disposed only once.
        /// </summary>
        private bool _isDisposed;
        private Stopwatch _watch;
        private TimingScope _timingScope;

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

            this._isRunning = true;
            this._watch = Stopwatch.StartNew();
        }

        public string FeatureName
        {
            get;
            private set;
        }

        public TimeSpan Elapsed
        {
            get { return this._watch.Elapsed; }
        }

        public TimeSpan End()
        {
            if (this._isRunning)
            {
                // Captured before the watch stops. Elapsed keeps returning this stopped value
                // afterwards, and a second End returns TimeSpan.Zero.
                var elapsedTime = this._watch.Elapsed;

                this._watch.Stop();
                this._timingScope.Complete();
                this._isRunning = false;
                return elapsedTime;
            }

            return TimeSpan.Zero;
        }

        public void Cancel()
        {
            if (this._isRunning)
            {
                this._watch.Stop();
                this._timingScope.Cancel();
                this._isRunning = false;
            }            
        }

        public void Dispose()
        {
            if (!this._isDisposed)
            {
                // Disposing a running operation cancels the scope instead of completing it, so
                // code in a using block must call End to have the timing completed.
                if (this._isRunning)
                {
                    this.Cancel();
                }
                this._timingScope.Dispose();
                this._isDisposed = true;
            }
        }
    }
}
