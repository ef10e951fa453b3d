/*
 * Records telemetry through an EQATEC analytics monitor behind ITelemetryRecorder. The constructor
 * builds the monitor from the given key and sets test mode when the current user or machine
 * matches fixed names. Start opens the monitor session and tags some known users, domains or
 * machines as features, and Stop ends the session. Timed features are wrapped in
 * EqatecTelemetryTimedOperation around the monitor's timing scope. Before an exception is tracked,
 * the machine, user and domain names in the messages along its inner-exception chain are replaced
 * with "<value>", and a sync is then forced.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

namespace TelemetryLibrary
{
    public class EqatecTelemetryRecorder : ITelemetryRecorder
    {
        // Thread-safe instance of AnalyticsMonitor (see http://www.eqatec.com/Telemetry/Monitoring-Products)
        private EQATEC.Analytics.Monitor.IAnalyticsMonitor monitor;

        /// <summary>
        /// The monitor is created here, before any other member can run, so the monitor field is
        /// set for every later call.
        /// </summary>
        public EqatecTelemetryRecorder(string telerikAnalyticsKey)
        {
            InitializeTelerikAnalytics(telerikAnalyticsKey);
        }

        /// <summary>
        /// Settings come from the factory keyed by the given key, and the test-mode flag is set on
        /// them before CreateMonitor so that the monitor is built with it.
        /// </summary>
        private void InitializeTelerikAnalytics(string telerikAnalyticsKey)
        {
            // Create the settings needed
            EQATEC.Analytics.Monitor.IAnalyticsMonitorSettings settings = EQATEC.Analytics.Monitor.AnalyticsMonitorFactory.CreateSettings(telerikAnalyticsKey);

            // Do not log data on my machine, or a test machine: http://www.eqatec.com/Telemetry/Reference/Non-Production-Customer-Installations
            settings.TestMode = IsTestEnvironment();

            // Create the analytics monitor
            monitor = EQATEC.Analytics.Monitor.AnalyticsMonitorFactory.CreateMonitor(settings);
        }

        /// <summary>
        /// True when one fixed user name or either of two fixed machine names matches, compared
        /// case-insensitively; any single match is enough.
        /// </summary>
        private static bool IsTestEnvironment()
        {
            return
                string.Compare(Environment.UserName, "Alex", ignoreCase: true) == 0
                ||
                string.Compare(Environment.MachineName, "DEVHOST01", ignoreCase: true) == 0
                ||
                string.Compare(Environment.MachineName, "VSALM", ignoreCase: true) == 0
                ;
        }

        public void Start()
        {
            monitor.Start();

            // The user/domain checks and the machine checks are separate if/else chains, so one
            // Start records up to two special-user features: at most one from the first chain and
            // at most one from the second.
            if (string.Compare(Environment.UserName, "Alex", ignoreCase: true) == 0)
            {
                monitor.TrackFeature("SpecialUsers.IsAlex");
            }
            else if (string.Compare(Environment.UserDomainName, "REDMOND", ignoreCase: true) == 0)
            {
                monitor.TrackFeature("SpecialUsers.IsRedmond");
            }

            if (string.Compare(Environment.MachineName, "VSALM", ignoreCase: true) == 0)
            {
                monitor.TrackFeature("SpecialUsers.IsVSALM");
            }
            else if (string.Compare(Environment.MachineName, "DEVHOST01", ignoreCase: true) == 0)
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

        /// <summary>
        /// The monitor's timing scope is opened first and handed to the wrapper, which from then on
        /// completes, cancels or disposes it.
        /// </summary>
        public ITelemetryTimedOperation TrackFeatureUsageStarted(string featureName)
        {
            EQATEC.Analytics.Monitor.TimingScope timerScope = monitor.TrackFeatureStart(featureName);
            return new EqatecTelemetryTimedOperation(featureName, timerScope);
        }

        public void TrackValue(string featureName, long trackedValue)
        {
            monitor.TrackFeatureValue(featureName, trackedValue);
        }

        public void TrackException(Exception ex)
        {
            //
            // Must call to remove sensitive data - if it fails, the failure is tracked as well
            //
            try
            {
                RemoveSensitiveData(ex);
            }
            catch (Exception internalEx)
            {
                // The cleanup failure is tracked as an exception of its own, and the original is
                // still tracked below, possibly with its message unchanged.
                monitor.TrackException(internalEx, "Swallowed exception when trying to remove sensitive information (by using reflection on the internal _message field)");
            }

            //
            // call the TrackException method from the Telerik Telemetry SDK
            //
            monitor.TrackException(ex);
            // A sync is forced right after each tracked exception, not left until Stop.
            monitor.ForceSync();
        }

        /// <summary>
        /// Rewrites Exception's private _message field by reflection, because Message has no
        /// setter; when the field holds null, the text of the Message property is cleaned instead.
        /// It recurses through InnerException, so every exception in the chain is cleaned.
        /// </summary>
        private void RemoveSensitiveData(Exception ex)
        {
            var messageField = typeof(Exception).GetField("_message", BindingFlags.NonPublic | BindingFlags.Instance);
            // Example: with machine name "BOX1", the message "Cannot reach box1 share" becomes
            // "Cannot reach <value> share".
            messageField.SetValue(ex, RemoveSensitiveData((string)messageField.GetValue(ex) ?? ex.Message));
            if (ex.InnerException != null)
            {
                RemoveSensitiveData(ex.InnerException);
            }
        }

        /// <summary>
        /// The names go into the pattern through Regex.Escape, so a name containing regex
        /// metacharacters matches as it is.
        /// </summary>
        private string RemoveSensitiveData(string textWithSensitiveData)
        {
            // The list is rebuilt from the current Environment values on every call, in the order
            // machine, user, domain, and that order becomes the order of the alternation.
            List<string> sensitiveData = new List<string>();

            // Add the machine name
            sensitiveData.Add(Environment.MachineName);

            // Add the user name
            sensitiveData.Add(Environment.UserName);

            // Add the domain name
            sensitiveData.Add(Environment.UserDomainName);

            // Remove sensitive data
            string regexPattern = @"(?:" + string.Join("|", sensitiveData.ConvertAll(Regex.Escape)) + ")";
            // Matching ignores case and also hits text inside longer words: a user name "bob"
            // turns "bobcat" into "<value>cat".
            return Regex.Replace(textWithSensitiveData, regexPattern, "<value>", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Turns dotted feature names into slash form, for example "Notes.Open" into "Notes/Open".
        /// </summary>
        private string ToAppInsightsFeature(string featureName)
        {
            return featureName.Replace('.', '/');
        }
    }
}
