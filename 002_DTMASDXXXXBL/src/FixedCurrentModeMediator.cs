/*
 * Switches the device between loop current mode and a fixed output current in response to edits of
 * the "current_mode" and "fixed_current_value" items, asking the user to confirm before entering
 * fixed mode. Entering writes loop current mode 0 through LoopCurrentModeWriter and, once that
 * succeeds, writes the value to "loopCurrent". Leaving writes 0 to "loopCurrent" and then mode 1.
 * The active flag and the last written current live in FixedCurrentModeState keyed by the device,
 * so they are shared with FixedCurrentModeSafetyMediator. RestoreState copies them back into the
 * widget on activation and whenever a change is refused or ignored.
 */
using DeviceASDXXXX.Controls;
using System;
using System.Globalization;
using System.Windows;
using uDPI.Common;
using uDPI.Data;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.Delegates;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Mediators;

namespace DTMASDXXXX.BL
{
    public class FixedCurrentModeMediator : WidgetMediatorBase, IWidgetMediator, IDisposable
    {
        /// <summary>
        /// Accepted fixed current range in mA, inclusive at both ends and checked in
        /// TryGetFixedCurrent; a value outside it is refused with a message and nothing is written.
        /// </summary>
        private const float MinFixedCurrent = 3.8f;
        private const float MaxFixedCurrent = 20.5f;

        /// <summary>
        /// Text values of the "current_mode" item: "1" selects fixed current and "0" selects loop
        /// current.
        /// </summary>
        private const string LoopCurrentModeValue = "0";
        private const string FixedCurrentModeValue = "1";
        /// <summary>
        /// Byte values written to the device's loop_current_mode: entering fixed mode writes
        /// LoopCurrentDisabled and leaving writes LoopCurrentEnabled.
        /// </summary>
        private const byte LoopCurrentDisabled = 0;
        private const byte LoopCurrentEnabled = 1;

        /// <summary>
        /// Set only while RestoreState runs; OnPostEditAction returns early while it is set, and
        /// RestoreState does not nest.
        /// </summary>
        private bool _IsRestoring;
        /// <summary>
        /// Backed by the static FixedCurrentModeState keyed by _Device rather than by a field, so
        /// the safety mediator reads and clears the same flag, and a new mediator for the same
        /// device finds it still set.
        /// </summary>
        private bool _isFixedModeActive
        {
            get { return FixedCurrentModeState.IsActive(_Device); }
            set { FixedCurrentModeState.SetActive(_Device, value); }
        }
        /// <summary>
        /// Edits reported within this span after activation are not acted on, and OnPostEditAction
        /// re-applies the stored state instead. While _RestoreUntil is MinValue the check never
        /// matches, so no window exists before the first activation.
        /// </summary>
        private static readonly TimeSpan RestoreWindow = TimeSpan.FromSeconds(2);
        private DateTime _RestoreUntil = DateTime.MinValue;

        public FixedCurrentModeMediator(string name, IWidgetController deviceWidget, ILogger logger)
            : base(name, deviceWidget, logger)
        {
        }

        string IWidgetMediator.Name
        {
            get { return base.Name; }
        }

        /// <summary>
        /// Starts the window first and then copies the shared state into the widget, so the
        /// controls show the device's current mode when opened.
        /// </summary>
        public override void OnWidgetActivate()
        {
            base.OnWidgetActivate();
            _RestoreUntil = DateTime.Now + RestoreWindow;
            RestoreState();
        }

