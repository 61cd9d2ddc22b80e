/*
 * Connects a DTM UI connector to a device instance and the view that displays it. InitializeLogger
 * must run first, because it creates the logger and a progress bar whose dispatcher later runs the
 * device load. BeginLoadDeviceUI queues device creation and view construction on that dispatcher
 * and hands the resulting view, or null, to the caller's callback. BeginUnloadDeviceUI and
 * OnDeviceDisconnect refuse while a method widget is open; otherwise unload disposes the device.
 * The fields _Device, _View, _Log and _DtmInfo are shared by every method here, and Dispose
 * releases the view and the device.
 */
using System;
using System.Linq;
using System.Text;
using DeviceASDXXXX.Controls;
using uDPI.Common;
using System.Windows.Controls;
using uDPI.Log;
using uDPI.Core;
using uDPI.Device;
using uDTMBase.Common;
using Logger = uDPI.Log.Logger;
using LogType = uDPI.Log.LogType;
using uDTM.Common;
using System.Windows.Forms.Integration;
using System.Windows.Forms;
using uDTMBase.DeviceDtm.DeviceModel;
using DeviceASDXXXX.Controls;
using uDTMBase.Common;
using System.Linq;
using System.Windows.Controls;

namespace DTMASDXXXX.UI
{
    /// <summary>
    /// Provides methods to access the device user interface.
    /// </summary>
    public class UIDeviceModel : IUDeviceDtmUIModel, IDisposable
    {

        #region Fields
        /// <summary>
        /// Created by IntializeDevice and disposed by unload or Dispose, so it is null before a
        /// load and after an unload; most methods check it first.
        /// </summary>
        private IClientDevice _Device;
        /// <summary>
        /// Assigned only by InitializeLogger, while LanguageChanged and the load path call it
        /// without a null check.
        /// </summary>
        private ILogger _Log;
        private DtmInfo _DtmInfo;
        /// <summary>
        /// Handed to a new frame UI each time a device is created.
        /// </summary>
        private uDTM.Core.IUDtmUIConnector _DtmUIConnector;
        private IDeviceUIView _View;
        /// <summary>
        /// Never displayed; only its Dispatcher is used, so device loading runs on the thread that
        /// called InitializeLogger.
        /// </summary>
        private System.Windows.Controls.ProgressBar _ProgressBar;
        #endregion Fields

        /// <summary>
        /// Initializes a new instance of the <see cref="UIDeviceModel" /> class.
        /// </summary>
        /// <param name="dtmUIConnector">The UI port.</param>
        public UIDeviceModel(uDTM.Core.IUDtmUIConnector dtmUIConnector)
        {
            _DtmUIConnector = dtmUIConnector;
        }
        public OperationMode OperationMode { get; set; }

        /// <summary>
        /// Log files go to a DTMASDXXXX folder under the local application data folder of the
        /// current user.
        /// </summary>
        public uDPI.Log.ILogger InitializeLogger()
        {
            string appDirctory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            string logPath = System.IO.Path.Combine(appDirctory, "DTMASDXXXX");
            _ProgressBar = new System.Windows.Controls.ProgressBar();
            _Log = new Logger("uDPI", logPath);
            return _Log;
        }

        /// <summary>
        /// Notifies the view before the device; either can be null outside a loaded session.
        /// </summary>
        public void OnlineStateChanged(bool result)
        {
            if (_View != null)
            {
                _View.OnOnlineStateChanged(result);
            }

            if (_Device != null)
            {
                _Device.OnOnlineStateChange(result);

            }

        }

