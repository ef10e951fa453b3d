/*
 * Sends each telemetry call to both EQATEC analytics and Application Insights' ServerAnalytics.
 * The constructor builds the EQATEC monitor and starts ServerAnalytics disabled, with one current
 * request that carries client details. Start then starts the monitor, enables ServerAnalytics and
 * tags special users and machines. Every tracking method writes to both backends, and the
 * Application Insights feature names have their dots turned into slashes. Exceptions have the
 * machine, user and domain names masked before they are sent. The request opened in the
 * constructor is shared by every method until Stop disposes it.
 */
using EQATEC.Analytics.Monitor;
using Microsoft.ApplicationInsights.Telemetry.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace TelemetryLibrary
{
    /// <summary>
    /// Provides a telemetry recorder that uses Telerik/EQATEC's and Application Insight's
    /// telemetry service.
    /// </summary>
    public class TelemetryRecorder : ITelemetryRecorder
    {
        private IAnalyticsMonitor monitor;

        /// <summary>
        /// Initializes a new instance of the TelemetryRecorder class.
        /// </summary>
        /// <param name="telerikAnalyticsKey">
        /// Telemetry key (<see href="https://analytics.telerik.com/Projects/List"/>).
        /// </param>
        /// <param name="appInsightsKey">Applications insights key.</param>
        public TelemetryRecorder(string telerikAnalyticsKey, string appInsightsKey)
        {
            this.InitializeTelerikAnalytics(telerikAnalyticsKey);
            // ServerAnalytics is used through static members, so this configures it for the whole
            // process, not just for this instance.
            InitializeAppInsights(appInsightsKey);
        }

        private void InitializeTelerikAnalytics(string telerikAnalyticsKey)
        {
            var telemetrySettings = AnalyticsMonitorFactory.CreateSettings(telerikAnalyticsKey);
            // Test mode is on for the test user or for either named machine, matched without
            // regard to case through ToUpperInvariant.
            telemetrySettings.TestMode = IsTestEnvironment();

            this.monitor = AnalyticsMonitorFactory.CreateMonitor(telemetrySettings);
        }

        private static bool IsTestEnvironment()
        {
            return Environment.UserName.ToUpperInvariant() == "TESTUSER"
                || Environment.MachineName.ToUpperInvariant() == "BUILDBOX"
                || Environment.MachineName.ToUpperInvariant() == "DEMOBOX";
        }

        private static void InitializeAppInsights(string appInsightsKey)
        {
            // The client IP is not collected, and the request's ClientIPAddress is also set to
            // empty below.
            ServerAnalytics.CollectClientIPAddress = false;

            ServerAnalytics.Start(appInsightsKey);
            // It is started but left disabled until Start enables it.
            ServerAnalytics.Enabled = false;

            // BeginRequest opens the CurrentRequest that every later call logs to. Its client
            // fields are used to carry the OS version, the UI language name and the executable's
            // file name.
            ServerAnalytics.BeginRequest();
            ServerAnalytics.CurrentRequest.ClientOperatingSystem = Environment.OSVersion.VersionString;
            ServerAnalytics.CurrentRequest.ClientLanguage = Thread.CurrentThread.CurrentUICulture.EnglishName;
            ServerAnalytics.CurrentRequest.ClientBrowser = Path.GetFileName(Application.ExecutablePath);
            ServerAnalytics.CurrentRequest.ClientIPAddress = String.Empty;
        }

        public void Start()
        {
            this.monitor.Start();
            ServerAnalytics.Enabled = true;

            // The user check and the machine check are independent, so a test user on a named
            // machine gets two features. Within each pair the first match wins, so the test user
            // is never also tagged by domain.
            if (Environment.UserName.ToUpperInvariant() == "TESTUSER")
            {
                this.monitor.TrackFeature("SpecialUsers.IsTestUser");
            }
            else if (Environment.UserDomainName.ToUpperInvariant() == "EXAMPLEDOMAIN")
            {
                this.monitor.TrackFeature("SpecialUsers.IsRedmond");
            }

            if (Environment.MachineName.ToUpperInvariant() == "DEMOBOX")
            {
                this.monitor.TrackFeature("SpecialUsers.IsVSALM");
            }
            else if (Environment.MachineName.ToUpperInvariant() == "BUILDBOX")
            {
                this.monitor.TrackFeature("SpecialUsers.SERVERTOGO");
            }
        }

        public void Stop()
        {
            this.monitor.Stop();
            ServerAnalytics.CurrentRequest.Dispose();
        }

        public void TrackFeatureUsage(string featureName)
        {
            this.monitor.TrackFeature(featureName);
            // Example: "Export.Pdf" goes to EQATEC as it is and to Application Insights as
            // "Export/Pdf".
            ServerAnalytics.CurrentRequest.LogEvent(this.ToAppInsightsFeature(featureName));
        }

        public ITelemetryTimedOperation TrackFeatureUsageStarted(string featureName)
        {
            // Both backends start timing here, and the returned operation ends or cancels them
            // together.
            var timingScope = this.monitor.TrackFeatureStart(featureName);
            var timedEvent = ServerAnalytics.CurrentRequest.StartTimedEvent(this.ToAppInsightsFeature(featureName));

            return new TelemetryTimedOperation(featureName, timingScope, timedEvent);
        }

        public void TrackValue(string featureName, long trackedValue)
        {
            this.monitor.TrackFeatureValue(featureName, trackedValue);
            // The value reaches Application Insights as a "Value" property of an event.
            ServerAnalytics.CurrentRequest.LogEvent(this.ToAppInsightsFeature(featureName), new Dictionary<string, object>
            {
                {"Value", trackedValue},
            });
        }

        public void TrackException(Exception ex)
        {
            try
            {
                // Scrubbing edits the exception object itself, so the caller's exception keeps the
                // masked message afterwards. If reflection fails, that failure is reported and the
                // unscrubbed exception is still sent.
                this.RemoveSensitiveData(ex);
            }
            catch (Exception internalEx)
            {
                this.monitor.TrackException(internalEx, "Swallowed exception when trying to remove sensitive information (by using reflection on the internal _message field)");
            }

            this.monitor.TrackException(ex);
            monitor.ForceSync();
            // ex.ToString() also holds the stack trace, so the whole text is scrubbed.
            ServerAnalytics.CurrentRequest.LogEvent(this.RemoveSensitiveData(ex.ToString()));
        }

        private void RemoveSensitiveData(Exception ex)
        {
            var messageField = typeof(Exception).GetField("_message", BindingFlags.NonPublic | BindingFlags.Instance);
            // The scrubbed text is written back into the field. If the field is null, the current
            // Message is scrubbed and stored instead.
            messageField.SetValue(ex, this.RemoveSensitiveData((string)messageField.GetValue(ex) ?? ex.Message));

            // This recurses down the InnerException chain, so each nested message is scrubbed as
            // well.
            if (ex.InnerException != null)
            {
                this.RemoveSensitiveData(ex.InnerException);
            }
        }

        private string RemoveSensitiveData(string textWithSensitiveData)
        {
            var sensitiveInformation = new List<string>();

            //Paths, usernames, machine names, etc
            sensitiveInformation.Add(Environment.MachineName);
            sensitiveInformation.Add(Environment.UserName);
            sensitiveInformation.Add(Environment.UserDomainName);

            // Names go into the pattern escaped. Example: with "PC1", "bob" and "CORP" each
            // occurrence in the text, ignoring case, becomes "<value>".
            var pattern = "(?:" + string.Join("|", sensitiveInformation.ConvertAll(Regex.Escape)) + ")";
            return Regex.Replace(textWithSensitiveData, pattern, "<value>", RegexOptions.IgnoreCase);
        }

        private string ToAppInsightsFeature(string featureName)
        {
            // Maps dotted EQATEC feature names to slash-separated event names. A name without dots
            // is unchanged.
            return featureName.Replace('.', '/');
        }
    }
}
