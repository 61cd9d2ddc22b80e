/*
 * Runs a data control around the inner GuageText dial. Device values arrive through OnDataItemRead
 * or ValueChanged, are parsed to float, and are pushed onto GuageText on the UI thread. Initialize
 * reads the gauge definition, binds the data item, sets layout and applies a default 0–100 range.
 * The Loaded handler then applies the limits for the gauge type and the optimal range. A "Static"
 * gauge takes fixed limits from the definition, while a "Dynamic" gauge reads them from two other
 * controller items and re-reads them whenever either item's Value changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;

using uDPI.Data;
using uDPI.Common;
using uDPI.Log;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Class to handle the Gauge Control
    /// </summary>
    public partial class Guage : DataControl
    {
        #region Fields
        /// <summary>
        /// Last lower and upper limits applied by the Dynamic path. They start at 0 and are set to
        /// NaN after an invalid pair. A valid pair (lower below upper) always differs from 0 and 0
        /// in at least one value, and NaN compares unequal to every float, so the first valid pair,
        /// and the first after a reset, is always applied.
        /// </summary>
        private float _OldLowerLimit;
        private float _OldUpperLimit;
        /// <summary>
        /// Gauge type stored by Initialize. SetGuageType acts only on the exact strings "Static"
        /// and "Dynamic"; any other value leaves the limits as they are.
        /// </summary>
        string _GaugeType = string.Empty;
        string _SubscriptionName = string.Empty;
        /// <summary>
        /// Names of the controller items that hold the dynamic limits, refreshed from the variable
        /// definition on each Dynamic pass.
        /// </summary>
        string _LowerLimitItemName = string.Empty;
        string _UpperLimitItemName = string.Empty;
       
        // DependencyProperty - Current value of Control to display
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(Guage));                             

        // DependencyProperty - Minimum value of Gauge to display
        public static readonly DependencyProperty MinimumValueProperty = DependencyProperty.Register("MinimumValue", typeof(float), typeof(Guage), new UIPropertyMetadata());

        // DependencyProperty - Maximum value of Circular Gauge to display
        public static readonly DependencyProperty MaximumValueProperty = DependencyProperty.Register("MaximumValue", typeof(float), typeof(Guage), new UIPropertyMetadata());

        // DependencyProperty - Lower optimal value of Gauge to display
        public static readonly DependencyProperty OptimalRangeMinValueProperty = DependencyProperty.Register("OptimalRangeMinValue", typeof(float), typeof(Guage), new UIPropertyMetadata());

        // DependencyProperty - Upper optimal value of Circular Gauge to display
        public static readonly DependencyProperty OptimalRangeMaxValueProperty = DependencyProperty.Register("OptimalRangeMaxValue", typeof(float), typeof(Guage), new UIPropertyMetadata());
        #endregion

        #region Properties

        /// <summary>
        /// current value of Guage Control
        /// </summary>
        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// Minimum value of Guage Control
        /// </summary>
        public float MinimumValue
        {
            get { return (float)GetValue(MinimumValueProperty); }
            set { SetValue(MinimumValueProperty, value); }
        }

        /// <summary>
        /// Maximum value of Guage Control
        /// </summary>
        public float MaximumValue
        {
            get { return (float)GetValue(MaximumValueProperty); }
            set { SetValue(MaximumValueProperty, value); }
        }

        /// <summary>
        /// Lower optimal value of Guage Control
        /// </summary>
        public float OptimalRangeMinValue
        {
            get { return (float)GetValue(OptimalRangeMinValueProperty); }
            set { SetValue(OptimalRangeMinValueProperty, value); }
        }

        /// <summary>
        /// Upper optimal value of Guage Control
        /// </summary>
        public float OptimalRangeMaxValue
        {
            get { return (float)GetValue(OptimalRangeMaxValueProperty); }
            set { SetValue(OptimalRangeMaxValueProperty, value); }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// InitializeComponent builds the XAML tree, including GuageText, which every later method
        /// writes to.
        /// </summary>
        public Guage()
        {
            InitializeComponent();
            // Loaded can fire again each time the control re-enters the visual tree, so limits and
            // optimal ranges are reapplied each time; Dispose removes this handler.
            this.Loaded += GuageControl_Loaded;
        }

        #endregion
        
        #region Methods

        /// <summary>
        /// Gauge Control Loaded Event
        /// </summary>
        private void GuageControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Uses the _GaugeType stored by Initialize; while it is still empty this does nothing.
            // For Static it reapplies the definition limits that Initialize's later
            // SetMinimumGaugeRange call reset to 0–100. For Dynamic, Initialize never reads the
            // limit items; this call and the limit-change handlers do.
            SetGuageType(_GaugeType);
            SetOptimalRanges();

            // With this control as DataContext, bindings that name no source resolve against its
            // Value, limit and optimal range properties.
            this.DataContext = this;
        }

        /// <summary>
        /// Executed when DataItem Property changes.
        /// </summary>
        protected override void OnDataItemRead()
        {
            // A missing item or device value is logged, and the display keeps its last value.
            if (DataItem == null || DataItem.DeviceValue == null)
            {
                _Log.Error("Gauge:: DataItemHasChanged :DataItem changed event failed. DataItem is Null", LogType.FileOnly);
                return;
            }

            // double.Equals treats NaN as equal to itself, so a boxed double NaN is caught here.
            // It is shown directly as NaN, skipping the float parse and the nudge in ValueChanged.
            if (DataItem.DeviceValue.Equals(double.NaN))
            {
                GuageText.CurrentValue = double.NaN;
                return;
            }

            ValueChanged(DataItem.DeviceValue);
        }        

        /// <summary>
        /// Occurs on datapoint value change
        /// </summary>
        /// <param name="newValue"></param>
        public void ValueChanged(object newValue)
        {
            // Stays 0 when newValue is null, so a null value is displayed as 0 rather than
            // rejected.
            float currentValue = 0;

            // Parsing goes through ToString and float.TryParse with the current culture. For
            // example, a boxed double 12.5 becomes 12.5f, while text such as "n/a" is logged and
            // leaves the display unchanged.
            if (newValue != null && !float.TryParse(newValue.ToString(), out currentValue))
            {
                _Log.Error(string.Format("Gauge::ValueChanged: DataItem changed event failed. Value {0} is not able to convert to float type", newValue),
                    LogType.FileOnly);
                return;
            }

            // GuageText is a UI element, so it is only written on the dispatcher thread. From
            // other threads the same steps run through a synchronous Invoke, which blocks the
            // caller until they finish.
            if (Dispatcher.CheckAccess())
            {
                GuageText.CurrentValue = currentValue;
                GuageText.UpdateLayout();
                // After layout the value is read back. If it differs from currentValue and
                // currentValue is nonzero, it is kept; otherwise GuageText.CurrentValue is raised
                // by 0.00001 in place. For example, setting 42 normally reads back 42 and ends as
                // 42.00001, and setting 0 always ends as 0.00001. Either way there is a second
                // assignment, followed by another layout pass.
                GuageText.CurrentValue = (currentValue != GuageText.CurrentValue && currentValue != 0) ? GuageText.CurrentValue : GuageText.CurrentValue += 0.00001;
                GuageText.UpdateLayout();
            }
            else
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    GuageText.CurrentValue = currentValue;
                    GuageText.UpdateLayout();
                    GuageText.CurrentValue = (currentValue != GuageText.CurrentValue && currentValue != 0) ? GuageText.CurrentValue : GuageText.CurrentValue += 0.00001;
                    GuageText.UpdateLayout();
                }));
            }
        }
        
        /// <summary>
        /// Occurs on initializing the Guage Control
        /// </summary>
        public override void Initialize()
        {
            // The base initialization runs before the definition is checked, so it happens even
            // when the definition is missing or of the wrong type.
            base.Initialize();
          
            if (Definition == null)
            {
                _Log.Error("Gauge::Initialize: Failed to initialize. Definition is Null", LogType.FileOnly);
                return;
            }

            var guageCtrlDef = Definition as GaugeControlDefinition;
            if (guageCtrlDef == null)
            {
                _Log.Error("Gauge::Initialize: Failed to typecast Control Definition as Gauge Control Definition. Gauge Control Definition is Null",
                    LogType.FileOnly);
                return;
            }

            GuageText.IsWaitingForCallback = false;

            SetDataItem(Definition.DataItem);
            UpdateText();

            _GaugeType = (Definition as GaugeControlDefinition).GuageType;
            SetMargin(guageCtrlDef);            
            SetHorizontalAlignment(guageCtrlDef.HorizontalAlignment);
            

            // Static limits are applied here, but SetMinimumGaugeRange right after resets
            // MinimumValue and MaximumValue to 0 and 100; the Loaded handler's SetGuageType call
            // applies the definition limits again. A Dynamic gauge stays at 0–100 here until its
            // limit items are read.
            if (_GaugeType == "Static")
            {
                SetGuageType(_GaugeType);
            }
            SetMinimumGaugeRange();
            // The optimal range is set after the range here, and again on Loaded.
            SetOptimalRanges();

            this.DataContext = this;
        }

        /// <summary>
        /// Sets the Gauge Type of the Guage Control
        /// </summary>
        /// <param name="guageType">Gauge Type</param>
        private void SetGuageType(string guageType)
        {
            // A null or empty type, as before Initialize has stored one, does nothing.
            if (string.IsNullOrEmpty(guageType))
                return;

            if (guageType == "Static")
            {
                // When Definition is null, the && skips both parse checks and the limits stay 0,
                // so SetLimits(0, 0) is applied. A limit string that fails to parse is logged at
                // Debug level and leaves the previous limits in place.
                float upperLimit = 0, lowerLimit = 0;
                if (Definition != null && !float.TryParse((Definition as GaugeControlDefinition).LowerLimit, out lowerLimit))
                {
                    _Log.Debug(string.Format("Gauge::SetGuageType: Failed to set Gauge limit. Gauge Definition {0} lowerlimit value is not able to convert to float type", Definition.DataItem), LogType.FileOnly);
                    return;
                }

                if (Definition != null && !float.TryParse((Definition as GaugeControlDefinition).UpperLimit, out upperLimit))
                {
                    _Log.Debug(string.Format("Gauge::SetGuageType: Failed to set Gauge limit. Gauge Definition {0} upperlimit value is not able to convert to float type", Definition.DataItem), LogType.FileOnly);
                    return;
                }

                // Static limits are passed through as parsed, with no check that lower is below
                // upper.
                SetLimits(lowerLimit, upperLimit);
            }
            else if (guageType == "Dynamic")
            {
                // Cleared before any lookup, so IsFixedLimit stays false even when a check below
                // ends the pass early.
                GuageText.IsFixedLimit = false;

                if (Controller == null || Controller.Device == null)
                {
                    _Log.Error(string.Format("Gauge::SetGuageType : Failed to set the Gauge limit for variable {0}. Controller or Device is Null", DataItem.Name), LogType.FileOnly);
                    return;
                }

                // The variable definition of this gauge's data item names the two controller items
                // that carry its limits.
                var varDef = Controller.Device.FDADeviceConfiguration.GetVariableDefinition(DataItem.Name);
                if (varDef == null)
                {
                    _Log.Error(string.Format("Gauge::SetGuageType : Failed to get variable definition for variable {0}. Variable definition is Null", DataItem.Name), LogType.FileOnly);
                    return;
                }

                _LowerLimitItemName = varDef.LowerLimit;
                _UpperLimitItemName = varDef.UpperLimit;
                
                var lowerLimitItem = Controller.GetItem(_LowerLimitItemName) as DataItem;
                var upperLimitItem = Controller.GetItem(_UpperLimitItemName) as DataItem;

                // Items that are missing, are not DataItem instances, or have no value yet end the
                // pass silently. The limit-change handlers below try again when either item's
                // Value changes.
                if (lowerLimitItem == null || upperLimitItem == null)
                { return; }

                var lowerValue = lowerLimitItem.Value;
                var upperValue = upperLimitItem.Value;

                if (lowerValue == null || upperValue == null)
                {
                    return;
                }

                // Both the float and the double form of each limit must parse. The double values
                // drive the validity check, and the float values become the limits.
                float upperLimit = 0, lowerLimit = 0;
                double upperLimitD = 0, lowerLimitD = 0;


                if (!float.TryParse(lowerValue.ToString(), out lowerLimit))
                {
                    _Log.Error(string.Format("Gauge::SetGuageType: Failed to set the Gauge limit. Gauge Definition {0} lowerlimit value {1} is not able to convert to float type",
                        Definition.DataItem, lowerValue), LogType.FileOnly);
                    return;
                }

                if (!float.TryParse(upperValue.ToString(), out upperLimit))
                {
                    _Log.Error(string.Format("Gauge::SetGuageType: Failed to set the Gauge limit. Gauge Definition {0} upperlimit value {1} is not able to convert to float type",
                        Definition.DataItem, upperValue), LogType.FileOnly);
                    return;
                }

                if (!double.TryParse(lowerValue.ToString(), out lowerLimitD))
                {
                    _Log.Error(string.Format("Gauge::SetGuageType: Failed to set the Gauge limit. Gauge Definition {0} lowerlimit value {1} is not able to convert to double type",
                        Definition.DataItem, lowerValue), LogType.FileOnly);
                    return;
                }

                if (!double.TryParse(upperValue.ToString(), out upperLimitD))
                {
                    _Log.Error(string.Format("Gauge::SetGuageType: Failed to set the Gauge limit. Gauge Definition {0} upperlimit value {1} is not able to convert to double type",
                        Definition.DataItem, upperValue), LogType.FileOnly);
                    return;
                }

                // A reversed or equal pair, or an infinite limit, falls back to the default 0–100
                // scale; for example, lower 50 and upper 20 gives 0–100. The remembered limits
                // become NaN so that the next valid pair passes the change test below.
                if ((lowerLimitD >= upperLimitD) || double.IsInfinity(lowerLimitD) || double.IsInfinity(upperLimitD))
                {
                    SetMinimumGaugeRange();
                    _OldLowerLimit = float.NaN;
                    _OldUpperLimit = float.NaN;
                    return;
                }

                if (lowerValue != null && upperValue != null)
                {
                    if (!float.TryParse(lowerValue.ToString(), out lowerLimit))
                    {
                        _Log.Error(string.Format("Gauge::SetGuageType: Failed to set the Gauge limit. Gauge Definition {0} lowerlimit value {1} is not able to convert to float type",
                            Definition.DataItem, lowerLimit), LogType.FileOnly);
                        return;
                    }

                    if (!float.TryParse(upperValue.ToString(), out upperLimit))
                    {
                        _Log.Error(string.Format("Gauge::SetGuageType: Failed to set the Gauge limit. Gauge Definition {0} upperlimit value {1} is not able to convert to float type",
                            Definition.DataItem, upperLimit), LogType.FileOnly);
                        return;
                    }

                    // Limits are only reapplied when either one differs from the last applied
                    // pair. Repeated notifications with the same values, such as 0 and 50 twice,
                    // rebuild the scale once.
                    if (_OldLowerLimit != lowerLimit || _OldUpperLimit != upperLimit)
                    {
                        _OldLowerLimit = lowerLimit;
                        _OldUpperLimit = upperLimit;

                        // SetLimits already calls SetGuageScale. The flag is then set and the
                        // scale built a second time with _CanApplyScale true, as
                        // SetMinimumGaugeRange does.
                        SetLimits(lowerLimit, upperLimit);

                        GuageText._CanApplyScale = true;
                        GuageText.SetGuageScale();
                    }
                }

            }
        }

        /// <summary>
        /// Sets the Minimum Gauge range
        /// </summary>
        private void SetMinimumGaugeRange()
        {
            // Default range for when no valid dynamic limits are known: 0 to 100, mirrored onto
            // GuageText. _CanApplyScale is set before the scale is rebuilt.
            MinimumValue = 0;
            MaximumValue = 100;

            GuageText.MinValue = MinimumValue;
            GuageText.MaxValue = MaximumValue;

            GuageText._CanApplyScale = true;
            GuageText.SetGuageScale();
        }

        /// <summary>
        /// Sets the specified limits to the Guage Control
        /// </summary>
        /// <param name="lowerLimit"></param>
        /// <param name="upperLimit"></param>
        public void SetLimits(float lowerLimit, float upperLimit)
        {
            // Updates both the bindable properties and GuageText's own range, then re-sends the
            // current device value so it is redrawn against the new range before the scale is
            // rebuilt. It neither sets _CanApplyScale nor updates the remembered dynamic limits.
            MinimumValue = lowerLimit;
            MaximumValue = upperLimit;

            GuageText.MinValue = MinimumValue;
            GuageText.MaxValue = MaximumValue;

            // Without a device value only the scale is rebuilt.
            if (DataItem != null && DataItem.DeviceValue != null)
            {
                ValueChanged(DataItem.DeviceValue);
            }

            GuageText.SetGuageScale();
        }

        /// <summary>
        /// Sets the Optimal range values to the Gauge Control
        /// </summary>
        private void SetOptimalRanges()
        {
            // Runs only when the definition has a lower optimal value. The dial text turns white
            // as soon as that string is present, even if it then fails to parse. The upper value
            // is read only after the lower one parses; for example, low "20" and high "x" sets the
            // minimum to 20 and leaves the maximum unchanged.
            if (Definition != null && !string.IsNullOrEmpty((Definition as GaugeControlDefinition).OptimalRangeLow))
            {
                GuageText.DialTextColor = Colors.White;
                float value = 0;

                if (!float.TryParse((Definition as GaugeControlDefinition).OptimalRangeLow, out value))
                {
                    _Log.Error(string.Format("Gauge::SetOptimalRanges: Failed to set Optimal Range. Gauge Definition {0} lower optimal range value is not able to convert to float type",
                        Definition.DataItem), LogType.FileOnly);
                    return;
                }

                OptimalRangeMinValue = value;

                if (!string.IsNullOrEmpty((Definition as GaugeControlDefinition).OptimalRangeHigh))
                {
                    if (!float.TryParse((Definition as GaugeControlDefinition).OptimalRangeHigh, out value))
                    {

                        _Log.Error(string.Format("Gauge::SetOptimalRanges: Failed to set Optimal Range. Gauge Definition {0} higher optimal range value is not able to convert to float type",
                            Definition.DataItem), LogType.FileOnly);
                        return;
                    }

                    OptimalRangeMaxValue = value;
                }    
            }
        }                  

        /// <summary>
        /// Disposes the Control releasing all the resources
        /// </summary>
        /// <param name="isDisposable"></param>
        protected override void Dispose(bool isDisposable)
        {
            // Only the explicit dispose path detaches the Loaded handler; the base Dispose runs in
            // both cases.
            if (isDisposable)
            {                
                this.Loaded -= GuageControl_Loaded;
                
            }

            base.Dispose(isDisposable);
        }

        /// <summary>
        /// Occurs when the property of lower limit datapoint changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void LowerLimitDataItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only changes to the limit item's Value property are handled; other notifications
            // skip even the base handler. For a Dynamic gauge the limits are re-read on the UI
            // thread, with a synchronous Invoke when called from another thread.
            if (e.PropertyName == "Value")
            {
                base.LowerLimitDataItemPropertyChanged(sender, e);
                if (_GaugeType == "Dynamic")
                {
                    if (Dispatcher.CheckAccess())
                    {
                        SetGuageType(_GaugeType);
                    }
                    else
                    {
                        Dispatcher.Invoke(new Action(() =>
                        {
                            SetGuageType(_GaugeType);
                        }));
                    }                   
                }
            }
        }

        /// <summary>
        /// Occurs when the property of upper limit datapoint changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void UpperLimitDataItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value")
            {
                // Same handling as the lower-limit handler, for the upper limit item.
                base.UpperLimitDataItemPropertyChanged(sender, e);

                if (_GaugeType == "Dynamic")
                {
                    if (Dispatcher.CheckAccess())
                    {
                        SetGuageType(_GaugeType);
                    }
                    else
                    {
                        Dispatcher.Invoke(new Action(() =>
                        {
                            SetGuageType(_GaugeType);
                        }));
                    }                   
                }
            }
        }
        #endregion        

        /// <summary>
        /// Copies the DataItem from the Guage found in a CircularGaugeControl's DataContext; any
        /// other sender or context is ignored.
        /// </summary>
        private void GuageDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = sender as CircularGaugeControl;
            if (ctrl == null)
            {
                return;
            }

            var guage = ctrl.DataContext as Guage;

            if (guage == null)
            {
                return;
            }

            DataItem = guage.DataItem;
        }    
    }
}