        /// <summary>
        /// Logs and returns false when the device, its resources, its definition or its language
        /// list is missing, or when no language matches. Only the device's resource provider
        /// receives the new culture.
        /// </summary>
        public bool LanguageChanged(int languageId)
        {
            if (_Device == null || _Device.ResourceProvider == null || _Device.DeviceDefinition == null)
            {
                _Log.Error("UIDeviceMode::LanguageChanged: Failed to update the language, Device instance is null");
                return false;
            }

            if (_Device.DeviceDefinition.SupportedLanguages == null || _Device.DeviceDefinition.SupportedLanguages.Lanuguages == null)
            {
                _Log.Error("UIDeviceMode::LanguageChanged: Failed to update the language, Supported language is not defined for loaded device dtm");
                return false;
            }

            // Find returns the first entry whose Code string equals the decimal id. For example,
            // languageId 7 matches Code "7" but not "07".
            var language = _Device.DeviceDefinition.SupportedLanguages.Lanuguages.Find(L => L.Code.Equals(languageId.ToString()));
            if (language == null || language.Culture == null)
            {
                _Log.Error(string.Format("UIDeviceMode::LanguageChanged: Failed to update the language, Unable to get the Culture code for language Id {0}", languageId));
                return false;
            }

            _Device.ResourceProvider.LoadLanguageCulture(language.Culture);


            return true;
        }
        /// <summary>
        /// Returns false, after showing a Yes/No message that defaults to No, when any widget entry
        /// hosts a MethodWidget. Otherwise it returns true, including when no device is loaded.
        /// </summary>
        public bool OnDeviceDisconnect(bool result)
        {
            if (_Device != null && _Device.WidgetCollection != null)
            {
                // The first non-null entry whose Widget is a MethodWidget marks a method as
                // running.
                var methodWidgetController = _Device.WidgetCollection.Where(W => W != null && W.Widget != null && (W.Widget as MethodWidget != null)).FirstOrDefault();
                if (methodWidgetController != null)
                {

                    var result1 = _Device.ShowMessageBox(_Device.ResourceProvider.GetString("res_MethodProgress"), _Device.ResourceProvider.GetString("res_ApplicationTitle"), uDPI.Common.MessageButtons.YesNo, uDPI.Common.MessageType.Informational, uDPI.Common.MessageBoxResult.No);
                    return false;
                }
            }

            return true;

        }
        /// <summary>
        /// Only refreshes the view; the success flag does not change what happens.
        /// </summary>
        public void OnUploadFinished(bool uploadSuccess)
        {
            if (_View != null)
                _View.Refresh();
        }

        /// <summary>
        /// Each call builds a new connector that wraps this model.
        /// </summary>
        public uDTM.Core.IUDtmBOConnector GetDtmBOConnector()
        {
            var boUIConnector = new DTMASDXXXXBOConnector(this);
            return boUIConnector;
        }
        

        /// <summary>
        /// The delegate runs on a thread-pool thread and only queues the real work to the progress
        /// bar's dispatcher at Background priority. The view reaches the caller through
        /// loadViewCallback.
        /// </summary>
        public IAsyncResult BeginLoadDeviceUI(string invokeId, DtmInfo dtmInfo, string menu, LoadViewCallback loadViewCallback, AsyncCallback callBack, object asyncState)
        {

            Func<bool> func = () =>
                {
                    bool result = false;
                    _ProgressBar.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                               new Action(() =>
                               {
                                   if (IntializeDevice(dtmInfo))
                                   {
                                       // Only the exact string "About" selects AboutView. Any
                                       // other value, including null, gets DeviceUIView, and the
                                       // menu is then passed to Initialize.
                                       if (menu == "About")
                                       {
                                           _View = new AboutView(_Device as IClientDevice, _Log, dtmInfo);
                                       }
                                       else
                                           _View = new DeviceUIView(_Device as IClientDevice, _Log, dtmInfo.Name, dtmInfo.Version);

                                       // If initialization fails, the user sees a message and the
                                       // callback receives null, so callbacks must handle a null
                                       // view.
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
                                       _Log.Error("UIDeviceMode::BeginLoadDeviceUI: Failed to initialize the view,IntializeDevice failed.");
                                       loadViewCallback(null);
                                   }

                               }));
                    return result;

                };


            // The delegate itself is passed as the async state so that EndLoadDeviceUI can cast it
            // back and call EndInvoke.
            IAsyncResult asyncResult = func.BeginInvoke(callBack, func);

            return asyncResult;
        }

