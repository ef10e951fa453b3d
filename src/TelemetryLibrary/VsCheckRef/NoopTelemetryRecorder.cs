/*
 * Satisfies the recorder interface with every tracking call doing nothing. Timed operations still
 * measure time with a local Stopwatch, so callers can read Elapsed and call End as usual.
 */
using System;

namespace TelemetryLibrary
{
    public class NoopTelemetryRecorder : ITelemetryRecorder
    {
        public void Start()
        {
            // NoOp
        }

        public void Stop()
        {
            // NoOp
        }

        public void TrackFeatureUsage(string featureName)
        {
            // NoOp
        }

        public ITelemetryTimedOperation TrackFeatureUsageStarted(string featureName)
        {
            // Unlike the other methods here, a null name throws.
            if (featureName == null) { throw new ArgumentNullException("featureName"); }
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            return new StopwatchTimedOperation(featureName, watch);
        }

        public void TrackValue(string featureName, long trackedValue)
        {
            // NoOp
        }

        public void TrackException(Exception ex)
        {
            // NoOp
        }
    }
}
