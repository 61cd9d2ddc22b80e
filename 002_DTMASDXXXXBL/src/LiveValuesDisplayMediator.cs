/*
 * Feeds the live table from shared live-value updates. Initialize subscribes to LiveValues.Updated
 * and reads Device_Id asynchronously. OnPostReadAction caches PVLRV and PVURV whenever a read
 * returns them. OnLiveValues turns each update for the matching device into ReadResults and pushes
 * them through UpdateReadItemsValue. _Lock guards the device id and both bounds, which these three
 * callbacks share, and Dispose removes the handler.
 */
using System;
using System.Collections.Generic;
using DeviceASDXXXX.Controls;
using uDPI.Common;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.Delegates;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Mediators;

namespace DTMASDXXXX.BL {
    /// <summary>Picks up the live values the shared reader cached and shows them in the live table, together with
    /// the PV position as a percentage of the PV range (PVLRV/PVURV).</summary>
    public class LiveValuesDisplayMediator : WidgetMediatorBase {
        private const string PercentRange = "percentRange";
        private const string RangeLow = "PVLRV";
        private const string RangeHigh = "PVURV";
        private const string PvItem = "PVvalveValue";

        /// <summary>Items shown in the live table.</summary>
        private static readonly string[] SharedItems = new string[] { "PVvalveValue", "SVvalveSValue", "TVvalveValue", "QVvalveValue", "PVLoopcurrent", "supply_pressure", "out1_pressure", "out2_pressure", "IP_pressure" };

        /// <summary>
        /// Stays null until the Device_Id read succeeds, so OnLiveValues drops every update until
        /// then.
        /// </summary>
        private string _DeviceId;
        /// <summary>
        /// Lets Dispose remove the handler only when Initialize added it, and only once.
        /// </summary>
        private bool _IsSubscribed;
        private readonly object _Lock = new object();
        /// <summary>
        /// NaN marks a bound not yet read, and the percentage is skipped until both are known. A
        /// later read that returns only one bound updates just that one.
        /// </summary>
        private double _RangeLow = double.NaN;
        private double _RangeHigh = double.NaN;

        public LiveValuesDisplayMediator(string name, IWidgetController deviceWidget, ILogger logger) : base(name, deviceWidget, logger) {
        }

        public override void Initialize() {
            base.Initialize();
            // Without a controller there is no subscription and no device id, so this mediator
            // shows nothing.
            if (null == _WidgetController)
                return;

            LiveValues.Updated += OnLiveValues;
            _IsSubscribed = true;

            // Keep the connected device's id so a background refresh for another device is ignored.
            DpiList<ReadSpecifier> readSpecifiers = new DpiList<ReadSpecifier> { new ReadSpecifier("Device_Id") };
            _WidgetController.ReadAsync(new OperationContext { OperationMode = OperationMode.Online }, readSpecifiers,
                delegate(DpiList<ReadResult> readResponse) {
                    ReadResult result = null == readResponse ? null : readResponse.Find(delegate(ReadResult R) { return R.Name.Equals("Device_Id"); });
                    if (null != result && !result.IsStatusBad() && null != result.GetValue()) {
                        lock (_Lock) {
                            _DeviceId = result.GetValue().ToString();
                        }
                    }
                }
            );
        }

        /// <summary>Caches the PV range when a read returns it.</summary>
        public override void OnPostReadAction(object source, ReadResultItemsEventArgs eventArgs) {
            if (null == eventArgs || null == eventArgs.Response)
                return;

            double value;
            lock (_Lock) {
                // A result that is missing, has a bad status or does not parse as a double leaves
                // the cached bound unchanged.
                if (TryGetValue(eventArgs.Response.Find(delegate(ReadResult R) { return R.Name.Equals(RangeLow); }), out value))
                    _RangeLow = value;
                if (TryGetValue(eventArgs.Response.Find(delegate(ReadResult R) { return R.Name.Equals(RangeHigh); }), out value))
                    _RangeHigh = value;
            }
        }

        protected override void Dispose(bool disposable) {
            if (_IsSubscribed) {
                LiveValues.Updated -= OnLiveValues;
                _IsSubscribed = false;
            }
            base.Dispose(disposable);
        }

        /// <summary>Pushes the cached values into the live table; the percentage is not clamped to 0-100%.</summary>
        private void OnLiveValues(string deviceId, Dictionary<string, double> values) {
            try {
                // UpdateReadItemsValue is reached only through the concrete WidgetController type.
                // Any other controller implementation makes each update a no-op.
                WidgetController widgetController = _WidgetController as WidgetController;
                if (null == widgetController)
                    return;

                double rangeLow;
                double rangeHigh;
                // Both bounds are copied under the lock, so the percentage uses one consistent
                // pair even if a read changes them meanwhile.
                lock (_Lock) {
                    if (null == _DeviceId || deviceId != _DeviceId)
                        return;

                    rangeLow = _RangeLow;
                    rangeHigh = _RangeHigh;
                }

                DpiList<ReadResult> results = new DpiList<ReadResult>();
                foreach (string itemName in SharedItems) {
                    double value;
                    // Only items present both in the update and on this page are pushed. For
                    // example, an update without out2_pressure leaves that cell as it was.
                    if (values.TryGetValue(itemName, out value) && null != widgetController.GetItem(itemName))
                        results.Add(CreateResult(itemName, value));
                }

                double pv;
                // Example: PVLRV 4, PVURV 20 and PV 12 give (12 - 4) / 16 * 100 = 50. Math.Abs
                // lets a reversed range work too: PVLRV 100, PVURV 0 and PV 25 give 75. A span of
                // 0.000001 or less skips the percentage rather than dividing by almost zero.
                if (values.TryGetValue(PvItem, out pv) && null != widgetController.GetItem(PercentRange) && !double.IsNaN(rangeLow) && !double.IsNaN(rangeHigh) &&
                    Math.Abs(rangeHigh - rangeLow) > 0.000001)
                    results.Add(CreateResult(PercentRange, (pv - rangeLow) / (rangeHigh - rangeLow) * 100d));

                // An empty batch is not sent.
                if (0 < results.Count)
                    widgetController.UpdateReadItemsValue(results);
            } catch (Exception ex) {
                _Log.Error("LiveValuesDisplayMediator :: OnLiveValues : " + ex.Message, LogType.Both);
            }
        }

        /// <summary>
        /// Values are narrowed to float for FloatValue.
        /// </summary>
        private static ReadResult CreateResult(string itemName, double value) {
            return new ReadResult {
                Name = itemName,
                Value = new FloatValue((float) value)
            };
        }

        /// <summary>
        /// Callers use value only when this returns true.
        /// </summary>
        private static bool TryGetValue(ReadResult result, out double value) {
            value = 0d;
            return null != result && !result.IsStatusBad() && null != result.GetValue() && double.TryParse(result.GetValue().ToString(), out value);
        }
    }
}