        /// <summary>
        /// Returns early when the controller is missing, the event is empty, a restore is running,
        /// the item is unrelated or the post-activation window is open. It then handles either a
        /// mode change (confirm, enable input, enter or exit) or a value change (refresh the
        /// percent text, write if fixed mode is selected).
        /// </summary>
        public override void OnPostEditAction(object sender, uDPI.Data.DataItemEventArgs eventArgs)
        {
            if (_WidgetController == null)
            {
                _Log.Error("FixedCurrentModeMediator :: OnPostEditAction : WidgetController is Null");
                return;
            }

            if (eventArgs == null || eventArgs.Item == null)
            {
                return;
            }

            if (_IsRestoring)
            {
                return;
            }

            if (eventArgs.Item.Name != "current_mode"
                && eventArgs.Item.Name != "fixed_current_value")
            {
                return;
            }

            _Log.Info(string.Format("FixedCurrentModeMediator :: OnPostEditAction : {0} = {1} (Fixed Current Mode active : {2})",
                eventArgs.Item.Name, eventArgs.Item.Value, _isFixedModeActive));

            // Inside the window started by OnWidgetActivate, the edit is reverted to the stored
            // state instead of being written to the device.
            if (DateTime.Now < _RestoreUntil)
            {
                _Log.Info("FixedCurrentModeMediator :: OnPostEditAction : Ignored while the widget is opened");
                RestoreState();
                return;
            }

            if (eventArgs.Item.Name == "current_mode")
            {
                if (IsFixedCurrentModeSelected())
                {
                    // Confirmation is asked only on the switch into fixed mode; if the mode is
                    // already active, reselecting fixed just re-enables the input.
                    if (!_isFixedModeActive)
                    {
                        // Answering No leaves the device untouched, and RestoreState puts the
                        // selection back to the stored mode.
                        if (!ConfirmFixedCurrentMode())
                        {
                            RestoreState();
                            return;
                        }

                        SetFixedCurrentInputEnabled(true);
                        EnterFixedMode();
                    }
                    else
                    {
                        SetFixedCurrentInputEnabled(true);
                    }
                }
                else
                {
                    // ExitFixedMode does nothing unless fixed mode is active, so choosing loop
                    // mode while already in it only disables the input.
                    SetFixedCurrentInputEnabled(false);
                    ExitFixedMode();
                }
            }
            else
            {
                // Refreshes the percent shown next to the value even when nothing is written.
                UpdateFixedCurrentUnitText();

                // A new value goes to EnterFixedMode, which skips the write when it is within
                // 0.0005 mA of the stored current. If fixed mode is not yet active, this path
                // enters it without the confirmation dialog.
                if (IsFixedCurrentModeSelected())
                {
                    EnterFixedMode();
                }
                else
                {
                    SetFixedCurrentInputEnabled(false);
                }
            }
        }

        /// <summary>
        /// Copies the stored current (only while fixed mode is active and a value is stored), the
        /// mode selection with the matching input state, and the percent text into the widget. The
        /// flag is cleared in finally, so an exception does not leave later edits ignored.
        /// </summary>
        private void RestoreState()
        {
            if (_WidgetController == null || _IsRestoring)
            {
                return;
            }

            _IsRestoring = true;
            try
            {
                float fixedCurrent;
                if (_isFixedModeActive && FixedCurrentModeState.TryGetFixedCurrent(_Device, out fixedCurrent))
                {
                    IDataItem fixedCurrentItem = _WidgetController.GetItem("fixed_current_value");
                    if (fixedCurrentItem != null)
                    {
                        fixedCurrentItem.SetValue(fixedCurrent.ToString(CultureInfo.CurrentCulture));
                    }
                }

                SetCurrentModeSelection(_isFixedModeActive ? FixedCurrentModeValue : LoopCurrentModeValue);
                UpdateFixedCurrentUnitText();
            }
            finally
            {
                _IsRestoring = false;
            }
        }

        /// <summary>
        /// True only when the "current_mode" item exists and its value's text is exactly "1"; a
        /// null value counts as loop mode.
        /// </summary>
        private bool IsFixedCurrentModeSelected()
        {
            IDataItem currentMode = _WidgetController.GetItem("current_mode");
            return currentMode != null && currentMode.Value != null && currentMode.Value.ToString() == FixedCurrentModeValue;
        }

        /// <summary>
        /// Keeps the input's enabled state in step with the selection: the input is enabled only
        /// when the value is "1".
        /// </summary>
        private void SetCurrentModeSelection(string currentModeValue)
        {
            if (_WidgetController == null)
            {
                return;
            }

            IDataItem currentMode = _WidgetController.GetItem("current_mode");
            if (currentMode != null)
            {
                currentMode.SetValue(currentModeValue);
            }

            SetFixedCurrentInputEnabled(currentModeValue == FixedCurrentModeValue);
        }

        /// <summary>
        /// Shows the value as a share of the 4 to 20 mA span. For example, 12 mA gives (12 - 4) /
        /// 16 * 100, shown as "mA (50.0%)", and 20.5 mA gives "mA (103.1%)". The text is left
        /// unchanged when the control, the item or a parseable value is missing.
        /// </summary>
        private void UpdateFixedCurrentUnitText()
        {
            DataControl ctrl = (_WidgetController == null ? null : _WidgetController.GetControl("fixed_current_value")) as DataControl;
            IDataItem fixedCurrentItem = (_WidgetController == null ? null : _WidgetController.GetItem("fixed_current_value"));

            if (ctrl == null || fixedCurrentItem == null || fixedCurrentItem.Value == null)
            {
                return;
            }

            float fixedCurrent;
            // The invariant parse goes first, so "12.5" works under any culture; the
            // current-culture parse then accepts text such as "12,5", which RestoreState writes
            // under a comma-decimal culture.
            if (!float.TryParse(fixedCurrentItem.Value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out fixedCurrent)
                && !float.TryParse(fixedCurrentItem.Value.ToString(), out fixedCurrent))
            {
                return;
            }

            double valvePosition = (fixedCurrent - 4.0) / (20.0 - 4.0) * 100.0;
            ctrl.SetUnitText(string.Format(CultureInfo.InvariantCulture, "mA ({0:0.0}%)", valvePosition));
        }

