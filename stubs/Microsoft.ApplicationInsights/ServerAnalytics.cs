// Stand-in for the old Application Insights server client (ServerAnalytics), which no registry
// serves any more. It sends nothing: while Enabled, each event is written as one line through
// System.Diagnostics.Trace. Only the members the recorders call.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.ApplicationInsights.Telemetry.Services;

namespace Microsoft.ApplicationInsights.Telemetry.Services
{
    public static class ServerAnalytics
    {
        public static bool CollectClientIPAddress { get; set; }

        public static bool Enabled { get; set; }

        public static AnalyticsRequest CurrentRequest { get; private set; }

        /// <summary>
        /// The key is ignored here; the Application Insights client used it to name the application
        /// that the events are sent to.
        /// </summary>
        public static void Start(string applicationKey)
        {
            Enabled = true;
        }

        public static void BeginRequest()
        {
            CurrentRequest = new AnalyticsRequest();
        }

        internal static void Log(string format, params object[] args)
        {
            if (Enabled)
            {
                Trace.WriteLine("[ServerAnalytics] " + string.Format(format, args));
            }
        }
    }

    public interface ITimedAnalyticsEvent : IDisposable
    {
        void End();

        void Cancel();
    }
}

namespace Microsoft.ApplicationInsights
{
    /// <summary>
    /// The request that the events of one run are logged to.
    /// </summary>
    public class AnalyticsRequest : IDisposable
    {
        public string ClientOperatingSystem { get; set; }

        public string ClientLanguage { get; set; }

        public string ClientBrowser { get; set; }

        public string ClientIPAddress { get; set; }

        public void LogEvent(string eventName)
        {
            ServerAnalytics.Log("LogEvent {0} [{1}]", eventName, this.ClientBrowser);
        }

        public void LogEvent(string eventName, IDictionary<string, object> properties)
        {
            var values = new List<string>();
            foreach (var property in properties)
            {
                values.Add(property.Key + "=" + property.Value);
            }

            ServerAnalytics.Log("LogEvent {0} {1} [{2}]", eventName, string.Join(", ", values), this.ClientBrowser);
        }

        public ITimedAnalyticsEvent StartTimedEvent(string eventName)
        {
            ServerAnalytics.Log("StartTimedEvent {0}", eventName);
            return new TimedAnalyticsEvent(eventName);
        }

        public void Dispose()
        {
            ServerAnalytics.Log("EndRequest [{0}]", this.ClientBrowser);
        }

        private class TimedAnalyticsEvent : ITimedAnalyticsEvent
        {
            private readonly string eventName;
            private readonly Stopwatch watch = Stopwatch.StartNew();

            internal TimedAnalyticsEvent(string eventName)
            {
                this.eventName = eventName;
            }

            public void End()
            {
                ServerAnalytics.Log("EndTimedEvent {0} {1} ms", this.eventName, this.watch.ElapsedMilliseconds);
            }

            public void Cancel()
            {
                ServerAnalytics.Log("CancelTimedEvent {0}", this.eventName);
            }

            public void Dispose()
            {
            }
        }
    }
}
