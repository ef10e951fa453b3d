using EQATEC.Analytics.Monitor;
using Microsoft.ApplicationInsights.Telemetry.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TelemetryLibrary
{
    /// <summary>
    /// Concrete telemetry implementation using www.eqatec.com to capture and send telemetry
    /// </summary>
    public class TelemetryRecorder : ITelemetryRecorder
    {
        private IAnalyticsMonitor monitor;

        /// <summary>
        /// Both backends are set up here; nothing is sent until Start enables them.
        /// </summary>
        public TelemetryRecorder(string telerikAnalyticsKey, string appInsightsKey)
        {
            InitializeTelerikAnalytics(telerikAnalyticsKey);
            InitializeAppInsights(appInsightsKey);
        }

        private void InitializeTelerikAnalytics(string telerikAnalyticsKey)
        {
            // Create the AnalyticsMonitor settings object
            var settings = AnalyticsMonitorFactory.CreateSettings(telerikAnalyticsKey);

            // Enable TestMode only during testing
            settings.TestMode = IsTestEnvironment();

            // Create the monitor object using the factory
            monitor = AnalyticsMonitorFactory.CreateMonitor(settings);
        }

        private static bool IsTestEnvironment()
        {
            return
                string.Compare(Environment.UserName, "Dorrevo", true) == 0 ||
                string.Compare(Environment.MachineName, "TESTSERVER01", true) == 0 ||
                string.Compare(Environment.MachineName, "VSALM", true) == 0;
        }


        /// <summary>
        /// Starts Application Insights disabled and opens one request that carries all later
        /// events. The client IP is blanked, and the executable name is stored in the browser
        /// field.
        /// </summary>
        private static void InitializeAppInsights(string appInsightsKey)
        {
            ServerAnalytics.CollectClientIPAddress = false;
            ServerAnalytics.Start(appInsightsKey);
            ServerAnalytics.Enabled = false;
            ServerAnalytics.BeginRequest();
            ServerAnalytics.CurrentRequest.ClientOperatingSystem = Environment.OSVersion.VersionString;
            ServerAnalytics.CurrentRequest.ClientLanguage = System.Threading.Thread.CurrentThread.CurrentUICulture.EnglishName;
            ServerAnalytics.CurrentRequest.ClientBrowser = System.IO.Path.GetFileName(Application.ExecutablePath);
            ServerAnalytics.CurrentRequest.ClientIPAddress = string.Empty;
        }


        /// <summary>
        /// Method call to set the AnalyticsMonitor as started - so data is being collected
        /// </summary>
        public void Start()
        {
            monitor.Start(); // Allows the monitor to collect data
            // Enabled here, after both backends are ready, so only events logged after Start are
            // sent.
            ServerAnalytics.Enabled =true;

            // Special Users
            if (String.Compare(Environment.UserName, "Dorrevo", true) == 0)
            {
                monitor.TrackFeature("SpecialUsers.IsDorrevo");
            }
            else if (String.Compare(Environment.UserDomainName, "REDMOND", true) == 0)
            {
                monitor.TrackFeature("SpecialUsers.IsRedmond");
            }

            // Test environments
            if (String.Compare(Environment.MachineName, "VSALM", true) == 0)
            {
                monitor.TrackFeature("SpecialUsers.IsVSALM");
            }
            else if (String.Compare(Environment.MachineName, "TESTSERVER01", true) == 0)
            {
                monitor.TrackFeature("SpecialUsers.SERVERTOGO");
            }
        }

        /// <summary>
        /// Method call to set the AnalyticsMonitor as stopped - so data is no longer being collected
        /// </summary>
        public void Stop()
        {
            monitor.Stop(); // Stops the monitor from collecting data
            // Disposes the shared request, so events tracked after Stop cannot use it.
            ServerAnalytics.CurrentRequest.Dispose();
        }

        /// <param name="featureName">A string that defines the name of the feature to capture when a user uses this feature </param>
        public void TrackFeatureUsage(string featureName)
        {
            monitor.TrackFeature(featureName);
            // Application Insights event names use '/' where feature names use '.'.
            ServerAnalytics.CurrentRequest.LogEvent(ToAppInsightsFeature(featureName));
        }

        public ITelemetryTimedOperation TrackFeatureUsageStarted(string featureName)
        {
            var scope = monitor.TrackFeatureStart(featureName);

            var timedEvent = ServerAnalytics.CurrentRequest.StartTimedEvent(ToAppInsightsFeature(featureName));

            return new TelemetryTimedOperation(featureName, scope, timedEvent);
        }

        public void TrackValue(string featureName, long trackedValue)
        {
            monitor.TrackFeatureValue(featureName, trackedValue);
            ServerAnalytics.CurrentRequest.LogEvent(ToAppInsightsFeature(featureName), new Dictionary<string, object>{ { "Value", trackedValue}});
        }


        public void TrackException(Exception ex)
        {
            try
            {
                RemoveSensitiveData(ex);
            }
            catch (Exception internalEx)
            {
                monitor.TrackException(internalEx, "Swallowed exception when trying to remove sensitive information (by using reflection on the internal _message field)");
            }

            monitor.TrackException(ex);
            monitor.ForceSync();

            // ToString also includes the stack trace, so the whole text is scrubbed.
            ServerAnalytics.CurrentRequest.LogEvent(RemoveSensitiveData(ex.ToString()));
        }

        private void RemoveSensitiveData(Exception ex)
        {
            // Message is readonly... so let's use reflection to set it directly:
            var messageField = typeof(Exception).GetField("_message", BindingFlags.NonPublic | BindingFlags.Instance);
            messageField.SetValue(ex, RemoveSensitiveData((string)messageField.GetValue(ex) ?? ex.Message));

            // Recursive step:
            if (ex.InnerException != null)
            {
                RemoveSensitiveData(ex.InnerException);
            }
        }

        /// <summary>
        /// Names are inserted into the regex escaped. Example: "User BOB on PC1" gives "User
        /// &lt;value&gt; on &lt;value&gt;".
        /// </summary>
        private string RemoveSensitiveData(string textWithSensitiveData)
        {
            List<string> sensitiveData = new List<string>();
            sensitiveData.Add(Environment.MachineName);
            sensitiveData.Add(Environment.UserName);
            sensitiveData.Add(Environment.UserDomainName);

            var regex = "(?:" + string.Join("|", sensitiveData.ConvertAll(Regex.Escape)) + ")";

            return Regex.Replace(textWithSensitiveData, regex, "<value>", RegexOptions.IgnoreCase);
        }

        private string ToAppInsightsFeature(string featureName)
        {
            // Example: "Zip.Create" gives "Zip/Create".
            return featureName.Replace('.', '/');
        }
    }
}
