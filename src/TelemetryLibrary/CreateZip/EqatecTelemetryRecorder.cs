using EQATEC.Analytics.Monitor;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

namespace TelemetryLibrary
{
    /// <summary>
    /// Concrete telemetry implementation using www.eqatec.com to capture and send telemetry
    /// </summary>
    public class EqatecTelemetryRecorder : ITelemetryRecorder
    {
        /// <summary>
        /// Created in the constructor, so every public member relies on it being non-null.
        /// </summary>
        private IAnalyticsMonitor monitor;

        public EqatecTelemetryRecorder(string telerikAnalyticsKey)
        {
            InitializeTelerikAnalytics(telerikAnalyticsKey);
        }

        /// <summary>
        /// Test mode is chosen once, when the object is built, from the user and machine names.
        /// </summary>
        private void InitializeTelerikAnalytics(string telerikAnalyticsKey)
        {
            // Create the AnalyticsMonitor settings object
            var settings = AnalyticsMonitorFactory.CreateSettings(telerikAnalyticsKey);

            // Enable TestMode only during testing
            settings.TestMode = IsTestEnvironment();

            // Create the monitor object using the factory
            monitor = AnalyticsMonitorFactory.CreateMonitor(settings);
        }

        /// <summary>
        /// Matches are case-insensitive against fixed names.
        /// </summary>
        private static bool IsTestEnvironment()
        {
            return
                string.Compare(Environment.UserName, "Dorrevo", true) == 0 ||
                string.Compare(Environment.MachineName, "TESTSERVER01", true) == 0 ||
                string.Compare(Environment.MachineName, "VSALM", true) == 0;
        }

        /// <summary>
        /// Method call to set the AnalyticsMonitor as started - so data is being collected
        /// </summary>
        public void Start()
        {
            // The monitor must be started before any features are tracked below.
            monitor.Start(); // Allows the monitor to collect data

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
        }

        /// <param name="featureName">A string that defines the name of the feature to capture when a user uses this feature </param>
        public void TrackFeatureUsage(string featureName)
        {
            monitor.TrackFeature(featureName);
        }

        public ITelemetryTimedOperation TrackFeatureUsageStarted(string featureName)
        {
            var scope = monitor.TrackFeatureStart(featureName);

            return new EqatecTelemetryTimedOperation(featureName, scope);
        }

public void TrackValue(string featureName, long trackedValue)
        {
                monitor.TrackFeatureValue(featureName, trackedValue);
        }


        /// <summary>
        /// Scrubbing runs before sending. If it fails, that failure is reported as well and the
        /// original exception is still sent, possibly unscrubbed.
        /// </summary>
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
        }

        /// <summary>
        /// Rewrites the private message field of this exception and of each inner exception,
        /// mutating the caller's exception objects. The field is Exception's own, read without
        /// what a derived type adds to Message.
        /// </summary>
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
        /// Replaces machine, user and domain names case-insensitively with "&lt;value&gt;".
        /// Example: "denied for bob on PC1" gives "denied for &lt;value&gt; on &lt;value&gt;".
        /// </summary>
        private string RemoveSensitiveData(string textWithSensitiveData)
        {
            List<string> sensitiveData = new List<string>();
            sensitiveData.Add(Environment.MachineName);
            sensitiveData.Add(Environment.UserName);
            sensitiveData.Add(Environment.UserDomainName);

            // The names are escaped, so regex characters in them match as they are.
            var regex = "(?:" + string.Join("|", sensitiveData.ConvertAll(Regex.Escape)) + ")";

            return Regex.Replace(textWithSensitiveData, regex, "<value>", RegexOptions.IgnoreCase);
        }

        private string ToAppInsightsFeature(string featureName)
        {
            return featureName.Replace('.', '/');
        }
    }
}
