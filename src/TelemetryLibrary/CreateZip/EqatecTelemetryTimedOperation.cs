/*
 * Times one feature use against an analytics TimingScope and keeps a local Stopwatch for the
 * elapsed value. The constructor starts both. End completes the scope, and Cancel cancels it.
 * Either call stops the watch and clears the running flag, so the first of them wins and later
 * calls do nothing. Dispose cancels a still-running operation before disposing the scope, and does
 * this only once.
 */
using EQATEC.Analytics.Monitor;
using System;
using System.Diagnostics;

namespace TelemetryLibrary
{
    public class EqatecTelemetryTimedOperation : ITelemetryTimedOperation
    {
        private bool _isRunning = false;
        private bool _isDisposed = false;

        private Stopwatch _watch;

        private TimingScope _timingScope;

        internal EqatecTelemetryTimedOperation(string featureName, TimingScope timingScope)
        {
            // An empty name is rejected as well as a null one, both with ArgumentNullException.
            if (String.IsNullOrEmpty(featureName))
                throw new ArgumentNullException("featureName");

            if (timingScope == null)
                throw new ArgumentNullException("timingScope");

            this.FeatureName = featureName;
            this._timingScope = timingScope;

            this._isRunning = true;
            this._watch = Stopwatch.StartNew();
        }

        public string FeatureName { get; private set; }

        public TimeSpan Elapsed { get { return this._watch.Elapsed; } }

        public TimeSpan End()
        {
            if (this._isRunning)
            {
                // The elapsed time is read before stopping, and a second End returns
                // TimeSpan.Zero, not the first result.
                var res = this._watch.Elapsed;

                _watch.Stop();
                this._timingScope.Complete();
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

                this._timingScope.Dispose();
                this._isDisposed = true;
            }
        }
    }
}
