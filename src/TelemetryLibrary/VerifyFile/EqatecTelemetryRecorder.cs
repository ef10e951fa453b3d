using EQATEC.Analytics.Monitor;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

namespace TelemetryLibrary
{
    /// <summary>
    /// Provides a telemetry recorder that uses Telerik/EQATEC's telemetry service.
    /// </summary>
    public class EqatecTelemetryRecorder : ITelemetryRecorder
    {
        /// <summary>
        /// Created once in the constructor; every public member assumes it is set.
        /// </summary>
        private IAnalyticsMonitor monitor;

        /// <summary>
        /// Initializes a new instance of the EqatecTelemetryRecorder class.
        /// </summary>
        /// <param name="telerikAnalyticsKey">
        /// Telemetry key (<see href="https://analytics.telerik.com/Projects/List"/>).
        /// </param>
        public EqatecTelemetryRecorder(string telerikAnalyticsKey)
        {
            this.InitializeTelerikAnalytics(telerikAnalyticsKey);
        }

        private void InitializeTelerikAnalytics(string telerikAnalyticsKey)
        {
            var telemetrySettings = AnalyticsMonitorFactory.CreateSettings(telerikAnalyticsKey);
            // Usage from the named test user or build/demo machines is flagged as test data
            // instead of being sent as normal usage.
            telemetrySettings.TestMode = IsTestEnvironment();

            this.monitor = AnalyticsMonitorFactory.CreateMonitor(telemetrySettings);
        }

        private static bool IsTestEnvironment()
        {
            // Compares upper-invariant, so the machine and user checks ignore case.
            return Environment.UserName.ToUpperInvariant() == "TESTUSER"
                || Environment.MachineName.ToUpperInvariant() == "BUILDBOX"
                || Environment.MachineName.ToUpperInvariant() == "DEMOBOX";
        }

        public void Start()
        {
            // The monitor is started before any special-user feature is tracked.
            this.monitor.Start();

            // At most one user marker and one machine marker are recorded, because each pair is an
            // if/else.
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
        }

        public void TrackFeatureUsage(string featureName)
        {
            this.monitor.TrackFeature(featureName);
        }

        public ITelemetryTimedOperation TrackFeatureUsageStarted(string featureName)
        {
            var timingScope = this.monitor.TrackFeatureStart(featureName);
            return new EqatecTelemetryTimedOperation(featureName, timingScope);
        }

        public void TrackValue(string featureName, long trackedValue)
        {
            this.monitor.TrackFeatureValue(featureName, trackedValue);
        }

        /// <summary>
        /// The message is scrubbed in place before sending, so the caller's exception object is
        /// changed too.
        /// </summary>
        public void TrackException(Exception ex)
        {
            try
            {
                // A scrub failure is reported as its own exception and does not stop the original
                // being tracked.
                this.RemoveSensitiveData(ex);
            }
            catch (Exception internalEx)
            {
                this.monitor.TrackException(internalEx, "Swallowed exception when trying to remove sensitive information (by using reflection on the internal _message field)");
            }

            this.monitor.TrackException(ex);
            // Forces an immediate send, because the process may end soon after an exception.
            monitor.ForceSync();
        }

        private void RemoveSensitiveData(Exception ex)
        {
            // Writes the private _message field through reflection, since Message has no setter.
            // The field is Exception's own, so it is found for derived types too, and holds the
            // message without what a derived type adds to Message.
            var messageField = typeof(Exception).GetField("_message", BindingFlags.NonPublic | BindingFlags.Instance);
            messageField.SetValue(ex, this.RemoveSensitiveData((string)messageField.GetValue(ex) ?? ex.Message));

            // Recurses down the whole InnerException chain.
            if(ex.InnerException != null)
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

            // Values are joined into the pattern through Regex.Escape, so regex characters in a
            // machine, user or domain name match as they are. Example: "PC1|bob|CORP" replaces each
            // of those in the message, ignoring case, with "<value>".
            var pattern = "(?:" + string.Join("|", sensitiveInformation.ConvertAll(Regex.Escape)) + ")";
            return Regex.Replace(textWithSensitiveData, pattern, "<value>", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Maps "A.B" to "A/B".
        /// </summary>
        private string ToAppInsightsFeature(string featureName)
        {
            return featureName.Replace('.', '/');
        }
    }
}
