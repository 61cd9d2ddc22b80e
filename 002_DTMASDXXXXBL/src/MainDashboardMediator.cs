/*
 * Keeps one DashboardValues record in step with two sources and sends copies of it to the
 * MainDashboard control. OnPostReadAction turns the status bits of each complete read into an
 * alert list and an NE107 state. OnLiveValues copies SV, PV, temperature and the pressures from
 * shared live updates for the device whose id Initialize reads. Both then call Push, which copies
 * the record under _Lock and hands the copy to the control outside the lock. Dispose removes the
 * live-value handler.
 */
using System;
using System.Collections.Generic;
using DeviceASDXXXX.Controls;
using uDPI.Common;
using uDPI.DataTypes;
using uDPI.Delegates;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Mediators;

namespace DTMASDXXXX.BL {
    /// <summary>Drives the main dashboard: the device id, the NE107 state from the status bits and the live values.</summary>
    public class MainDashboardMediator : WidgetMediatorBase {
        private const string DashboardName = "MainDashboard";

        /// <summary>
        /// The four groups set the NE107 state in priority order, and their labels are listed in
        /// the same order.
        /// </summary>
        private static readonly string[] FailureBits = new string[] { "NE107_Not_Calibrated_1", "Sensor_Fail", "Loop_Current_Low" };
        private static readonly string[] OutOfSpecificationBits = new string[] { "Supply_Pressure_Low_Limit", "Supply_Pressure_High_Limit", "Temperature_Sensor_Low_Limit", "Temperature_Sensor_High_Limit", "Positioner_Sensor_Low_Limit", "Positioner_Sensor_High_Limit", "Loop_Current_High" };
        private static readonly string[] MaintenanceBits = new string[] { "Tune_Point_Adjust_Min", "Tune_Point_Adjust_Max", "Deviation_Error", "NE107_Angle_Small", "Tuning_Fail", "Center_Position_Error", "Not_Calibrated_2", "Not_Calibrated_1" };
        private static readonly string[] CheckFunctionBits = new string[] { "NE107_Loop_Fixed_Mode", "Tune_Point_Low", "Tune_Point_High", "PST_Fail" };

        /// <summary>
        /// Stays null until the Device_Id read succeeds, so live updates are dropped until then.
        /// </summary>
        private string _DeviceId;
        private bool _IsSubscribed;
        private readonly object _Lock = new object();
        /// <summary>
        /// Only touched under _Lock; Push passes copies to the control, never this instance.
        /// </summary>
        private readonly DashboardValues _Values = new DashboardValues();

        public MainDashboardMediator(string name, IWidgetController deviceWidget, ILogger logger) : base(name, deviceWidget, logger) {
        }

