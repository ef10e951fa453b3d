/*
 * Wraps one EQATEC timing scope with a local stopwatch so that a feature can be timed and then
 * either completed or cancelled. The constructor checks its arguments, marks the operation running
 * and starts the watch last. End and Cancel act only while it is running, so only the first of
 * them reaches the scope. Dispose cancels a scope that is still running and then disposes it once.
 */
using EQATEC.Analytics.Monitor;
using System;
using System.Diagnostics;

namespace TelemetryLibrary
{
    public class EqatecTelemetryTimedOperation : ITelemetryTimedOperation, IDisposable
    {
        public string FeatureName { get; private set; }
        /// <summary>
        /// This keeps reading the stopped watch after End or Cancel, so it reports a fixed time
        /// from then on.
        /// </summary>
        public TimeSpan Elapsed { get { return this._watch.Elapsed; } }

        private bool _isRunning;
        private bool _isDisposed;
        private Stopwatch _watch;
        private TimingScope _timingScope;

        internal EqatecTelemetryTimedOperation(string featureName, TimingScope timingScope)
        {
            // An empty name is rejected here too, and it also gets ArgumentNullException.
            if (String.IsNullOrEmpty(featureName))
            {
                throw new ArgumentNullException("featureName");
            }
            else if (timingScope == null)
            {
                throw new ArgumentNullException("timingScope");
            }

            //Set output arguments
            this.FeatureName = featureName;

            //Set fields
            this._timingScope = timingScope;
            this._isRunning = true;

            //Start watch as the last operation
            this._watch = Stopwatch.StartNew();
        }

        public TimeSpan End()
        {
            if (this._isRunning)
            {
                // Elapsed is read before the watch stops and the scope completes, so that work is
                // not counted. A second call returns TimeSpan.Zero.
                var elapsed = this._watch.Elapsed;

                this._watch.Stop();
                this._timingScope.Complete();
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
                this._isRunning = false;
            }
        }

        /// <summary>
        /// A still-running scope is cancelled first; the scope is disposed only once.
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
                this._isDisposed = true;
            }
        }
    }
}
