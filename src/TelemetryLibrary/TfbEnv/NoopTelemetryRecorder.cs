/*
 * Implements the recorder interface without sending anything. Each tracking call is ignored; only
 * TrackFeatureUsageStarted does work, returning a stopwatch-backed operation so callers can still
 * read and end timings.
 */
using System;
using System.Diagnostics;

namespace TelemetryLibrary
{
    public class NoopTelemetryRecorder : ITelemetryRecorder
    {
        public void Start()
        {
        }

        public void Stop()
        {
        }

        public void TrackFeatureUsage(string featureName)
        {
        }

        public ITelemetryTimedOperation TrackFeatureUsageStarted(string featureName)
        {
            // Null is rejected, but an empty name passes through.
            if (featureName == null) throw new ArgumentNullException("featureName");
            Stopwatch watch = Stopwatch.StartNew();

            return new StopwatchTimedOperation(featureName, watch);
        }

        public void TrackValue(string featureName, long trackedValue)
        {
        }

        public void TrackException(Exception ex)
        {
        }
    }
}
