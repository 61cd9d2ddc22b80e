/*
 * Keeps the four unit comboboxes and UnitSetting in step in both directions. A user edit on any of
 * them stores all four selections through UnitSetting.Set. Initialize, each widget activation and
 * the UnitSetting.Changed event write the stored units back onto the comboboxes. Because the page
 * can overwrite selections after loading, StartRestore also runs a timer that rechecks and
 * restores them until they match twice in a row. _IsRestoring marks the writes made by this class,
 * so OnPostEditAction and OnUnitSettingChanged ignore them.
 */
using System;
using System.Globalization;
using System.Windows.Threading;
using DeviceASDXXXX.Controls;
using uDPI.Data;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Mediators;

namespace DTMASDXXXX.BL {
    /// <summary>Applies the unit settings: SI/US presets and manual edits of the unit comboboxes.</summary>
    public class UnitSettingMediator : WidgetMediatorBase {
        private const string PressureItem = "unit_pressure";
        private const string LengthItem = "unit_length";
        private const string ForceItem = "unit_force";
        private const string TemperatureItem = "unit_temperature";

        /// <summary>
        /// Set only while RestoreSelections runs, so its own SetValue calls are not taken as user
        /// edits.
        /// </summary>
        private bool _IsRestoring;
        private bool _IsSubscribed;
        /// <summary>
        /// Captured in Initialize so that events raised elsewhere can be handed to this dispatcher.
        /// </summary>
        private Dispatcher _Dispatcher;

        /// <summary>
        /// At 250 ms per tick, 16 attempts give up after about four seconds or more, since
        /// ApplicationIdle ticks wait for idle time.
        /// </summary>
        private const int RestoreAttempts = 16;
        private const int RestoreIntervalMilliseconds = 250;
        private DispatcherTimer _RestoreTimer;
        /// <summary>
        /// _RestoreCount counts ticks since StartRestore, and _CorrectCount counts consecutive
        /// ticks that found the stored units shown.
        /// </summary>
        private int _RestoreCount;
        private int _CorrectCount;

        public UnitSettingMediator(string name, IWidgetController deviceWidget, ILogger logger) : base(name, deviceWidget, logger) {
        }

        public override void Initialize() {
            base.Initialize();

            _Dispatcher = Dispatcher.CurrentDispatcher;
            UnitSetting.Changed += OnUnitSettingChanged;
            _IsSubscribed = true;

            StartRestore();
        }

        /// <summary>Runs each time the widget becomes active, so the stored units are shown again.</summary>
        public override void OnWidgetActivate() {
            base.OnWidgetActivate();
            StartRestore();
        }

        protected override void Dispose(bool disposable) {
            if (_IsSubscribed) {
                UnitSetting.Changed -= OnUnitSettingChanged;
                _IsSubscribed = false;
            }
            // The Tick handler is removed and the timer dropped, so no tick runs after disposal.
            if (null != _RestoreTimer) {
                _RestoreTimer.Stop();
                _RestoreTimer.Tick -= OnRestoreTick;
                _RestoreTimer = null;
            }
            base.Dispose(disposable);
        }

        /// <summary>Stores a unit edit the user made.</summary>
        public override void OnPostEditAction(object sender, DataItemEventArgs eventArgs) {
            if (_IsRestoring || null == eventArgs || null == eventArgs.Item)
                return;

            string name = eventArgs.Item.Name;
            if (name != PressureItem && name != LengthItem && name != ForceItem && name != TemperatureItem)
                return;

            // All four are read so that one edit stores a full set, and a combobox that cannot be
            // read keeps its stored value. Example: changing only the length combobox to 1 stores
            // the current pressure, force and temperature together with length 1.
            UnitSetting.Set(GetSelection(PressureItem, UnitSetting.Pressure), GetSelection(LengthItem, UnitSetting.Length),
                            GetSelection(ForceItem, UnitSetting.Force), GetSelection(TemperatureItem, UnitSetting.Temperature));
            _Log.Info("UnitSettingMediator :: OnPostEditAction : " + UnitSetting.PressureUnit + ", " + UnitSetting.LengthUnit + ", " + UnitSetting.ForceUnit + ", " + UnitSetting.TemperatureUnit, LogType.Both);
        }

