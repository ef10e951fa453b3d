/*
 * Sends usage telemetry to one analytics monitor. The constructor builds and configures the
 * monitor, and Start must run before tracking. Feature counts, values and timed operations pass
 * straight to the monitor, and timed operations are wrapped in EqatecTelemetryTimedOperation.
 * Exceptions first have the machine, user and domain names scrubbed from their messages, then go
 * to the monitor, which is synced at once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using EQATEC.Analytics.Monitor;

namespace TelemetryLibrary
{
    public class EqatecTelemetryRecorder : ITelemetryRecorder
    {
        private IAnalyticsMonitor monitor;

        public EqatecTelemetryRecorder(string telerikAnalyticsKey)
        {
            this.InitializeTelerikAnalytics(telerikAnalyticsKey);
        }

        private void InitializeTelerikAnalytics(string telerikAnalyticsKey)
        {
            IAnalyticsMonitorSettings settings = AnalyticsMonitorFactory.CreateSettings(telerikAnalyticsKey);
            // Test mode is chosen once, when the monitor is built, from the name checks in
            // IsTestEnvironment; it cannot change for the life of this recorder.
            settings.TestMode = IsTestEnvironment();

            // Create the monitor
            this.monitor = AnalyticsMonitorFactory.CreateMonitor(settings);
        }

        private static bool IsTestEnvironment()
        {
            // Comparisons ignore case, so a user or machine name in any casing still selects test
            // mode.
            return System.String.Compare(System.Environment.UserName, "Alex", true) == 0
                || System.String.Compare(System.Environment.MachineName, "DEVBOX01", true) == 0
                || System.String.Compare(System.Environment.MachineName, "VSALM", true) == 0; // Microsoft
        }
        #region ITelemetryRecorder Members

        public void Start()
        {
            this.monitor.Start();

            // The user and domain checks are independent of the machine-name checks. One Start can
            // record up to two marker features, at most one from each pair.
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
        }

        public void TrackFeatureUsage(string featureName)
        {
            monitor.TrackFeature(featureName);
        }

        public ITelemetryTimedOperation TrackFeatureUsageStarted(string featureName)
        {
            TimingScope timingScope = monitor.TrackFeatureStart(featureName);
            return new EqatecTelemetryTimedOperation(featureName, timingScope);
        }

        public void TrackValue(string featureName, long trackedValue)
        {
            monitor.TrackFeatureValue(featureName, trackedValue);
        }

        public void TrackException(Exception ex)
        {
            try
            {
                // Scrubbing rewrites a private field through reflection. Any failure there,
                // including a missing field, is reported to the monitor on its own, and the
                // original exception is still sent below.
                this.RemoveSensitiveData(ex);
            }
            catch (Exception internalEx)
            {
                monitor.TrackException(internalEx, "Swallowed exception when trying to remove sensitive information (by using reflection on the internal _message field)");
            }

            monitor.TrackException(ex);

            // Pushes queued data out now rather than on the monitor's own schedule, so the
            // exception report is not held back.
            this.monitor.ForceSync();
        }

        private void RemoveSensitiveData(Exception ex)
        {
            var messageField = typeof(Exception).GetField("_message", BindingFlags.NonPublic | BindingFlags.Instance);
            // Falls back to the public Message when the private field is null. The scrubbed text
            // is written back into the field, so later reads of Message return it.
            messageField.SetValue(ex, this.RemoveSensitiveData((string)messageField.GetValue(ex) ?? ex.Message));

            if (ex.InnerException != null)
            {
                // Recurses down the inner-exception chain, so each nested message is scrubbed as
                // well.
                this.RemoveSensitiveData(ex.InnerException);
            }
        }

        private string RemoveSensitiveData(string textWithSensitiveData)
        {
            List<string> sensitives = new List<string>();
            sensitives.Add(Environment.MachineName);
            sensitives.Add(Environment.UserName);
            sensitives.Add(Environment.UserDomainName);

            // Names are joined escaped, so regex characters in a name match as they are. For
            // example, "PC01|bob|CORP" yields "(?:PC01|bob|CORP)".
            string pattern = "(?:" + string.Join("|", sensitives.ConvertAll(Regex.Escape)) + ")";

            // Matching ignores case: with user name bob, "C:\Users\BOB\a.txt" becomes
            // "C:\Users\<value>\a.txt".
            return Regex.Replace(textWithSensitiveData, pattern, "<value>", RegexOptions.IgnoreCase);
        }

        private string ToAppInsightsFeature(string featureName)
        {
            return featureName.Replace('.', '/');
        }

        #endregion
    }
}
