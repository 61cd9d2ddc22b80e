/*
 * Once the window's mediator initializes in runtime mode, trend recording is paused through
 * TrendSettings. Three device parameters are then read asynchronously and written into the
 * window's items, with the step command reformatted to one decimal. The read callback may arrive
 * on another thread, so the item update is marshalled to the dispatcher captured in Initialize.
 * The _IsPaused flag is shared by Initialize, the callback and Dispose: after Dispose clears it, a
 * late callback leaves the window untouched. Dispose undoes the pause only when Initialize took
 * it, stopping a running firmware test and restoring the loop mode before resuming.
 */
using System;
using System.Globalization;
using DeviceASDXXXX.Controls;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// Pauses the trend recording while the PST window is open and copies the step
    /// command, ramp and response time from the Detailed Setup into the window.
    /// </summary>
    public class PstPrepareMediator : uDPI.UI.Mediators.WidgetMediatorBase, uDPI.UI.IWidgetMediator, System.IDisposable
    {
        /// <summary>
        /// Set only when Initialize ran in runtime mode. It gates both the late read callback and
        /// the cleanup in Dispose, so a widget created by the property grid or tree never resumes a
        /// pause it did not take.
        /// </summary>
        private bool _IsPaused;
        private System.Windows.Threading.Dispatcher _UiDispatcher;

        public PstPrepareMediator(string name, uDPI.UI.IWidgetController deviceWidget, uDPI.Log.ILogger logger) :
            base(name, deviceWidget, logger)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            //Runtime only: the property grid and the tree also create this widget.
            if (_WidgetController == null || (_WidgetController.Widget != null && _WidgetController.Widget.Mode != uDPI.Common.OperationMode.Runtime))
                return;

            // Captured on the thread that runs Initialize; the read callback compares against it
            // with CheckAccess to decide whether to marshal.
            _UiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            // Paired with ResumeForTest in Dispose; _IsPaused records that this instance holds one
            // pause.
            TrendSettings.PauseForTest();
            _IsPaused = true;

            CopyDetailedSetupValues();
        }

        protected override void Dispose(bool disposable)
        {
            // Cleared first so a second Dispose call does not stop, restore or resume again.
            if (_IsPaused)
            {
                _IsPaused = false;
                //A running automated test is stopped before the loop mode is restored.
                if (FirmwareTestCommands.IsRunning)
                    FirmwareTestCommands.RequestStop(_WidgetController, _Log);
                StepTestLoopMode.Restore(_WidgetController, _Log);
                TrendSettings.ResumeForTest();
            }
            base.Dispose(disposable);
        }

        /// <summary>
        /// Reads privitec_pst_cmd (step command), privitec_pst_ramp (ramp time) and
        /// privitec_pst_response_time (response time) and copies them into the window.
        /// </summary>
        private void CopyDetailedSetupValues()
        {
            // All three items go into one read; the callback picks each result by name, so their
            // order in this list does not matter.
            uDPI.DataTypes.DpiList<uDPI.DataTypes.ReadSpecifier> specifiers = new uDPI.DataTypes.DpiList<uDPI.DataTypes.ReadSpecifier>();
            specifiers.Add(new uDPI.DataTypes.ReadSpecifier("privitec_pst_cmd"));
            specifiers.Add(new uDPI.DataTypes.ReadSpecifier("privitec_pst_ramp"));
            specifiers.Add(new uDPI.DataTypes.ReadSpecifier("privitec_pst_response_time"));

            _WidgetController.ReadAsync(new uDPI.Common.OperationContext { OperationMode = uDPI.Common.OperationMode.Runtime },
                specifiers,
                (readResponse) =>
                {
                    // GetValue yields null for a missing, bad-status or null result, so each of
                    // the three can fail on its own.
                    string commandSet = GetValue(readResponse, "privitec_pst_cmd");
                    string ramp = GetValue(readResponse, "privitec_pst_ramp");
                    string response = GetValue(readResponse, "privitec_pst_response_time");
                    Action update = () =>
                    {
                        try
                        {
                            // The window may have been closed between the read and this callback;
                            // Dispose clears the flag, so nothing is written into a disposed
                            // widget.
                            if (!_IsPaused)
                                return;
                            double commandValue;
                            // Parsed in the current culture and rewritten with one decimal, e.g.
                            // "12.345" becomes "12.3". If parsing fails, the command item keeps
                            // its old value while ramp and response are still copied as trimmed
                            // text.
                            if (commandSet != null && double.TryParse(commandSet, NumberStyles.Float, CultureInfo.CurrentCulture, out commandValue))
                                SetItemValue("PST_Test_Cmd", commandValue.ToString("0.0", CultureInfo.CurrentCulture));
                            if (ramp != null)
                                SetItemValue("PST_Test_Ramp", ramp);
                            if (response != null)
                                SetItemValue("PST_Test_ResponseTime", response);
                            // The log shows both the text that was read and what the window items
                            // hold afterwards, with "-" for a value that could not be read.
                            _Log.Info(string.Format("PstPrepareMediator :: CopyDetailedSetupValues : Command set {0}, ramp {1}, response {2} -> window {3} / {4} / {5}",
                                commandSet ?? "-", ramp ?? "-", response ?? "-",
                                GetItemValue("PST_Test_Cmd"), GetItemValue("PST_Test_Ramp"), GetItemValue("PST_Test_ResponseTime")), uDPI.Log.LogType.File);
                            DeviceASDXXXX.Controls.StepResponseChart chart = _WidgetController.GetControl("PSTChart") as DeviceASDXXXX.Controls.StepResponseChart;
                            // The success text needs only that all three reads returned a value; a
                            // command that was read but did not parse still counts as read here.
                            if (chart != null)
                                chart.ShowInfo(commandSet != null && ramp != null && response != null ?
                                    GetText("pst_copied_label", "PST parameters read from the Detailed Setup of the device.") :
                                    GetText("pst_copy_error_label", "The PST parameters of the Detailed Setup could not be read. Check the values before the start."));
                        }
                        catch (Exception ex)
                        {
                            _Log.Error("PstPrepareMediator :: CopyDetailedSetupValues : " + ex.Message, uDPI.Log.LogType.File);
                        }
                    };
                    // With no captured dispatcher, or when the callback already runs on its
                    // thread, the update runs inline.
                    if (_UiDispatcher != null && !_UiDispatcher.CheckAccess())
                        _UiDispatcher.BeginInvoke(update);
                    else
                        update();
                });
        }

        private void SetItemValue(string name, string value)
        {
            // A missing window item is logged as a warning and skipped, so one absent item does
            // not stop the other copies.
            uDPI.Data.IDataItem item = _WidgetController.GetItem(name);
            if (item == null)
            {
                _Log.Warning("PstPrepareMediator :: SetItemValue : Item not found : " + name, uDPI.Log.LogType.File);
                return;
            }
            item.SetValue(value);
        }

        /// <summary>
        /// Value of a window item for the log ('(none)' when the item is not found).
        /// </summary>
        private string GetItemValue(string name)
        {
            uDPI.Data.IDataItem item = _WidgetController.GetItem(name);
            // Distinguishes a missing item "(none)" from an item that exists but has no value
            // "(null)".
            return item == null ? "(none)" : (item.Value == null ? "(null)" : item.Value.ToString());
        }

        /// <summary>
        /// Resource text, or the default text when the resource is missing.
        /// </summary>
        private string GetText(string key, string defaultText)
        {
            string text = _Device == null || _Device.ResourceProvider == null ? null : _Device.ResourceProvider.GetString(key);
            // A lookup that returns nothing or echoes the key itself is treated as missing, so the
            // English default text is shown.
            return string.IsNullOrEmpty(text) || text == key ? defaultText : text;
        }

        private static string GetValue(uDPI.DataTypes.DpiList<uDPI.DataTypes.ReadResult> readResponse, string name)
        {
            // A null response gives null; names are compared with Equals, so the case must match
            // exactly. A usable value is returned trimmed.
            uDPI.DataTypes.ReadResult result = readResponse == null ? null : readResponse.Find((R) => R.Name.Equals(name));
            return result == null || result.IsStatusBad() || result.GetValue() == null ? null : result.GetValue().ToString().Trim();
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