        public override void Initialize() {
            base.Initialize();
            if (null == _WidgetController)
                return;

            LiveValues.Updated += OnLiveValues;
            _IsSubscribed = true;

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

        public override void OnPostReadAction(object source, ReadResultItemsEventArgs eventArgs) {
            if (null == eventArgs || null == eventArgs.Response)
                return;

            try {
                DpiList<ReadResult> response = eventArgs.Response;
                // If any listed bit is absent from this read, its group comes back null and the
                // whole update is skipped. A read covering only some items therefore leaves the
                // previous alerts and state in place.
                List<string> failure = GetActiveBits(response, FailureBits);
                List<string> outOfSpecification = GetActiveBits(response, OutOfSpecificationBits);
                List<string> maintenance = GetActiveBits(response, MaintenanceBits);
                List<string> checkFunction = GetActiveBits(response, CheckFunctionBits);

                if (null == failure || null == outOfSpecification || null == maintenance || null == checkFunction)
                    return;

                lock (_Lock) {
                    // The list is rebuilt on each read, so a bit that has cleared drops out of the
                    // alerts.
                    _Values.ActiveAlerts.Clear();
                    _Values.ActiveAlerts.AddRange(failure);
                    _Values.ActiveAlerts.AddRange(outOfSpecification);
                    _Values.ActiveAlerts.AddRange(maintenance);
                    _Values.ActiveAlerts.AddRange(checkFunction);

                    // The most severe group with at least one active bit wins. Example: with no
                    // failure or out-of-specification bits, and Deviation_Error and PST_Fail both
                    // set, the state is MaintenanceRequired, while both labels still appear in
                    // ActiveAlerts.
                    _Values.Ne107State = 1 <= failure.Count ? DashboardState.Failure
                                       : 1 <= outOfSpecification.Count ? DashboardState.OutOfSpecification
                                       : 1 <= maintenance.Count ? DashboardState.MaintenanceRequired
                                       : 1 <= checkFunction.Count ? DashboardState.CheckFunction
                                       : DashboardState.Good;
                }

                // Called outside the lock, since Push takes the lock itself to copy the values.
                Push();
            } catch (Exception ex) {
                _Log.Error("MainDashboardMediator :: OnPostReadAction : " + ex.Message, LogType.Both);
            }
        }

        protected override void Dispose(bool disposable) {
            if (_IsSubscribed) {
                LiveValues.Updated -= OnLiveValues;
                _IsSubscribed = false;
            }
            base.Dispose(disposable);
        }

        /// <summary>Picks up device values from the shared cache.</summary>
        private void OnLiveValues(string deviceId, Dictionary<string, double> values) {
            try {
                lock (_Lock) {
                    // An update for another device, or one that arrives before the id is known, is
                    // ignored and Push is not called.
                    if (null == _DeviceId || deviceId != _DeviceId)
                        return;

                    // Keys absent from the update keep their previous value. QVvalveValue fills
                    // Temperature, and keys such as TVvalveValue are not used here.
                    double value;
                    if (values.TryGetValue("SVvalveSValue", out value))
                        _Values.Sv = value;
                    if (values.TryGetValue("PVvalveValue", out value))
                        _Values.Pv = value;
                    if (values.TryGetValue("QVvalveValue", out value))
                        _Values.Temperature = value;
                    if (values.TryGetValue("supply_pressure", out value))
                        _Values.Supply = value;
                    if (values.TryGetValue("out1_pressure", out value))
                        _Values.Out1 = value;
                    if (values.TryGetValue("out2_pressure", out value))
                        _Values.Out2 = value;
                    if (values.TryGetValue("IP_pressure", out value))
                        _Values.Ip = value;
                }

                // Called after every matching update, even one that changed no field.
                Push();
            } catch (Exception ex) {
                _Log.Error("MainDashboardMediator :: OnLiveValues : " + ex.Message, LogType.Both);
            }
        }

        /// <summary>Sends a copy of the current values to the dashboard control.</summary>
        private void Push() {
            // Nothing is sent while the dashboard control is not on the page.
            MainDashboard dashboard = null == _WidgetController ? null : _WidgetController.GetControl(DashboardName) as MainDashboard;
            if (null == dashboard)
                return;

            // The copy lets dashboard.Update run outside the lock, holding an alert list that
            // later reads will not clear or refill.
            DashboardValues snapshot = new DashboardValues();
            lock (_Lock) {
                snapshot.Sv = _Values.Sv;
                snapshot.Pv = _Values.Pv;
                snapshot.Temperature = _Values.Temperature;
                snapshot.Supply = _Values.Supply;
                snapshot.Out1 = _Values.Out1;
                snapshot.Out2 = _Values.Out2;
                snapshot.Ip = _Values.Ip;
                snapshot.Ne107State = _Values.Ne107State;
                snapshot.ActiveAlerts.AddRange(_Values.ActiveAlerts);
            }
            dashboard.Update(snapshot);
        }

        /// <summary>Returns the labels of the active bits, in the given order; null when a bit is missing from the read.</summary>
        private static List<string> GetActiveBits(DpiList<ReadResult> response, string[] names) {
            List<string> active = new List<string>();
            foreach (string name in names) {
                // A missing result, a null value wrapper and a null value all count as missing.
                ReadResult result = response.Find(delegate(ReadResult R) { return R.Name.Equals(name); });
                if (null == result || null == result.Value || null == result.Value.Value)
                    return null;

                bool bit;
                // A value that does not parse as a bool counts as inactive, not missing. Example:
                // Sensor_Fail reading "True" adds "Sensor_Fail_label".
                if (bool.TryParse(result.Value.Value.ToString(), out bit) && bit)
                    active.Add(name + "_label");
            }
            return active;
        }
    }
}
