/*
 * Records each telemetry call twice, to an analytics monitor and to an Application Insights
 * request. The constructor configures both and leaves Application Insights disabled, with one
 * request already begun. Start enables it and starts the monitor; Stop stops the monitor and
 * disposes that request. Every event in between goes to that one current request, with feature
 * names converted from dotted to slashed form. Exceptions have machine, user and domain names
 * scrubbed before either backend sees them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using EQATEC.Analytics.Monitor;
using Microsoft.ApplicationInsights.Telemetry.Services;

namespace TelemetryLibrary
{
    public class TelemetryRecorder : ITelemetryRecorder
    {
        private IAnalyticsMonitor monitor;

        public TelemetryRecorder(string telerikAnalyticsKey, string appInsightsKey)
        {
            this.InitializeTelerikAnalytics(telerikAnalyticsKey);
            // The request begun inside this call is the one that every later tracking call writes
            // to.
            InitializeAppInsights(appInsightsKey);
        }

        private void InitializeTelerikAnalytics(string telerikAnalyticsKey)
        {
            IAnalyticsMonitorSettings settings = AnalyticsMonitorFactory.CreateSettings(telerikAnalyticsKey);
            // Test mode is fixed here, once, from the name checks in IsTestEnvironment.
            settings.TestMode = IsTestEnvironment();

            // Create the monitor
            this.monitor = AnalyticsMonitorFactory.CreateMonitor(settings);
        }

        private static bool IsTestEnvironment()
        {
            // Comparisons ignore case, so any casing of these names selects test mode.
            return System.String.Compare(System.Environment.UserName, "Alex", true) == 0
                || System.String.Compare(System.Environment.MachineName, "DEVBOX01", true) == 0
                || System.String.Compare(System.Environment.MachineName, "VSALM", true) == 0; // Microsoft
        }

        private static void InitializeAppInsights(string appInsightsKey)
        {
            // Client IP collection is switched off, and the request's IP field is also blanked
            // further down.
            ServerAnalytics.CollectClientIPAddress = false;

            // Initialize Application Insights
            ServerAnalytics.Start(appInsightsKey);

            // maybe this helps in case if the app crashes
            ServerAnalytics.Enabled = false;

            // Begin the request
            ServerAnalytics.BeginRequest();

            // Describes the client on the single request: the OS version string, the UI culture's
            // English name, and the executable's file name (for example "Tool.exe") stored in the
            // browser field.
            ServerAnalytics.CurrentRequest.ClientOperatingSystem = Environment.OSVersion.VersionString;
            ServerAnalytics.CurrentRequest.ClientLanguage = Thread.CurrentThread.CurrentUICulture.EnglishName;
            ServerAnalytics.CurrentRequest.ClientBrowser = Path.GetFileName(Application.ExecutablePath); // hack
            ServerAnalytics.CurrentRequest.ClientIPAddress = string.Empty;
        }

        #region ITelemetryRecorder Members

        public void Start()
        {
            this.monitor.Start();
            // Application Insights stays disabled from construction until this line.
            ServerAnalytics.Enabled = true;

            // The user and domain checks are independent of the machine checks, so up to two
            // marker features are sent, at most one from each pair.
            if (System.String.Compare(System.Environment.UserName, "Alex", true) == 0)
            {
                monitor.TrackFeature("SpecialUsers.IsAlex");
            }
            else if (System.String.Compare(System.Environment.UserDomainName, "REDMOND", true) == 0) // Microsoft
            {
                monitor.TrackFeature("SpecialUsers.IsRedmond");
            }

            if (System.String.Compare(System.Environment.MachineName, "VSALM", true) == 0) // Microsoft
            {
                monitor.TrackFeature("SpecialUsers.IsVSALM");
            }
            else if (System.String.Compare(System.Environment.MachineName, "DEVBOX01", true) == 0)
            {
                monitor.TrackFeature("SpecialUsers.DEVBOX01");
            }
        }

        public void Stop()
        {
            this.monitor.Stop();

            // Ends the single request begun at construction.
            ServerAnalytics.CurrentRequest.Dispose();
        }

        public void TrackFeatureUsage(string featureName)
        {
            monitor.TrackFeature(featureName);
            // The same name goes to both backends, with dots turned into slashes for Application
            // Insights.
            ServerAnalytics.CurrentRequest.LogEvent(this.ToAppInsightsFeature(featureName));
        }

        public ITelemetryTimedOperation TrackFeatureUsageStarted(string featureName)
        {
            TimingScope timingScope = monitor.TrackFeatureStart(featureName);
            var timedEvent = ServerAnalytics.CurrentRequest.StartTimedEvent(this.ToAppInsightsFeature(featureName));

            // The returned operation drives both the monitor's timing scope and the Application
            // Insights timed event, so ending, cancelling or disposing it affects both.
            return new TelemetryTimedOperation(featureName, timingScope, timedEvent);
        }

        public void TrackValue(string featureName, long trackedValue)
        {
            monitor.TrackFeatureValue(featureName, trackedValue);
            // The number travels as a "Value" property on an event named after the feature.
            ServerAnalytics.CurrentRequest.LogEvent(this.ToAppInsightsFeature(featureName),
                new Dictionary<string, object>() { { "Value", trackedValue } });
        }

        public void TrackException(Exception ex)
        {
            try
            {
                // If scrubbing fails, that failure is reported separately and the original
                // exception is still sent to both backends below.
                this.RemoveSensitiveData(ex);
            }
            catch (Exception internalEx)
            {
                monitor.TrackException(internalEx, "Swallowed exception when trying to remove sensitive information (by using reflection on the internal _message field)");
            }

            monitor.TrackException(ex);

            // Flushes the monitor at once, so the exception report is not held back.
            this.monitor.ForceSync();

            // The full exception text goes to Application Insights, scrubbed as a whole, stack
            // trace included.
            ServerAnalytics.CurrentRequest.LogEvent(this.RemoveSensitiveData(ex.ToString()));
        }

        private void RemoveSensitiveData(Exception ex)
        {
            var messageField = typeof(Exception).GetField("_message", BindingFlags.NonPublic | BindingFlags.Instance);
            // Uses the public Message when the private field is null, then stores the scrubbed
            // text back so later reads of Message return it.
            messageField.SetValue(ex, this.RemoveSensitiveData((string)messageField.GetValue(ex) ?? ex.Message));

            if (ex.InnerException != null)
            {
                // Recursion scrubs each inner exception in the chain.
                this.RemoveSensitiveData(ex.InnerException);
            }
        }

        private string RemoveSensitiveData(string textWithSensitiveData)
        {
            List<string> sensitives = new List<string>();
            sensitives.Add(Environment.MachineName);
            sensitives.Add(Environment.UserName);
            sensitives.Add(Environment.UserDomainName);

            string pattern = "(?:" + string.Join("|", sensitives.ConvertAll(Regex.Escape)) + ")";

            // Matching ignores case: with machine name PC01, "failed on pc01" becomes "failed on
            // <value>".
            return Regex.Replace(textWithSensitiveData, pattern, "<value>", RegexOptions.IgnoreCase);
        }

        private string ToAppInsightsFeature(string featureName)
        {
            // For example, "Editor.Save.Click" becomes "Editor/Save/Click".
            return featureName.Replace('.', '/');
        }

        #endregion
    }
}
