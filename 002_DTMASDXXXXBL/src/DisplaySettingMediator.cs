using System;
using DeviceASDXXXX.Controls;
using uDPI.Data;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Mediators;

namespace DTMASDXXXX.BL {
    /// <summary>Applies the Normal/Reverse display direction of SV and PV: shows the stored direction on the two
    /// radio rows and stores the direction the user selects through DisplaySetting.Set.</summary>
    public class DisplaySettingMediator : WidgetMediatorBase {
        /// <summary>Back-end names of the two direction items.</summary>
        private const string SvItem = "display_sv_direction";
        private const string PvItem = "display_pv_direction";

        /// <summary>Value of the Reverse option.</summary>
        private const string Reverse = "1";

        /// <summary>True while the widgets are restored from the stored direction, so the value changes are not
        /// written back.</summary>
        private bool _IsRestoring;

        public DisplaySettingMediator(string name, IWidgetController deviceWidget, ILogger logger) : base(name, deviceWidget, logger) {
        }

        /// <summary>Selects the stored direction once the application is idle, after the page has loaded its items.</summary>
        public override void Initialize() {
            base.Initialize();
            // Deferred to ApplicationIdle on the dispatcher of the thread calling Initialize, so
            // the rows can be found once the page has loaded its items.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(RestoreSelections));
        }

        /// <summary>Stores the direction the user selected on either row; restored selections are skipped.</summary>
        public override void OnPostEditAction(object sender, DataItemEventArgs eventArgs) {
            // An edit on either row stores both directions, so the other row is read as well.
            if (_IsRestoring || null == eventArgs || null == eventArgs.Item || (eventArgs.Item.Name != SvItem && eventArgs.Item.Name != PvItem))
                return;

            // A row that cannot be read falls back to its stored direction, so only readable rows
            // can change what is stored.
            bool reverseSv = IsReverse(SvItem, DisplaySetting.InvertSv);
            bool reversePv = IsReverse(PvItem, DisplaySetting.InvertPv);
            DisplaySetting.Set(reverseSv, reversePv);
            _Log.Info("DisplaySettingMediator :: OnPostEditAction : reverse SV " + reverseSv + ", PV " + reversePv, LogType.Both);
        }

        /// <summary>Selects the stored direction of each row.</summary>
        private void RestoreSelections() {
            if (null == _WidgetController)
                return;

            // Reset in finally, so an exception while restoring never leaves later user edits
            // ignored.
            _IsRestoring = true;
            try {
                SetSelection(SvItem, DisplaySetting.InvertSv);
                SetSelection(PvItem, DisplaySetting.InvertPv);
            } catch (Exception ex) {
                _Log.Error("DisplaySettingMediator :: RestoreSelections : " + ex.Message, LogType.Both);
            } finally {
                _IsRestoring = false;
            }
        }

        /// <summary>Set the radio row to the option whose configured value is the direction.</summary>
        private void SetSelection(string name, bool isReverse) {
            IDataItem item = _WidgetController.GetItem(name);
            if (null != item)
                item.SetValue(isReverse ? Reverse : "0");
        }

        /// <summary>True when the row holds the Reverse option.</summary>
        private bool IsReverse(string name, bool current) {
            IDataItem item = _WidgetController.GetItem(name);

            EnumDataItem enumItem = item as EnumDataItem;
            // The selected enum definition's value is checked first. item.Value is used only when
            // that chain is null.
            if (null != enumItem && null != enumItem.CurrentEnumDataValue && null != enumItem.CurrentEnumDataValue.EnumItemDefinition && null != enumItem.CurrentEnumDataValue.EnumItemDefinition.Value)
                return enumItem.CurrentEnumDataValue.EnumItemDefinition.Value.ToString() == Reverse;

            if (null == item || null == item.Value)
                return current;

            return item.Value.ToString() == Reverse;
        }
    }
}
