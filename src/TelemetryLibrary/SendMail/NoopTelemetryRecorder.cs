/*
 * Implements the recorder interface without reporting anything, so callers can run with telemetry
 * switched off. Only TrackFeatureUsageStarted does any work: it rejects a null name and returns a
 * stopwatch-only operation, so timing still yields elapsed time.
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
            if (featureName == null)
                throw new ArgumentNullException("featureName");

            var watch = Stopwatch.StartNew();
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
