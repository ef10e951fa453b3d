using System;

namespace TelemetryLibrary
{
    /// <summary>
    /// One timed feature usage: End completes it, Cancel drops it, and Dispose cancels it if it is
    /// still running.
    /// </summary>
    public interface ITelemetryTimedOperation : IDisposable
    {
        string FeatureName { get; }

        TimeSpan Elapsed { get; }

        TimeSpan End();

        void Cancel();
    }
}
