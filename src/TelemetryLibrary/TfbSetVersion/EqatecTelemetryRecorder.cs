/*
 * Sends feature usage, timed features, numeric values and exceptions to an EQATEC analytics
 * monitor through the ITelemetryRecorder interface. The constructor builds the monitor from the
 * given key, and turns on test mode when the user or machine name matches one of the listed test
 * names. Start must run before any tracking, and it also records which of those special users or
 * machines is running. Before an exception is tracked and synced, machine, user and domain names
 * are masked in its message and in the messages of its inner exceptions.
 */
using EQATEC.Analytics.Monitor;
using System;
using System.Text.RegularExpressions;

namespace TelemetryLibrary
{
    public class EqatecTelemetryRecorder : ITelemetryRecorder
    {
        /// <summary>
        /// Set once by the constructor and shared by every tracking method.
        /// </summary>
        private IAnalyticsMonitor monitor;

        public EqatecTelemetryRecorder(string telerikAnalyticsKey)
        {
            InitializeTelerikAnalytics(telerikAnalyticsKey);
        }

        private void InitializeTelerikAnalytics(string telerikAnalyticsKey)
        {
            var monitorSettings = AnalyticsMonitorFactory.CreateSettings(telerikAnalyticsKey);
            // The comparisons ignore case, so a machine named "vsalm" also turns on test mode.
            monitorSettings.TestMode = IsTestEnvironment();
            this.monitor = AnalyticsMonitorFactory.CreateMonitor(monitorSettings);
        }

        private static bool IsTestEnvironment()
        {
            return
                (String.Compare(Environment.UserName, "testuser", true) == 0) ||
                (String.Compare(Environment.MachineName, "TESTMACHINE", true) == 0) ||
                (String.Compare(Environment.MachineName, "VSALM", true) == 0);
        }

        public void Start()
        {
            monitor.Start();

            // The user check runs first, so the domain feature is recorded only for users other
            // than testuser. The machine features are tracked separately, with at most one
            // recorded per start.
            if (String.Compare(Environment.UserName, "testuser", true) == 0)
            {
                monitor.TrackFeature("SpecialUsers.IsTestUser");
            }
            else if (String.Compare(Environment.UserDomainName, "REDMOND", true) == 0)
            {
                monitor.TrackFeature("SpecialUsers.IsRedmond");
            }

            if (String.Compare(Environment.MachineName, "VSALM", true) == 0)
            {
                monitor.TrackFeature("SpecialUsers.IsVSALM");
            }

            else if (String.Compare(Environment.MachineName, "TESTMACHINE", true) == 0)
            {
                monitor.TrackFeature("SpecialUsers.TESTMACHINE");
            }
        }

        public void Stop()
        {
            this.monitor.Stop();
        }

        public void TrackFeatureUsage(string featureName)
        {
            this.monitor.TrackFeature(featureName);
        }

        public ITelemetryTimedOperation TrackFeatureUsageStarted(string featureName)
        {
            var timingScope = this.monitor.TrackFeatureStart(featureName);
            // The monitor's timing scope is already started when the wrapper rejects a null or
            // empty feature name with ArgumentNullException.
            return new EqatecTelemetryTimedOperation(featureName, timingScope);
        }

        public void TrackValue(string featureName, long trackedValue)
        {
            this.monitor.TrackFeatureValue(featureName, trackedValue);
        }

        public void TrackException(Exception ex)
        {
            try
            {
                // Masking fails if the private field cannot be found or set. That failure is
                // tracked as its own exception, and the original is still tracked, unmasked or
                // partly masked.
                RemoveSensitiveData(ex);
            }
            catch (Exception internalException)
            {
                monitor.TrackException(internalException, "Swallowed exception when trying to remove sensitive information (by using reflection on the internal _message field)");
            }

            this.monitor.TrackException(ex);
            monitor.ForceSync();
        }

        private void RemoveSensitiveData(Exception ex)
        {
            // Clean the main exception
            var messageField = typeof(Exception)
                .GetField("_message", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // Writing into the private field changes the message stored in the exception object
            // itself. If that field holds null, the Message property text is masked instead.
            // Example: on machine BUILD01, "Failed on build01" becomes "Failed on <value>".
            messageField.SetValue(ex, RemoveSensitiveData((string)messageField.GetValue(ex) ?? ex.Message));

            // Clean the inner exceptions
            if (ex.InnerException != null)
            {
                // Recurses down the InnerException chain, so every nested message is masked in
                // place.
                RemoveSensitiveData(ex.InnerException);
            }
        }

        private string RemoveSensitiveData(string textWithSensitiveData)
        {
            var sensitiveInformation = new System.Collections.Generic.List<string>();
            sensitiveInformation.Add(Environment.MachineName);
            sensitiveInformation.Add(Environment.UserName);
            sensitiveInformation.Add(Environment.UserDomainName);

            // The names are joined through Regex.Escape, so regex characters in a machine, user or
            // domain name match as they are. An empty entry makes an alternative that matches the
            // empty string.
            var regexp = "(?:" + string.Join("|", sensitiveInformation.ConvertAll(Regex.Escape)) + ")";
            return Regex.Replace(textWithSensitiveData, regexp, "<value>", RegexOptions.IgnoreCase);
        }

        private string ToAppInsightsFeature(string featureName)
        {
            //This is convenient when sending data to AppInsights, so you you can convert the features in the same way the recorder is doing, if the backend used is AppInsights too
            return featureName.Replace('.', '/');
        }
    }
}
