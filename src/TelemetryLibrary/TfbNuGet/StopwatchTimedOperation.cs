using System;
using System.Diagnostics;

namespace TelemetryLibrary
{
    /// <summary>
    ///     Noop timed operation.
    /// </summary>
    /// <remarks>
    ///     This class is used when telemetry is disabled.
    /// </remarks>
    public class StopwatchTimedOperation : ITelemetryTimedOperation, IDisposable
    {
        private Stopwatch _watch;
        private string _featureName;

        internal StopwatchTimedOperation(string featureName, Stopwatch watch)
        {
            // Empty names are allowed; only null is refused, matching the check in the recorder
            // that creates this object.
            if (featureName == null)
            {
                throw new ArgumentNullException("featureName");
            }
            if (watch == null)
            {
                throw new ArgumentNullException("watch");
            }

            _featureName = featureName;
            _watch = watch;
        }

        /// <summary>
        ///     Gets the timed feature name.
        /// </summary>
        public string FeatureName
        {
            get { return _featureName; }
        }

        /// <summary>
        ///     Gets the elapsed time for the operation.
        /// </summary>
        public TimeSpan Elapsed
        {
            // Reading this while the operation runs gives the live time, since the watch is only
            // stopped by End or Cancel.
            get { return _watch.Elapsed; }
        }

        /// <summary>
        ///     End the operation's timing.
        /// </summary>
        /// <returns>The elapsed time for the timed operation.</returns>
        public TimeSpan End()
        {
            // Unlike the EQATEC operation, there is no running flag: calling End again returns the
            // same stopped elapsed time instead of TimeSpan.Zero.
            _watch.Stop();
            return _watch.Elapsed;
        }

        /// <summary>
        ///     Cancels the timed operation (no metrics are computed).
        /// </summary>
        /// <remarks>
        ///     This cancellation is an eventual operation that stops the stop watch from counting.
        /// </remarks>
        public void Cancel()
        {
            // Stopping the watch is the whole cancellation; Elapsed keeps the time measured so far
            // rather than resetting to zero.
            _watch.Stop();
        }

        /// <summary>
        ///     Disposes the timed operation (ends of cancels any pending timed operation).
        /// </summary>
        public void Dispose()
        {
            // A pending operation is cancelled; there is nothing else to dispose.
            Cancel();
        }
    } 
}
