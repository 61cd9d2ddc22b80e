/*
 * The device is polled for trend samples on a 250 ms System.Timers.Timer. Trends are grouped by
 * their ReadGroup name, so each group is read in one asynchronous request at most once per
 * configured interval. Each read also fetches Device_Id until it is known; recorders for all
 * trends start only after that. A trend's sample is stored only when every one of its series read
 * and parsed. Parsed values go through PressureUnitCode.ToBar and are published as live values
 * keyed by item name, plus two valve-state items for the Command3 group. Group timing state is
 * shared between timer threads and read callbacks under _StateLock. Sampling stops while the
 * device is offline or any test window holds the trend pause.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using DeviceASDXXXX.Controls;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// Background recording for the configured trends and the live axis values.
    /// </summary>
    public class TrendRecordMediator : uDPI.UI.Mediators.WidgetMediatorBase, uDPI.UI.IWidgetMediator, System.IDisposable
    {
        /// <summary>
        /// Timer resolution only; the read interval of each group comes from the settings, 2 s by
        /// default.
        /// </summary>
        private const double TimerTickMilliseconds = 250.0;
        /// <summary>
        /// A group still marked as reading after 10 s is read again anyway, so a callback that
        /// never arrives cannot block the group forever.
        /// </summary>
        private const double ReadTimeoutSeconds = 10.0;

        private System.Timers.Timer _RecordTimer;
        /// <summary>
        /// The key for TrendSettings and TrendRecorder; cleared in Dispose so that late ticks and
        /// callbacks return early.
        /// </summary>
        private object _RecorderDevice;
        /// <summary>
        /// Null until a read returns a valid Device_Id; while it is null, each read also requests
        /// Device_Id and samples are not recorded.
        /// </summary>
        private string _DeviceId;
        private readonly List<ReadGroup> _ReadGroups = new List<ReadGroup>();
        /// <summary>
        /// Guards the ReadGroup timing fields and the one-time recorder start. Elapsed is raised on
        /// thread-pool threads, and the read callbacks also update these fields.
        /// </summary>
        private readonly object _StateLock = new object();
        /// <summary>
        /// Starts true, so reading begins before any online-state event arrives.
        /// </summary>
        private bool _IsOnline = true;

        public TrendRecordMediator(string name, uDPI.UI.IWidgetController deviceWidget, uDPI.Log.ILogger logger) :
            base(name, deviceWidget, logger)
        {
        }

        public override void Initialize()
        {
            base.Initialize();

            // Without a controller or device, no groups, timer or event handler are set up.
            if (_WidgetController == null || _Device == null)
            {
                _Log.Error("TrendRecordMediator :: Initialize : WidgetController or Device is Null", uDPI.Log.LogType.File);
                return;
            }

            //Runtime only: the property grid and the tree also create this widget in other modes.
            if (_WidgetController.Widget != null && _WidgetController.Widget.Mode != uDPI.Common.OperationMode.Runtime)
                return;
            // Trends sharing a ReadGroup name end up in one group, in the order of
            // TrendDefinition.All, and are read with a single request.
            foreach (var trend in TrendDefinition.All)
            {
                ReadGroup group = _ReadGroups.Find((G) => G.Name == trend.ReadGroup);
                if (group == null)
                {
                    group = new ReadGroup { Name = trend.ReadGroup };
                    _ReadGroups.Add(group);
                }
                group.Trends.Add(trend);
            }

            _RecorderDevice = _Device;
            // Unsubscribed again in Dispose.
            _Device.OnlineStateChangedEvent += OnOnlineStateChanged;

            _RecordTimer = new System.Timers.Timer(TimerTickMilliseconds);
            // AutoReset keeps the timer firing every 250 ms until Dispose stops it.
            _RecordTimer.AutoReset = true;
            _RecordTimer.Elapsed += OnRecordTimerElapsed;
            _RecordTimer.Start();
        }

        protected override void Dispose(bool disposable)
        {
            // All cleanup here is skipped when called with false.
            if (disposable)
            {
                if (_RecordTimer != null)
                {
                    _RecordTimer.Stop();
                    _RecordTimer.Elapsed -= OnRecordTimerElapsed;
                    _RecordTimer.Dispose();
                    _RecordTimer = null;
                }

                if (_Device != null)
                    _Device.OnlineStateChangedEvent -= OnOnlineStateChanged;

                // Uses the same key that TrendRecorder.Get and TrendSettings.Get were called with,
                // before that key is cleared.
                TrendRecorder.RemoveAll(_RecorderDevice);
                TrendSettings.Remove(_RecorderDevice);
                _RecorderDevice = null;
            }
            base.Dispose(disposable);
        }

        private void OnOnlineStateChanged(bool state)
        {
            _IsOnline = state;
        }

        private void OnRecordTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (!_IsOnline || _WidgetController == null || _RecorderDevice == null)
                return;

            // Settings may be null; then every group counts as enabled and the interval is 2 s.
            TrendSettings settings = TrendSettings.Get(_RecorderDevice);
            // The pause flag is static, so a test window stops the sampling of every instance, not
            // just this device.
            if (TrendSettings.IsPausedForTest)
                return;

            DateTime now = DateTime.Now;
            foreach (ReadGroup group in _ReadGroups)
            {
                if (settings != null && !settings.IsReadGroupEnabled(group.Name))
                    continue;

                lock (_StateLock)
                {
                    // Example with a 2 s interval: a group read at t = 0 is skipped on every tick
                    // before t = 2 s.
                    if (now < group.NextReadTime)
                        continue;
                    // A read still in flight blocks a new one for up to ReadTimeoutSeconds; after
                    // that a new read is issued even though the old callback may still come.
                    if (group.IsReading && (now - group.ReadStartTime).TotalSeconds < ReadTimeoutSeconds)
                        continue;

                    int intervalSeconds = settings == null ? 2 : settings.IntervalSeconds;
                    // Marked inside the lock so that a concurrent tick sees the group as busy
                    // before the read starts.
                    group.IsReading = true;
                    group.ReadStartTime = now;
                    group.NextReadTime = now.AddSeconds(intervalSeconds);
                }
                // Issued outside the lock; the completion callback clears IsReading.
                ReadGroupValues(group);
            }
        }

        private void ReadGroupValues(ReadGroup group)
        {
            uDPI.DataTypes.DpiList<uDPI.DataTypes.ReadSpecifier> specifiers = new uDPI.DataTypes.DpiList<uDPI.DataTypes.ReadSpecifier>();
            foreach (TrendDefinition trend in group.Trends)
            {
                foreach (TrendSeries series in trend.Series)
                {
                    // Items shared by several trends in the group are requested only once.
                    if (specifiers.Find((R) => R.Name == series.ItemName) == null)
                        specifiers.Add(new uDPI.DataTypes.ReadSpecifier(series.ItemName));
                }
            }
            //Valve-state items are read together with the Command3 group.
            if (group.Name == "Command3")
            {
                foreach (string itemName in Command3SharedItems)
                {
                    if (specifiers.Find((R) => R.Name == itemName) == null)
                        specifiers.Add(new uDPI.DataTypes.ReadSpecifier(itemName));
                }
            }
            // Requested again on every read until TryStartRecorders stores it.
            if (_DeviceId == null)
                specifiers.Add(new uDPI.DataTypes.ReadSpecifier("Device_Id"));
            PressureUnitCode.AddUnitItems(specifiers);

            try
            {
                _WidgetController.ReadAsync(new uDPI.Common.OperationContext { OperationMode = uDPI.Common.OperationMode.Runtime },
                    specifiers,
                    (readResponse) =>
                    {
                        OnGroupReadCompleted(group, readResponse);
                    });
            }
            catch (Exception ex)
            {
                // If starting the read throws, no callback will come, so the in-flight flag is
                // cleared here.
                lock (_StateLock)
                {
                    group.IsReading = false;
                }
                _Log.Error("TrendRecordMediator :: ReadGroupValues : Read failed for " + group.Name + ". " + ex.Message, uDPI.Log.LogType.File);
            }
        }

        private void OnGroupReadCompleted(ReadGroup group, uDPI.DataTypes.DpiList<uDPI.DataTypes.ReadResult> readResponse)
        {
            try
            {
                // A null response or a disposed mediator drops the sample; the finally block still
                // clears IsReading.
                if (readResponse == null || _RecorderDevice == null)
                    return;

                //The recorders are started once the Device_Id has been read.
                if (_DeviceId == null && !TryStartRecorders(readResponse))
                    return;

                DateTime timestamp = DateTime.Now;
                bool readFailed = false;
                Dictionary<string, double> liveValues = new Dictionary<string, double>();
                foreach (TrendDefinition trend in group.Trends)
                {
                    // One slot per series, in series order; the loop stops at the first invalid
                    // slot.
                    double[] values = new double[trend.Series.Count];
                    bool allSlotsValid = true;
                    for (int i = 0; i < trend.Series.Count && allSlotsValid; i++)
                    {
                        string itemName = trend.Series[i].ItemName;
                        uDPI.DataTypes.ReadResult readResult = readResponse.Find((R) => R.Name.Equals(itemName));
                        //Every series has to read valid, otherwise the whole sample is skipped.
                        allSlotsValid = TryGetValue(readResult, out values[i]);
                        if (allSlotsValid)
                        {
                            // Only valid values are converted and published live, so a trend that
                            // fails midway still publishes its earlier series.
                            values[i] = PressureUnitCode.ToBar(readResponse, itemName, values[i]);
                            liveValues[itemName] = values[i];
                        }
                    }
                    if (!allSlotsValid)
                    {
                        // Only the failing trend is skipped; the other trends of the same group
                        // are still recorded.
                        readFailed = true;
                        continue;
                    }

                    TrendRecorder recorder = TrendRecorder.Get(_RecorderDevice, trend);
                    if (recorder != null)
                        recorder.Record(timestamp, values);
                }

                // The shared items are only published, never recorded; invalid ones are left out.
                if (group.Name == "Command3")
                {
                    foreach (string itemName in Command3SharedItems)
                    {
                        double value;
                        if (TryGetValue(readResponse.Find((R) => R.Name.Equals(itemName)), out value))
                            liveValues[itemName] = value;
                    }
                }
                // Published even when some trends failed, with the values that did read.
                LiveValues.Publish(_DeviceId, liveValues);

                // One error is logged per streak of failed reads; the first read with no failed
                // trend resets the flag.
                if (readFailed && !group.IsFailureLogged)
                {
                    group.IsFailureLogged = true;
                    _Log.Error("TrendRecordMediator :: OnGroupReadCompleted : " + group.Name + " read failed. Trend samples are skipped until the read succeeds.", uDPI.Log.LogType.File);
                }
                else if (!readFailed)
                {
                    group.IsFailureLogged = false;
                }
            }
            catch (Exception ex)
            {
                _Log.Error("TrendRecordMediator :: OnGroupReadCompleted : " + ex.Message, uDPI.Log.LogType.File);
            }
            finally
            {
                lock (_StateLock)
                {
                    // Always cleared, including when the callback returns early or throws.
                    group.IsReading = false;
                }
            }
        }

        private bool TryStartRecorders(uDPI.DataTypes.DpiList<uDPI.DataTypes.ReadResult> readResponse)
        {
            lock (_StateLock)
            {
                // Checked again under the lock, so two callbacks that both saw null start the
                // recorders only once.
                if (_DeviceId != null)
                    return true;

                uDPI.DataTypes.ReadResult deviceIdResult = readResponse.Find((R) => R.Name.Equals("Device_Id"));
                if (deviceIdResult == null || deviceIdResult.IsStatusBad() || deviceIdResult.GetValue() == null)
                    return false;

                _DeviceId = deviceIdResult.GetValue().ToString();
                // Starts the recorders of every defined trend, not only those of this group.
                foreach (TrendDefinition trend in TrendDefinition.All)
                {
                    TrendRecorder recorder = TrendRecorder.Get(_RecorderDevice, trend);
                    if (recorder != null)
                        recorder.Start(_DeviceId, _Log);
                }
                return true;
            }
        }

        private static bool TryGetValue(uDPI.DataTypes.ReadResult result, out double value)
        {
            value = 0.0;
            // Parses in the current culture; a null or bad-status result or unparsable text
            // returns false with value 0.
            return result != null && !result.IsStatusBad() && result.GetValue() != null &&
                   double.TryParse(result.GetValue().ToString(), out value);
        }

        /// <summary>
        /// Published as live values with the Command3 group; these items are not part of any trend.
        /// </summary>
        private static readonly string[] Command3SharedItems = { "TVvalveValue", "PVLoopcurrent" };

        private class ReadGroup
        {
            public string Name;
            public List<TrendDefinition> Trends = new List<TrendDefinition>();
            /// <summary>
            /// MinValue makes every group due on the first tick.
            /// </summary>
            public DateTime NextReadTime = DateTime.MinValue;
            public bool IsReading;
            /// <summary>
            /// Meaningful only while IsReading is set; compared against ReadTimeoutSeconds.
            /// </summary>
            public DateTime ReadStartTime;
            public bool IsFailureLogged;
        }

        string uDPI.UI.IWidgetMediator.Name
        {
            get { return base.Name; }
        }

        void System.IDisposable.Dispose()
        {
            base.Dispose();
        }
    }
}
