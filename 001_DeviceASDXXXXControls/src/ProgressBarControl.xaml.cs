/*
 * Builds a progress bar with a tick scale from a ProgressBarDefinition and keeps the bar's value
 * in step with a bound data item. Initialize, or ProgressBarLimitUpdate with a caller-given upper
 * limit, fills Scale with LinearScaleData ticks by counting down from the maximum to the minimum.
 * It then calls SetData, which subscribes to the controller's data item.
 * FirstSourceDataItemPropertyChanged then pushes each parsed value into pbValue on the UI thread.
 * Both builders share barControl and lower its Maximum while counting, so pbValue's range must be
 * set before the countdown.
 */
using uDPI.Data;
using uDPI.Core;
using uDPI.Log;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// ProgressBarControl used for Temperature and Airflow
    /// </summary>
    public partial class ProgressBarControl : DataControl
    {
        #region fields
        /// <summary>
        /// Tick entries shown beside the bar; each build assigns a new collection through the Scale
        /// setter rather than editing the old one.
        /// </summary>
        private ObservableCollection<LinearScaleData> _Scale;
        /// <summary>
        /// The Definition cast to ProgressBarDefinition on each build; its Maximum is counted down
        /// while ticks are made, so after a build it no longer holds the configured maximum.
        /// </summary>
        private ProgressBarDefinition barControl = null;
        /// <summary>
        /// Label height set before the tick loop and copied into every tick of that build, so all
        /// ticks of one build share it.
        /// </summary>
        private double _TextBoxHeight = 0;
        private string _progressBarType = string.Empty;
        #endregion

        #region Interface
        #region properties
        
        /// <summary>
        /// Scale of the progress bar
        /// </summary>
        public ObservableCollection<LinearScaleData> Scale 
        {
            get { return _Scale; }
            set
            {
                _Scale = value;
                // Raises the change so XAML, bound through DataContext = this, picks up the new
                // collection instance.
                OnPropertyChanged("Scale");
            }
        }

        /// <summary>
        /// Text box height
        /// </summary>
        public double TextBoxHeight
        {
            get { return _TextBoxHeight; }
            set
            {
                _TextBoxHeight = value;
                OnPropertyChanged("TextBoxHeight");
            }
        }
        #endregion
        #endregion

        #region Constructor
        /// <summary>
        /// ProgressBarControl
        /// </summary>
        public ProgressBarControl()
        {
            this.InitializeComponent();
        }
        #endregion

        #region Methods

        /// <summary>
        /// Intialize the Progress Bar
        /// </summary>
        public override void Initialize()
        {
            #region Valriable Declaration
            int i = 1;
            int num;


            base.Initialize();
            if (this.Definition == null)
            {
                _Log.Error("Multilinechart :: Initialize  : Definition  is null.", LogType.FileOnly);
                return;
            }

            // A definition of another type ends setup here, with Scale not yet assigned and no
            // data subscription.
            barControl = this.Definition as ProgressBarDefinition;
            if (barControl == null)
            {
                _Log.Error("Multilinechart :: Initialize  : barControl  is null.", LogType.FileOnly);
                return;
            }

            SetMargin(barControl);
            // Points the XAML bindings at this control's own properties such as Scale and
            // TextBoxHeight.
            this.DataContext = this;
            _progressBarType = (this.Definition as ProgressBarDefinition).ProgressBarType;
            Scale = new ObservableCollection<LinearScaleData>();
            // The range is copied to pbValue before the tick loop, because the loop lowers
            // barControl.Maximum all the way down to the minimum.
            pbValue.Minimum = Convert.ToDouble(barControl.Minimum);
            pbValue.Maximum = Convert.ToDouble(barControl.Maximum);

            if (barControl.Name == "QVvalveValue")
            {
                //reason 2 steps, 2 stars 1 text box, fit them accordingly
                TextBoxHeight = 7 * 2;
            }
            else
            {
                // Gives 17 for every bar except QVvalveValue, which gets 14 above.
                TextBoxHeight = 10 * 2 - 3;
            }
            #endregion

            #region Scale divider
            /***
           * This part will divide the stars into multiples.
           */   
            while (barControl.Maximum > barControl.Minimum)
            {
                // Ticks alternate: i starts at 1, so the first pass (i = 2) is a bold labelled
                // tick at the current maximum and the next is a thin one, and every pass lowers
                // Maximum by 10. With Minimum 0 and Maximum 100 the Scale gets 100, thin, 80,
                // thin, 60, thin, 40, thin, 20, thin, and the loop stops when Maximum reaches 0.
                // If Maximum is already at or below Minimum, only the closing tick is added.
                i++;
                LinearScaleData ls;
                if (i % 2 == 0)
                {
                    ls = new LinearScaleData(Logger);
                    if (ls == null)
                    {
                        _Log.Error("Multilinechart :: Initialize  : ls  is null.", LogType.FileOnly);
                        return;
                    }

                    // Thickness is passed as text: 2.6 for labelled ticks, 1.3 for thin ones.
                    ls.StrokeThicknessValue = "2.6";
                    // The label comes from the text form of the current Maximum; if that is not a
                    // whole number, the method returns with Scale only partly built and without
                    // subscribing to data.
                    if (!Int32.TryParse(Convert.ToString(barControl.Maximum), out num))
                    {
                        _Log.Error("Multilinechart :: Initialize  :cant not pasre the value.", LogType.FileOnly);
                        return;
                    }
                    ls.NumericValue = num;
                    ls.IsBold = true;
                    ls.TextHeight = TextBoxHeight;
                    barControl.Maximum = barControl.Maximum - 10;
                }
                else
                {
                    ls = new LinearScaleData(Logger);
                    if (ls == null)
                    {
                        _Log.Error("Multilinechart :: Initialize  : ls  is null.", LogType.FileOnly);
                        return;
                    }

                    // Thin ticks never set NumericValue, so they keep its default of -1.
                    ls.StrokeThicknessValue = "1.3";
                    ls.IsBold = false;
                    ls.TextHeight = TextBoxHeight;
                    barControl.Maximum = barControl.Maximum - 10;
                }
                Scale.Add(ls);
            }
            #endregion

            #region Alignment and boundary
          
            // A closing bold tick is added after the loop; its label is fixed at -40 for
            // QVvalveValue and 0 otherwise, not taken from Minimum.
            LinearScaleData lss = new LinearScaleData(Logger);
            lss.StrokeThicknessValue = "2.6";
            if (barControl.Name == "QVvalveValue")
            {
                lss.NumericValue = -40;
            }
            else
            {
                lss.NumericValue = 0;
            }
            lss.IsBold = true;
            lss.TextHeight = TextBoxHeight;
            Scale.Add(lss);
            #endregion
            // Subscription comes last, so any early return above leaves the bar without data
            // updates.
            SetData(barControl.DataItem);
        }

        /// <summary>
        /// Sets the Data Item to the specified bindableDataItem.
        /// </summary>
        /// <param name="dataItem">Sets the data item</param>
        public void SetData(string dataItem)
        {
            // Needs a controller and a non-empty item name; otherwise it logs and the bar never
            // receives values.
            if (this.Controller == null || string.IsNullOrEmpty(dataItem))
            {
                _Log.Error(String.Format("Multilinechart :: SetFirstSourceData : Failed to set Source data for {0}. Controller is Null", dataItem), LogType.FileOnly);
                return;
            }

            DataItem di = this.Controller.GetOrCreateBindableDataItem(dataItem) as DataItem;

            if (di != null)
            {
                // Each call attaches one more handler to the returned item; nothing here removes
                // one.
                di.PropertyChanged += new PropertyChangedEventHandler(FirstSourceDataItemPropertyChanged);
            }
        }

        /// <summary>
        /// Updates the progress bar value on data Item Change
        /// </summary>
        /// <param name="sender">Object where the event handler is attached</param>
        /// <param name="e">Property modified</param>
        private void FirstSourceDataItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            double val = 0;
            // Only changes of Value move the bar; other property notifications are ignored.
            if (e.PropertyName == "Value")
            {
                // Off the UI thread, the same handler is queued on the Dispatcher with the same
                // arguments, so pbValue is only touched on the UI thread.
                if (this.Dispatcher.CheckAccess())
                {
                    DataItem dataItem = sender as DataItem;
                    if (dataItem != null && dataItem.Value != null)
                    {
                        // Value is parsed from its string form; text that does not parse is logged
                        // and the bar keeps its previous value.
                        if (!Double.TryParse(dataItem.Value.ToString(), out val))
                        {
                            _Log.Error("Multilinechart :: SetFirstSourceData  : bindableDataItem is null or empty", LogType.FileOnly);
                            return;
                        }
                        // Infinity and NaN are dropped, keeping the last value; finite values
                        // outside the range are coerced by the WPF ProgressBar into
                        // Minimum..Maximum.
                        if (!(Double.IsInfinity(val))&&(!Double.IsNaN(val)))
                        pbValue.Value = val;
                    }
                }
                else
                {
                    this.Dispatcher.BeginInvoke(
                        new Action(() => FirstSourceDataItemPropertyChanged(sender, e))
                        );
                }
            }
        }

        #endregion
        
        #region Upper Limit Update
        /// <summary>
        /// This function is called if the upper limit is changed or based upon modes changed. Used for temperature.
        /// </summary>
        /// <param name="upperLimit">New Upper Limit</param>
        public void ProgressBarLimitUpdate(int upperLimit)
        {
            int i = 1;
            int num = 0;
            // Repeats the whole build done by Initialize with a new upper limit; the old Scale is
            // replaced, not edited.
            base.Initialize();
            if (this.Definition == null)
            {
                _Log.Error("Multilinechart :: ProgressBarUpdate  : Definition  is null.", LogType.FileOnly);
                return;
            }

            barControl = this.Definition as ProgressBarDefinition;
            if (barControl == null)
            {
                _Log.Error("Multilinechart :: ProgressBarUpdate  : barControl  is null.", LogType.FileOnly);
                return;
            }

            SetMargin(barControl);
            this.DataContext = this;
            _progressBarType = (this.Definition as ProgressBarDefinition).ProgressBarType;
            Scale = new ObservableCollection<LinearScaleData>();
            pbValue.Minimum = Convert.ToDouble(barControl.Minimum);
            // upperLimit sets both pbValue.Maximum and barControl.Maximum, so the countdown starts
            // from it no matter how far an earlier build lowered Maximum.
            pbValue.Maximum = barControl.Maximum = upperLimit;

            // The label height is 9.6 only for temperatureValue with a limit of exactly 185; every
            // other case gets 17.
            if ((barControl.Name == "temperatureValue") && (barControl.Maximum == 185))
            {

                TextBoxHeight = 9.6;

            }
            else
            {
                TextBoxHeight = 10 * 2 - 3;
            }
            #region Scale divider
            /***
           * This part will divide the stars into multiples.
           */
            while (barControl.Maximum > barControl.Minimum)
            {
                i++;
                LinearScaleData ls;
                if (i % 2 == 0)
                {
                    ls = new LinearScaleData(Logger);
                    if (ls == null)
                    {
                        _Log.Error("Multilinechart :: ProgressBarUpdate  : ls  is null.", LogType.FileOnly);
                        return;
                    }

                    ls.StrokeThicknessValue = "2.6";

                    if (!Int32.TryParse(Convert.ToString(barControl.Maximum), out num))
                    {
                        _Log.Error("Multilinechart :: ProgressBarUpdate  :cant not pasre the value.", LogType.FileOnly);
                        return;
                    }

                    ls.NumericValue = num;
                    ls.IsBold = true;
                    ls.TextHeight = TextBoxHeight;

                    // For temperatureValue a labelled step lowers Maximum by 15 and a thin step by
                    // 10, so labels are 25 apart. For example, a limit of 185 with Minimum -40
                    // gives labels 185, 160, 135, 110, 85, 60, 35, 10 and -15, with thin ticks
                    // between, and the loop ends at -40. Other bars step 10 and 10, so their
                    // labels are 20 apart.
                    if ((barControl.Name == "temperatureValue"))
                    {

                        barControl.Maximum = barControl.Maximum - 15;
                    }
                    else
                    {

                        barControl.Maximum = barControl.Maximum - 10;
                    }
                }
                else
                {
                    ls = new LinearScaleData(Logger);
                    if (ls == null)
                    {
                        _Log.Error("Multilinechart :: ProgressBarUpdate  : ls  is null.", LogType.FileOnly);
                        return;
                    }

                    ls.StrokeThicknessValue = "1.3";
                    ls.IsBold = false;
                    ls.TextHeight = TextBoxHeight;
                    barControl.Maximum = barControl.Maximum - 10;
                }
                Scale.Add(ls);
            }
            #endregion

            #region Alignment and boundary

            LinearScaleData lss = new LinearScaleData(Logger);
            lss.StrokeThicknessValue = "2.6";
            // Here the closing tick reads -40 for temperatureValue, while Initialize gives -40 to
            // QVvalveValue.
            if ((barControl.Name == "temperatureValue"))
            {
                lss.NumericValue = -40;
            }
            else
            {
                lss.NumericValue = 0;
            }
            lss.IsBold = true;
            lss.TextHeight = TextBoxHeight;
            Scale.Add(lss);
            #endregion
            // Runs SetData again after the rebuild, which attaches another handler to the item.
            SetData(barControl.DataItem);

        }
        #endregion
    }

    /// <summary>
    /// Sets the Stroke thickness to each Linear scale control
    /// </summary>
    public class LinearScaleData : DPIBase
    {
        #region fields
        /// <summary>
        /// One tick of the scale; each setter raises OnPropertyChanged with the property's name so
        /// that bound XAML updates.
        /// </summary>
        private string _StrokeThicknessValue;
        /// <summary>
        /// Starts at -1; only labelled ticks overwrite it.
        /// </summary>
        private int _NumericValue = -1;
        private double _TextHeight;
        private bool _IsBold;

        #endregion

        #region Interface
        #region Properties
        /// <summary>
        /// stroke thickness
        /// </summary>
        public string StrokeThicknessValue
        {
            get { return _StrokeThicknessValue; }
            set
            {
                _StrokeThicknessValue = value;
                OnPropertyChanged("StrokeThicknessValue");
            }
        }

        /// <summary>
        /// Numeric Value
        /// </summary>
        public int NumericValue
        {
            get { return _NumericValue; }
            set
            {
                _NumericValue = value;
                OnPropertyChanged("NumericValue");
            }
        }

        /// <summary>
        /// Text Height
        /// </summary>
        public double TextHeight
        {
            get { return _TextHeight; }
            set
            {
                _TextHeight = value;
                OnPropertyChanged("TextHeight");
            }
        }

        /// <summary>
        /// Bold Font
        /// </summary>
        public bool IsBold
        {
            get { return _IsBold; }
            set
            {
                _IsBold = value;
                OnPropertyChanged("IsBold");
            }
        }
        #endregion
        #endregion

        #region constructor
        /// <summary>
        /// This constructor sets the stroke thickness to null
        /// </summary>
        /// <param name="logger"></param>
        public LinearScaleData(ILogger logger)
            : base(logger)
        {

        }
        #endregion
    }
}
