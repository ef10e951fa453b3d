/*
 * Sends feature usage, values, timings and exceptions to an EQATEC analytics monitor built from a
 * key in the constructor. The constructor only creates the monitor. Start starts it and records
 * marker features for certain users and machines, and Stop stops it. TrackFeatureUsageStarted
 * returns an EqatecTelemetryTimedOperation that owns the monitor's timing scope. Before an
 * exception is sent, TrackException scrubs the machine, user and domain names from the messages of
 * that exception and its inner exceptions, in place.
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
            InitializeTelerikAnalytics(telerikAnalyticsKey);
        }

        private void InitializeTelerikAnalytics(string telerikAnalyticsKey)
        {
            IAnalyticsMonitorSettings settings = AnalyticsMonitorFactory.CreateSettings(telerikAnalyticsKey);
            // Test mode is on when the current user or machine matches one of the fixed names
            // checked in IsTestEnvironment.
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

        public void Start()
        {
            monitor.Start();

            // The domain check runs only when the user name does not match, and the two machine
            // checks are exclusive too, so at most two marker features are tracked per call.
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
        }

        public void TrackFeatureUsage(string featureName)
        {
            monitor.TrackFeature(featureName);
        }

        public ITelemetryTimedOperation TrackFeatureUsageStarted(string featureName)
        {
            var timingScope = monitor.TrackFeatureStart(featureName);

            return new EqatecTelemetryTimedOperation(featureName, timingScope);
        }

        public void TrackValue(string featureName, long trackedValue)
        {
            monitor.TrackFeatureValue(featureName, trackedValue);
        }

        /// <summary>
        /// If scrubbing throws, for instance because the private field is not found, that failure
        /// is tracked with a note and the original exception is still sent, possibly unscrubbed.
        /// </summary>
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

            monitor.TrackException(ex);

            monitor.ForceSync();
        }

        private void RemoveSensitiveData(Exception ex)
        {
            var messageField = typeof(Exception).GetField("_message", BindingFlags.Instance | BindingFlags.NonPublic);
            // When the private field holds null, the public Message text is scrubbed and written
            // into the field instead. The exception passed in is changed, so the caller sees the
            // scrubbed message afterwards.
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

        /// <summary>
        /// Turns dotted feature names into slash-separated ones, e.g. Upload.File into Upload/File.
        /// </summary>
        private string ToAppInsightsFeature(string featureName)
        {
            return featureName.Replace('.', '/');
        }
    }
}
