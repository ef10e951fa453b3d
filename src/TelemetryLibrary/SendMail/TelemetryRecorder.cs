/*
 * Sends each tracked event to two sinks at once: an EQATEC analytics monitor held in a field and
 * the static Application Insights ServerAnalytics API. The constructor creates the monitor and
 * starts ServerAnalytics disabled, opening one request that later events reach through
 * CurrentRequest. Start then starts the monitor and enables ServerAnalytics, and Stop stops the
 * monitor and disposes that request. Feature names go unchanged to the monitor, while Application
 * Insights gets them with dots turned into slashes. TelemetryTimedOperation pairs a monitor timing
 * scope with an Application Insights timed event, so one End, Cancel or Dispose settles both.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Telemetry.Services;
using EQATEC.Analytics.Monitor;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Reflection;

namespace TelemetryLibrary
{
    public class TelemetryRecorder : ITelemetryRecorder
    {
        private IAnalyticsMonitor monitor;

        public TelemetryRecorder(string telerikAnalyticsKey, string appInsightsKey)
        {
            InitializeTelerikAnalytics(telerikAnalyticsKey);
            InitializeAppInsights(appInsightsKey);
        }

        private void InitializeTelerikAnalytics(string telerikAnalyticsKey)
        {
            IAnalyticsMonitorSettings settings = AnalyticsMonitorFactory.CreateSettings(telerikAnalyticsKey);
            // TestMode turns on for the user and machine names listed in IsTestEnvironment,
            // compared case-insensitively.
            settings.TestMode = IsTestEnvironment();
            monitor = AnalyticsMonitorFactory.CreateMonitor(settings);
        }

        private static bool IsTestEnvironment()
        {
            return (string.Compare(Environment.UserName, "Dorrevo", true) == 0
                || string.Compare(Environment.MachineName, "TESTHOST01", true) == 0
                || string.Compare(Environment.MachineName, "TESTHOST02", true) == 0);
        }

        private static void InitializeAppInsights(string appInsightsKey)
        {
            // App Insights settings.
            ServerAnalytics.CollectClientIPAddress = false;
            ServerAnalytics.Start(appInsightsKey);
            // ServerAnalytics stays disabled here and is switched on only in Start.
            ServerAnalytics.Enabled = false;

            // Start request.
            ServerAnalytics.BeginRequest();
            ServerAnalytics.CurrentRequest.ClientOperatingSystem = Environment.OSVersion.VersionString;
            ServerAnalytics.CurrentRequest.ClientLanguage = Thread.CurrentThread.CurrentUICulture.EnglishName;
            // ClientBrowser receives only the executable's file name, so C:\Tools\Tool.exe gives
            // Tool.exe.
            ServerAnalytics.CurrentRequest.ClientBrowser = Path.GetFileName(Application.ExecutablePath);
            ServerAnalytics.CurrentRequest.ClientIPAddress = string.Empty;
        }

        public void Start()
        {
            monitor.Start();
            ServerAnalytics.Enabled = true;

            // The marker features go only to the monitor, not to Application Insights, and because
            // the two chains are independent at most two are recorded per Start.
            if (string.Compare(Environment.UserName, "Dorrevo", true) == 0)
                monitor.TrackFeature("SpecialUsers.IsDorrevo");
            else if (string.Compare(Environment.UserDomainName, "CORPDOMAIN", true) == 0)
                monitor.TrackFeature("SpecialUsers.IsRedmond");

            if (string.Compare(Environment.MachineName, "TESTHOST02", true) == 0)
                monitor.TrackFeature("SpecialUsers.IsVSALM");
            else if (string.Compare(Environment.MachineName, "TESTHOST01", true) == 0)
                monitor.TrackFeature("SpecialUsers.SERVERTOGO");
        }

        /// <summary>
        /// Stops the monitor and ends the request opened during construction by disposing it.
        /// </summary>
        public void Stop()
        {
            monitor.Stop();

            // Stop request.
            ServerAnalytics.CurrentRequest.Dispose();
        }

        public void TrackFeatureUsage(string featureName)
        {
            monitor.TrackFeature(featureName);
            // Application Insights gets the converted name, so Mail.Send is logged as Mail/Send.
            ServerAnalytics.CurrentRequest.LogEvent(ToAppInsightsFeature(featureName));
        }

        public ITelemetryTimedOperation TrackFeatureUsageStarted(string featureName)
        {
            var timescope = monitor.TrackFeatureStart(featureName);
            var timedEvent = ServerAnalytics.CurrentRequest.StartTimedEvent(ToAppInsightsFeature(featureName));
            return new TelemetryTimedOperation(featureName, timescope, timedEvent);
        }

        public void TrackValue(string featureName, long trackedValue)
        {
            monitor.TrackFeatureValue(featureName, trackedValue);
            // Application Insights receives the number as a Value property on an event named after
            // the feature.
            ServerAnalytics.CurrentRequest.LogEvent(ToAppInsightsFeature(featureName), new Dictionary<string, object>
            {
                { "Value", trackedValue },
            });
        }

        /// <summary>
        /// Masks the message first, then sends to the monitor and to Application Insights;
        /// ex.ToString uses the masked message and is masked as a whole, stack trace included.
        /// </summary>
        public void TrackException(Exception ex)
        {
            // If masking throws, that failure is reported to the monitor as its own exception, and
            // the original is still sent, masked as far as masking got.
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
            // The whole masked exception text becomes the event name.
            ServerAnalytics.CurrentRequest.LogEvent(this.RemoveSensitiveData(ex.ToString()));
        }

        private void RemoveSensitiveData(Exception ex)
        {
            var messageField = typeof(Exception).GetField("_message", BindingFlags.NonPublic | BindingFlags.Instance);
            // Rewrites Exception's private _message field with the masked text, falling back to
            // ex.Message when the field is null, and recurses down InnerException; if the field is
            // missing, GetField returns null and the resulting exception lands in the catch of
            // TrackException.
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
            // "ann on box.1" becomes "<value> on <value>"; matches ignore case and are not limited
            // to whole words, so "channel" becomes "ch<value>el".
            string patternMask = @"(?:" + string.Join("|", sensitiveValues.ConvertAll(Regex.Escape)) + @")";
            return Regex.Replace(textWithSensitiveData, patternMask, "<value>", RegexOptions.IgnoreCase);
        }

        private string ToAppInsightsFeature(string featureName)
        {
            return featureName.Replace('.', '/');
        }
    }

    public class TelemetryTimedOperation : ITelemetryTimedOperation
    {
        internal TelemetryTimedOperation(string featureName, TimingScope timingScope, ITimedAnalyticsEvent timedEvent)
        {
            if (string.IsNullOrEmpty(featureName))
                throw new ArgumentNullException("featureName");
            if (timingScope == null)
                throw new ArgumentNullException("timingScope");
            if (timedEvent == null)
                throw new ArgumentNullException("event");

            this.FeatureName = featureName;
            _timingScope = timingScope;
            _timedEvent = timedEvent;
            _isRunning = true;
            _watch = Stopwatch.StartNew();
        }

        public string FeatureName { get; private set; }
        public TimeSpan Elapsed { get { return _watch.Elapsed; } }

        /// <summary>
        /// The returned span comes from the local stopwatch, not from either service, and after the
        /// first End or a Cancel this returns TimeSpan.Zero.
        /// </summary>
        public TimeSpan End()
        {
            if (_isRunning)
            {
                var elapsed = _watch.Elapsed;
                _watch.Stop();
                _timingScope.Complete();
                _timedEvent.End();
                _isRunning = false;
                return elapsed;
            }
            else
                return TimeSpan.Zero;
        }

        public void Cancel()
        {
            if (_isRunning)
            {
                _watch.Stop();
                _timingScope.Cancel();
                _timedEvent.Cancel();
                _isRunning = false;
            }
        }

        /// <summary>
        /// A still-running operation is cancelled in both services before their handles are
        /// disposed, and _isDisposed limits this to one pass.
        /// </summary>
        public void Dispose()
        {
            if (!this._isDisposed)
            {
                if (_isRunning)
                    Cancel();
                _timingScope.Dispose();
                _timedEvent.Dispose();
                _isDisposed = true;
            }
        }

        private bool _isRunning;
        private bool _isDisposed;
        private Stopwatch _watch;
        private TimingScope _timingScope;
        private ITimedAnalyticsEvent _timedEvent;
    }
}
