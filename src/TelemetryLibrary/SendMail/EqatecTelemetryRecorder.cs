/*
 * Reports usage analytics to one EQATEC analytics monitor built from the key passed to the
 * constructor, with test mode set for a few listed user and machine names. Start starts the
 * monitor and records marker features for certain user, domain and machine names, Stop stops it,
 * and the Track methods forward to it. TrackException first masks the local machine, user and
 * domain names in the exception's message and in the message of each inner exception, then reports
 * the exception and forces a sync.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Telemetry.Services;
using EQATEC.Analytics.Monitor;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Reflection;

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
            // TestMode turns on when the current user name or machine name matches a name in
            // IsTestEnvironment, compared case-insensitively.
            settings.TestMode = IsTestEnvironment();
            monitor = AnalyticsMonitorFactory.CreateMonitor(settings);
        }

        private static bool IsTestEnvironment()
        {
            return (string.Compare(Environment.UserName, "Dorrevo", true) == 0
                || string.Compare(Environment.MachineName, "TESTHOST01", true) == 0
                || string.Compare(Environment.MachineName, "TESTHOST02", true) == 0);
        }

        public void Start()
        {
            monitor.Start();

            // The user/domain chain and the machine chain are independent, so one Start records at
            // most two marker features, one from each chain.
            if (string.Compare(Environment.UserName, "Dorrevo", true) == 0)
                monitor.TrackFeature("SpecialUsers.IsDorrevo");
            else if (string.Compare(Environment.UserDomainName, "CORPDOMAIN", true) == 0)
                monitor.TrackFeature("SpecialUsers.IsRedmond");

            if (string.Compare(Environment.MachineName, "TESTHOST02", true) == 0)
                monitor.TrackFeature("SpecialUsers.IsVSALM");
            else if (string.Compare(Environment.MachineName, "TESTHOST01", true) == 0)
                monitor.TrackFeature("SpecialUsers.SERVERTOGO");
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
            var timescope = monitor.TrackFeatureStart(featureName);
            return new EqatecTelemetryTimedOperation(featureName, timescope);
        }

        public void TrackValue(string featureName, long trackedValue)
        {
            monitor.TrackFeatureValue(featureName, trackedValue);
        }

        public void TrackException(Exception ex)
        {
            // A masking failure is reported as its own exception, and the original exception is
            // still sent afterwards with whatever masking had already been applied.
            try
            {
                this.RemoveSensitiveData(ex);
            }
            catch (Exception internalEx)
            {
                monitor.TrackException(internalEx, "Swallowed exception when trying to remove sensitive information (by using reflection on the internal _message field)");
            }

            monitor.TrackException(ex);
            monitor.ForceSync();
        }

        private void RemoveSensitiveData(Exception ex)
        {
            // Overwrites Exception's private _message field, falling back to ex.Message when the
            // field is null, then recurses down InnerException; if the field is not found,
            // GetField returns null and the resulting exception reaches the catch in
            // TrackException.
            var messageField = typeof(Exception).GetField("_message", BindingFlags.NonPublic | BindingFlags.Instance);
            messageField.SetValue(ex, RemoveSensitiveData((string)messageField.GetValue(ex) ?? ex.Message));
            if (ex.InnerException != null)
                RemoveSensitiveData(ex.InnerException);
        }

        private string RemoveSensitiveData(string textWithSensitiveData)
        {
            List<string> sensitiveValues = new List<string>();
            sensitiveValues.Add(Environment.MachineName);
            sensitiveValues.Add(Environment.UserName);
            sensitiveValues.Add(Environment.UserDomainName);

            // With machine BOX.1, user ann and domain CORP the pattern is (?:BOX\.1|ann|CORP), so
            // "ann on box.1" becomes "<value> on <value>"; matches are not limited to whole words,
            // so "channel" becomes "ch<value>el".
            string patternMask = @"(?:" + string.Join("|", sensitiveValues.ConvertAll(Regex.Escape)) + @")";
            return Regex.Replace(textWithSensitiveData, patternMask, "<value>", RegexOptions.IgnoreCase);
        }

        private string ToAppInsightsFeature(string featureName)
        {
            return featureName.Replace('.', '/');
        }
    }
}
