/*
 * Mirrors the PVvalveValue item to the device. On each device value change it reads PVvalveValue
 * from the controller's bindable items, maps it linearly from 0..100 onto 4..20, and writes the
 * result to PVvalveValueLocal. A missing controller, item or value ends the handler silently; only
 * write failures are logged.
 */
using System;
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
    /// ViewModel - PVvalveValueMediator Class, inherits from WidgetMediatorBase.
    /// </summary>
    public class PVvalveValueMediator : WidgetMediatorBase
    {
        /// <summary>
        /// PVvalveValueMediator Constructor.
        /// </summary>
        /// <param name="name">Name of the Mediator.</param>
        /// <param name="deviceWidget">Object of the family IWidget Controller</param>
        /// <param name="logger">Logger property</param>
        public PVvalveValueMediator(string name, IWidgetController deviceWidget, ILogger logger)
            : base(name, deviceWidget, logger)
        {
        }

        /// <summary>
        /// eventArgs is not inspected, so any device value change rewrites PVvalveValueLocal from
        /// the current PVvalveValue.
        /// </summary>
        public override void OnDeviceValueChanged(object sender, DataItemEventArgs eventArgs)
        {
            if (_WidgetController == null || _WidgetController.BindableItemCollection == null)
            {
                return;
            }
            IDataItem dataItem = _WidgetController.BindableItemCollection["PVvalveValue"];

            if (dataItem == null)
            {
                return;
            }

            // Only a DataItem is handled; other item types are ignored
            // without a log entry.
            DataItem floatDataItem = dataItem as DataItem;

            if (floatDataItem == null || floatDataItem.Value == null)
            {
                return;
            }

            float value;
            // Value text that does not parse as a float is skipped with no write and no log entry.
            if (float.TryParse(floatDataItem.Value.ToString(), out value))
            {
                DpiList<WriteSpecifier> richWriteItemCollection = new DpiList<WriteSpecifier>();
                // value * 16 / 100 + 4 maps 0 to 4, 50 to 12 and 100 to 20. Values outside 0..100
                // are not clamped, so 110 gives 21.6.
                richWriteItemCollection.Add(new WriteSpecifier("PVvalveValueLocal", new FloatValue(((value * 16 / 100) + 4))));

                // The callback only logs; a failed write leaves no state here to undo.
                _WidgetController.WriteAsync(new OperationContext() { OperationMode = OperationMode.Blocking },
                richWriteItemCollection, delegate (DpiList<WriteResult> writeResponse)
                {
                    if (writeResponse == null)
                    {
                        _Log.Error("PVvalveValueMediator :: OnDeviceValueChanged : writeResponse is Null.");
                        return;
                    }
                    WriteResult writeResponseStatus = writeResponse.Find(delegate (WriteResult R) { return R.IsStatusBad(); });
                    if (writeResponseStatus != null)
                    {
                        _Log.Error("PVvalveValueMediator :: OnDeviceValueChanged : Write Response is bad");
                        return;
                    }
                    WriteResult PVvalveVal = writeResponse.Find(delegate (WriteResult R) { return R.Name.Equals("PVvalveValueLocal"); });
                    if (PVvalveVal == null)
                    {
                        _Log.Error("PVvalveValueMediator :: OnDeviceValueChanged : Write is status is null");
                        return;
                    }
                });
            }
        }
    }
}
