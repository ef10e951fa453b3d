/*
 * Implements ITelemetryRecorder with a no-op for every tracking call, so callers can run without
 * an analytics backend.
 */
using System;
using System.Diagnostics;

namespace TelemetryLibrary
{
    public class NoopTelemetryRecorder : ITelemetryRecorder
    {
        public void Start()
        {
            //Doing nothing
        }

        public void Stop()
        {
            //Doing nothing
        }

        public void TrackFeatureUsage(string featureName)
        {
            //Doing nothing
        }

        public ITelemetryTimedOperation TrackFeatureUsageStarted(string featureName)
        {
            if (featureName == null)
            {
                throw new ArgumentNullException("featureName");
            }

            // Timing still works locally, because the returned operation measures real elapsed
            // time. Unlike the EQATEC recorder, this method accepts an empty feature name.
            var stopWatch = Stopwatch.StartNew();
            return new StopwatchTimedOperation(featureName, stopWatch);
        }

        public void TrackValue(string featureName, long trackedValue)
        {
            //Doing nothing
        }

        public void TrackException(Exception ex)
        {
            //Doing nothing
        }
    }
}
