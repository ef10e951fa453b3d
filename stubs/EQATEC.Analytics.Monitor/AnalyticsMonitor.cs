// Stand-in for the EQATEC analytics service's client, which no registry serves. It sends nothing:
// each call is written as one line through System.Diagnostics.Trace, so a run shows what the tool
// reports (under Mono: MONO_TRACE_LISTENER=Console.Error). Only the members the recorders call.
using System;
using System.Diagnostics;

namespace EQATEC.Analytics.Monitor
{
    public interface IAnalyticsMonitorSettings
    {
        bool TestMode { get; set; }
    }

    public interface IAnalyticsMonitor
    {
        void Start();

        void Stop();

        void TrackFeature(string featureName);

        TimingScope TrackFeatureStart(string featureName);

        void TrackFeatureValue(string featureName, long trackedValue);

        void TrackException(Exception exception);

        void TrackException(Exception exception, string note);

        void ForceSync();
    }

    public static class AnalyticsMonitorFactory
    {
        public static IAnalyticsMonitorSettings CreateSettings(string productId)
        {
            return new AnalyticsMonitorSettings { ProductId = productId };
        }

        public static IAnalyticsMonitor CreateMonitor(IAnalyticsMonitorSettings settings)
        {
            return new AnalyticsMonitor((AnalyticsMonitorSettings)settings);
        }
    }

    /// <summary>
    /// A feature being timed; it reports once, on Complete or Cancel.
    /// </summary>
    public class TimingScope : IDisposable
    {
        private readonly string featureName;
        private readonly Stopwatch watch = Stopwatch.StartNew();

        internal TimingScope(string featureName)
        {
            this.featureName = featureName;
        }

        public void Complete()
        {
            AnalyticsMonitor.Log("TrackFeatureStop {0} {1} ms", this.featureName, this.watch.ElapsedMilliseconds);
        }

        public void Cancel()
        {
            AnalyticsMonitor.Log("TrackFeatureCancel {0}", this.featureName);
        }

        public void Dispose()
        {
        }
    }

    internal class AnalyticsMonitorSettings : IAnalyticsMonitorSettings
    {
        public string ProductId { get; set; }

        public bool TestMode { get; set; }
    }

    internal class AnalyticsMonitor : IAnalyticsMonitor
    {
        private readonly AnalyticsMonitorSettings settings;

        internal AnalyticsMonitor(AnalyticsMonitorSettings settings)
        {
            this.settings = settings;
        }

        public void Start()
        {
            Log("Start {0}{1}", this.settings.ProductId, this.settings.TestMode ? " (test mode)" : string.Empty);
        }

        public void Stop()
        {
            Log("Stop");
        }

        public void TrackFeature(string featureName)
        {
            Log("TrackFeature {0}", featureName);
        }

        public TimingScope TrackFeatureStart(string featureName)
        {
            Log("TrackFeatureStart {0}", featureName);
            return new TimingScope(featureName);
        }

        public void TrackFeatureValue(string featureName, long trackedValue)
        {
            Log("TrackFeatureValue {0} {1}", featureName, trackedValue);
        }

        public void TrackException(Exception exception)
        {
            Log("TrackException {0}: {1}", exception.GetType().FullName, exception.Message);
        }

        public void TrackException(Exception exception, string note)
        {
            Log("TrackException {0}: {1} ({2})", exception.GetType().FullName, exception.Message, note);
        }

        public void ForceSync()
        {
            Log("ForceSync");
        }

        internal static void Log(string format, params object[] args)
        {
            Trace.WriteLine("[Analytics] " + string.Format(format, args));
        }
    }
}
