/*
 * Fulfils the recorder contract without recording anything. Only TrackFeatureUsageStarted does
 * work: it returns a StopwatchTimedOperation, so callers still get real elapsed times.
 */
using System;
using System.Diagnostics;
namespace TelemetryLibrary
{
    /// <summary>
    /// This implementation doesn't record or send anything
    /// </summary>
    public class NoopTelemetryRecorder : ITelemetryRecorder
    {
        public void Start()
        {
            // no-op
        }

        public void Stop()
        {
            // no-op
        }

        public void TrackFeatureUsage(string featureName)
        {
            // no-op
        }

        public ITelemetryTimedOperation TrackFeatureUsageStarted(string featureName)
        {
            // Only null is rejected here, so an empty name is passed on to
            // StopwatchTimedOperation.
            if (featureName == null) { throw new ArgumentNullException("featureName"); }

            var watch = Stopwatch.StartNew();

            return new StopwatchTimedOperation(featureName, watch);
        }

        public void TrackValue(string featureName, long trackedValue)
        {
            // no-op
        }


        public void TrackException(Exception ex)
        {

        }
    }
}
