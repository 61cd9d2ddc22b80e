/*
 * Applies a unit preset to UnitSetting when executed: the UnitsPresetUS name selects the US units,
 * and any other definition name selects SI.
 */
using DeviceASDXXXX.Controls;
using uDPI.Common;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Operations;

namespace DTMASDXXXX.BL {
    /// <summary>Sets the stored units to the SI or the US preset, chosen by the definition name.</summary>
    public class UnitPresetOperation : OperationBase {
        /// <summary>Definition names of the two presets.</summary>
        public const string SiName = "UnitsPresetSI";
        public const string UsName = "UnitsPresetUS";

        private readonly UnitPresetOperationDefinition _definition;

        public UnitPresetOperation(UnitPresetOperationDefinition definition, IWidgetController widgetController, ILogger logger) : base(definition, widgetController, logger) {
            _definition = definition;
        }

        public override bool Execute() {
            // A null definition or any name other than UsName, including one that matches neither
            // constant, falls back to SI.
            if (null != _definition && _definition.Name == UsName)
                UnitSetting.SetUs();
            else
                UnitSetting.SetSi();

            // Logs the units now stored, read back from UnitSetting after the preset.
            if (null != _Log)
                _Log.Info("UnitPresetOperation :: Execute : " + (null == _definition ? "-" : _definition.Name) + " -> " + UnitSetting.PressureUnit + ", " + UnitSetting.LengthUnit + ", " + UnitSetting.ForceUnit + ", " + UnitSetting.TemperatureUnit, LogType.Both);
            // Reports success in every case.
            return true;
        }
    }
}
