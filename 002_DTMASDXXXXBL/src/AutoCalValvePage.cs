/*
 * Runs the first two steps of an auto-calibration selection wizard and keeps the user's choices in
 * shared static state. Entering the valve page resets that state to defaults and enables the page.
 * It also reads the device's stored valve, actuator and calibration types in the background; a
 * good read replaces the defaults and preselects the valve item. Next on the valve page checks the
 * local item, then adds the actuator page for a rotary valve or the mode page for a linear one.
 * The actuator page shows the remembered actuator type, checks the user's choice on Next and then
 * adds the mode page.
 */
using DeviceASDXXXX.Controls;
using System;
using System.Windows;
using uDPI.Common;
using uDPI.Delegates;
using uDPI.DataTypes;
using uDPI.Log;
using uDPI.UI;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// The selection lives in static fields, so every page and every instance shares one copy until
    /// Reset is called.
    /// </summary>
    internal static class AutoCalSelection
    {
        /// <summary>
        /// Valve codes and actuator codes both use the byte values 0 and 1; each field is compared
        /// only against its own pair of constants.
        /// </summary>
        public const byte ValveLinear = 0;
        public const byte ValveRotary = 1;
        public const byte ActuatorDouble = 0;
        public const byte ActuatorSingle = 1;

        public static byte ValveType = ValveLinear;
        public static byte ActuatorType = ActuatorDouble;
        /// <summary>
        /// Only a device value of 1 or 2 replaces this default of 1; any other value leaves it
        /// unchanged.
        /// </summary>
        public static byte CalType = 1;

        public static void Reset()
        {
            ValveType = ValveLinear;
            ActuatorType = ActuatorDouble;
            CalType = 1;
        }

        /// <summary>
        /// Does nothing when the wizard is not a MethodWidget, which includes a null wizard.
        /// </summary>
        public static void EnablePage(IWizard wizard)
        {
            MethodWidget widget = wizard as MethodWidget;
            if (widget != null)
            {
                widget.SetEnableState(true);
            }
        }

        /// <summary>
        /// Returns false with value 0 when the controller or item is missing, the value is null, or
        /// its text is not a whole number from 0 to 255; for example, "1" gives 1, while "256" or
        /// "-1" gives false.
        /// </summary>
        public static bool TryGetItemByte(IWidgetController controller, string itemName, out byte value)
        {
            value = 0;

            uDPI.Data.IDataItem item = controller?.GetItem(itemName);
            return item?.Value != null && byte.TryParse(item.Value.ToString(), out value);
        }

        /// <summary>
        /// Works like TryGetItemByte, but on a named entry of a read response; an entry with a bad
        /// status also gives false.
        /// </summary>
        public static bool TryGetByte(DpiList<ReadResult> readResults, string itemName, out byte value)
        {
            value = 0;
            ReadResult result = readResults?.Find(R => R.Name.Equals(itemName));
            return result != null
                && !result.IsStatusBad()
                && result.GetValue() != null
                && byte.TryParse(result.GetValue().ToString(), out value);
        }
    }

    /// <summary>
    /// Page 1 of the Auto Calibration "Select" wizard. The user picks the valve
    /// type (linear vs rotary). Clicking Next inserts the actuator page
    /// for rotary or the mode page directly for linear.
    /// </summary>
    internal class AutoCalValvePage : MethodPage
    {
        private const string ActuatorPage = "AutoCalActuatorPage";
        private const string ModePage = "AutoCalModePage";

        public AutoCalValvePage(ILogger logger) : base(logger)
        {
        }

        public override void Enter()
        {
            base.Enter();
            // Reset runs only here and not in ReEnter, so going back to this page keeps the
            // choices made on later pages.
            AutoCalSelection.Reset();
            AutoCalSelection.EnablePage(Wizard);
            ReadDeviceSelection();
        }

        public override void ReEnter()
        {
            base.ReEnter();
            AutoCalSelection.EnablePage(Wizard);
        }

        public override void OnNext(LoadNextCallback callback)
        {
            byte valveType;
            // A missing item, non-numeric text, or any code other than 0 or 1 keeps the user on
            // this page; the callback is not invoked, so the wizard does not advance.
            if (!AutoCalSelection.TryGetItemByte(Controller, "privitec_autocal_valve_local", out valveType)
                || (valveType != AutoCalSelection.ValveLinear && valveType != AutoCalSelection.ValveRotary))
            {
                ShowSelectionMessage();
                AutoCalSelection.EnablePage(Wizard);
                return;
            }

            AutoCalSelection.ValveType = valveType;
            // A linear valve has no actuator page, so the actuator type is forced to double-acting
            // and any value read from the device is dropped.
            if (valveType == AutoCalSelection.ValveLinear)
            {
                AutoCalSelection.ActuatorType = AutoCalSelection.ActuatorDouble;
            }

            // The next page is added before the callback is invoked, so the wizard already has it
            // when it loads the next step.
            Wizard.AddMethodPage(valveType == AutoCalSelection.ValveRotary ? ActuatorPage : ModePage);
            callback.Invoke();
        }

        private void ReadDeviceSelection()
        {
            if (Controller == null)
            {
                return;
            }

            DpiList<ReadSpecifier> readItems = new DpiList<ReadSpecifier>
            {
                new ReadSpecifier("privitec_autocal_vtype"),
                new ReadSpecifier("privitec_autocal_atype"),
                new ReadSpecifier("privitec_autocal_ctype")
            };

            // Results arrive in the callback; until it runs, the defaults set by Reset stay in
            // effect.
            Controller.ReadAsync(new OperationContext() { OperationMode = OperationMode.Output }, readItems, readResponse =>
            {
                byte valveType, actuatorType, calType;
                // If any of the three values is missing, has a bad status or is not a byte, none
                // of them is applied and the defaults remain.
                if (!AutoCalSelection.TryGetByte(readResponse, "privitec_autocal_vtype", out valveType)
                    || !AutoCalSelection.TryGetByte(readResponse, "privitec_autocal_atype", out actuatorType)
                    || !AutoCalSelection.TryGetByte(readResponse, "privitec_autocal_ctype", out calType))
                {
                    _Log.Error("AutoCalValvePage :: ReadDeviceSelection : Failed to read the auto calibration selection (Command 181). Default selection is used.");
                    AutoCalSelection.EnablePage(Wizard);
                    return;
                }

                // Any nonzero valve code maps to rotary, so 3 becomes 1. Only the lowest bit of
                // the actuator code counts: 2 gives double-acting and 3 gives single-acting.
                AutoCalSelection.ValveType = valveType != AutoCalSelection.ValveLinear
                    ? AutoCalSelection.ValveRotary
                    : AutoCalSelection.ValveLinear;
                AutoCalSelection.ActuatorType = (actuatorType & 0x01) != 0
                    ? AutoCalSelection.ActuatorSingle
                    : AutoCalSelection.ActuatorDouble;
                if (calType == 1 || calType == 2)
                {
                    AutoCalSelection.CalType = calType;
                }

                // Writing the choice into the local item preselects it on this page, and OnNext
                // later checks that same item.
                Controller.SetValue("privitec_autocal_valve_local", AutoCalSelection.ValveType.ToString());
                AutoCalSelection.EnablePage(Wizard);
                _Log.Info(string.Format("AutoCalValvePage :: ReadDeviceSelection : valve type {0}, actuator type {1}, CAL {2}",
                    valveType, actuatorType, calType));
            });
        }

        private void ShowSelectionMessage()
        {
            string message = Controller == null || Controller.ResourceProvider == null
                ? null
                : Controller.ResourceProvider.GetString("AutoCal_selection_invalid");
            // Falls back to a built-in English text when there is no controller, no resource
            // provider, or no localized string.
            MessageBox.Show(string.IsNullOrEmpty(message)
                ? "Make a selection, then click Next."
                : message);
        }
    }

    /// <summary>
    /// Page 2 of the Auto Calibration "Select" wizard, shown only for rotary
    /// valves. The user picks the actuator type (Dbl-acting or Sng-acting).
    /// </summary>
    internal class AutoCalActuatorPage : MethodPage
    {
        public AutoCalActuatorPage(ILogger logger) : base(logger)
        {
        }

        public override void Enter()
        {
            base.Enter();
            if (Controller != null)
            {
                // Shows the remembered actuator type as the current choice; it comes from the
                // device read or from the double-acting default.
                Controller.SetValue("privitec_autocal_actuator_local", AutoCalSelection.ActuatorType.ToString());
            }
            AutoCalSelection.EnablePage(Wizard);
        }

        public override void ReEnter()
        {
            base.ReEnter();
            AutoCalSelection.EnablePage(Wizard);
        }

        public override void OnNext(LoadNextCallback callback)
        {
            byte actuatorType;
            // Only 0 or 1 is accepted. Otherwise the same message as on the valve page is shown
            // and the wizard stays on this page.
            if (!AutoCalSelection.TryGetItemByte(Controller, "privitec_autocal_actuator_local", out actuatorType)
                || (actuatorType != AutoCalSelection.ActuatorDouble && actuatorType != AutoCalSelection.ActuatorSingle))
            {
                string message = Controller == null || Controller.ResourceProvider == null
                    ? null
                    : Controller.ResourceProvider.GetString("AutoCal_selection_invalid");
                MessageBox.Show(string.IsNullOrEmpty(message)
                    ? "Make a selection, then click Next."
                    : message);
                AutoCalSelection.EnablePage(Wizard);
                return;
            }

            AutoCalSelection.ActuatorType = actuatorType;
            Wizard.AddMethodPage("AutoCalModePage");
            callback.Invoke();
        }
    }
}
