/*
 * Hosts a device user interface inside an FDT frame as a COM-visible Windows Forms control. Init
 * stores the DTM and function call, builds a UIDeviceModel, and queues InvokeActiveX on the
 * panel's thread. InvokeActiveX creates the logger and asks the DTM connector for the menu, frame
 * container and operation mode. It then has the model load a WPF view, which is wrapped in an
 * element host and docked into the panel. On shutdown the view may veto release and the model
 * unloads the device; a close raised by the view goes to the frame container as a close request.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DeviceASDXXXX.Controls;
using Jigfdt.Fdt100;
using uDPI.Common;
using uDPI.Core;
using uDPI.Device;
using uDPI.Log;
using uDPI.UI;
using uDPI.Util;
using uDTM.Common;
using uDTM.Core;
using uDTMBase.Common;

namespace DTMASDXXXX.UI
{
    [ComVisible(true), Guid("43c7979b-1907-4acc-9351-67fec283324f"), ProgId("GardaTo-DTMASDXXXX.UI.V10"),
        ClassInterface(ClassInterfaceType.None)]
    public class DTMASDXXXXActivexControl : UserControl, IDtmActiveXControl, IDisposable
    {
        #region Private Members
        /// <summary>
        /// Wraps the WPF view for the Windows Forms panel; it is set only when the model's load
        /// callback receives a non-null view.
        /// </summary>
        DTMUIElementHost _ElementHost;
        protected IDeviceUIView _View;
        private string _InvokeID;
        private IUDtmUIConnector _DtmUIConnector;
        protected ILogger _Log;
        private DtmInfo _DtmInfo;
        /// <summary>
        /// Filled by reference through OnActiveXInit; OnClose needs it to ask the frame to close
        /// this control.
        /// </summary>
        private IFdtContainer _FdtContainer;
        private UIDeviceModel _UIDeviceModel;
        /// <summary>
        /// Operation mode reported by the connector in InvokeActiveX and copied to the model before
        /// the view loads.
        /// </summary>
        private OperationMode _OpreationMode;
        private string _FunctionCall;
        private IDtm _Dtm;
        private System.Windows.Forms.Panel panel;
        #endregion
        public DTMASDXXXXActivexControl()
        {
            InitializeComponent();
        }

        #region Public Methods

        /// <summary>
        /// Returns true as soon as the work is queued, before any check runs, so failures inside
        /// InvokeActiveX are only logged. Control.BeginInvoke needs the panel's window handle to
        /// exist.
        /// </summary>
        public bool Init(string invokeId, string functionCall, IDtm dtm)
        {
            this._DtmUIConnector = dtm as IUDtmUIConnector;
            this._FunctionCall = functionCall;
            this._InvokeID = invokeId;
            this._Dtm = dtm;
            _UIDeviceModel = new UIDeviceModel(this._DtmUIConnector);
            panel.BeginInvoke(new InvokeDelegate(InvokeActiveX));
            return true;
        }

        /// <summary>
        /// Runs on the panel's thread. The logger must be created first because every later failure
        /// is reported through it, and InitializeLogger also creates the ProgressBar whose
        /// dispatcher the model uses for loading.
        /// </summary>
        private void InvokeActiveX()
        {
            _Log = _UIDeviceModel.InitializeLogger();
            if (_Log == null)
            {
                return;
            }
            if (_Dtm == null)
            {
                _Log.Error($"DTMASDXXXXActivexControl::Init: IDtm is null");
                return;
            }
            if (!(_Dtm is IUDtmUIConnector))
            {
                _Log.Error($"DTMASDXXXXActivexControl::Init: IDtm is not type of IUDtmUIConnector");
                return;
            }
            IUDtmBOConnector boConnector = _UIDeviceModel.GetDtmBOConnector();
            // Default passed by reference; the connector may overwrite it, and whatever integer
            // comes back is parsed into OperationMode below.
            int operationMode = 2;
            string menu = this._DtmUIConnector.OnActiveXInit(_InvokeID, _FunctionCall, boConnector, ref _FdtContainer, ref operationMode);

            if (string.IsNullOrEmpty(menu))
            {
                _Log.Error($"DTMASDXXXXActivexControl::Init:Menu not available");
                return;
            }

            // Enum.Parse accepts the numeric string, so 2 becomes the OperationMode member whose
            // underlying value is 2; a number that matches no member still parses.
            this._OpreationMode = (OperationMode)Enum.Parse(typeof(OperationMode), operationMode.ToString());
            string dtmJson = this._DtmUIConnector.GetDtmInfo();
            if (dtmJson == null)
            {
                _Log.Error($"DTMASDXXXXActivexControl::Init:DtmInfo is null");
                return;
            }
            _DtmInfo = Serializer<DtmInfo>.Deserialize(dtmJson);
            this._UIDeviceModel.OperationMode = this._OpreationMode;
            // The view callback is given null when device creation or view initialization fails,
            // and then nothing is added to the panel. Subscribing Close ties the view's close to
            // OnClose.
            var loadInvokeResult = _UIDeviceModel.BeginLoadDeviceUI(_InvokeID, _DtmInfo, menu, (view) =>
            {
                if (view == null) { return; }
                _View = view as IDeviceUIView;
                _ElementHost = new DTMUIElementHost() { Child = _View as System.Windows.FrameworkElement, Dock = DockStyle.Fill };
                panel.Controls.Add(_ElementHost);
                _View.Close += OnClose;
            },
        (res) =>
            {
                return;
            }, null);

            // Blocks this thread until the model's load delegate completes; EndLoadDeviceUI then
            // returns its boolean.
            loadInvokeResult.AsyncWaitHandle.WaitOne();
            bool result = _UIDeviceModel.EndLoadDeviceUI(loadInvokeResult);
            if (!result)
            {
                _Log.Error($"DTMASDXXXXActivexControl::InvokeActiveX:Failed to load an Device UI, EndLoaddeviceUI return result false");
            }

        }

        /// <summary>
        /// This function will be called when Act X control has to be closed. What ever resouce its consume should be released from here
        /// </summary>
        /// <returns></returns>
        public bool PrepareToRelease()
        {
            // The order matters: the view can veto first, the device is unloaded second, and the
            // connector is told only after a successful unload.
            bool result = false;

            if (this._ElementHost != null && this._ElementHost.Child != null)
            {
                IDeviceUIView deviceViewControl = this._ElementHost.Child as IDeviceUIView;
                if (deviceViewControl != null)
                {
                    result = deviceViewControl.PrepareToRelease();
                    if (!result)
                    {
                        return false;
                    }
                }
            }

            // The unload returns false and leaves the device in place while a method widget is
            // still active.
            var loadInvokeResult = _UIDeviceModel.BeginUnloadDeviceUI(Guid.NewGuid(), (response) =>
            {
                return;
            }, null);
            loadInvokeResult.AsyncWaitHandle.WaitOne();
            result = _UIDeviceModel.EndUnloadDeviceUI(loadInvokeResult);

            if (result)
            {
                // The DTM is only told of the release on success, so after a refused unload it
                // hears nothing.
                _DtmUIConnector.OnActiveXRelease(_InvokeID);
            }

            return result;
        }
        #endregion

        /// <summary>
        /// The base class disposes child controls first; then the view and the model, which
        /// disposes its own view and device, are released.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                this._ElementHost = null;
                if (this._View != null)
                {
                    this._View.Dispose();
                    this._View = null;
                }
                this._Log = null;
                this._DtmUIConnector = null;
                this._UIDeviceModel?.Dispose();
                this._UIDeviceModel = null;
            }
        }
        /// <summary>
        /// Handler for the view's Close event. The control does not close itself; it asks the frame
        /// container through IFdtActiveX, and a refusal is only logged.
        /// </summary>
        private void OnClose()
        {
            if (this._FdtContainer == null)
            {
                _Log.Error($"DTMASDXXXXActivexControl::OnActivexClose:Frame Container pointer is Null.Unable to release the ActivexControl {this._InvokeID}");
                return;
            }
            IFdtActiveX activexContainer = this._FdtContainer as IFdtActiveX;
            if (activexContainer == null)
            {
                _Log.Error($"DTMASDXXXXActivexControl::OnActivexClose : IFdtActiveX is NULL. Not able to close the ActiveX control.");
                return;
            }
            bool allow = activexContainer.CloseActiveXControlRequest(this._InvokeID);
            if (!allow)
            {
                _Log.Error($"DTMASDXXXXActivexControl::OnActivexClose: Frame container rejecting CloseActiveXControlRequest for the invoke ID: {this._InvokeID}");
                return;
            }
        }

        /// <summary>
        /// Builds a single panel that fills the 750 by 600 control; the element host with the
        /// device view is added to it later.
        /// </summary>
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
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "DTMASDXXXXActivexControl";
            this.Controls.Add(this.panel);
            this.ResumeLayout(false);

        }
    }
}
