/*
 * Enables a feature from one device parameter: GetFeatureItems requests a read of privitec_equal,
 * UpdateFeatureValues caches the value as text and raises the change notification only when it
 * differs, and IsFeatureEnabled compares the cached text with "4".
 */
using System;
using uDPI.Log;
using uDPI.Feature;
using uDPI.Device;
using uDPI.DataTypes;
using uDPI.Configuration;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// Shows the print option only when the device parameter privitec_equal reads 4.
    /// </summary>
    internal class UserSetParametersPrintFeature : FeatureBase
    {
        private string _Value;
        private bool _IsUserSetEnabled;
        public UserSetParametersPrintFeature(string name, string value, IDeviceBase device, ILogger logger) : base(name, device, logger)
        {
        }

        public override DpiList<ReadSpecifier> GetFeatureItems()
        {
            var readSpecifiers = new DpiList<ReadSpecifier> { new ReadSpecifier("privitec_equal") };
            return readSpecifiers;
        }

        public override bool IsFeatureEnabled(string name)
        {
            // Until a read result arrives _Value is null, so this yields false; the outcome is
            // also kept in _IsUserSetEnabled.
            return _IsUserSetEnabled = Convert.ToString(_Value) == "4";
        }

        public override void UpdateFeatureValues(DpiList<ReadResult> readResults)
        {
            if (readResults == null)
            {
                return;
            }
            var statusResult = readResults.Find(R => R.Name.Equals("privitec_equal"));
            if (statusResult != null && statusResult.GetValue() != null)
            {
                var currentStatusValue = statusResult.GetValue().ToString();
                // Comparing with the cached text means repeated reads of the same value raise no
                // further change notifications.
                if (_Value != currentStatusValue)
                {
                    _Value = currentStatusValue;
                    _FeatureValueChanged(_Name);
                }
            }
        }
    }
}
