/*
 * Sends each telemetry call to two back ends: an EQATEC monitor held in a field, and the static
 * Application Insights ServerAnalytics request, which is process-wide state. The constructor sets
 * up both, leaving Application Insights disabled until Start turns it on. Stop stops the monitor
 * and disposes the current request. Feature names go to EQATEC unchanged and to Application
 * Insights with dots turned into slashes. Exception messages have the machine, user and domain
 * names replaced by a placeholder before they are sent.
 */
using EQATEC.Analytics.Monitor;
using Microsoft.ApplicationInsights.Telemetry.Services;
using System;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Reflection;

namespace TelemetryLibrary
{
    public class TelemetryRecorder : ITelemetryRecorder
    {
        #region Fields

        private IAnalyticsMonitor monitor;

        #endregion

        #region Constructor

        public TelemetryRecorder(string telerikAnalyticsKey, string appInsightsKey)
        {
            this.InitializeTelerikAnalytics(telerikAnalyticsKey);
            InitializeAppInsights(appInsightsKey);
        }

        #endregion

        #region Initialization

        private void InitializeTelerikAnalytics(string telerikAnalyticsKey)
        {
            IAnalyticsMonitorSettings settings = AnalyticsMonitorFactory.CreateSettings(telerikAnalyticsKey);

            // Avoid sending data to Telerik if this is a developer
            // machine. We avoid testing if we've got VS because not
            // all developers do have a VS installation (e.g. BuildRelease).
            settings.TestMode = IsTestEnvironment();
            this.monitor = AnalyticsMonitorFactory.CreateMonitor(settings);
        }

        private static bool IsTestEnvironment()
        {
            // True when any one of the three case-insensitive comparisons matches; the monitor
            // then runs in test mode.
            return
                // This is the developer machine
                String.Compare(Environment.UserName, "DevUser", true) == 0 ||

                // This is some test machine
                String.Compare(Environment.MachineName, "TESTBOX", true) == 0 ||

                // This is the VSALM machine
                String.Compare(Environment.MachineName, "VSALM", true) == 0;
        }

        private static void InitializeAppInsights(string appInsightsKey)
        {
            ServerAnalytics.CollectClientIPAddress = false;
            ServerAnalytics.Start(appInsightsKey);
            // Started but disabled, so nothing is recorded for Application Insights until Start
            // sets Enabled to true.
            ServerAnalytics.Enabled = false;
            // Opens the request that every later CurrentRequest call in this class logs into; the
            // fields set below describe the client on that request.
            ServerAnalytics.BeginRequest();

            ServerAnalytics.CurrentRequest.ClientOperatingSystem = Environment.OSVersion.VersionString;
            ServerAnalytics.CurrentRequest.ClientLanguage = Thread.CurrentThread.CurrentUICulture.EnglishName;
            // Only the executable's file name, without its folder, fills the browser field.
            ServerAnalytics.CurrentRequest.ClientBrowser = Path.GetFileName(Application.ExecutablePath);
            ServerAnalytics.CurrentRequest.ClientIPAddress = String.Empty;
        }

        #endregion

        #region ITelemetryRecorder interface

        public void Start()
        {
            this.monitor.Start();
            // Enabled only after the monitor has started, switching on the request opened at
            // construction.
            ServerAnalytics.Enabled = true;

            // Some internal tracking information.
            if (String.Compare(Environment.UserName, "DevUser", true) == 0)
            {
                this.monitor.TrackFeature("SpecialUsers.IsDevUser");
            }
            else if (String.Compare(Environment.UserDomainName, "REDMOND", true) == 0)
            {
                // The domain check runs only when the user-name check fails, so at most one of
                // these two features is tracked; the machine checks below run independently.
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
            ServerAnalytics.CurrentRequest.Dispose();
        }


        public void TrackFeatureUsage(string featureName)
        {
            this.monitor.TrackFeature(featureName);
            // E.g. "Build.Start" is tracked as "Build.Start" and logged as event "Build/Start".
            ServerAnalytics.CurrentRequest.LogEvent(this.ToAppInsightsFeature(featureName));
        }

        public ITelemetryTimedOperation TrackFeatureUsageStarted(string featureName)
        {
            TimingScope scope = this.monitor.TrackFeatureStart(featureName);
            // Both timers are opened together and handed to one TelemetryTimedOperation, which
            // ends or cancels them as a pair.
            ITimedAnalyticsEvent timedEvent = ServerAnalytics.CurrentRequest.StartTimedEvent(this.ToAppInsightsFeature(featureName));
            return new TelemetryTimedOperation(featureName, scope, timedEvent);
        }

        public void TrackValue(string featureName, long trackedValue)
        {
            this.monitor.TrackFeatureValue(featureName, trackedValue);
            // The number travels as a "Value" property on the event rather than in its name.
            ServerAnalytics.CurrentRequest.LogEvent(this.ToAppInsightsFeature(featureName), new Dictionary<string, object>() { { "Value", trackedValue } });
        }

        /// <summary>
        /// The scrubbed message is sent to EQATEC; Application Insights gets ex.ToString(), which
        /// also holds the type name and stack trace, scrubbed the same way.
        /// </summary>
        public void TrackException(Exception ex)
        {
            try
            {
                // Rewrites the messages inside ex itself, so the caller's exception object is
                // changed as well.
                this.RemoveSensitiveData(ex);
            }
            catch (Exception internalEx)
            {
                // We swallow any exception we may get.
                this.monitor.TrackException(internalEx, "Swallowed exception when trying to remove sensitive information (by using reflection on the internal _message field)");
            }

            // Sent whether or not scrubbing succeeded; ForceSync asks the monitor to send its
            // queued data now.
            this.monitor.TrackException(ex);
            this.monitor.ForceSync();
            // The scrubbed exception text becomes the event name.
            ServerAnalytics.CurrentRequest.LogEvent(this.RemoveSensitiveData(ex.ToString()));
        }

        private void RemoveSensitiveData(Exception ex)
        {
            // Exception.Message has no setter, so the private _message field is written through
            // reflection. If the field does not exist, GetField returns null and the resulting
            // exception is caught in TrackException.
            var messageField = typeof(Exception).GetField("_message", BindingFlags.NonPublic | BindingFlags.Instance);
            // When _message is null, ex.Message supplies the text, so the scrubbed default message
            // is what gets stored in the field.
            messageField.SetValue(ex, this.RemoveSensitiveData((string)messageField.GetValue(ex) ?? ex.Message));

            if (ex.InnerException != null)
            {
                // Recurses once per level of the InnerException chain.
                this.RemoveSensitiveData(ex.InnerException);
            }
        }

        /// <summary>
        /// Names are put into the pattern escaped, and case is ignored when matching.
        /// </summary>
        private string RemoveSensitiveData(string textWithSensitiveData)
        {
            List<string> sensitiveData = new List<string>();
            sensitiveData.Add(Environment.MachineName);
            sensitiveData.Add(Environment.UserName);
            sensitiveData.Add(Environment.UserDomainName);

            // E.g. machine PC1, user user01 and domain CORP give "(?:PC1|user01|CORP)", so "Denied
            // for USER01 on pc1" becomes "Denied for <value> on <value>".
            string regexSensData = "(?:" + string.Join("|", sensitiveData.ConvertAll(Regex.Escape)) + ")";
            return Regex.Replace(textWithSensitiveData, regexSensData, "<value>", RegexOptions.IgnoreCase);
        }


        private string ToAppInsightsFeature(string featureName)
        {
            // Application Insights uses the '/' instead of '.' as concatenation of words.
            return featureName.Replace('.', '/');
        }

        #endregion
    }
}
