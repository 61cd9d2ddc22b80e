/*
 * Shows the About page of a device DTM as a WPF user control. Initialize first fills the caption
 * labels from the device's resource provider and the value fields and optional picture from the
 * DtmInfo. It then merges a theme resource dictionary read from the device package into this
 * control's resources. The Cancel button raises the Close event to whoever subscribed. Dispose
 * clears the image and drops the device and DtmInfo references.
 */
namespace DTMASDXXXX.UI
{
    #region << Imports >>

    using System;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;

    using uDPI.Device;
    using uDPI.Log;
    using uDTMBase.Common;
    using DeviceASDXXXX.Controls;

    #endregion

    /// <summary>
    /// About View
    /// </summary>
    public partial class AboutView : UserControl, IDeviceUIView
    {
        #region << Class Members >>

        /// <summary>
        /// Logger 
        /// </summary>
        private ILogger _Log = null;

        /// <summary>
        /// Device To Create View For
        /// </summary>
        private IClientDevice _Device = null;

        /// <summary>
        /// Dtm Information Interface
        /// </summary>
        private DtmInfo _DtmInfo = null;

        /// <summary>
        /// On close event delegate
        /// </summary>
        private CloseEventDelegate _OnClose = null;

        /// <summary>
        /// Invoke Id
        /// </summary>
        private String _InvokeId = String.Empty;

        /// <summary>
        /// Handlers are combined into the private _OnClose delegate, which OnCancel invokes.
        /// </summary>
        public event CloseEventDelegate Close
        {
            add
            {
                _OnClose += value;
            }
            
            remove
            {
                _OnClose -= value;
            }
        }

        #endregion

        /// <summary>
        /// Constructor For About View
        /// </summary>
        /// <param name="device"></param>
        /// <param name="log"></param>
        /// <param name="dtmInfo"></param>
        public AboutView(IClientDevice device, ILogger log, DtmInfo dtmInfo)
        {
            InitializeComponent();

            _DtmInfo = dtmInfo;
            _Log = log;
            _Device = device;
        }

        #region << IDeviceView >>

        /// <summary>
        /// The theme is merged even when ApplyLabel fails. The result is false only when no DtmInfo
        /// was supplied, and in that case an error is logged.
        /// </summary>
        public Boolean Initialize(String menuName)
        {
            Boolean result = false;
            
            result = ApplyLabel();

            InitializeControlDictionary();

            // Both paths return the same value, so a failure only adds a log entry and does not
            // change the outcome.
            if (!result)
            {
                _Log.Error(String.Format("AboutView::Initialize: Failed to initialize About View, failed to get string for {0} and {1}", "res_DeviceName", "res_Version"), LogType.FILE);

                return result;
            }

            return result;
        }

        /// <summary>
        /// Returns without logging if the device, its definition, its package or its package info
        /// is null.
        /// </summary>
        private void InitializeControlDictionary()
        {
            if ((_Device == null) || (_Device.DeviceDefinition == null) || (_Device.Package == null) || ((_Device.DeviceDefinition.PacakgeInfo == null)))
            {
                return;
            }

            using (Stream strmTheme = _Device.Package.GetFileStream(_Device.DeviceDefinition.PacakgeInfo.Theme))
            {
                if (strmTheme != null)
                {
                    // The stream's root element must be a ResourceDictionary; any other root makes
                    // this cast throw InvalidCastException. Merging the dictionary lets the
                    // theme's styles apply within this view.
                    ResourceDictionary AppThemeDictionary = (ResourceDictionary)XamlReader.Load(strmTheme);
                    this.Resources.MergedDictionaries.Add(AppThemeDictionary);

                    strmTheme.Close();
                }
                else
                {
                    _Log.Error(String.Format("AboutView:: InitializeControlDictionary : Failed to load Theme file."), LogType.FILE);
                }
            }

        }

        /// <summary>
        /// Apply the labels to the components
        /// </summary>
        /// <returns></returns>
        private Boolean ApplyLabel()
        {
            Boolean result = false;
            // Without a device or resource provider the captions keep their XAML values. This case
            // alone does not make the method return false.
            if (_Device != null && _Device.ResourceProvider != null)
            {
                this.deviceName.Text = _Device.ResourceProvider.GetString("res_deviceName");
                this.vendorName.Text = _Device.ResourceProvider.GetString("res_vendorName");
                this.version.Text = _Device.ResourceProvider.GetString("res_version");
                this.date.Text = _Device.ResourceProvider.GetString("res_date");
                this.classificarions.Text = _Device.ResourceProvider.GetString("res_classifications");
                this.description.Text = _Device.ResourceProvider.GetString("res_description");
            }

            // This is the only path that returns false, and it leaves the value fields unset.
            if (_DtmInfo == null)
            {
                return false;
            }

            this.DeviceName.Text = _DtmInfo.Name;
            this.DeviceVendor.Text = _DtmInfo.VendorName;
            this.DeviceVersion.Text = _DtmInfo.Version;
            // The date is formatted with the current culture's short date pattern.
            this.DeviceDate.Text = _DtmInfo.Date.ToShortDateString();
            this.DeviceClassificarions.Text = _DtmInfo.ClassificationID.ToString();
            this.DeviceDescription.Text = _DtmInfo.Descriptor;

            if (_DtmInfo.DeviceImagePath != null)
            {
                // new Uri(string) requires an absolute URI; a relative path throws
                // UriFormatException.
                this.image.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(_DtmInfo.DeviceImagePath));
            }
            result = true;
            return result;
        }

        public void OnOnlineStateChanged(Boolean state)
        {
            
        }

        /// <summary>
        /// Refresh all user controls
        /// </summary>
        public void Refresh()
        {
            
        }

        /// <summary>
        /// Returns true because this view holds no pending work that could block release.
        /// </summary>
        public Boolean PrepareToRelease()
        {
            return true;
        }

        /// <summary>
        /// Suppressing finalization tells the runtime that cleanup has already been done by
        /// Dispose(true).
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the image, _DtmInfo and _Device are cleared. The logger and the Close subscribers
        /// are kept.
        /// </summary>
        protected void Dispose(bool isDisposable)
        {

            if (isDisposable)
            {
                if (this.image != null)
                {
                    if (this.image.Source != null)
                    {
                        // Clearing the source releases the control's reference to the loaded
                        // bitmap before the field itself is dropped.
                        this.image.Source = null;
                    }
                    this.image = null;
                }

                _DtmInfo = null;
                _Device = null;

            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Triggered when Cancel button has been clicked on
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>        
        void OnCancel(object sender, RoutedEventArgs e)
        {
            // The delegate is null while no handler is subscribed, so calling it without this
            // check would throw NullReferenceException.
            if (_OnClose != null)
            {
                _OnClose();
            }
        }
        #endregion
    }
}
