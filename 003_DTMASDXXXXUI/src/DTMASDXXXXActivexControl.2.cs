using System;
using System.Windows.Forms;
using DeviceASDXXXX.Controls;
using Jigfdt.Fdt100;
using uDPI.Common;
using uDPI.Log;
using uDPI.Util;
using uDTM.Common;
using uDTM.Core;
using uDTMBase.Common;

namespace DTMASDXXXX.UI
{
    /// <summary>
    /// Device DTM ActiveX Host Control (should be hosted by the Host application, not this Library/DLL)
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("43c7979b-1907-4acc-9351-67fec283324f")]
    [System.Runtime.InteropServices.ProgId("GardaTo-DTMASDXXXX.UI.V10")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public class DTMASDXXXXActivexControl : UserControl, IDtmActiveXControl, IDisposable
    {
        #region Members

        /// <summary>
        /// WPF version of windows form control available for the device DTM
        /// </summary>
        private DTMUIElementHost _ElementHost;

        /// <summary>
        /// View Implementation of DeviceDTM, which has the actual UI
        /// </summary>
        protected IDeviceUIView _View;

        /// <summary>
        /// Invoke ID(Unique key - Guid/Int/String) issues by the Host application for each page instance
        /// </summary>
        private string _InvokeID;

        /// <summary>
        /// Object implements IUDtmUIConnector - DTM assembly related interface to take the functional Calls(GetAnalogReading/SetAnalogReading) from the View to the Business layer
        /// </summary>
        private IUDtmUIConnector _DtmUIConnector;

        /// <summary>
        /// Object to interact with logging DLL.
        /// </summary>
        protected ILogger _Log;

        /// <summary>
        /// DTM information object
        /// </summary>
        private DtmInfo _DtmInfo;

        /// <summary>
        /// Object implements IFdtContainer - Host application contract for issuing the NotifyStatus and InvalidateMenus calls
        /// </summary>
        private IFdtContainer _FdtContainer;

        /// <summary>
        /// View Model (MVVM) for the Deivice DTM UI
        /// </summary>
        private UIDeviceModel _UIDeviceModel;

        /// <summary>
        /// Device Operation Mode
        /// </summary>
        private OperationMode _OpreationMode;

        /// <summary>
        /// The functionc call used to launch Device DTM
        /// Pourpose:  To utilize the ACCESS RIGHTS for Restricted Operation Mode by applying security 
        /// </summary>
        private string _FunctionCall;
        private IDtm _Dtm;

        /// <summary>
        /// Panel hosting the device UI
        /// </summary>
        private System.Windows.Forms.Panel panel;

        #endregion

        #region Constructor

        /// <summary>
        /// Initialises new instance of DTMASDXXXXActivexControl
        /// </summary>
        public DTMASDXXXXActivexControl()
        {
            this.InitializeComponent();
        }

        #endregion

        #region IDtmActiveXControl Contact Methods

        /// <summary>
        /// IDtmActiveXControl Interface Implementation
        /// </summary>
        /// <param name="invokeId">Invoke ID</param>
        /// <param name="functionCall">The functionc call used to launch Device DTM</param>
        /// <param name="dtm">Object implements IUDtmUIConnector - Device DTM internal contract for UI and Business/Communication layer interactions</param>
        /// <returns>True, if successfully Initiated</returns>
        public bool Init(string invokeId, string functionCall, IDtm dtm)
        {
            // Null if dtm does not implement IUDtmUIConnector. InvokeActiveX checks this and stops
            // before the connector is used.
            _DtmUIConnector = dtm as IUDtmUIConnector;
            _FunctionCall = functionCall;
            _InvokeID = invokeId;
            _Dtm = dtm;
            _UIDeviceModel = new UIDeviceModel(_DtmUIConnector);
            // BeginInvoke queues the load on the panel's UI thread and returns at once, so Init
            // reports true before any loading; later failures are only logged. The panel's window
            // handle must already exist.
            this.panel.BeginInvoke(new InvokeDelegate(InvokeActiveX));
            return true;
        }

        /// <summary>
        /// Invoke Device UI
        /// </summary>
        private void InvokeActiveX()
        {
            // Without a logger, InvokeActiveX returns silently and no screen is loaded.
            _Log = _UIDeviceModel.InitializeLogger();
            if (_Log == null)
            {
                return;
            }

            //If IDtm is null, stop it
            if (_Dtm == null)
            {
                _Log.Error("DTMASDXXXXActivexControl::Init: IDtm is null", LogType.FileOnly);
                return;
            }
            if (!(_Dtm is IUDtmUIConnector))
            {
                _Log.Error("DTMASDXXXXActivexControl::Init: IDtm is not type of IUDtmUIConnector", LogType.FileOnly);
                return;
            }

            IUDtmBOConnector boConnector = _UIDeviceModel.GetDtmBOConnector();

            //Ouput will be byRef
            int outOperationMode = 2;
            //Get DTM Menu XML as string.
            string menuXML = _DtmUIConnector.OnActiveXInit(_InvokeID, _FunctionCall, boConnector, ref _FdtContainer, ref outOperationMode);
            if (string.IsNullOrEmpty(menuXML))
            {
                _Log.Error("DTMASDXXXXActivexControl::Init:Menu not available", LogType.FileOnly);
                return;
            }
            //Ouput will be byRef
            _OpreationMode = (OperationMode)Enum.Parse(typeof(OperationMode), outOperationMode.ToString());

            string dtmInfo = _DtmUIConnector.GetDtmInfo();
            if (dtmInfo == null)
            {
                _Log.Error("DTMASDXXXXActivexControl::Init:DtmInfo is null", LogType.FileOnly);
                return;
            }
            _DtmInfo = Serializer<DtmInfo>.Deserialize(dtmInfo);
            // Set before BeginLoadDeviceUI so the load uses this mode.
            _UIDeviceModel.OperationMode = _OpreationMode;

            IAsyncResult status = _UIDeviceModel.BeginLoadDeviceUI(_InvokeID, _DtmInfo, menuXML, delegate (object view)
            {
                // A null view leaves the panel empty and attaches no Close handler.
                if (view == null)
                {
                    return;
                }
                _View = view as IDeviceUIView;

                _ElementHost = new DTMUIElementHost
                {
                    Child = _View as System.Windows.FrameworkElement,
                    Dock = DockStyle.Fill
                };
                this.panel.Controls.Add(_ElementHost);
                // OnClose is attached only here, after _Log is known to be non-null, so OnClose
                // can log freely.
                _View.Close += new CloseEventDelegate(OnClose);
            }, delegate (IAsyncResult callback)
            {

            }, null);

            // Blocks the UI thread until the model signals the load is complete; the result comes
            // only from EndLoadDeviceUI.
            status.AsyncWaitHandle.WaitOne();
            bool result = _UIDeviceModel.EndLoadDeviceUI(status);
            if (!result)
            {
                _Log.Error("DTMASDXXXXActivexControl::InvokeActiveX:Failed to load an Device UI, EndLoaddeviceUI return result false", LogType.FileOnly);
                return;
            }
        }

        /// <summary>
        /// PrepareToRelease Method Implementation of IDtmActiveXControl interface 
        /// </summary>
        /// <returns>True, if PrepareToRelease() is successful</returns>
        public bool PrepareToRelease()
        {
            bool retValue = false;
            if (_ElementHost != null && _ElementHost.Child != null)
            {
                IDeviceUIView deviceView = _ElementHost.Child as IDeviceUIView;
                if (deviceView != null)
                {
                    retValue = deviceView.PrepareToRelease();
                    if (!retValue)
                    {
                        return false;
                    }
                }
            }
            // Each unload request gets a fresh Guid.
            IAsyncResult status = _UIDeviceModel.BeginUnloadDeviceUI(Guid.NewGuid(), delegate (IAsyncResult response)
            {

            }, null);
            // Blocks until the unload completes.
            status.AsyncWaitHandle.WaitOne();
            retValue = _UIDeviceModel.EndUnloadDeviceUI(status);
            if (retValue)
            {
                // The connector is told of the release only when the unload succeeded.
                _DtmUIConnector.OnActiveXRelease(_InvokeID);
            }
            return retValue;
        }

        #endregion

        #region IDisposable Interface Implementation

        /// <summary>
        /// Type safe method to dispose the DTM ActiveX control.
        /// </summary>
        /// <param name="disposing"> Boolean value indicating whether should dispose or not</param>
        protected override void Dispose(bool disposing)
        {
            // Control.Dispose(true) also disposes child controls, including the element host
            // inside the panel. That is why the field below is only cleared.
            base.Dispose(disposing);
            if (disposing)
            {
                _ElementHost = null;

                // _View is the host's child, so it may already have been released through the
                // host. This Dispose call runs after that.
                if (_View != null)
                {
                    _View.Dispose();
                    _View = null;
                }

                _Log = null;
                _DtmUIConnector = null;

                if (_UIDeviceModel != null)
                {
                    _UIDeviceModel.Dispose();
                    _UIDeviceModel = null;
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// This event occured when close event raised by the device UI (IDeviceUI).
        /// As a part if this callback handling, implementing the functionlity to send the CloseActiveXControlRequest() to the Host
        /// </summary>
        private void OnClose()
        {
            // _FdtContainer is filled only by OnActiveXInit through its ref argument.
            if (_FdtContainer == null)
            {
                _Log.Error(String.Format("DTMASDXXXXActivexControl::OnActivexClose:Frame Container pointer is Null.Unable to release the ActivexControl {0}", _InvokeID), LogType.FileOnly);
                return;
            }

            // The frame container must also implement IFdtActiveX to accept the close request.
            IFdtActiveX FdtActiveX = _FdtContainer as IFdtActiveX;

            if (FdtActiveX == null)
            {
                _Log.Error("DTMASDXXXXActivexControl::OnActivexClose : IFdtActiveX is NULL. Not able to close the ActiveX control.", LogType.FileOnly);
                return;
            }
            //CloseActiveXControlRequest invoke -> IFdtActiveX object owned by the Host Application
            bool success = FdtActiveX.CloseActiveXControlRequest(_InvokeID);
            // A rejected request is only logged. The control stays open until the frame releases
            // it.
            if (!success)
            {
                _Log.Error(String.Format("DTMASDXXXXActivexControl::OnActivexClose: Frame container rejecting CloseActiveXControlRequest for the invoke ID: {0}", _InvokeID), LogType.FileOnly);
                return;
            }
        }

        #endregion

        private void InitializeComponent()
        {
            this.Size = new System.Drawing.Size(750, 600);
            this.panel = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            //
            // panel
            //
            this.panel = new System.Windows.Forms.Panel();
            this.panel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel.Location = new System.Drawing.Point(0, 0);
            this.panel.Name = "panel";
            this.panel.Size = new System.Drawing.Size(750, 600);
            this.panel.TabIndex = 0;
            //
            // DTMASDXXXXActivexControl
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "DTMASDXXXXActivexControl";
            this.Controls.Add(this.panel);
            this.ResumeLayout(false);
        }

        private void CreateActiveXControl(object view)
        {
            if (view == null)
            {
                return;
            }
            _View = view as IDeviceUIView;

            _ElementHost = new DTMUIElementHost
            {
                Child = _View as System.Windows.FrameworkElement,
                Dock = DockStyle.Fill
            };
            this.panel.Controls.Add(_ElementHost);
            _View.Close += new CloseEventDelegate(OnClose);
        }
    }
}
