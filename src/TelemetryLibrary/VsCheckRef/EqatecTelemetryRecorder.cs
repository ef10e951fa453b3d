using EQATEC.Analytics.Monitor;
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TelemetryLibrary
{
    /// <summary>
    /// Telemetry recorder that reports only to the EQATEC analytics monitor.
    /// </summary>
    public class EqatecTelemetryRecorder: ITelemetryRecorder
    {
        #region Fields

        private IAnalyticsMonitor monitor;

        #endregion

        #region Constructor

        public EqatecTelemetryRecorder(string telerikAnalyticsKey)
        {
            this.InitializeTelerikAnalytics(telerikAnalyticsKey);
        }

        #endregion

        #region Initialization

        /// <summary>
        /// TestMode is set from the machine and user names before the monitor is created, since the
        /// settings are passed in at creation.
        /// </summary>
        private void InitializeTelerikAnalytics(string telerikAnalyticsKey)
        {
            IAnalyticsMonitorSettings settings = AnalyticsMonitorFactory.CreateSettings(telerikAnalyticsKey);

            // Avoid sending data to Telerik if this is a developer
            // machine. We avoid testing if we've got VS because not
            // all developers do have a VS installation (e.g. BuildRelease).
            settings.TestMode = IsTestEnvironment();
            this.monitor = AnalyticsMonitorFactory.CreateMonitor(settings);
        }

        /// <summary>
        /// Compared case-insensitively; any one match puts the monitor in test mode.
        /// </summary>
        private static bool IsTestEnvironment()
        {
            return
                // This is the developer machine
                String.Compare(Environment.UserName, "DevUser", true) == 0 ||

                // This is some test machine
                String.Compare(Environment.MachineName, "TESTBOX", true) == 0 ||

                // This is the VSALM machine
                String.Compare(Environment.MachineName, "VSALM", true) == 0;
        }

        #endregion

        #region ITelemetryRecorder interface

        /// <summary>
        /// The special-user features are tracked after Start, so the monitor is running when they
        /// are sent; user name takes precedence over domain name.
        /// </summary>
        public void Start()
        {
            this.monitor.Start();

            // Some internal tracking information.
            if (String.Compare(Environment.UserName, "DevUser", true) == 0)
            {
                this.monitor.TrackFeature("SpecialUsers.IsDevUser");
            }
            else if (String.Compare(Environment.UserDomainName, "REDMOND", true) == 0)
            {
                this.monitor.TrackFeature("SpecialUsers.IsRedmond");
            }

            // This is the VSALM machine
            if (String.Compare(Environment.MachineName, "VSALM", true) == 0)
            {
                this.monitor.TrackFeature("SpecialUsers.IsVSALM");
            }

            // This is the test machine, used for testing vstest.console
            if (String.Compare(Environment.MachineName, "TESTBOX", true) == 0)
            {
                this.monitor.TrackFeature("SpecialUsers.TESTBOX");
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
            TimingScope scope = this.monitor.TrackFeatureStart(featureName);
            return new EqatecTelemetryTimedOperation(featureName, scope);
        }

        public void TrackValue(string featureName, long trackedValue)
        {
            this.monitor.TrackFeatureValue(featureName, trackedValue);
        }

        /// <summary>
        /// The message is scrubbed in place before it is tracked; a failure to scrub is tracked
        /// separately and the original exception is still sent.
        /// </summary>
        public void TrackException(Exception ex)
        {
            try
            {
                this.RemoveSensitiveData(ex);
            }
            catch (Exception internalEx)
            {
                // We swallow any exception we may get.
                this.monitor.TrackException(internalEx, "Swallowed exception when trying to remove sensitive information (by using reflection on the internal _message field)");
            }

            this.monitor.TrackException(ex);
            // Forces a send straight away so the exception is not lost if the process ends soon
            // after.
            this.monitor.ForceSync();
        }

        /// <summary>
        /// Rewrites the private message field of the exception and of every inner exception, so the
        /// caller's exception objects are changed too.
        /// </summary>
        private void RemoveSensitiveData(Exception ex)
        {
            var messageField = typeof(Exception).GetField("_message", BindingFlags.NonPublic | BindingFlags.Instance);
            messageField.SetValue(ex, this.RemoveSensitiveData((string)messageField.GetValue(ex) ?? ex.Message));

            if (ex.InnerException != null)
            {
                this.RemoveSensitiveData(ex.InnerException);
            }
        }

        /// <summary>
        /// Names are joined into the pattern escaped, so regex characters in them match as they
        /// are; matching ignores case.
        /// </summary>
        private string RemoveSensitiveData(string textWithSensitiveData)
        {
            List<string> sensitiveData = new List<string>();
            sensitiveData.Add(Environment.MachineName);
            sensitiveData.Add(Environment.UserName);
            sensitiveData.Add(Environment.UserDomainName);

            // For machine "PC1", user "bob" and domain "CORP" the pattern is "(?:PC1|bob|CORP)".
            string regexSensData = "(?:" + string.Join("|", sensitiveData.ConvertAll(Regex.Escape)) + ")";
            return Regex.Replace(textWithSensitiveData, regexSensData, "<value>", RegexOptions.IgnoreCase);
        }


        /// <summary>
        /// For example "Build.Run" becomes "Build/Run".
        /// </summary>
        private string ToAppInsightsFeature(string featureName)
        {
            // Application Insights uses the '/' instead of '.' as concatenation of words.
            return featureName.Replace('.', '/');
        }

        #endregion
    }
}
