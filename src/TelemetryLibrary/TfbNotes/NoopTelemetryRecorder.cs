/*
 * Implements ITelemetryRecorder without recording anything. The tracking calls are ignored, but
 * timed operations still measure time with a plain Stopwatch, so callers that read Elapsed or End
 * get real values.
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
            // do nothing!
        }

        public ITelemetryTimedOperation TrackFeatureUsageStarted(string featureName)
        {
            // Null is rejected, but an empty name is accepted here.
            if (featureName == null)
                throw new ArgumentNullException("featureName");

            Stopwatch watch = Stopwatch.StartNew();
            return new StopwatchTimedOperation(featureName, watch);
        }

        public void TrackValue(string featureName, long trackedValue)
        {
            // do nothing!
        }

        public void TrackException(Exception ex)
        {
            // do nothing!
        }
    }
}
