/*
 * Implements the recorder interface with methods that send nothing. Only TrackFeatureUsageStarted
 * does any work: it returns a running stopwatch operation, so callers can still time a feature.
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
            // A null name throws, but an empty one passes, which the EQATEC operation would
            // reject.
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
