using System;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Collections.Generic;

using EQATEC.Analytics.Monitor;

namespace TelemetryLibrary
{
    /// <summary>
    ///     EQATEC telemetry.
    /// </summary>
    public class EqatecTelemetryRecorder : ITelemetryRecorder
    {
        IAnalyticsMonitor monitor;

        public EqatecTelemetryRecorder(string telerikAnalyticsKey) 
        {
            InitializeTelerikAnalytics(telerikAnalyticsKey);

        }

        private void InitializeTelerikAnalytics(string telerikAnalyticsKey)
        {
            var settings = AnalyticsMonitorFactory.CreateSettings(telerikAnalyticsKey);

            // when running in test mode, all transmissions go to EQATEC's Test API and can not be viewed in the web UI
            settings.TestMode = IsTestEnvironment();

            monitor = AnalyticsMonitorFactory.CreateMonitor(settings);
        }

        private static bool IsTestEnvironment()
        {
            return string.Compare(Environment.UserName, "DevUser", ignoreCase: true) == 0 ||
                string.Compare(Environment.MachineName, "DEVMACHINE", ignoreCase: true) == 0 ||
                string.Compare(Environment.MachineName, "VSALM", ignoreCase: true) == 0;
        }

        /// <summary>
        ///     Starts the Telerik telemetry recording.
        /// </summary>
        public void Start()
        {
            monitor.Start();

            if (String.Compare(Environment.UserName, "DevUser", true) == 0)
            {
                monitor.TrackFeature("SpecialUsers.IsDevUser");
            }
            else if (String.Compare(Environment.UserDomainName, "REDMOND", true) == 0)
            {
                monitor.TrackFeature("SpecialUsers.IsRedmond");
            }

            if (String.Compare(Environment.MachineName, "VSALM", true) == 0)
            {
                monitor.TrackFeature("SpecialUsers.IsVSALM");
            }
            else if (String.Compare(Environment.MachineName, "DEVMACHINE", true) == 0)
            {
                monitor.TrackFeature("SpecialUsers.DEVMACHINE");
            }
        }

        /// <summary>
        ///     Triggers the last sync with EQATEC's telemetry service.
        /// </summary>
        public void Stop()
        {
            monitor.Stop();
        }

        /// <summary>
        ///     Tracks a feature usage.
        /// </summary>
        /// <param name="featureName">Feature name to track.</param>
        /// <remarks>
        ///     Do not track sensitive information as a feature name.
        /// </remarks>
        public void TrackFeatureUsage(string featureName)
        {
            monitor.TrackFeature(featureName);
        }

        /// <summary>
        ///     Starts the tracking of a feature usage that takes time.
        /// </summary>
        /// <param name="featureName">Feature name that uses a time-measurable operation.</param>
        /// <returns>An object to track and control the operation.</returns>
        /// <remarks>
        ///     If any exception occurs while running the monitored operation, the measure is canceled; otherwise it is completed.
        /// </remarks>
        public ITelemetryTimedOperation TrackFeatureUsageStarted(string featureName)
        {
            var timingScope = monitor.TrackFeatureStart(featureName);
            return new EqatecTelemetryTimedOperation(featureName, timingScope);
        }

        /// <summary>
        ///     Tracks a value.
        /// </summary>
        /// <param name="featureName">Feature name associated with the value.</param>
        /// <param name="trackedValue">Value to track.</param>
        /// <remarks>
        ///     Only numeric values are supported by EQATEC and will be grouped into numeric ranges. For instance, you would track that a given statistic was 4, but on the
        ///     reporting side it will be shown to belong to range [0..9] along with all other values in the 0-9 range.
        /// </remarks>
        public void TrackValue(string featureName, long trackedValue)
        {
            monitor.TrackFeatureValue(featureName, trackedValue);
        }

        /// <summary>
        ///     Tracks an exception.
        /// </summary>
        /// <param name="ex">Exception to track.</param>
        public void TrackException(Exception ex)
        {
#if !DEBUG
            try
            {
                RemoveSensitiveData(ex);
            }
            catch(Exception e)
            {
                monitor.TrackException(e, "Swallowed exception when trying to remove sensitive information (by using reflection on the internal _message field)"); 
            }
#endif
            monitor.TrackException(ex);
            monitor.ForceSync();
        }

        void RemoveSensitiveData(Exception ex)
        {
            var messageField = typeof(Exception).GetField("_message", BindingFlags.NonPublic | BindingFlags.Instance);
            messageField.SetValue(ex, RemoveSensitiveData((string)messageField.GetValue(ex) ?? ex.Message));

            if (ex.InnerException != null)
                RemoveSensitiveData(ex.InnerException);
        }

        string RemoveSensitiveData(string textWithSensitiveData)
        {
            var wordsToFind = new List<string>
            {
                Environment.MachineName,
                Environment.UserName,
                Environment.UserDomainName
            };

            var pattern = "(?:" + string.Join("|", wordsToFind.ConvertAll(Regex.Escape)) + ")";
            return Regex.Replace(textWithSensitiveData, pattern, "<value>", RegexOptions.IgnoreCase);
        }

        string ToAppInsightsFeature(string featureName)
        {
            return featureName.Replace('.', '/');
        }
    }

    /// <summary>
    ///     EQATEC timed operation.
    /// </summary>
    /// <remarks>
    ///     This class wraps an EQATEC TimingScope.
    /// </remarks>
    public class EqatecTelemetryTimedOperation : ITelemetryTimedOperation, IDisposable
    {
        bool _isRunning;
        bool _isDisposed;
        Stopwatch _watch;
        TimingScope _timingScope;

        internal EqatecTelemetryTimedOperation(string featureName, TimingScope timingScope)
        {
            if (string.IsNullOrEmpty(featureName))
            {
                throw new ArgumentNullException("featureName");
            }
            if (timingScope == null)
            {
                throw new ArgumentNullException("timingScope");
            }
            
            FeatureName = featureName;
            _timingScope = timingScope;
            _isRunning = true;
            _watch = Stopwatch.StartNew();
        }

        /// <summary>
        ///     Gets the timed feature name.
        /// </summary>
        public string FeatureName { get; private set; }

        /// <summary>
        ///     Gets the elapsed time for the operation.
        /// </summary>
        public TimeSpan Elapsed
        {
            get { return _watch.Elapsed; }
        }

        /// <summary>
        ///     End the operation's timing.
        /// </summary>
        /// <returns>The elapsed time for the timed operation.</returns>
        public TimeSpan End()
        {
            if (_isRunning)
            {
                TimeSpan elapsed = _watch.Elapsed;
                _watch.Stop();
                _timingScope.Complete();
                _isRunning = false;
                return elapsed;
            }

            return TimeSpan.Zero;
        }

        /// <summary>
        ///     Cancels the timed operation (no metrics are computed).
        /// </summary>
        /// <remarks>
        ///     This cancellation is an eventual operation that stops the stop watch from counting.
        /// </remarks>
        public void Cancel()
        {
            if (_isRunning)
            {
                _watch.Stop();
                _timingScope.Cancel();
                _isRunning = false;
            }
        }

        /// <summary>
        ///     Disposes the timed operation (ends of cancels any pending timed operation).
        /// </summary>
        public void Dispose()
        {
            if (!_isDisposed)
            {
                if (_isRunning)
                {
                    this.Cancel();
                }

                _timingScope.Dispose();
                _isDisposed = true;
            }
        }
    } 
}
