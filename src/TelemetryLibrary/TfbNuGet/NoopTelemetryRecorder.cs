using System;
using System.Diagnostics;

namespace TelemetryLibrary
{
    /// <summary>
    ///     Noop telemetry.
    /// </summary>
    public class NoopTelemetryRecorder : ITelemetryRecorder
    {
        /// <summary>
        ///     Ignores the start of telemetry recording.
        /// </summary>
        public void Start()
        {
            // Ignore it
        }

        /// <summary>
        ///     Ignores the final sync of telemetry recording.
        /// </summary>
        public void Stop()
        {
            // Ignore it
        }

        /// <summary>
        ///     Tracks a feature usage.
        /// </summary>
        /// <param name="featureName">Feature name to track.</param>
        /// <remarks>
        ///     Do not track sensitive information as a feature name.
        /// </remarks>
        public void TrackFeatureUsage(string featureName)
        {
            // Ignore it
        }

        /// <summary>
        ///     Starts the tracking of a feature usage that takes time.
        /// </summary>
        /// <param name="featureName">Feature name that uses a time-measurable operation.</param>
        /// <returns>An object to track and control the operation.</returns>
        /// <remarks>
        ///     If any exception occurs while running the monitored operation, the measure is canceled; otherwise it is completed.
        /// </remarks>
        public ITelemetryTimedOperation TrackFeatureUsageStarted(string featureName)
        {
            // Only null is rejected here, so an empty feature name is accepted, unlike the EQATEC
            // recorder, which also rejects empty names.
            if (featureName == null)
            {
                throw new ArgumentNullException("featureName");
            }
            // A real stopwatch still runs when telemetry is off, so callers that read Elapsed or
            // the value End returns get true durations from either recorder.
            var stopwatch = Stopwatch.StartNew();
            // Nothing is sent anywhere; the returned operation only measures time locally and owns
            // no external scope that would need completing or cancelling.
            return new StopwatchTimedOperation(featureName, stopwatch);
        }

        /// <summary>
        ///     Tracks a value.
        /// </summary>
        /// <param name="featureName">Feature name associated with the value.</param>
        /// <param name="trackedValue">Value to track.</param>
        /// <remarks>
        ///     Only numeric values are supported by EQATEC and will be grouped into numeric ranges. For instance, you would track that a given statistic was 4, but on the
        ///     reporting side it will be shown to belong to range [0..9] along with all other values in the 0-9 range.
        /// </remarks>
        public void TrackValue(string featureName, long trackedValue)
        {
            // Ignore it
        }

        /// <summary>
        ///     Tracks an exception.
        /// </summary>
        /// <param name="ex">Exception to track.</param>
        public void TrackException(Exception ex)
        {
            // Ignore it
        }
    } 
}