        /// <summary>
        /// Blocks until the delegate finishes. asyncResult must come from BeginLoadDeviceUI,
        /// because its AsyncState is expected to be that Func&lt;bool&gt;.
        /// </summary>
        public bool EndLoadDeviceUI(IAsyncResult asyncResult)
        {

            Func<bool> func = asyncResult.AsyncState as Func<bool>;
            return func.EndInvoke(asyncResult);

        }

        /// <summary>
        /// Applies the same method-widget check as OnDeviceDisconnect. When it passes, the device
        /// is disposed and cleared, while _View stays until Dispose.
        /// </summary>
        public IAsyncResult BeginUnloadDeviceUI(Guid invokeId, AsyncCallback callBack, object asyncState)
        {

            Func<bool> func = () =>
            {
                if (_Device != null && _Device.WidgetCollection != null)
                {
                    var methodWidgetController = _Device.WidgetCollection.Where(W => W != null && W.Widget != null && (W.Widget as MethodWidget != null)).FirstOrDefault();
                    if (methodWidgetController != null)
                    {

                        var result = _Device.ShowMessageBox(_Device.ResourceProvider.GetString("res_MethodProgress"), _Device.ResourceProvider.GetString("res_ApplicationTitle"), uDPI.Common.MessageButtons.YesNo, uDPI.Common.MessageType.Informational, uDPI.Common.MessageBoxResult.No);
                        return false;
                    }
                }
                if (_Device != null)
                {
                    _Device.Dispose();
                    _Device = null;
                }

                return true;

            };


            return func.BeginInvoke(callBack, func);

        }

        /// <summary>
        /// Counterpart of BeginUnloadDeviceUI; it returns false when a running method blocked the
        /// unload.
        /// </summary>
        public bool EndUnloadDeviceUI(IAsyncResult asyncResult)
        {

            Func<bool> func = asyncResult.AsyncState as Func<bool>;
            return func.EndInvoke(asyncResult);

        }

        /// <summary>
        /// Reads _DtmInfo.Path, so it may only run after IntializeDevice has stored the info.
        /// </summary>
        private AssemblyPackageInformation GetPackageAssemblyInfo()
        {
            var assemblyInfo = new AssemblyPackageInformation("DeviceASDXXXX.Package", "1.0.5.0", "ecc332b3add3459c", _DtmInfo.Path);
            return assemblyInfo;
        }

        /// <summary>
        /// A null dtmInfo returns false without touching state. Each call creates a new device that
        /// replaces the _Device reference, and if Initialize fails, _Device stays set while false
        /// is returned.
        /// </summary>
        private bool IntializeDevice(DtmInfo dtmInfo)
        {
            if (dtmInfo == null)
            {
                return false;
            }

            // Must come before GetPackageAssemblyInfo, which reads _DtmInfo.
            this._DtmInfo = dtmInfo;
            bool res = false;

            var deviceAssemblyInfo = GetPackageAssemblyInfo();

            var deviceFrameUi = new DTMASDXXXXFrameUi(_DtmUIConnector, _Log);

            _Device = DeviceFactory.CreateDevice(_DtmInfo.LanguageID, _DtmInfo.Name, deviceAssemblyInfo, deviceFrameUi);

            if (_Device == null)
            {
                _Log.Error("UIDeviceModel::Initialize:Failed to create the IClient Device instance, devicefactory return null");
                return false;
            }

            res = _Device.Initialize();
            if (!res)
            {
                _Log.Error("UIDeviceModel :: IntializeDevice: Build Device Failed.");
            }


            return res;
        }


        #region IDisposable

        /// <summary>
        /// Disposes the view and then the device, and clears the info and the logger; a second call
        /// finds only nulls and does nothing.
        /// </summary>
        public void Dispose()
        {
            Disposable(true);
        }

        private void Disposable(bool IsDisposable)
        {
            if (IsDisposable)
            {

                if (_View != null)
                {
                    _View.Dispose();
                    _View = null;
                }
                if (_Device != null)
                {
                    _Device.Dispose();
                    _Device = null;
                }
                _DtmInfo = null;
                _Log = null;
            }
        }

        #endregion

    }

    internal delegate void InvokeDelegate();
}
