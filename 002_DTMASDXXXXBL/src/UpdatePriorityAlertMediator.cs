/*
 * Picks one of five priority levels for the "PriorityAlert" image control after each read, based
 * on 26 boolean results in the read response. OnPostReadAction resolves the control and looks up
 * each named result in turn, parsing its value as a bool. A missing result or a null Value ends
 * the method silently and leaves the image as it was. The flags are grouped into four list fields.
 * The first group with any true flag, in the order failure, out of specification, maintenance
 * required, check function, sets the image with its level and localized label; with no true flag
 * the level is 5.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using uDPI.DataTypes;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Mediators;
using DeviceASDXXXX.Controls;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// Its only state is per read: the fields are overwritten on every read that gets far enough to
    /// set them.
    /// </summary>
    public class UpdatePriorityAlertMediator : WidgetMediatorBase
    {
        /// <summary>
        /// Looked up again at the start of every read, so it always holds the controller's current
        /// "PriorityAlert" control.
        /// </summary>
        private ImageControl _ImageControl;
        /// <summary>
        /// The four lists are rebuilt before they are tested, so contents left from an earlier read
        /// never affect the outcome.
        /// </summary>
        private List<bool> _FailureAlerts;
        private List<bool> _CheckFunctionAlerts;
        private List<bool> _MaintenanceRequiredAlerts;
        private List<bool> _OutOfSpecificationAlerts;

        public UpdatePriorityAlertMediator(string name, IWidgetController deviceWidget, ILogger logger) : base(name, deviceWidget, logger)
        {
        }

        /// <summary>
        /// The lookups stop at the first absent result. A response that carries only some of the 26
        /// names changes nothing; the image is set only when all of them are present with a
        /// non-null Value.
        /// </summary>
        public override void OnPostReadAction(object source, ReadResultItemsEventArgs eventArgs)
        {
            if (_WidgetController == null)
            {
                _Log.Error("UpdatePriorityAlertMediator :: OnPostReadAction : WidgetController is null", LogType.ConsoleAndFileLog);
                return;
            }
            _ImageControl = _WidgetController.GetControl("PriorityAlert") as ImageControl;
            if (_ImageControl == null)
            {
                _Log.Error("UpdatePriorityAlertMediator :: OnPostReadAction : ImageControl is null", LogType.ConsoleAndFileLog);
                return;
            }
            // Every lookup follows this pattern. Find returns the first item whose Name matches
            // exactly (ordinal, case-sensitive), or null. A null item or null Value ends the
            // handler without logging.
            var compVoltageLowResult = eventArgs.Response.Find(R => R.Name.Equals("Compliance_Voltage_Low"));
            if (compVoltageLowResult == null || compVoltageLowResult.Value == null)
            {
                return;
            }
            // bool.TryParse accepts "True" or "False" in any letter case, with surrounding
            // whitespace allowed. Any other text, such as "1", leaves the flag false, so an
            // unparsable value counts as no alert. The return value is not checked.
            bool.TryParse(compVoltageLowResult.Value.Value.ToString(), out var compVoltageLowAlert);

            var compVoltageHighResult = eventArgs.Response.Find(R => R.Name.Equals("Compliance_Voltage_High"));
            if (compVoltageHighResult == null || compVoltageHighResult.Value == null)
            {
                return;
            }
            bool.TryParse(compVoltageHighResult.Value.Value.ToString(), out var compVoltageHighAlert);

            // Despite the variable names, this looks up Loop_Current_Low, and its flag joins the
            // failure group.
            var compVoltageLowResultOS = eventArgs.Response.Find(R => R.Name.Equals("Loop_Current_Low"));
            if (compVoltageLowResultOS == null || compVoltageLowResultOS.Value == null)
            {
                return;
            }
            bool.TryParse(compVoltageLowResultOS.Value.Value.ToString(), out var compVoltageLowAlertOS);

            var loopFixedModeResult = eventArgs.Response.Find(R => R.Name.Equals("Loop_Fixed_Mode"));
            if (loopFixedModeResult == null || loopFixedModeResult.Value == null)
            {
                return;
            }
            bool.TryParse(loopFixedModeResult.Value.Value.ToString(), out var loopFixedModeAlert);

            // Friction_Mode feeds stuffingModeAlert, which belongs to the check function group.
            var stuffingModeResult = eventArgs.Response.Find(R => R.Name.Equals("Friction_Mode"));
            if (stuffingModeResult == null || stuffingModeResult.Value == null)
            {
                return;
            }
            bool.TryParse(stuffingModeResult.Value.Value.ToString(), out var stuffingModeAlert);

            var tunningDamping2LowResult = eventArgs.Response.Find(R => R.Name.Equals("2_Damping_Low"));
            if (tunningDamping2LowResult == null || tunningDamping2LowResult.Value == null)
            {
                return;
            }
            bool.TryParse(tunningDamping2LowResult.Value.Value.ToString(), out var tunningDamping2LowAlert);

            var tunningDamping1LowResult = eventArgs.Response.Find(R => R.Name.Equals("1_Damping_Low"));
            if (tunningDamping1LowResult == null || tunningDamping1LowResult.Value == null)
            {
                return;
            }
            bool.TryParse(tunningDamping1LowResult.Value.Value.ToString(), out var tunningDamping1LowAlert);

            var useShapeModeResult = eventArgs.Response.Find(R => R.Name.Equals("Use_Shape_Mode"));
            if (useShapeModeResult == null || useShapeModeResult.Value == null)
            {
                return;
            }
            bool.TryParse(useShapeModeResult.Value.Value.ToString(), out var useShapeModeAlert);

            var tunePointSenseLowResult = eventArgs.Response.Find(R => R.Name.Equals("Tune_Point_Low"));
            if (tunePointSenseLowResult == null || tunePointSenseLowResult.Value == null)
            {
                return;
            }
            bool.TryParse(tunePointSenseLowResult.Value.Value.ToString(), out var tunePointSenseLowAlert);

            var tunePointSenseHighResult = eventArgs.Response.Find(R => R.Name.Equals("Tune_Point_High"));
            if (tunePointSenseHighResult == null || tunePointSenseHighResult.Value == null)
            {
                return;
            }
            bool.TryParse(tunePointSenseHighResult.Value.Value.ToString(), out var tunePointSenseHighAlert);

            var pstFailResult = eventArgs.Response.Find(R => R.Name.Equals("PST_Fail"));
            if (pstFailResult == null || pstFailResult.Value == null)
            {
                return;
            }
            bool.TryParse(pstFailResult.Value.Value.ToString(), out var pstFailAlert);
            
            var tunePointAdjMinResult = eventArgs.Response.Find(R => R.Name.Equals("Tune_Point_Adjust_Min"));
            if (tunePointAdjMinResult == null || tunePointAdjMinResult.Value== null)
            {
                return;
            }
            bool.TryParse(tunePointAdjMinResult.Value.Value.ToString(), out var tunePointAdjMinAlert);

            var tunePointAdjMaxResult = eventArgs.Response.Find(R => R.Name.Equals("Tune_Point_Adjust_Max"));
            if (tunePointAdjMaxResult == null || tunePointAdjMaxResult.Value == null)
            {
                return;
            }
            bool.TryParse(tunePointAdjMaxResult.Value.Value.ToString(), out var tunePointAdjMaxAlert);

            var deviationErrorResult = eventArgs.Response.Find(R => R.Name.Equals("Deviation_Error"));
            if (deviationErrorResult == null || deviationErrorResult.Value == null)
            {
                return;
            }
            bool.TryParse(deviationErrorResult.Value.Value.ToString(), out var deviationErrorAlert);

            // AngleSmall feeds angleSmallAlert in the maintenance required group.
            var posSensorLoErrorResult = eventArgs.Response.Find(R => R.Name.Equals("AngleSmall"));
            if (posSensorLoErrorResult == null || posSensorLoErrorResult.Value == null)
            {
                return;
            }
            bool.TryParse(posSensorLoErrorResult.Value.Value.ToString(), out var angleSmallAlert);

            var tuningFailResult = eventArgs.Response.Find(R => R.Name.Equals("Tuning_Fail"));
            if (tuningFailResult == null || tuningFailResult.Value == null)
            {
                return;
            }
            bool.TryParse(tuningFailResult.Value.Value.ToString(), out var tuningFailAlert);

            var centerPosErrorResult = eventArgs.Response.Find(R => R.Name.Equals("Center_Position_Error"));
            if (centerPosErrorResult == null || centerPosErrorResult.Value == null)
            {
                return;
            }
            bool.TryParse(centerPosErrorResult.Value.Value.ToString(), out var centerPosErrorAlert);

            var notCalibrated2Result = eventArgs.Response.Find(R => R.Name.Equals("Not_Calibrated_2"));
            if (notCalibrated2Result == null || notCalibrated2Result.Value == null)
            {
                return;
            }
            bool.TryParse(notCalibrated2Result.Value.Value.ToString(), out var notCalibrated2Alert);

            var notCalibrated1Result = eventArgs.Response.Find(R => R.Name.Equals("Not_Calibrated_1"));
            if (notCalibrated1Result == null || notCalibrated1Result.Value == null)
            {
                return;
            }
            bool.TryParse(notCalibrated1Result.Value.Value.ToString(), out var notCalibrated1Alert);

            var supplyPressureLoLimResult = eventArgs.Response.Find(R => R.Name.Equals("Supply_Pressure_Low_Limit"));
            if (supplyPressureLoLimResult == null || supplyPressureLoLimResult.Value == null)
            {
                return;
            }
            bool.TryParse(supplyPressureLoLimResult.Value.Value.ToString(), out var supplyPressureLoLimAlert);

            var supplyPressureHiLimResult = eventArgs.Response.Find(R => R.Name.Equals("Supply_Pressure_High_Limit"));
            if (supplyPressureHiLimResult == null || supplyPressureHiLimResult.Value == null)
            {
                return;
            }
            bool.TryParse(supplyPressureHiLimResult.Value.Value.ToString(), out var supplyHighPressureLimAlert);

            var tempSensorLoLimResult = eventArgs.Response.Find(R => R.Name.Equals("Temperature_Sensor_Low_Limit"));
            if (tempSensorLoLimResult == null || tempSensorLoLimResult.Value == null)
            {
                return;
            }
            bool.TryParse(tempSensorLoLimResult.Value.Value.ToString(), out var tempSensorLoLimAlert);

            var tempSensorHiLimResult = eventArgs.Response.Find(R => R.Name.Equals("Temperature_Sensor_High_Limit"));
            if (tempSensorHiLimResult == null || tempSensorHiLimResult.Value == null)
            {
                return;
            }
            bool.TryParse(tempSensorHiLimResult.Value.Value.ToString(), out var tempSensorHiLimAlert);

            var posSensorLoLimResult = eventArgs.Response.Find(R => R.Name.Equals("Positioner_Sensor_Low_Limit"));
            if (posSensorLoLimResult == null || posSensorLoLimResult.Value == null)
            {
                return;
            }
            bool.TryParse(posSensorLoLimResult.Value.Value.ToString(), out var posSensorLoLimAlert);

            var posSensorHiLimResult = eventArgs.Response.Find(R => R.Name.Equals("Positioner_Sensor_High_Limit"));
            if (posSensorHiLimResult == null || posSensorHiLimResult.Value == null)
            {
                return;
            }
            bool.TryParse(posSensorHiLimResult.Value.Value.ToString(), out var posSensorHiLimAlert);

            // Loop_Current_High belongs to the out of specification group, whereas
            // Loop_Current_Low counts as a failure.
            var loopCurHiResult = eventArgs.Response.Find(R => R.Name.Equals("Loop_Current_High"));
            if (loopCurHiResult == null || loopCurHiResult.Value == null)
            {
                return;
            }
            bool.TryParse(loopCurHiResult.Value.Value.ToString(), out var loopCurHiAlert);

            // Only the grouping and the image update are inside the try. An exception from the
            // resource lookup or the image control is logged with its message and not rethrown.
            try
            {
                // The groups are declared in a different order from the one the decision below
                // uses. Only membership matters, because each list is tested with Any.
                _FailureAlerts = new List<bool>
                {
                    compVoltageLowAlert,
                    compVoltageHighAlert,
                    compVoltageLowAlertOS,
                };
                _CheckFunctionAlerts = new List<bool>
                {
                    loopFixedModeAlert,
                    stuffingModeAlert,
                    tunningDamping2LowAlert,
                    tunningDamping1LowAlert,
                    useShapeModeAlert,
                    tunePointSenseLowAlert,
                    tunePointSenseHighAlert,
                    pstFailAlert
                };
                _MaintenanceRequiredAlerts = new List<bool>
                {
                    tunePointAdjMinAlert,
                    tunePointAdjMaxAlert,
                    deviationErrorAlert,
                    angleSmallAlert,
                    tuningFailAlert,
                    centerPosErrorAlert,
                    notCalibrated2Alert,
                    notCalibrated1Alert
                };
                _OutOfSpecificationAlerts = new List<bool>
                {
                    supplyPressureLoLimAlert,
                    supplyHighPressureLimAlert,
                    tempSensorLoLimAlert,
                    tempSensorHiLimAlert,
                    posSensorLoLimAlert,
                    posSensorHiLimAlert,
                    loopCurHiAlert
                };
                
                // The else-if chain ranks the groups: failure 1, out of specification 2,
                // maintenance required 3, check function 4, none 5. Example: with
                // Loop_Current_High and PST_Fail both true, the result is level 2 with the
                // OutOfSpecification_label text, because out of specification is tested before
                // check function. Adding Compliance_Voltage_Low as true makes it level 1.
                if (_FailureAlerts.Any(x => x))
                {
                    _ImageControl.SetPriorityNamurImage(1, _Device.ResourceProvider.GetString("Failure_label"));
                }
                else if (_OutOfSpecificationAlerts.Any(x => x))
                {
                    _ImageControl.SetPriorityNamurImage(2, _Device.ResourceProvider.GetString("OutOfSpecification_label"));
                }
                else if (_MaintenanceRequiredAlerts.Any(x => x))
                {
                    _ImageControl.SetPriorityNamurImage(3, _Device.ResourceProvider.GetString("MaintenanceRequired_label"));
                }
                else if (_CheckFunctionAlerts.Any(x => x))
                {
                    _ImageControl.SetPriorityNamurImage(4, _Device.ResourceProvider.GetString("CheckFunction_label"));
                }
                else
                {
                    // Reached only when all 26 flags are false, which includes any values that
                    // failed to parse.
                    _ImageControl.SetPriorityNamurImage(5, _Device.ResourceProvider.GetString("Good_label"));
                }
            }
            catch (Exception e) {
                _Log.Error("UpdatePriorityAlertMediator :: OnPostReadAction : " + e.Message, LogType.ConsoleAndFileLog);
            }
        }

        /// <summary>
        /// Drops the four list references whatever the disposable argument is. _ImageControl keeps
        /// its reference.
        /// </summary>
        protected override void Dispose(bool disposable)
        {
            if (_FailureAlerts != null)
            {
                _FailureAlerts = null;
            }
            if (_CheckFunctionAlerts != null)
            {
                _CheckFunctionAlerts = null;
            }
            if (_MaintenanceRequiredAlerts != null)
            {
                _MaintenanceRequiredAlerts = null;
            }
            if (_OutOfSpecificationAlerts != null)
            {
                _OutOfSpecificationAlerts = null;
            }
        }
    }
}
