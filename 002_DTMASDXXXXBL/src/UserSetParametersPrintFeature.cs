using System;
using uDPI.Data;
using uDPI.DataTypes;
using uDPI.Device;
using uDPI.Feature;
using uDPI.Log;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// Enabled only when the device parameter privitec_equal reads "2".
    /// </summary>
    internal class UserSetParametersPrintFeature : FeatureBase
    {
        #region Private Members
        private string _Value;
        private bool _IsUserSetEnabled;
        #endregion

        /// <summary>
        /// The value argument is not stored. _Value stays null until the first read, so the feature
        /// reports disabled until then.
        /// </summary>
        public UserSetParametersPrintFeature(string name, string value, IDeviceBase device, ILogger logger)
                    : base(name, device, logger)
        { }

        /// <summary>
        /// Get Items by which to update featureValueChanged Event
        /// </summary>
        /// <returns></returns>
        public override DpiList<ReadSpecifier> GetFeatureItems()
        {
            DpiList<ReadSpecifier> readItems = new DpiList<ReadSpecifier>();
            readItems.Add(new ReadSpecifier("privitec_equal"));
            return readItems;
        }

        /// <summary>
        /// Check If Feature is Enabled
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public override bool IsFeatureEnabled(string name)
        {
            // Also caches the result in _IsUserSetEnabled.
            return _IsUserSetEnabled = Convert.ToString(_Value) == "2" ? true : false;
        }

        /// <summary>
        /// Update Feature Values from read results
        /// </summary>
        /// <param name="readResults"></param>
        public override void UpdateFeatureValues(DpiList<ReadResult> readResults)
        {
            if (readResults == null)
            {
                return;
            }
            ReadResult readResult = readResults.Find(R => R.Name.Equals("privitec_equal"));
            var objectValue = readResult?.GetValue();
            if (readResult != null && objectValue != null)
            {
                string value = objectValue.ToString();
                // The change event is raised only when the text differs, so repeated identical
                // reads do not notify.
                if (_Value != value)
                {
                    _Value = value;
                    _FeatureValueChanged(_Name);
                }
            }
        }
    }
}
