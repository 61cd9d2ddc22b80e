/*
 * Resets nine valve-signature result items to zero text whenever an edit leaves the IncreaseRate
 * enum with a value that differs from its recorded old value. OnPostEditAction gathers the result
 * items, checks the enum and its old value, and hands the list to UpdateDefaultValues, which
 * empties the list as it writes. The explicit interface members forward the name and disposal to
 * the base mediator.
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
    public class ValveSignatureMediator : WidgetMediatorBase, IWidgetMediator
    {
        #region Constructor

        public ValveSignatureMediator(string name, IWidgetController deviceWidget, ILogger logger)
            : base(name, deviceWidget, logger) { }

        #endregion

        #region Overriden Methods

        /// <summary>
        /// Actions to be performed on Data Item
        /// </summary>
        /// <param name="sender">Data Item</param>
        /// <param name="eventArgs">Accept Arguments</param>
        public override void OnPostEditAction(object sender, DataItemEventArgs eventArgs)
        {
            // Each missing prerequisite logs an error and leaves every result item untouched.
            if (_WidgetController == null)
            {
                _Log.Error("ValveSignatureMediator :: OnPostEditAction : WidgetController is Null", uDPI.Log.LogType.None);
                return;
            }

            List<IDataItem> dataItems = new List<IDataItem>
            {
                    _WidgetController.GetItem("Seating_Pressure"),
                    _WidgetController.GetItem("Average"),
                    _WidgetController.GetItem("Max"),
                    _WidgetController.GetItem("Min"),
                    _WidgetController.GetItem("Spring_Range"),
                    _WidgetController.GetItem("Range_To_Value"),
                    _WidgetController.GetItem("TwentyFivePercent"),
                    _WidgetController.GetItem("FiftyPercent"),
                    _WidgetController.GetItem("SeventyFivePercent")
            };

            EnumDataItem currentIncreaseRate = _WidgetController.GetItem("IncreaseRate") as EnumDataItem;

            if (currentIncreaseRate == null)
            {
                _Log.Error("ValveSignatureMediator :: OnPostEditAction : increaseRate Enum Values are Null", uDPI.Log.LogType.None);
                return;
            }

            // Without an old value there is nothing to compare against, so no reset happens.
            if (currentIncreaseRate.OldValue == null)
            {
                _Log.Error("ValveSignatureMediator :: OnPostEditAction : increaseRate Enum OldValue is Null", uDPI.Log.LogType.None);
                return;
            }

            // Resets only when the current enum value and OldValue differ under !=, so an edit
            // that leaves the rate unchanged keeps the results.
            if (currentIncreaseRate.CurrentEnumDataValue != currentIncreaseRate.OldValue)
            {
                UpdateDefaultValues(dataItems, dataItems.Count);
            }

        }

        /// <summary>
        /// Reset result values to "0.0"
        /// </summary>
        /// <param name="dataItems">Data Item</param>
        /// <param name="countOfDataItemsList">Count Of Data Items List</param>
        void UpdateDefaultValues(List<IDataItem> dataItems, int countOfDataItemsList)
        {
            // Consumes the list: each pass writes the first item and then removes it, so with the
            // full count passed it clears all nine and leaves the list empty. The text is 0.0
            // formatted to one decimal in the current culture, so the decimal separator follows
            // the user's locale.
            for (int initialValue = 0; initialValue < countOfDataItemsList; initialValue++)
            {
                dataItems.FirstOrDefault().SetValue(String.Format("{0:0.0}", Math.Round(0.0, 1)));
                dataItems.RemoveAt(0);
            }
        }

        #endregion

        #region Interface Members
        /// <summary>
        /// Explicit interface members forward to the base mediator's name and disposal.
        /// </summary>
        string IWidgetMediator.Name
        {
            get { return base.Name; }
        }
        void IDisposable.Dispose()
        {
            base.Dispose();
        }
        #endregion

    }
}
