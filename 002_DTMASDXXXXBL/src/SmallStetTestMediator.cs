/*
 * Resets a fixed set of SST_ parameter items to zero after an edit, but only when the
 * SST_StartPosition enum item's current value differs from its OldValue. OnPostEditAction gets the
 * items from the widget controller, checks the start position item, and passes the list to
 * UpdateDefaultValues. UpdateDefaultValues writes the zero text into each item and empties the
 * list as it goes.
 */
using DeviceASDXXXX.Controls;
using System.Collections.Generic;
using System.Linq;
using uDPI.Data;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Mediators;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// Declares no fields. It works only through the _WidgetController and _Log members it
    /// inherits.
    /// </summary>
    public class SmallStetTestMediator : WidgetMediatorBase
    {
        public SmallStetTestMediator(string name, IWidgetController deviceWidget, ILogger logger) : base(name, deviceWidget, logger)
        {
        }

        /// <summary>
        /// eventArgs is never read. The reset therefore depends only on the start position item's
        /// current value against its OldValue, not on which item was edited. Every early return
        /// logs an error and leaves all items unchanged.
        /// </summary>
        public override void OnPostEditAction(object sender, DataItemEventArgs eventArgs)
        {
            if (_WidgetController == null)
            {
                _Log.Error("SmallStetTestMediator :: OnPostEditAction : WidgetController is Null", LogType.ConsoleAndFileLog);
                return;
            }
            // Gathers 50 items in name/value pairs: the initial pair, 23 flowing pairs and the
            // finish pair. UpdateDefaultValues walks the list front to back and calls SetValue on
            // each entry with no null check, so every key must resolve to an item.
            var listDataItems = new List<IDataItem>
            {
                _WidgetController.GetItem("SST_InitialParameter"),
                _WidgetController.GetItem("SST_InitialParameterValue"),
                _WidgetController.GetItem("SST_FlowingParameterOne"),
                _WidgetController.GetItem("SST_FlowingParameterOneValue"),
                _WidgetController.GetItem("SST_FlowingParameterTwo"),
                _WidgetController.GetItem("SST_FlowingParameterTwoValue"),
                _WidgetController.GetItem("SST_FlowingParameterThree"),
                _WidgetController.GetItem("SST_FlowingParameterThreeValue"),
                _WidgetController.GetItem("SST_FlowingParameterFour"),
                _WidgetController.GetItem("SST_FlowingParameterFourValue"),
                _WidgetController.GetItem("SST_FlowingParameterFive"),
                _WidgetController.GetItem("SST_FlowingParameterFiveValue"),
                _WidgetController.GetItem("SST_FlowingParameterSix"),
                _WidgetController.GetItem("SST_FlowingParameterSixValue"),
                _WidgetController.GetItem("SST_FlowingParameterSeven"),
                _WidgetController.GetItem("SST_FlowingParameterSevenValue"),
                _WidgetController.GetItem("SST_FlowingParameterEight"),
                _WidgetController.GetItem("SST_FlowingParameterEightValue"),
                _WidgetController.GetItem("SST_FlowingParameterNine"),
                _WidgetController.GetItem("SST_FlowingParameterNineValue"),
                _WidgetController.GetItem("SST_FlowingParameterTen"),
                _WidgetController.GetItem("SST_FlowingParameterTenValue"),
                _WidgetController.GetItem("SST_FlowingParameterEleven"),
                _WidgetController.GetItem("SST_FlowingParameterElevenValue"),
                _WidgetController.GetItem("SST_FlowingParameterTwelve"),
                _WidgetController.GetItem("SST_FlowingParameterTwelveValue"),
                _WidgetController.GetItem("SST_FlowingParameterThirteen"),
                _WidgetController.GetItem("SST_FlowingParameterThirteenValue"),
                _WidgetController.GetItem("SST_FlowingParameterFourteen"),
                _WidgetController.GetItem("SST_FlowingParameterFourteenValue"),
                _WidgetController.GetItem("SST_FlowingParameterFifteen"),
                _WidgetController.GetItem("SST_FlowingParameterFifteenValue"),
                _WidgetController.GetItem("SST_FlowingParameterSixteen"),
                _WidgetController.GetItem("SST_FlowingParameterSixteenValue"),
                _WidgetController.GetItem("SST_FlowingParameterSeventeen"),
                _WidgetController.GetItem("SST_FlowingParameterSeventeenValue"),
                _WidgetController.GetItem("SST_FlowingParameterEighteen"),
                _WidgetController.GetItem("SST_FlowingParameterEighteenValue"),
                _WidgetController.GetItem("SST_FlowingParameterNineteen"),
                _WidgetController.GetItem("SST_FlowingParameterNineteenValue"),
                _WidgetController.GetItem("SST_FlowingParameterTwenty"),
                _WidgetController.GetItem("SST_FlowingParameterTwentyValue"),
                _WidgetController.GetItem("SST_FlowingParameterTwentyOne"),
                _WidgetController.GetItem("SST_FlowingParameterTwentyOneValue"),
                _WidgetController.GetItem("SST_FlowingParameterTwentyTwo"),
                _WidgetController.GetItem("SST_FlowingParameterTwentyTwoValue"),
                _WidgetController.GetItem("SST_FlowingParameterTwentyThree"),
                _WidgetController.GetItem("SST_FlowingParameterTwentyThreeValue"),
                _WidgetController.GetItem("SST_FinishParameter"),
                _WidgetController.GetItem("SST_FinishParamaterValue")
            };
            var startPositionEnumValues = _WidgetController.GetItem("SST_StartPosition") as EnumDataItem;
            if (startPositionEnumValues == null)
            {
                _Log.Error("SmallStetTestMediator :: OnPostEditAction : startPositionEnumValues is Null", LogType.ConsoleAndFileLog);
                return;
            }
            // With no OldValue there is nothing to compare against. An edit made before an old
            // value is recorded never triggers a reset.
            if (startPositionEnumValues.OldValue == null)
            {
                _Log.Error("SmallStetTestMediator :: OnPostEditAction : startPositionEnumValues.OldValue is Null", LogType.ConsoleAndFileLog);
                return;
            }
            // Example: OldValue holds one start position entry and the user picks another. The
            // values differ, so all 50 items are set to zero. Selecting the same entry again
            // leaves them as they were.
            if (startPositionEnumValues.CurrentEnumDataValue != startPositionEnumValues.OldValue)
            {
                UpdateDefaultValues(listDataItems, listDataItems.Count);
            }
        }

        /// <summary>
        /// Consumes the list it is given: each pass sets the current first element and then removes
        /// it. After countOfDataItemsList passes, the caller's list is empty. The count must not
        /// exceed dataItems.Count, because FirstOrDefault on an empty list gives null and SetValue
        /// is then called on it.
        /// </summary>
        private void UpdateDefaultValues(List<IDataItem> dataItems, int countOfDataItemsList)
        {
            for (var i = 0; i < countOfDataItemsList; i++)
            {
                // Math.Round(0.0, 1) is 0.0, and the "0.0" format keeps one decimal, so each item
                // receives the text "0.0". string.Format uses the current culture, so the
                // separator may be a comma, for example "0,0".
                dataItems.FirstOrDefault().SetValue(string.Format("{0:0.0}", System.Math.Round(0.0, 1)));
                dataItems.RemoveAt(0);
            }
        }

    }
}