        /// <summary>
        /// Enables or disables the fixed current input; a missing control is logged and the call
        /// returns without throwing.
        /// </summary>
        private void SetFixedCurrentInputEnabled(bool isEnabled)
        {
            IControl ctrl = _WidgetController.GetControl("fixed_current_value");
            if (ctrl == null)
            {
                _Log.Error("FixedCurrentModeMediator :: SetFixedCurrentInputEnabled : Fixed current control is Null");
                return;
            }

            ctrl.Enabled = isEnabled;
        }

        /// <summary>
        /// Stops if validation fails. When fixed mode is already active, it writes only
        /// "loopCurrent", and skips even that if the value is within 0.0005 mA of the stored one.
        /// Otherwise it disables loop current mode first and writes the current only after that
        /// write succeeds; on failure it reverts the selection to loop mode and shows the response
        /// code.
        /// </summary>
        private void EnterFixedMode()
        {
            float fixedCurrent;
            if (!TryGetFixedCurrent(out fixedCurrent))
            {
                return;
            }

            if (_isFixedModeActive)
            {
                float preferredFixedCurrent;
                if (FixedCurrentModeState.TryGetFixedCurrent(_Device, out preferredFixedCurrent)
                    && Math.Abs(preferredFixedCurrent - fixedCurrent) < 0.0005f)
                {
                    return;
                }

                WriteLoopCurrent(fixedCurrent, true);
                return;
            }

            WriteLoopCurrentMode(LoopCurrentDisabled, delegate (bool isSuccess, string responseCode)
            {
                if (!isSuccess)
                {
                    SetCurrentModeSelection(LoopCurrentModeValue);
                    ShowMessage(string.Format(GetString("loop_current_mode_write_failed", "Failed to change the Loop Current Mode. (Response code : {0})"), responseCode));
                    return;
                }

                WriteLoopCurrent(fixedCurrent, true);
            });
        }

        /// <summary>
        /// Clears the shared flag before any write, so a repeated call here or in the safety
        /// mediator returns early. It then issues the 0 mA write and the mode-enabled write without
        /// waiting for the first to finish; a failed current write is only logged.
        /// </summary>
        private void ExitFixedMode()
        {
            if (_WidgetController == null || !_isFixedModeActive)
            {
                return;
            }

            _isFixedModeActive = false;

            WriteLoopCurrent(0f, false);
            WriteLoopCurrentMode(LoopCurrentEnabled, delegate (bool isSuccess, string responseCode)
            {
                if (!isSuccess)
                {
                    ShowMessage(string.Format(GetString("loop_current_mode_write_failed", "Failed to change the Loop Current Mode. (Response code : {0})"), responseCode));
                }
            });
        }

