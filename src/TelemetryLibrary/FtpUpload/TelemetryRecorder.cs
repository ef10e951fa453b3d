/*
 * Sends every telemetry call to two back ends, an EQATEC analytics monitor and the static
 * ServerAnalytics request from Application Insights. The constructor sets up both but leaves
 * ServerAnalytics disabled. Start starts the monitor, enables ServerAnalytics and records marker
 * features. Stop stops the monitor and disposes the current request. Feature names go to the
 * monitor unchanged and to ServerAnalytics with dots turned into slashes. ServerAnalytics is
 * static, so its settings and current request are shared by every instance in the process.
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

        /// <summary>
        /// The monitor is set up before ServerAnalytics, and both wait for Start to be turned on.
        /// </summary>
        public TelemetryRecorder(string telerikAnalyticsKey, string appInsightsKey)
        {
            InitializeTelerikAnalytics(telerikAnalyticsKey);
            InitializeAppInsights(appInsightsKey);
        }

        private void InitializeTelerikAnalytics(string telerikAnalyticsKey)
        {
            IAnalyticsMonitorSettings settings = AnalyticsMonitorFactory.CreateSettings(telerikAnalyticsKey);
            settings.TestMode = IsTestEnvironment();

            monitor = AnalyticsMonitorFactory.CreateMonitor(settings);
        }

        private static bool IsTestEnvironment()
        {
            return
                String.Compare(Environment.UserName, "Dorrevo", StringComparison.OrdinalIgnoreCase) == 0 ||
                String.Compare(Environment.MachineName, "BUILDHOST", StringComparison.OrdinalIgnoreCase) == 0 ||
                String.Compare(Environment.MachineName, "VSALM", StringComparison.OrdinalIgnoreCase) == 0;
        }

        private static void InitializeAppInsights(string appInsightsKey)
        {
            ServerAnalytics.CollectClientIPAddress = false;
            ServerAnalytics.Start(appInsightsKey);
            // Left disabled until Start sets it back to true.
            ServerAnalytics.Enabled = false;
            // BeginRequest opens the CurrentRequest that later calls log to. Its client fields get
            // the OS version, the UI culture's English name and the executable's file name. The IP
            // address is blanked to match CollectClientIPAddress being off.
            ServerAnalytics.BeginRequest();
            ServerAnalytics.CurrentRequest.ClientOperatingSystem = Environment.OSVersion.VersionString;
            ServerAnalytics.CurrentRequest.ClientLanguage = Thread.CurrentThread.CurrentUICulture.EnglishName;
            ServerAnalytics.CurrentRequest.ClientBrowser = Path.GetFileName(Application.ExecutablePath);
            ServerAnalytics.CurrentRequest.ClientIPAddress = string.Empty;
        }

        public void Start()
        {
            monitor.Start();

            ServerAnalytics.Enabled = true;

            // The domain check runs only when the user name does not match, and the machine checks
            // are exclusive too. At most two marker features go to the monitor, and none go to
            // ServerAnalytics.
            if (String.Compare(Environment.UserName, "Dorrevo", StringComparison.OrdinalIgnoreCase) == 0)
            {
                monitor.TrackFeature("SpecialUsers.IsDorrevo");
            }
            else if (String.Compare(Environment.UserDomainName, "REDMOND", StringComparison.OrdinalIgnoreCase) == 0)
            {
                monitor.TrackFeature("SpecialUsers.IsRedmond");
            }

            if (String.Compare(Environment.MachineName, "VSALM", StringComparison.OrdinalIgnoreCase) == 0)
            {
                monitor.TrackFeature("SpecialUsers.IsVSALM");
            }
            else if (String.Compare(Environment.MachineName, "BUILDHOST", StringComparison.OrdinalIgnoreCase) == 0)
            {
                monitor.TrackFeature("SpecialUsers.SERVERTOGO");
            }
        }

        public void Stop()
        {
            monitor.Stop();

            // Only the current request is disposed; ServerAnalytics.Enabled stays true.
            ServerAnalytics.CurrentRequest.Dispose();
        }

        public void TrackFeatureUsage(string featureName)
        {
            monitor.TrackFeature(featureName);

            ServerAnalytics.CurrentRequest.LogEvent(ToAppInsightsFeature(featureName));
        }

        /// <summary>
        /// Starts the monitor's timing scope and a ServerAnalytics timed event for the same
        /// feature; the returned operation ends, cancels and disposes both together.
        /// </summary>
        public ITelemetryTimedOperation TrackFeatureUsageStarted(string featureName)
        {
            var timingScope = monitor.TrackFeatureStart(featureName);
            ITimedAnalyticsEvent timedEvent =
                ServerAnalytics.CurrentRequest.StartTimedEvent(ToAppInsightsFeature(featureName));

            return new TelemetryTimedOperation(featureName, timingScope, timedEvent);
        }

        public void TrackValue(string featureName, long trackedValue)
        {
            monitor.TrackFeatureValue(featureName, trackedValue);

            // ServerAnalytics gets the number as a Value property on an event named after the
            // feature: Upload.Bytes with 1024 logs Upload/Bytes with Value 1024.
            ServerAnalytics.CurrentRequest.LogEvent(ToAppInsightsFeature(featureName), new Dictionary<string, object>()
            {
                {"Value", trackedValue}
            });
        }

        public void TrackException(Exception ex)
        {
            try
            {
                RemoveSensitiveData(ex);
            }
            catch (Exception internalEx)
            {
                monitor.TrackException(internalEx,
                    "Swallowed exception when trying to remove sensitive information (by using reflection on the internal _message field)");
            }

            // Scrubbing runs before either back end sees the exception, so when it succeeds both
            // receive the cleaned messages.
            monitor.TrackException(ex);

            monitor.ForceSync();

            // The full exception text, including stack trace, is scrubbed and logged as the event
            // name.
            ServerAnalytics.CurrentRequest.LogEvent(RemoveSensitiveData(ex.ToString()));
        }

        private void RemoveSensitiveData(Exception ex)
        {
            var messageField = typeof(Exception).GetField("_message", BindingFlags.Instance | BindingFlags.NonPublic);
            // When the private field holds null, the public Message text is scrubbed and written
            // into the field instead. The caller's exception is changed in place, down its whole
            // inner-exception chain.
            messageField.SetValue(ex, RemoveSensitiveData((string)messageField.GetValue(ex) ?? ex.Message));

            if (ex.InnerException != null)
            {
                RemoveSensitiveData(ex.InnerException);
            }
        }

        private string RemoveSensitiveData(string textWithSensitiveData)
        {
            var sensitiveFragments = new List<string>();
            sensitiveFragments.Add(Environment.MachineName);
            sensitiveFragments.Add(Environment.UserName);
            sensitiveFragments.Add(Environment.UserDomainName);

            // The fragments are joined as a non-capturing alternation, e.g. "(?:PC1|bob|CORP)",
            // and every case-insensitive match becomes "<value>". They are escaped, so any
            // regex characters in them match as they are.
            string joinedFragmentsPattern = "(?:" + string.Join("|", sensitiveFragments.ConvertAll(Regex.Escape)) + ")";

            // Alternatives are tried in list order, so a fragment that is a prefix of a later one
            // wins: with user bob and domain bobcorp, the text bobcorp becomes <value>corp.
            return Regex.Replace(textWithSensitiveData, joinedFragmentsPattern,
                "<value>",
                RegexOptions.IgnoreCase);
        }

        private string ToAppInsightsFeature(string featureName)
        {
            return featureName.Replace('.', '/');
        }
    }
}