        /// <summary>The units were changed elsewhere; show the newly stored units.</summary>
        private void OnUnitSettingChanged() {
            if (_IsRestoring || null == _Dispatcher)
                return;

            // Queued rather than run directly, so the widgets are touched on the dispatcher thread
            // whichever thread raised the event.
            _Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(RestoreSelections));
        }

        /// <summary>Shows the stored units at idle and keeps checking them for a while, since a later page load may overwrite the selections.</summary>
        private void StartRestore() {
            if (null == _Dispatcher)
                return;

            // Reset on each call, so activating the widget again restarts the full run of
            // attempts.
            _RestoreCount = 0;
            _CorrectCount = 0;
            if (null == _RestoreTimer) {
                _RestoreTimer = new DispatcherTimer(DispatcherPriority.ApplicationIdle, _Dispatcher) { Interval = TimeSpan.FromMilliseconds(RestoreIntervalMilliseconds) };
                _RestoreTimer.Tick += OnRestoreTick;
            }
            // Stop followed by Start restarts the interval if the timer was already running.
            _RestoreTimer.Stop();
            _RestoreTimer.Start();

            // The immediate idle restore covers the first display, while the timer handles later
            // overwrites.
            _Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(RestoreSelections));
        }

        /// <summary>Restores the selections until they have shown the stored units twice in a row or the attempts run out.</summary>
        private void OnRestoreTick(object sender, EventArgs e) {
            _RestoreCount++;
            bool isShowingSaved = IsShowingSaved();
            if (!isShowingSaved)
                RestoreSelections();

            // Example: tick 1 finds a mismatch and restores (count 0), tick 2 matches (count 1),
            // and tick 3 matches (count 2) and stops the timer. A mismatch on any tick resets the
            // count.
            _CorrectCount = isShowingSaved ? _CorrectCount + 1 : 0;
            if (2 <= _CorrectCount || RestoreAttempts <= _RestoreCount) {
                _RestoreTimer.Stop();
                if (!isShowingSaved)
                    _Log.Warning("UnitSettingMediator :: OnRestoreTick : selections still differ from the saved units after " + _RestoreCount + " attempts", LogType.Both);
            }
        }

        private bool IsShowingSaved() {
            // Using -1 as the fallback makes an unreadable combobox count as not matching.
            return null != _WidgetController && GetSelection(PressureItem, -1) == UnitSetting.Pressure && GetSelection(LengthItem, -1) == UnitSetting.Length &&
                   GetSelection(ForceItem, -1) == UnitSetting.Force && GetSelection(TemperatureItem, -1) == UnitSetting.Temperature;
        }

        /// <summary>Shows the stored units on the four selection widgets without writing them back.</summary>
        private void RestoreSelections() {
            if (null == _WidgetController)
                return;

            _IsRestoring = true;
            try {
                SetSelection(PressureItem, UnitSetting.Pressure);
                SetSelection(LengthItem, UnitSetting.Length);
                SetSelection(ForceItem, UnitSetting.Force);
                SetSelection(TemperatureItem, UnitSetting.Temperature);
            } catch (Exception ex) {
                _Log.Error("UnitSettingMediator :: RestoreSelections : " + ex.Message, LogType.Both);
            } finally {
                _IsRestoring = false;
            }
        }

        private void SetSelection(string name, int index) {
            IDataItem item = _WidgetController.GetItem(name);
            // Writes only when the shown index differs, so comboboxes that already match raise no
            // edit.
            if (null != item && GetSelection(name, -1) != index)
                item.SetValue(index.ToString(CultureInfo.InvariantCulture));
        }

        private int GetSelection(string name, int current) {
            IDataItem item = _WidgetController.GetItem(name);

            string value = null;
            EnumDataItem enumItem = item as EnumDataItem;
            // Prefers the value of the selected enum definition and falls back to the item's own
            // value. A missing item or a non-integer value returns current.
            if (null != enumItem && null != enumItem.CurrentEnumDataValue && null != enumItem.CurrentEnumDataValue.EnumItemDefinition && null != enumItem.CurrentEnumDataValue.EnumItemDefinition.Value)
                value = enumItem.CurrentEnumDataValue.EnumItemDefinition.Value.ToString();
            else if (null != item && null != item.Value)
                value = item.Value.ToString();

            int index;
            return null != value && int.TryParse(value, out index) ? index : current;
        }
    }
}