        /// <summary>
        /// Uses the same two-step parse as UpdateFixedCurrentUnitText, then checks the range
        /// inclusively: 3.8 and 20.5 pass, while 21 is refused with a message. The out value is 0
        /// after a failed parse and holds the parsed number when it is out of range.
        /// </summary>
        private bool TryGetFixedCurrent(out float fixedCurrent)
        {
            fixedCurrent = 0f;

            IDataItem fixedCurrentItem = _WidgetController.GetItem("fixed_current_value");
            if (fixedCurrentItem == null || fixedCurrentItem.Value == null)
            {
                _Log.Error("FixedCurrentModeMediator :: TryGetFixedCurrent : Fixed current value is Null");
                return false;
            }

            if (!float.TryParse(fixedCurrentItem.Value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out fixedCurrent)
                && !float.TryParse(fixedCurrentItem.Value.ToString(), out fixedCurrent))
            {
                _Log.Error("FixedCurrentModeMediator :: TryGetFixedCurrent : Fixed current value is not a number : " + fixedCurrentItem.Value);
                return false;
            }

            if (fixedCurrent < MinFixedCurrent || fixedCurrent > MaxFixedCurrent)
            {
                _Log.Error(string.Format("FixedCurrentModeMediator :: TryGetFixedCurrent : Fixed current {0} mA is out of range", fixedCurrent));
                ShowMessage(string.Format(GetString("fixed_current_range_error", "Fixed current must be between {0} mA and {1} mA."), MinFixedCurrent, MaxFixedCurrent));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the polling address first and then writes the mode; the callback receives the
        /// outcome of the mode write or of the address read.
        /// </summary>
        private void WriteLoopCurrentMode(byte loopCurrentMode, Action<bool, string> onCompleted)
        {
            LoopCurrentModeWriter.Write(_WidgetController, _Log, loopCurrentMode, onCompleted);
        }

        /// <summary>
        /// Writes one float to "loopCurrent" and judges the outcome only by that item's result. For
        /// an enter request, success marks fixed mode active and stores the value for RestoreState
        /// and the duplicate check, and failure undoes the mode change.
        /// </summary>
        private void WriteLoopCurrent(float loopCurrent, bool isEnterRequest)
        {
            DpiList<WriteSpecifier> writeSpecList = new DpiList<WriteSpecifier>()
            {
                new WriteSpecifier("loopCurrent", new FloatValue(loopCurrent))
            };

            _WidgetController.WriteAsync(
                    new OperationContext { OperationMode = OperationMode.Cyclic },
                    writeSpecList,
                    delegate (DpiList<WriteResult> writeResponse)
                    {
                        WriteResult result = writeResponse == null ? null : writeResponse.Find(delegate (WriteResult x) { return x.Name.Equals("loopCurrent"); });
                        if (result == null || result.IsStatusBad())
                        {
                            string responseCode = result == null ? "-" : Convert.ToString(result.TransactionStatus);
                            _Log.Error(string.Format("FixedCurrentModeMediator :: WriteLoopCurrent : Failed to write {0} mA. Response code : {1}", loopCurrent, responseCode));

                            if (isEnterRequest)
                            {
                                // ExitFixedMode returns at once unless the flag is set, so it is
                                // set here to make the 0 mA and mode-enabled writes go out before
                                // the selection is reverted.
                                _isFixedModeActive = true;
                                ExitFixedMode();
                                SetCurrentModeSelection(LoopCurrentModeValue);
                                ShowMessage(string.Format(GetString("fixed_current_write_failed", "Failed to set the fixed current. (Response code : {0})"), responseCode));
                            }
                            return;
                        }

                        if (isEnterRequest)
                        {
                            _isFixedModeActive = true;
                            FixedCurrentModeState.SetFixedCurrent(_Device, loopCurrent);
                            // The selection may have changed to loop mode while the write was
                            // pending; exiting now brings the device back in step with the widget.
                            if (!IsFixedCurrentModeSelected())
                            {
                                ExitFixedMode();
                            }
                        }

                        _Log.Info(string.Format("FixedCurrentModeMediator :: WriteLoopCurrent : Loop current written {0} mA", loopCurrent));
                    });
        }

        /// <summary>
        /// Falls back to the built-in text when there is no resource provider, when the lookup is
        /// null or empty, or when it returns the key itself.
        /// </summary>
        private string GetString(string key, string defaultText)
        {
            string text = (_ResourceProvider == null ? null : _ResourceProvider.GetString(key));
            if (!string.IsNullOrEmpty(text) && text != key)
            {
                return text;
            }

            return defaultText;
        }

        /// <summary>
        /// Modal warning dialog whose default result is No; only an explicit Yes enters fixed mode.
        /// </summary>
        private bool ConfirmFixedCurrentMode()
        {
            string message = GetString(
                "fixed_current_mode_confirm",
                "In Fixed Current Mode the valve is NOT controlled by the input current signal.\n" +
                "After the test, be sure to change back to Loop Current Mode.\n\n" +
                "Do you want to change to Fixed Current Mode?");

            bool isConfirmed = MessageBox.Show(
                message,
                GetString("current_mode_label", "Current Mode"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;

            _Log.Info("FixedCurrentModeMediator :: ConfirmFixedCurrentMode : " + (isConfirmed ? "Confirmed" : "Cancelled"));
            return isConfirmed;
        }

        private void ShowMessage(string message)
        {
            MessageBox.Show(
                message,
                GetString("current_mode_label", "Current Mode"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Explicit interface implementation that forwards to the base class Dispose.
        /// </summary>
        void IDisposable.Dispose()
        {
            base.Dispose();
        }
    }
}
