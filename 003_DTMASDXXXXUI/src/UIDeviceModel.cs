/*
 * Manages the lifetime of one device instance and its WPF view for the ActiveX control.
 * InitializeLogger must run first, because it creates the logger and the ProgressBar whose
 * dispatcher BeginLoadDeviceUI uses to build the device and view on that thread. Loading creates
 * the device through DeviceFactory with a frame UI adapter over the DTM connector. It then applies
 * the frame language and the starting online state taken from OperationMode, and picks AboutView
 * or DeviceUIView by menu. GetDtmBOConnector hands this model to a DTMASDXXXXBOConnector, and the
 * public handlers forward online state, language, disconnect and upload events to the device and
 * view. Unloading releases the device; Dispose releases the view and the device.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Threading;
using uDPI.Common;
using uDPI.Core;
using uDPI.DataTypes;
using uDPI.Device;
using uDPI.Interfaces;
using uDPI.Log;
using uDPI.UI;
using uDTM.Common;
using uDTM.Core;
using uDTMBase.Common;
using uDTMBase.DeviceDtm.DeviceModel;
using DeviceASDXXXX.Controls;

namespace DTMASDXXXX.UI
{
    public class UIDeviceModel : IUDeviceDtmUIModel, IDisposable
    {
        #region Private Members
        /// <summary>
        /// Null until IntializeDevice creates it, and null again after unload or Dispose; most
        /// handlers check for null first.
        /// </summary>
        private IClientDevice _Device;
        private ILogger _Log;
        private DtmInfo _DtmInfo;
        private IUDtmUIConnector _DtmUIConnector;
        /// <summary>
        /// Set on the dispatcher thread during load; OnlineStateChanged and OnUploadFinished act
        /// only when it exists.
        /// </summary>
        private IDeviceUIView _View;
        /// <summary>
        /// Never shown; it is kept for its Dispatcher, which belongs to the thread that called
        /// InitializeLogger.
        /// </summary>
        private ProgressBar _ProgressBar;
        #endregion

        /// <summary>
        /// Must be set before BeginLoadDeviceUI, because IntializeDevice reads it to choose the
        /// device's starting online state.
        /// </summary>
        public OperationMode OperationMode { get; set; }

        #region Constructor

        public UIDeviceModel(IUDtmUIConnector dtmUIConnector)
        {
            this._DtmUIConnector = dtmUIConnector;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Logs go to a DTMASDXXXX folder under the user's local application data. Each call
        /// replaces both the logger and the ProgressBar, and with it the dispatcher used for
        /// loading.
        /// </summary>
        public ILogger InitializeLogger()
        {
            string appLocalDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            string loggerPath = Path.Combine(appLocalDataFolder, "DTMASDXXXX");
            _ProgressBar = new ProgressBar();
            this._Log = new uDPI.Log.Logger("uDPI", loggerPath);
            return this._Log;
        }


        /// <summary>
        /// Handles the event fired when the device goes online or offline
        /// </summary>
        /// <param name="result"></param>
        public void OnlineStateChanged(bool result)
        {
            // Pass it to the device UI
            if (this._View != null) this._View.OnOnlineStateChanged(result);

            // The view is notified before the device.
            if (this._Device != null) this._Device.OnOnlineStateChange(result);
        }

        /// <summary>
        /// Called only after the device has initialized. The frame's LanguageID is matched as a
        /// string against each supported language code, so LanguageID 7 selects an entry whose Code
        /// is "7". With no match the culture is null, which the log shows as not supported. Any
        /// exception is logged and swallowed, so a language problem never fails device
        /// initialization.
        /// </summary>
        private void ApplyLanguageSetting()
        {
            try
            {
                string cultureCode = null;
                if (this._Device.DeviceDefinition?.SupportedLanguages?.Lanuguages != null)
                {
                    var language = this._Device.DeviceDefinition.SupportedLanguages.Lanuguages.Find(L => L.Code.Equals(this._DtmInfo.LanguageID.ToString()));
                    cultureCode = language?.Culture;
                }

                DeviceASDXXXX.Controls.LanguageSetting.SetFrameCulture(cultureCode);
                DeviceASDXXXX.Controls.LanguageSetting.Apply(_Device.ResourceProvider);
                _Log.Info($"UIDeviceModel :: ApplyLanguageSetting : Frame language {_DtmInfo.LanguageID} ({cultureCode ?? "not supported"}), choice {DeviceASDXXXX.Controls.LanguageSetting.Choice}, used {DeviceASDXXXX.Controls.LanguageSetting.EffectiveCulture}");
            }
            catch (Exception ex)
            {
                _Log.Error("UIDeviceModel :: ApplyLanguageSetting : " + ex.Message);
            }
        }

        /// <summary>
        /// Returns false only when the device or its language list is missing. An unknown id is
        /// logged, but a null culture is still passed on. The resources are reapplied only when
        /// SetFrameCulture returns true.
        /// </summary>
        public bool LanguageChanged(int languageId)
        {
            if (this._Device == null || this._Device.ResourceProvider == null || _Device.DeviceDefinition == null)
            {
                _Log.Error($"UIDeviceMode::LanguageChanged: Failed to update the language, Device instance is null");
                return false;
            }

            if (this._Device.DeviceDefinition.SupportedLanguages == null || _Device.DeviceDefinition.SupportedLanguages.Lanuguages == null)
            {
                _Log.Error($"UIDeviceMode::LanguageChanged: Failed to update the language, Supported language is not defined for loaded device dtm");
                return false;
            }
            var language = _Device.DeviceDefinition.SupportedLanguages.Lanuguages.Find(L => L.Code.Equals(languageId.ToString()));
            if (language == null || language.Culture == null)
            {
                _Log.Error($"UIDeviceMode::LanguageChanged: Failed to update the language, Unable to get the Culture code for language Id {languageId}");
            }
            if (DeviceASDXXXX.Controls.LanguageSetting.SetFrameCulture(language?.Culture))
            {
                DeviceASDXXXX.Controls.LanguageSetting.Apply(_Device.ResourceProvider);
            }
            return true;
        }

        /// <summary>
        /// While a MethodWidget is in the widget collection, this shows an informational message
        /// and returns false to hold off the disconnect. Otherwise pending device communication
        /// gets up to 8 seconds; a timeout is only logged, and the method still returns true.
        /// </summary>
        public bool OnDeviceDisconnect(bool result)
        {
            if (this._Device != null && this._Device.WidgetCollection != null)
            {
                IWidgetController activeWidget = this._Device.WidgetCollection.Where(W => W != null && W.Widget != null && W.Widget is MethodWidget).FirstOrDefault();
                if (activeWidget != null)
                {
                    MessageBoxResult msgBoxResult = _Device.ShowMessageBox(_Device.ResourceProvider.GetString("res_MethodProgress"), _Device.ResourceProvider.GetString("res_ApplicationTitle"), MessageButtons.OK, MessageType.Information);
                    return false; //Disconnect methid should not have Show dialog with out specifying the owner hence Will always non blocking
                }
            }
            if (this._Device != null)
            {
                if (!DeviceDisconnectHandlers.RunBeforeDisconnect(_Device, TimeSpan.FromSeconds(8)))
                {
                    _Log.Error("UIDeviceModel :: OnDeviceDisconnect : Device communication before the disconnect was not completed within the timeout.");
                }
            }
            return true;
        }
        /// <summary>
        /// The view is refreshed whether or not the upload succeeded.
        /// </summary>
        public void OnUploadFinished(bool uploadSuccess)
        {
            if (this._View != null)
                this._View.Refresh();
        }

        public IUDtmBOConnector GetDtmBOConnector()
        {
            return new DTMASDXXXXBOConnector(this);
        }

        #endregion
        #region Load Unload
        /// <summary>
        /// The returned Func runs on a pool thread and only queues the real work at Background
        /// priority on the ProgressBar's dispatcher. That work creates the device, builds the view
        /// and calls loadViewCallback with the view or null. The Func itself is passed as the async
        /// state so EndLoadDeviceUI can recover it.
        /// </summary>
        public IAsyncResult BeginLoadDeviceUI(string invokeId, DtmInfo dtmInfo, string menu, LoadViewCallback loadViewCallback, AsyncCallback callBack, object asyncState)
        {
            Func<bool> initializeDevice = new Func<bool>(() =>
            {
                var result = false;

                _ProgressBar.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    if (IntializeDevice(dtmInfo) == true)
                    {
                        // Only the exact menu string "About" selects AboutView; every other menu
                        // goes to DeviceUIView.
                        if (menu == "About")
                        {
                            _View = new AboutView(_Device, _Log, dtmInfo);
                        }
                        else
                        {
                            _View = new DeviceUIView(_Device, _Log, dtmInfo.Name, dtmInfo.Version);
                        }
                        // A view that fails to initialize is reported to the user and the callback
                        // gets null, so the control adds nothing to its panel.
                        result = _View.Initialize(menu);
                        if (result)
                        {
                            loadViewCallback(_View);
                        }
                        else
                        {
                            _Device.ShowMessageBox("Failed to initialize the view");
                            loadViewCallback(null);
                        }
                    }
                    else
                    {
                        _Log.Error($"UIDeviceMode::BeginLoadDeviceUI: Failed to initialize the view,IntializeDevice failed.");
                        loadViewCallback(null);
                    }
                }));

                return result;
            });

            return initializeDevice.BeginInvoke(callBack, initializeDevice);
        }
        /// <summary>
        /// Recovers the Func stored as the async state by BeginLoadDeviceUI and returns its
        /// boolean; EndInvoke also rethrows an exception raised inside the Func.
        /// </summary>
        public bool EndLoadDeviceUI(IAsyncResult asyncResult)
        {
            Func<bool> deviceInfo = asyncResult.AsyncState as Func<bool>;

            return deviceInfo.EndInvoke(asyncResult);

        }
        /// <summary>
        /// Runs on a pool thread. The same active-method check as in OnDeviceDisconnect refuses the
        /// unload; otherwise the device is disposed and cleared, while the view stays until
        /// Dispose.
        /// </summary>
        public IAsyncResult BeginUnloadDeviceUI(Guid invokeId, AsyncCallback callBack, object asyncState)
        {
            Func<bool> unloadDevice = new Func<bool>(() =>
            {
                if (this._Device != null && this._Device.WidgetCollection != null)
                {
                    IWidgetController activeWidget = this._Device.WidgetCollection.Where(W => W != null && W.Widget != null && W.Widget is MethodWidget).FirstOrDefault();
                    if (activeWidget != null)
                    {
                        MessageBoxResult msgBoxResult = _Device.ShowMessageBox(_Device.ResourceProvider.GetString("res_MethodProgress"), _Device.ResourceProvider.GetString("res_ApplicationTitle"), MessageButtons.OK, MessageType.Information);
                        return false; //Disconnect methid should not have Show dialog with out specifying the owner hence Will always non blocking
                    }
                }
                if (this._Device != null)
                {
                    this._Device.Dispose();
                    this._Device = null;
                }

                return true;
            });

            IAsyncResult result = unloadDevice.BeginInvoke(callBack, unloadDevice);

            return result;
        }
        public bool EndUnloadDeviceUI(IAsyncResult asyncResult)
        {

            Func<bool> deviceInfo = asyncResult.AsyncState as Func<bool>;

            return deviceInfo.EndInvoke(asyncResult);
        }
        /// <summary>
        /// Reads _DtmInfo.Path, so it is valid only after IntializeDevice has stored the DtmInfo.
        /// </summary>
        private AssemblyPackageInformation GetPackageAssemblyInfo()
        {
            return new AssemblyPackageInformation(
                "DeviceASDXXXX.Package",
                "1.0.8.0",
                "ecc332b3add3459c",
                this._DtmInfo.Path);
        }

        /// <summary>
        /// Returns false for null info, for a null device from the factory, or when device
        /// initialization fails. The device is created with a frame UI adapter built over the DTM
        /// connector and the logger.
        /// </summary>
        private bool IntializeDevice(DtmInfo dtmInfo)
        {
            if (dtmInfo == null)
            {
                return false;
            }
            _DtmInfo = dtmInfo;

            bool result = false;
            AssemblyPackageInformation assemblyPackageInformation = GetPackageAssemblyInfo();

            var frameUi = new DTMASDXXXXFrameUi(this._DtmUIConnector, _Log);
            _Device = DeviceFactory.CreateDevice(this._DtmInfo.LanguageID, this._DtmInfo.Name, assemblyPackageInformation, frameUi);

            if (_Device == null)
            {
                _Log.Error("UIDeviceModel::Initialize:Failed to create the IClient Device instance, devicefactory return null");
                return false;
            }

            result = _Device.Initialize();
            if (!result)
            {
                _Log.Error("UIDeviceModel :: IntializeDevice: Build Device Failed.");
            }
            else
            {
                // The language is applied before the online state is set, and neither runs when
                // Initialize failed.
                ApplyLanguageSetting();
                // Starts in the mode the DTM gave the function (OperationMode, set by the ActiveX control).
                _Device.OnOnlineStateChange(OperationMode == OperationMode.Online);
            }

            return result;
        }

        /// <summary>
        /// Disposes the view before the device; a second call does nothing because both fields are
        /// then null.
        /// </summary>
        public void Dispose()
        {
            Disposable(true);
        }
        private void Disposable(bool IsDisposable)
        {
            if (IsDisposable)
            {
                if (this._View != null)
                {
                    this._View.Dispose();
                    this._View = null;
                }
                if (this._Device != null)
                {
                    this._Device.Dispose();
                    this._Device = null;
                }

                this._DtmInfo = null;
                this._Log = null;
            }
        }
        #endregion

    }

}
