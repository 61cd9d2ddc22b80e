/*
 * Shows an image described by an ImageDefinition and loaded from the device package, as a control
 * the host configures through IControl. Logger and Definition must be set, and Device should be,
 * before Initialize. Initialize loads the image, applies size, margin and alignment parsed from
 * definition strings, and stores the definition in CurrentStateDefinition. SetPriorityNamurImage
 * later swaps picture and tooltip by status code on the UI thread. The Enabled and Visible setters
 * marshal to the dispatcher, and Dispose drops the references the control holds.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using uDPI.Common;
using uDPI.Configuration;
using uDPI.Device;
using uDPI.Log;
using uDPI.UI;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// A WPF Image control which implements IControl
    /// </summary>
    public class ImageControl : Image, IControl, IDisposable
    {
        #region Fields
     
        // DependencyProperty - Current state properties of ImageControl Container
        public static readonly DependencyProperty CurrentStateDefinitionProperty =
           DependencyProperty.Register("CurrentStateDefinition", typeof(ImageDefinition), typeof(ImageControl), new UIPropertyMetadata());
       
        /// <summary>
        /// Backing values for Enabled and Visible. They are public, so writing them directly
        /// bypasses the dispatcher and the Visibility update.
        /// </summary>
        public bool _Enabled;
        public bool _Visible;
        /// <summary>
        ///Property Changed Event.
        /// </summary>
        protected PropertyChangedEventHandler _PropertyChanged;

        #endregion

        #region Properties 

        /// <summary>
        /// ILog Interface instance
        /// </summary>
        public ILogger Logger { get; set; }

        /// <summary>
        /// Control Definition instance.
        /// </summary>
        public ControlDefinition Definition { get; set; }

        /// <summary>
        /// Controller Definition instance.
        /// </summary>
        public IWidgetController Controller { get; set; }

        /// <summary>
        /// FDa Device instance.
        /// </summary>
        public IClientDevice Device { get; set; }

        /// <summary>
        /// Images reference
        /// </summary>
        public ImageDefinition CurrentStateDefinition
        {
            get { return (ImageDefinition)GetValue(CurrentStateDefinitionProperty); }
            set { SetValue(CurrentStateDefinitionProperty, value); }
        }

        /// <summary>
        /// Gets or sets the Enabled
        /// </summary>
        public bool Enabled
        {
            get { return _Enabled; }
            set
            {
                // Only the stored flag changes, on the UI thread; the element's own IsEnabled is
                // not touched here.
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        _Enabled = value;
                    }));
                }
                else
                {
                    _Enabled = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the Visible
        /// </summary>
        public bool Visible
        {
            get
            {
                return _Visible;
            }
            set
            {
                // The flag is stored on the calling thread at once, while Visibility is set on the
                // UI thread. False maps to Collapsed, so the image also gives up its layout space.
                _Visible = value;

                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                    }));
                }
                else
                {
                    Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }
        #endregion
       
        #region Constructor
        /// <summary>
        /// Constructor class for default Control container
        /// </summary>
        public ImageControl()
            : base()
        {
            // To improve image rendering
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.LowQuality);
        }
        #endregion
        

        #region Events
        /// <summary>
        /// Property Changed Event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            // Explicit accessors keep handlers in the protected _PropertyChanged field, so
            // subclasses can raise the event through OnPropertyChanged.
            add
            {
                _PropertyChanged += value;
            }
            remove
            {
                _PropertyChanged -= value;
            }
        }
        /// <summary>
        /// Event Handler for showing the Property Change events.
        /// </summary>
        /// <param name="info"></param>
        protected void OnPropertyChanged(string info)
        {
            // With no subscribers this returns without building event args.
            if (_PropertyChanged == null)
            {
                return;
            }

            _PropertyChanged.Invoke(this, new PropertyChangedEventArgs(info));
        }
        #endregion

        #region Methods
        /// <summary>
        /// Initialize Method.
        /// </summary>
        public void Initialize()
        {
            // Logger is used here without a check, so it must be set before Initialize. A missing
            // or non-image definition is logged and leaves the control without an image.
            if (Definition == null)
            {
                Logger.Error("ImageControl:: Initialize : Failed to initialize. Definition is null", LogType.FileOnly);
                return;
            }

            var imageDef = Definition as ImageDefinition;
            if (imageDef == null)
            {
                Logger.Error("ImageControl:: Initialize : Failed to typecast Control Definition as Image Definition. Image Definition is null", LogType.FileOnly);
                return;
            }

            // Needs Device and its package. Without them only an error is logged and no image is
            // shown, but the remaining layout steps still run.
            SetImageSource(imageDef.ImageSource);

            // Only the definition named "PriorityAlert" gets a tooltip; its Description is the key
            // passed to the device's ResourceProvider.
            if (imageDef.Name == "PriorityAlert")
            {
                string toolTip = Device.ResourceProvider.GetString(imageDef.Description);
                this.ToolTip = toolTip;
            }
            CurrentStateDefinition = imageDef;

            SetMargin(imageDef);
            // -1 in the definition means keep the current size. For example, Height -1 leaves
            // WPF's default NaN (auto), while 48 fixes it at 48.
            Height = imageDef.Height != -1 ? imageDef.Height : Height;
            Width = imageDef.Width != -1 ? imageDef.Width : Width;

            SetVerticalAlignment(imageDef.VerticalAlignment);
            SetHorizontalAlignment(imageDef.HorizontalAlignment);

            // Bindings without their own source resolve against this control, for example its
            // CurrentStateDefinition.
            DataContext = this;
        }

        /// <summary>
        /// Converts Control properties from string to double and assigns them to the Control
        /// </summary>
        /// <param name="ctrlDefinition"></param>
        private void SetMargin(ControlDefinition ctrlDefinition)
        {
            // Expects "left,top,right,bottom"; an empty string keeps the current margin.
            if (string.IsNullOrEmpty(ctrlDefinition.Margin))
            {
                Logger.Debug("ImageControl::SetMargin: Failed to set Margin. No Margin definitions found", LogType.FileOnly);
                return;
            }

            double left = 0, top = 0, right = 0, bottom = 0;

            // Empty entries are dropped, so "5,,10,5,0" still yields four parts (5, 10, 5, 0).
            // Fewer than four parts keeps the margin, and parts beyond the fourth are ignored.
            var margin = ctrlDefinition.Margin.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            if (margin.Count() < 4)
            {
                Logger.Debug("ImageControl::SetMargin: Failed to set Margin. Margin definition is invalid", LogType.FileOnly);
                return;
            }

            // Any part that fails to parse with the current culture aborts the whole margin, so
            // either all four sides are applied or none.
            if (!double.TryParse(margin[0].ToString(), out left))
            {
                Logger.Debug(string.Format("ImageControl::SetMargin: Failed to set Margin. Left margin data {0} is invalid", margin[0]), LogType.FileOnly);
                return;
            }

            if (!double.TryParse(margin[1].ToString(), out top))
            {
                Logger.Debug(string.Format("ImageControl::SetMargin: Failed to set Margin. Top margin data {0} is invalid", margin[1]), LogType.FileOnly);
                return;
            }

            if (!double.TryParse(margin[2].ToString(), out right))
            {
                Logger.Debug(string.Format("ImageControl::SetMargin: Failed to set Margin. Right margin data {0} is invalid", margin[2]), LogType.FileOnly);
                return;
            }

            if (!double.TryParse(margin[3].ToString(), out bottom))
            {
                Logger.Debug(string.Format("ImageControl::SetMargin: Failed to set Margin. Bottom margin data {0} is invalid", margin[3]), LogType.FileOnly);
                return;
            }

            // For example, "5,10,5,0" gives left 5, top 10, right 5, bottom 0.
            Margin = new Thickness(left, top, right, bottom);
        }

        /// <summary>
        /// Sets the Horizontal alignment to the Control.
        /// </summary>
        /// <param name="hAlignment">Horizontal alignment</param>
        private void SetHorizontalAlignment(string hAlignment)
        {
            if (string.IsNullOrEmpty(hAlignment))
            {
                return;
            }

            // Matching is case-insensitive through ToLower. "Center" maps to Center, while an
            // unknown word such as "middle" keeps the current alignment.
            switch (hAlignment.ToLower())
            {
                case "left":
                    HorizontalAlignment = HorizontalAlignment.Left;
                    break;
                case "right":
                    HorizontalAlignment = HorizontalAlignment.Right;
                    break;
                case "center":
                    HorizontalAlignment = HorizontalAlignment.Center;
                    break;
                case "stretch":
                    HorizontalAlignment = HorizontalAlignment.Stretch;
                    break;
                default: break;
            }
        }

        /// <summary>
        /// Sets the Vertical alignment to the Control.
        /// </summary>
        /// <param name="vAlignment">Vertical alignment</param>
        private void SetVerticalAlignment(string vAlignment)
        {
            if (string.IsNullOrEmpty(vAlignment))
            {
                return;
            }

            // Same rules as the horizontal case: case-insensitive, and unknown values change
            // nothing.
            switch (vAlignment.ToLower())
            {
                case "top":
                    VerticalAlignment = VerticalAlignment.Top;
                    break;
                case "bottom":
                    VerticalAlignment = VerticalAlignment.Bottom;
                    break;
                case "center":
                    VerticalAlignment = VerticalAlignment.Center;
                    break;
                case "stretch":
                    VerticalAlignment = VerticalAlignment.Stretch;
                    break;
                default: break;
            }
        }

        /// <summary>
        /// Sets the specified Image source to the Control.
        /// </summary>
        /// <param name="imageSource">Image source of the Control</param>
        private void SetImageSource(string imageSource)
        {
            // The image is looked up by file name inside the device package. Without a device or
            // package nothing is loaded and the previous Source stays.
            if (Device == null || Device.Package == null)
            {
                Logger.Error(string.Format("ImageControl::SetImageSource:Failed to set Image Source {0}. Device is Null", imageSource), LogType.FileOnly);
                return;
            }
         
            // BitmapCacheOption.OnLoad decodes the whole image during Create, so the stream can be
            // closed and disposed right after without losing the picture.
            using (var stream = Device.Package.GetFileStream(imageSource))
            {
                if (stream != null)
                {
                    // for Bitmap frame
                    Source = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    stream.Close();
                }
                else
                {
                    // A name not found in the package leaves the previous image in place.
                    Logger.Error(string.Format("ImageControl::SetImageSource:Failed to load Image Source. Unable to get stream object for the resource {0}", imageSource),
                        LogType.FileOnly);
                }
            }
        }

        /// <summary>
        /// Sets an specified image from the Device package to the Image Control
        /// </summary>
        /// <param name="imageName">Name of the image</param>
        /// <param name="toolTip"> Tooltip to be set for respective image</param>
        public void SetPriorityNamurImage(int imageName, string toolTip)
        {
            // Runs synchronously on the UI thread; called from the UI thread itself, Invoke runs
            // the delegate directly. Codes 1 to 5 each pick one package image and set the tooltip,
            // even if that image fails to load; for example, 3 loads "MaintReq.png". Any other
            // code changes neither image nor tooltip.
            Dispatcher.Invoke(new Action(() =>
            {
                switch (imageName)
                {
                    case 1:
                        SetImageSource("Failure.png");
                        ToolTip = toolTip;
                        break;

                    case 2:
                        SetImageSource("OutOfSpec.png");
                        ToolTip = toolTip;
                        break;

                    case 3:
                        SetImageSource("MaintReq.png");
                        ToolTip = toolTip;
                        break;

                    case 4:
                        SetImageSource("CheckFunction.png");
                        ToolTip = toolTip;
                        break;

                    case 5:
                        SetImageSource("GreenCheckmark.png");
                        ToolTip = toolTip;
                        break;
                    default: break;
                }
            }));
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Releases the resources
        /// </summary>
        public void Dispose()
        {
            // Public entry point; it always takes the explicit-dispose branch.
            Dispose(true);
        }

        /// <summary>
        /// Disposes the datacontrol
        /// </summary>
        public virtual void Dispose(bool disposable)
        {
            // Clears the image and the definition, device and controller references. Logger and
            // the PropertyChanged subscribers are kept. A second call just assigns the same nulls
            // again.
            if (disposable)
            {
                Source = null;
                Definition = null;
                CurrentStateDefinition = null;                          
                Device = null;
                Controller = null;                
            }
        }
        #endregion
    }
}
