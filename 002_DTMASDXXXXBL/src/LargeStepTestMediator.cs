/*
 * Resets the Large Step Test parameter fields after an edit. When an edit finishes,
 * OnPostEditAction gathers thirty items from the widget controller: the initial parameter and its
 * value, thirteen flowing parameters with their values, and the finish parameter with its value.
 * It then checks the LST_StartPosition enum item. UpdateDefaultValues writes zero with one decimal
 * place into each gathered item, but only when that item's current value object differs from its
 * recorded old value. A missing controller, start-position item or old value is logged and ends
 * the handler with nothing written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using uDPI;
using uDPI.Common;
using uDPI.Core;
using uDPI.Data;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.Delegates;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Mediators;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// ViewModel - LargeStepTestMediator Class, inherits from WidgetMediatorBase.
    /// </summary>
    public class LargeStepTestMediator : WidgetMediatorBase
    {
        /// <summary>
        /// LargeStepTestMediator Constructor.
        /// </summary>
        /// <param name="name">Name of the Mediator.</param>
        /// <param name="deviceWidget">Object of the family IWidget Controller</param>
        /// <param name="logger">Logger property</param>
        public LargeStepTestMediator(string name, IWidgetController deviceWidget, ILogger logger)
                : base(name, deviceWidget, logger)
        {
        }
        /// <summary>
        /// Runs after every edit on the widget, but writes only when the start position has
        /// changed. All items are found by fixed name strings, which must match the names the
        /// controller knows.
        /// </summary>
        public override void OnPostEditAction(object sender, DataItemEventArgs eventArgs)
        {
            if (_WidgetController == null)
            {
                _Log.Error("LargeStepTestMediator :: OnPostEditAction : WidgetController is Null");
                return;
            }

            // The list is built before the start-position checks, so the thirty lookups happen on
            // every edit even when nothing is reset. Order matters only because
            // UpdateDefaultValues consumes the list from the front.
            List<IDataItem> dataItems = new List<IDataItem>
            {
                _WidgetController.GetItem("LST_InitialParameter"),
                _WidgetController.GetItem("LST_InitialParameterValue"),
                _WidgetController.GetItem("LST_FlowingParameterOne"),
                _WidgetController.GetItem("LST_FlowingParameterOneValue"),
                _WidgetController.GetItem("LST_FlowingParameterTwo"),
                _WidgetController.GetItem("LST_FlowingParameterTwoValue"),
                _WidgetController.GetItem("LST_FlowingParameterThree"),
                _WidgetController.GetItem("LST_FlowingParameterThreeValue"),
                _WidgetController.GetItem("LST_FlowingParameterFour"),
                _WidgetController.GetItem("LST_FlowingParameterFourValue"),
                _WidgetController.GetItem("LST_FlowingParameterFive"),
                _WidgetController.GetItem("LST_FlowingParameterFiveValue"),
                _WidgetController.GetItem("LST_FlowingParameterSix"),
                _WidgetController.GetItem("LST_FlowingParameterSixValue"),
                _WidgetController.GetItem("LST_FlowingParameterSeven"),
                _WidgetController.GetItem("LST_FlowingParameterSevenValue"),
                _WidgetController.GetItem("LST_FlowingParameterEight"),
                _WidgetController.GetItem("LST_FlowingParameterEightValue"),
                _WidgetController.GetItem("LST_FlowingParameterNine"),
                _WidgetController.GetItem("LST_FlowingParameterNineValue"),
                _WidgetController.GetItem("LST_FlowingParameterTen"),
                _WidgetController.GetItem("LST_FlowingParameterTenValue"),
                _WidgetController.GetItem("LST_FlowingParameterEleven"),
                _WidgetController.GetItem("LST_FlowingParameterElevenValue"),
                _WidgetController.GetItem("LST_FlowingParameterTwelve"),
                _WidgetController.GetItem("LST_FlowingParameterTwelveValue"),
                _WidgetController.GetItem("LST_FlowingParameterThirteen"),
                _WidgetController.GetItem("LST_FlowingParameterThirteenValue"),
                _WidgetController.GetItem("LST_FinishParameter"),
                _WidgetController.GetItem("LST_FinishParamaterValue")
            };

            // The as-cast yields null both when the item is absent and when it is not this
            // EnumDataItem type, and both cases take the logged early return below.
            DeviceASDXXXX.Controls.EnumDataItem startPositionEnumValues = _WidgetController.GetItem("LST_StartPosition") as DeviceASDXXXX.Controls.EnumDataItem;

            // If the startPositionEnumValues is null return
            if (startPositionEnumValues == null)
            {
                _Log.Error("LargeStepTestMediator :: OnPostEditAction : startPositionEnumValues is Null");
                return;
            }

            // Without an old value there is nothing to compare against, so the reset is skipped
            // rather than treating the first value as a change.
            if (startPositionEnumValues.OldValue == null)
            {
                _Log.Error("LargeStepTestMediator :: OnPostEditAction : startPositionEnumValues.OldValue is Null");
                return;
            }

            // The casts to object make this a reference comparison: the reset runs when the
            // current enum value is a different instance from the old one, whatever the two values
            // contain.
            if ((object)startPositionEnumValues.CurrentEnumDataValue != (object)startPositionEnumValues.OldValue)
            {
                UpdateDefaultValues(dataItems, dataItems.Count);
            }
        }

        /// <summary>
        /// Consumes the list it is given: each pass writes to the first item and then removes it.
        /// After countOfDataItemsList passes (30 from the caller) the caller's list is empty, so
        /// the count must not exceed the list length.
        /// </summary>
        private void UpdateDefaultValues(List<IDataItem> dataItems, int countOfDataItemsList)
        {
            for (int i = 0; i < countOfDataItemsList; i++)
            {
                // Math.Round(0d, 1) is 0, and the format gives one decimal place using the current
                // culture, so the stored text is "0.0" or, under a comma-decimal culture, "0,0".
                dataItems.FirstOrDefault().SetValue(String.Format("{0:0.0}", Math.Round(0d, 1)));
                dataItems.RemoveAt(0);
            }
        }
    }
}
