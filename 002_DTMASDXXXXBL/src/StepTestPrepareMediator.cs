/*
 * In runtime mode, trend recording is paused and StepTestLoopMode is asked to disable the loop
 * current mode. Once that succeeds, the valve is driven by writing a fixed loop current that
 * matches the window's start position. The start position item is chosen from the widget's name
 * prefix and converted to mA by GetStartCurrent. While the item is not available yet the lookup is
 * retried on a timer; a per-widget fallback current is used when there is no item or no usable
 * value. Later edits to a start position item move the valve again unless a step test session is
 * running or the loop mode is not reported as disabled. MoveTo skips a write equal to
 * StepTestLoopMode.FixedCurrent and records the written current there, or NaN when the write
 * fails.
 */
using System;
using System.Windows.Threading;
using DeviceASDXXXX.Controls;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// Prepares the step test, trace, errorband, drive signal and resolution windows:
    /// the trend recording is paused, the Loop Current Mode is disabled and the valve
    /// is moved to the start position of the window, and again whenever that start
    /// position changes while the window is open.
    /// </summary>
    public class StepTestPrepareMediator : uDPI.UI.Mediators.WidgetMediatorBase, uDPI.UI.IWidgetMediator, System.IDisposable
    {
        /// <summary>
        /// Set only when Initialize ran in runtime mode; it stops pending retries and edit
        /// reactions after Dispose and guards the cleanup there.
        /// </summary>
        private bool _IsPaused;
        /// <summary>
        /// Captured in Initialize so that retries, timers and the warning box all run on that
        /// thread.
        /// </summary>
        private System.Windows.Threading.Dispatcher _UiDispatcher;

        //Start attempts while the start position item is not available yet.
        private const int MaxStartPositionAttempts = 20;

        /// <summary>
        /// Indexed by the LST_StartPosition enumeration value: index 0 gives 4.0 mA and 1 gives 5.6
        /// mA; any other index yields NaN.
        /// </summary>
        private static readonly float[] LargeStepStartCurrents = { 4.0f, 5.6f };
        /// <summary>
        /// For SST_StartPosition and any other enumeration reaching GetStartCurrent: indexes 0, 1
        /// and 2 give 8, 12 and 16 mA.
        /// </summary>
        private static readonly float[] SmallStepStartCurrents = { 8.0f, 12.0f, 16.0f };
        /// <summary>
        /// Used when no dispatcher exists, and as the fallback for windows that are not errorband,
        /// drive signal or resolution windows.
        /// </summary>
        private const float InitialCurrent = 4.0f;

        //Fallback for the errorband and drive signal widgets
        private const float DebFallbackCurrent = 5.6f;

        //Fallback for the resolution widget
        private const float ResolutionFallbackCurrent = 12.0f;

        /// <summary>
        /// Written by MoveTo and matched by name in the write response.
        /// </summary>
        private const string LoopCurrentItemName = "loopCurrent";

        public StepTestPrepareMediator(string name, uDPI.UI.IWidgetController deviceWidget, uDPI.Log.ILogger logger) :
            base(name, deviceWidget, logger)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            //Runtime only: the property grid and the tree also create this widget.
            if (_WidgetController == null || (_WidgetController.Widget != null && _WidgetController.Widget.Mode != uDPI.Common.OperationMode.Runtime))
                return;

            _UiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            TrendSettings.PauseForTest();
            _IsPaused = true;

            // The valve moves only after the loop mode reports disabled; on failure a warning box
            // is shown and the valve stays where it is.
            StepTestLoopMode.Disable(_WidgetController, _Log, (bool isDisabled) =>
            {
                if (!isDisabled)
                {
                    _Log.Error("StepTestPrepareMediator :: Initialize : Failed to disable the Loop Current Mode (Command 6)", uDPI.Log.LogType.File);
                    ShowWarning("steptest_loop_mode_error_label");
                    return;
                }
                MoveToWidgetStart(0);
            });
        }

        /// <summary>
        /// Moves the valve to the start position of the widget. When the start position
        /// item is not available yet, the move is retried shortly after.
        /// </summary>
        private void MoveToWidgetStart(int attempt)
        {
            // Without a dispatcher the start item is never consulted and the valve goes straight
            // to 4 mA.
            if (_UiDispatcher == null)
            {
                MoveTo(InitialCurrent, "Initialize");
                return;
            }

            // ApplicationIdle priority lets the window finish building its items before the start
            // position is looked up.
            _UiDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new System.Action(() =>
            {
                if (!_IsPaused)
                    return;
                string startPositionItem = GetStartPositionItemName();
                uDPI.Data.IDataItem startPositionDataItem = startPositionItem == null ? null : FindItem(startPositionItem);
                // Retries only while the widget has a start position item name but the item cannot
                // be found yet. That allows up to 20 retries, 200 ms apart (at least about 4 s),
                // before falling back. A widget whose name matches no prefix gets its fallback at
                // once, without retrying.
                if (startPositionItem != null && startPositionDataItem == null && attempt < MaxStartPositionAttempts)
                {
                    System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.ApplicationIdle, _UiDispatcher);
                    timer.Interval = TimeSpan.FromMilliseconds(200);
                    // Each timer is stopped in its first tick, so it fires once and every retry
                    // creates a new timer.
                    timer.Tick += (s, e) => { timer.Stop(); MoveToWidgetStart(attempt + 1); };
                    timer.Start();
                    return;
                }
                // For an item that exists, GetStartCurrent converts its value, e.g. Start_Position
                // 50 gives 4 + 8 = 12 mA. An unusable value gives NaN, which is logged and then
                // replaced by the fallback below.
                float widgetStartCurrent = startPositionDataItem == null ? GetFallbackCurrent() : GetStartCurrent(startPositionDataItem);
                _Log.Info(string.Format("StepTestPrepareMediator :: GetWidgetStartCurrent : widget {0} : {1} = {2} -> {3} mA (attempt {4})",
                    GetWidgetName(),
                    startPositionItem ?? "(no start position)",
                    startPositionDataItem == null ? "-" : Convert.ToString(startPositionDataItem.Value),
                    widgetStartCurrent,
                    attempt), uDPI.Log.LogType.File);
                MoveTo(float.IsNaN(widgetStartCurrent) ? GetFallbackCurrent() : widgetStartCurrent, "Initialize");
            }));
        }

        private string GetStartPositionItemName()
        {
            // Prefixes are checked in this order, ignoring case, and the first match wins; e.g.
            // "SmallStepTest" maps to SST_StartPosition.
            string widgetName = GetWidgetName();
            if (widgetName.StartsWith("LargeStep", StringComparison.OrdinalIgnoreCase))
                return "LST_StartPosition";
            if (widgetName.StartsWith("SmallStep", StringComparison.OrdinalIgnoreCase))
                return "SST_StartPosition";
            if (widgetName.StartsWith("Trace", StringComparison.OrdinalIgnoreCase))
                return "Start_Position";
            if (IsDebWidget(widgetName))
                return "DEB_Start_Position";
            if (IsDriveWidget(widgetName))
                return "Drive_Start_Position";
            if (IsResolutionWidget(widgetName))
                return "Resolution_Center";
            return null;
        }

        private uDPI.Data.IDataItem FindItem(string name)
        {
            // Any exception from the lookup is treated like a missing item, so the caller retries
            // or falls back.
            try { return _WidgetController.GetItem(name); }
            catch (Exception) { return null; }
        }

        public override void OnPostEditAction(object sender, uDPI.Data.DataItemEventArgs eventArgs)
        {
            // Reacts only to edits of one of the six start position items while this window holds
            // the pause.
            if (!_IsPaused || eventArgs == null || eventArgs.Item == null || !IsStartPositionItem(eventArgs.Item.Name))
                return;
            StepTestSession session = StepTestSession.Get(_Device);
            // No move while a session runs, or while StepTestLoopMode does not report the loop
            // mode as disabled; the first move comes from the Disable callback instead.
            if ((session != null && session.IsRunning) || !StepTestLoopMode.IsDisabled)
                return;
            float startCurrent = GetStartCurrent(eventArgs.Item);
            // An out-of-range or unparsable value leaves the valve where it is.
            if (float.IsNaN(startCurrent))
                return;
            _Log.Info(string.Format("StepTestPrepareMediator :: OnPostEditAction : {0} = {1}", eventArgs.Item.Name, eventArgs.Item.Value), uDPI.Log.LogType.File);
            MoveTo(startCurrent, "OnPostEditAction");
        }

        protected override void Dispose(bool disposable)
        {
            if (_IsPaused)
            {
                // Cleared first so a second Dispose call does not stop, restore or resume again.
                _IsPaused = false;
                //A running automated test is stopped before the loop mode is restored.
                if (FirmwareTestCommands.IsRunning)
                    FirmwareTestCommands.RequestStop(_WidgetController, _Log);
                StepTestLoopMode.Restore(_WidgetController, _Log);
                TrendSettings.ResumeForTest();
            }
            base.Dispose(disposable);
        }

        private void MoveTo(float current, string caller)
        {
            // Exact float comparison with the last written current. After a failed write it holds
            // NaN, which equals nothing, so the next call always writes.
            if (StepTestLoopMode.FixedCurrent == current)
                return;

            uDPI.DataTypes.DpiList<uDPI.DataTypes.WriteSpecifier> writeSpecifiers = new uDPI.DataTypes.DpiList<uDPI.DataTypes.WriteSpecifier>();
            writeSpecifiers.Add(new uDPI.DataTypes.WriteSpecifier(LoopCurrentItemName, new uDPI.DataTypes.DataValues.FloatValue(current)));

            _WidgetController.WriteAsync(new uDPI.Common.OperationContext { OperationMode = uDPI.Common.OperationMode.Runtime },
                writeSpecifiers,
                (writeResponse) =>
                {
                    uDPI.DataTypes.WriteResult writeResult = writeResponse == null ? null : writeResponse.Find((W) => W.Name.Equals(LoopCurrentItemName));
                    // Success needs a result named loopCurrent with a status that is not bad; a
                    // null response counts as failure.
                    bool isValid = writeResult != null && !writeResult.IsStatusBad();
                    // Shared static state that the next MoveTo call compares against, whichever
                    // window makes it.
                    StepTestLoopMode.FixedCurrent = isValid ? current : float.NaN;
                    if (isValid)
                    {
                        _Log.Info(string.Format("StepTestPrepareMediator :: {0} : Valve moved to the start position ({1} mA)", caller, current), uDPI.Log.LogType.File);
                    }
                    else
                    {
                        _Log.Error(string.Format("StepTestPrepareMediator :: {0} : Failed to write {1} mA (Command 40)", caller, current), uDPI.Log.LogType.File);
                    }
                });
        }

        /// <summary>
        /// Widget variant running the errorband/hysteresis test.
        /// </summary>
        private static bool IsDebWidget(string widgetName)
        {
            // Matches names starting with "Deb" or containing "DynamicErrorBand" anywhere.
            return widgetName.StartsWith("Deb", StringComparison.OrdinalIgnoreCase) ||
                widgetName.IndexOf("DynamicErrorBand", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsDriveWidget(string widgetName)
        {
            return widgetName.StartsWith("DriveSignal", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsResolutionWidget(string widgetName)
        {
            return widgetName.StartsWith("Resolution", StringComparison.OrdinalIgnoreCase);
        }

        private float GetFallbackCurrent()
        {
            string widgetName = GetWidgetName();
            // Errorband and drive signal windows fall back to 5.6 mA, resolution windows to 12 mA,
            // and every other window to 4 mA.
            if (IsDebWidget(widgetName) || IsDriveWidget(widgetName))
                return DebFallbackCurrent;
            if (IsResolutionWidget(widgetName))
                return ResolutionFallbackCurrent;
            return InitialCurrent;
        }

        /// <summary>
        /// Name of the widget: its ToString(), or the widget name when that only
        /// yields a type name.
        /// </summary>
        private string GetWidgetName()
        {
            // With no widget the name is empty, which matches no prefix, so
            // GetStartPositionItemName returns null.
            if (_WidgetController.Widget == null)
                return string.Empty;
            string name = _WidgetController.Widget.ToString();
            // A ToString that is empty or yields a type name (starting with "System." or
            // "DeviceASDXXXX.") is replaced by the widget's Name; a null Name becomes empty.
            if (string.IsNullOrEmpty(name) || name.StartsWith("System.", StringComparison.Ordinal) || name.StartsWith("DeviceASDXXXX.", StringComparison.Ordinal))
                name = _WidgetController.Widget.Name;
            return name ?? string.Empty;
        }

        private static bool IsStartPositionItem(string name)
        {
            // These are the same six names GetStartPositionItemName can return; an edit to any of
            // them, not only this window's own, counts.
            return name == "LST_StartPosition" || name == "SST_StartPosition" || name == "Start_Position" ||
                name == "DEB_Start_Position" || name == "Drive_Start_Position" || name == "Resolution_Center";
        }

        /// <summary>
        /// Start_Position, DEB_Start_Position, Drive_Start_Position and Resolution_Center
        /// are percentages mapped onto 4..20 mA. LST_StartPosition and SST_StartPosition
        /// are enumerations whose index selects the start current.
        /// </summary>
        private static float GetStartCurrent(uDPI.Data.IDataItem item)
        {
            // Percentage items accept 0 to 100 inclusive, parsed in the current culture. The value
            // is mapped linearly onto 4 to 20 mA and rounded to three decimals, e.g. 25 % gives 8
            // mA and 33.3 % gives 9.328 mA.
            if (item.Name == "Start_Position" || item.Name == "DEB_Start_Position" || item.Name == "Drive_Start_Position" || item.Name == "Resolution_Center")
            {
                double percent;
                if (item.Value == null || !double.TryParse(Convert.ToString(item.Value), out percent) || percent < 0 || percent > 100)
                    return float.NaN;
                return (float)Math.Round(4.0 + (percent * 16.0 / 100.0), 3);
            }

            // Any other item must be an EnumDataItem whose current definition Value parses as an
            // integer index.
            DeviceASDXXXX.Controls.EnumDataItem enumItem = item as DeviceASDXXXX.Controls.EnumDataItem;
            if (enumItem == null || enumItem.CurrentEnumDataValue == null || enumItem.CurrentEnumDataValue.EnumItemDefinition == null || enumItem.CurrentEnumDataValue.EnumItemDefinition.Value == null)
                return float.NaN;
            int index;
            if (!int.TryParse(Convert.ToString(enumItem.CurrentEnumDataValue.EnumItemDefinition.Value), out index))
                return float.NaN;
            // Only LST_StartPosition uses the large step table; every other name reaching here
            // uses the small step table.
            float[] starts = item.Name == "LST_StartPosition" ? LargeStepStartCurrents : SmallStepStartCurrents;
            return index >= 0 && index < starts.Length ? starts[index] : float.NaN;
        }

        private void ShowWarning(string key)
        {
            // Nothing is shown when the device or its resources are unavailable.
            if (_Device == null || _Device.ResourceProvider == null)
                return;

            string message = _Device.ResourceProvider.GetString(key);
            string caption = _Device.ResourceProvider.GetString("res_Warning");
            System.Action show = () => System.Windows.MessageBox.Show(message, caption, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
            // Marshalled to the captured dispatcher when called from another thread, such as the
            // loop mode callback.
            if (_UiDispatcher != null && !_UiDispatcher.CheckAccess())
                _UiDispatcher.BeginInvoke(show);
            else
                show();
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
