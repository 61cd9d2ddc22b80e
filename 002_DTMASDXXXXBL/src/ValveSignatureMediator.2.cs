/*
 * Resets nine SigBreakAwayControls items to zero after an edit, but only when the IncreaseRate
 * enum item's current value differs from its OldValue. It follows the same steps as
 * SmallStetTestMediator: look up the items, check the trigger enum, then let UpdateDefaultValues
 * write the zero text into each item while emptying the list.
 */
using DeviceASDXXXX.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using uDPI.Data;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Mediators;

namespace DTMASDXXXX.BL
{
    public  class ValveSignatureMediator : WidgetMediatorBase
    {
        public ValveSignatureMediator(string name, IWidgetController deviceWidget, ILogger logger) : base(name, deviceWidget, logger)
        {
        }

        public override void OnPostEditAction(object sender, DataItemEventArgs eventArgs)
        {
            if (_WidgetController == null)
            {
                _Log.Error("ValveSignatureMediator :: OnPostEditAction : WidgetController is Null", LogType.ConsoleAndFileLog);
                return;
            }
            // nameof yields the member identifier as text, for example "Seating_Pressure". Each
            // widget item key must therefore match its SigBreakAwayControls member name exactly,
            // and renaming a member changes the key looked up.
            var listDataItems = new List<IDataItem>
            {
                _WidgetController.GetItem(nameof(SigBreakAwayControls.Seating_Pressure)),
                _WidgetController.GetItem(nameof(SigBreakAwayControls.Average)),
                _WidgetController.GetItem(nameof(SigBreakAwayControls.Max)),
                _WidgetController.GetItem(nameof(SigBreakAwayControls.Min)),
                _WidgetController.GetItem(nameof(SigBreakAwayControls.Spring_Range)),
                _WidgetController.GetItem(nameof(SigBreakAwayControls.Range_To_Value)),
                _WidgetController.GetItem(nameof(SigBreakAwayControls.TwentyFivePercent)),
                _WidgetController.GetItem(nameof(SigBreakAwayControls.FiftyPercent)),
                _WidgetController.GetItem(nameof(SigBreakAwayControls.SeventyFivePercent)),
            };
            var increaseRateEnumValues = _WidgetController.GetItem(nameof(SigBreakAwayControls.IncreaseRate)) as EnumDataItem;
            if (increaseRateEnumValues == null)
            {
                _Log.Error("ValveSignatureMediator :: OnPostEditAction : increaseRate Enum Values are Null", LogType.ConsoleAndFileLog);
                return;
            }
            // With no OldValue recorded, nothing is reset, even if a different rate is now
            // selected.
            if (increaseRateEnumValues.OldValue == null)
            {
                _Log.Error("ValveSignatureMediator :: OnPostEditAction : increaseRate Enum OldValue is Null", LogType.ConsoleAndFileLog);
                return;
            }
            if (increaseRateEnumValues.CurrentEnumDataValue != increaseRateEnumValues.OldValue)
            {
                UpdateDefaultValues(listDataItems, listDataItems.Count);
            }
        }

        /// <summary>
        /// Each pass sets the first remaining item to "0.0" (formatted in the current culture) and
        /// removes it, so the caller's list ends empty. The count must not exceed the list length.
        /// </summary>
        private void UpdateDefaultValues(List<IDataItem> dataItems, int countOfDataItemsList)
        {
            for (var i = 0; i < countOfDataItemsList; i++)
            {
                dataItems.FirstOrDefault().SetValue(string.Format("{0:0.0}", Math.Round(0.0, 1)));
                dataItems.RemoveAt(0);
            }
        }
    }
}
