/*
 * Implements ITelemetryRecorder while sending nothing. Every tracking method is empty, but timed
 * operations still get a running stopwatch, so callers that read durations keep working.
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
            // Only null is rejected here; an empty name is accepted.
            if (featureName == null)
            {
                throw new ArgumentNullException("featureName");    
            }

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
