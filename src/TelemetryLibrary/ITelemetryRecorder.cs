using System;

namespace TelemetryLibrary
{
    /// <summary>
    /// What every recorder offers; a tool records through this interface only, so the backend can
    /// be swapped, or switched off with NoopTelemetryRecorder.
    /// </summary>
    public interface ITelemetryRecorder
    {
        void Start();

        void Stop();

        void TrackFeatureUsage(string featureName);

        ITelemetryTimedOperation TrackFeatureUsageStarted(string featureName);

        void TrackValue(string featureName, long trackedValue);

        void TrackException(Exception ex);
    }
}
