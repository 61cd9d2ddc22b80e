// Stand-in for the DTM framework's device DTM base (uDTMBase.*, uDTM.Hart): UDeviceDtm is what the FDT frame talks
// to. It calls the DTM's overrides when the frame initialises and releases it, routes each frame request to the
// device model's Begin/End pair, sends HART transactions to the channel the frame gave it, and keeps the DTM's
// offline dataset.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using uDPI.Log;
using uDTM.Common;
using uDTM.Common.DataContracts;
using uDTM.Common.DtmCommunication;
using uDTM.Core;
using uDTM.DataTypes;
using uDTM.Hart;
using uDTMBase.Common;
using uDTMBase.DeviceDtm.DeviceModel;

namespace uDTMBase.Common
{
    [Serializable]
    public partial class DtmInfo
    {
        public string Path { get; set; }
        public string AssemblyName { get; set; }
        public string ActivexProgId { get; set; }
        public string DtmDevTypeID { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string VendorName { get; set; }
        public string Descriptor { get; set; }
        public string DeviceImagePath { get; set; }
        public uint LanguageID { get; set; } = 1033;
        public DateTime Date { get; set; }
        public int ClassificationID { get; set; }
        public DTMState StateMachine { get; set; }
        public UserInfo UserInfo { get; set; } = new UserInfo();
    }

    public partial class FrameInfo
    {
        public string ReleaseVersion { get; set; } = "1.2.1";

        public string GetReleaseVersion()
        {
            return ReleaseVersion;
        }
    }
}

namespace uDTMBase.DeviceDtm.DeviceModel
{
    public delegate void LoadViewCallback(object view);

    /// <summary>The model behind an open user interface.</summary>
    public partial interface IUDeviceDtmUIModel : IDisposable
    {
        uDPI.Common.OperationMode OperationMode { get; set; }
        ILogger InitializeLogger();
        void OnlineStateChanged(bool isOnline);
        bool LanguageChanged(int languageId);
        bool OnDeviceDisconnect(bool result);
        void OnUploadFinished(bool uploadSuccess);
        IUDtmBOConnector GetDtmBOConnector();
        IAsyncResult BeginLoadDeviceUI(string invokeId, DtmInfo dtmInfo, string menu, LoadViewCallback loadViewCallback, AsyncCallback callBack, object asyncState);
        bool EndLoadDeviceUI(IAsyncResult asyncResult);
        IAsyncResult BeginUnloadDeviceUI(Guid invokeId, AsyncCallback callBack, object asyncState);
        bool EndUnloadDeviceUI(IAsyncResult asyncResult);
    }

    public partial interface IUDeviceDtmBOModel : IDisposable
    {
        IAsyncResult BeginInitialize(string dtmName, ErrorCallback errorCallback, AsyncCallback callback, object asyncState);
        bool EndInitialize(IAsyncResult asyncResult);
        IAsyncResult BeginEnableCommunication(AsyncCallback callback, object asyncState);
        bool EndEnableCommunication(IAsyncResult asyncResult);
        IAsyncResult BeginDisableCommunication(AsyncCallback callback, object asyncState);
        bool EndDisableCommunication(IAsyncResult asyncResult);
        IAsyncResult BeginValidateDevice(Guid invokeId, ErrorCallback errorCallback, AsyncCallback callback, object asyncState);
        bool EndValidateDevice(IAsyncResult asyncResult);
        IAsyncResult BeginPrint(int funcCallID, OperationMode operationMode, ProgressCallback progressCallBack, AbortCallback abortCallBack, ErrorCallback errorCallBack, AsyncCallback callback, object asyncState);
        DocumentVariables EndPrint(IAsyncResult asyncResult);
        IAsyncResult BeginOnlineCompare(ProgressCallback progressCallBack, AbortCallback abortCallBack, AsyncCallback callback, object asyncState);
        OnlineCompareResult EndOnlineCompare(IAsyncResult asyncResult);
        IAsyncResult BeginRead(string context, string itemsToRead, AsyncCallback callback, object asyncState);
        string EndRead(IAsyncResult asyncResult);
        IAsyncResult BeginWrite(string context, string itemToWrite, AsyncCallback callback, object asyncState);
        string EndWrite(IAsyncResult asyncResult);
        IAsyncResult BeginGetParameters(string applicationDomain, AsyncCallback callback, object asyncState);
        DtmVariables EndGetParameters(IAsyncResult asyncResult);
        IAsyncResult BeginSetParameters(DtmVariables dtmVariables, ErrorCallback errorCallback, AsyncCallback callback, object asyncState);
        bool EndSetParameters(IAsyncResult asyncResult);
        IAsyncResult BeginGetDeviceStatus(AsyncCallback callback, object asyncState);
        DeviceStatusConfiguration EndGetDeviceStatus(IAsyncResult asyncResult);
        IAsyncResult BeginGetSingleDeviceDataItemList(AsyncCallback callback, object asyncState);
        DtmItemInfoList EndGetSingleDeviceDataItemList(IAsyncResult asyncResult);
        IAsyncResult BeginSingleDeviceDataRead(DtmItemSelectionList itemSelectionList, AsyncCallback callback, object asyncState);
        DtmItemList EndSingleDeviceDataRead(IAsyncResult asyncResult);
        IAsyncResult BeginSingleDeviceDataWrite(OperationMode operationMode, DtmItemList itemList, AsyncCallback callback, object asyncState);
        DtmItemList EndSingleDeviceDataWrite(IAsyncResult asyncResult);
        IAsyncResult BeginUploadRequest(Guid invokeId, ProgressCallback progressCallback, AbortCallback abortCallback, ErrorCallback errorCallback, AsyncCallback callback, object asyncState);
        bool EndUploadRequest(IAsyncResult asyncResult);
        IAsyncResult BeginDownloadRequest(Guid invokeId, ProgressCallback progressCallback, AbortCallback abortCallback, ErrorCallback errorCallback, AsyncCallback callback, object asyncState);
        bool EndDownloadRequest(IAsyncResult asyncResult);
    }
}

namespace uDTMBase.DeviceDtm
{
    /// <summary>Routes the frame's requests to the device model, each as its Begin/End pair.</summary>
    public partial class UDeviceDtmImpl
    {
        protected readonly IUDeviceDtmBOModel _DeviceModel;
        protected readonly ILogger _Log;

        public UDeviceDtmImpl(DtmInfo dtmInfo, FrameInfo frameInfo, DtmInfo parentDtmInfo, IUDeviceDtmBOModel deviceModel, Jigfdt.Fdt100.IFdtContainer container, object package, ILogger log, UDeviceDtm owner)
        {
            _DeviceModel = deviceModel;
            _Log = log;
            Owner = owner;
        }

        public UDeviceDtm Owner { get; private set; }

        /// <summary>Errors the device model reported through its error callbacks during the last request.</summary>
        public List<string> Errors { get; } = new List<string>();

        private void OnError(string error)
        {
            lock (Errors)
            {
                Errors.Add(error);
            }
        }

        private static void OnProgress(ProgressInfo progress)
        {
        }

        private static void OnAbort(AbortMessage message)
        {
        }

        public bool Initialize(string dtmName)
        {
            return _DeviceModel.EndInitialize(_DeviceModel.BeginInitialize(dtmName, OnError, null, null));
        }

        public bool Connect()
        {
            return _DeviceModel.EndEnableCommunication(_DeviceModel.BeginEnableCommunication(null, null));
        }

        public bool Disconnect()
        {
            return _DeviceModel.EndDisableCommunication(_DeviceModel.BeginDisableCommunication(null, null));
        }

        public bool ValidateDevice(Guid invokeId)
        {
            return _DeviceModel.EndValidateDevice(_DeviceModel.BeginValidateDevice(invokeId, OnError, null, null));
        }

        public DtmVariables GetParameters(string applicationDomain)
        {
            return _DeviceModel.EndGetParameters(_DeviceModel.BeginGetParameters(applicationDomain, null, null));
        }

        public bool SetParameters(DtmVariables variables)
        {
            return _DeviceModel.EndSetParameters(_DeviceModel.BeginSetParameters(variables, OnError, null, null));
        }

        public bool Upload(Guid invokeId)
        {
            return _DeviceModel.EndUploadRequest(_DeviceModel.BeginUploadRequest(invokeId, OnProgress, OnAbort, OnError, null, null));
        }

        public bool Download(Guid invokeId)
        {
            return _DeviceModel.EndDownloadRequest(_DeviceModel.BeginDownloadRequest(invokeId, OnProgress, OnAbort, OnError, null, null));
        }

        public OnlineCompareResult Compare()
        {
            return _DeviceModel.EndOnlineCompare(_DeviceModel.BeginOnlineCompare(OnProgress, OnAbort, null, null));
        }

        public DocumentVariables GetDocumentation(int functionId, OperationMode operationMode)
        {
            return _DeviceModel.EndPrint(_DeviceModel.BeginPrint(functionId, operationMode, OnProgress, OnAbort, OnError, null, null));
        }

        public DeviceStatusConfiguration GetDeviceStatus()
        {
            return _DeviceModel.EndGetDeviceStatus(_DeviceModel.BeginGetDeviceStatus(null, null));
        }

        public DtmItemInfoList ItemListRequest()
        {
            return _DeviceModel.EndGetSingleDeviceDataItemList(_DeviceModel.BeginGetSingleDeviceDataItemList(null, null));
        }

        public DtmItemList ReadRequest(DtmItemSelectionList selections)
        {
            return _DeviceModel.EndSingleDeviceDataRead(_DeviceModel.BeginSingleDeviceDataRead(selections, null, null));
        }

        public string Read(string context, string data)
        {
            return _DeviceModel.EndRead(_DeviceModel.BeginRead(context, data, null, null));
        }

        public string Write(string context, string data)
        {
            return _DeviceModel.EndWrite(_DeviceModel.BeginWrite(context, data, null, null));
        }

        public DtmItemList WriteRequest(DtmItemList items)
        {
            return _DeviceModel.EndSingleDeviceDataWrite(_DeviceModel.BeginSingleDeviceDataWrite(OperationMode.ONLINE, items, null, null));
        }
    }

    /// <summary>The DTM business object as the frame sees it.</summary>
    [ComVisible(true)]
    public abstract partial class UDeviceDtm : IOnlineCommunication, IOfflineCommunication, IUDtmUIConnector, Jigfdt.Fdt100.IDtm
    {
        protected DtmInfo _DtmInfo = new DtmInfo();
        protected ILogger _Log;
        protected object _DtmEvents;
        protected Dictionary<string, IUDtmBOConnector> _ActivexMap = new Dictionary<string, IUDtmBOConnector>();
        protected FrameInfo _FrameInfo = new FrameInfo();
        protected DtmInfo _ParentDtmnfo;
        protected IUDeviceDtmBOModel _DeviceModel;
        protected Jigfdt.Fdt100.IFdtContainer _FdtContainer;
        protected object _Package;
        protected string _ChannelConfigurationFile;
        protected FdtDtmFunctions _DtmFunctions;
        private readonly Dictionary<string, object> _Dataset = new Dictionary<string, object>();
        private IHartCommunication _Channel;

        public UDeviceDtmImpl Implementation { get; private set; }

        public FdtDtmFunctions Functions
        {
            get { return _DtmFunctions; }
        }

        public bool IsOnline { get; private set; }

        /// <summary>The frame's environment: its container and the sink of the DTM's events.</summary>
        public void SetEnvironment(Jigfdt.Fdt100.IFdtContainer container, object dtmEvents)
        {
            _FdtContainer = container;
            _DtmEvents = dtmEvents;
        }

        /// <summary>Initialises a new DTM instance: logger, functions, device model and its protocol implementation.</summary>
        public bool InitNew(string dtmName)
        {
            _DtmInfo.Name = dtmName;
            _DtmInfo.Version = GetType().Assembly.GetName().Version.ToString();
            InitializeLogger();
            InitializeDtmFunctions();
            _DeviceModel = CreateDeviceModel();
            Implementation = GetProtocolSpecificDeviceDtmImpln(Protocols.HART);
            ReadPackageInformation();
            return Implementation != null && Implementation.Initialize(dtmName);
        }

        /// <summary>The DTM's information from its device package (the package assembly beside the DTM): vendor,
        /// descriptor, classification and device image of its device definition, and the package's date.</summary>
        private void ReadPackageInformation()
        {
            string file = _DtmInfo.Path == null ? null : System.IO.Directory.GetFiles(_DtmInfo.Path, "*.Package.dll").FirstOrDefault();
            uDPI.Device.DeviceModel model = file == null ? null : uDPI.Device.DeviceModel.Load(_DtmInfo.LanguageID, new uDPI.Core.AssemblyPackageInformation(System.IO.Path.GetFileNameWithoutExtension(file), null, null, _DtmInfo.Path));
            if (model == null)
            {
                return;
            }
            _DtmInfo.VendorName = model.DeviceDefinition.Vendor;
            _DtmInfo.Descriptor = model.DeviceDefinition.Descriptor;
            _DtmInfo.ClassificationID = model.DeviceDefinition.Classification;
            _DtmInfo.Date = System.IO.File.GetLastWriteTime(file);
            string image = System.IO.Path.Combine(_DtmInfo.Path, model.DeviceDefinition.Path ?? string.Empty);
            _DtmInfo.DeviceImagePath = System.IO.File.Exists(image) ? image : null;
        }

        /// <summary>The frame hands over the HART channel the device hangs on.</summary>
        public bool SetCommunication(IHartCommunication channel)
        {
            _Channel = channel;
            return channel != null;
        }

        public bool ConnectDevice()
        {
            IsOnline = _Channel != null && Implementation.Connect();
            _DtmInfo.StateMachine = IsOnline ? DTMState.PerformingOnline : DTMState.Configured;
            NotifyDtmEvent(EventTypes.OnlineStateChanged, IsOnline.ToString());
            return IsOnline;
        }

        /// <summary>Disconnects, unless an open user interface refuses it.</summary>
        public bool DisconnectDevice()
        {
            if (!NotifyDtmEvent(EventTypes.DtmDisconnectEvent, bool.TrueString))
            {
                return false;
            }
            bool result = Implementation.Disconnect();
            IsOnline = false;
            _DtmInfo.StateMachine = DTMState.Configured;
            NotifyDtmEvent(EventTypes.OnlineStateChanged, bool.FalseString);
            return result;
        }

        public bool UploadRequest()
        {
            bool result = Implementation.Upload(Guid.NewGuid());
            NotifyDtmEvent(EventTypes.UploadFinishedEvent, result.ToString());
            return result;
        }

        /// <summary>The frame changes the language: the open user interfaces follow.</summary>
        public bool SetLanguage(uint languageId)
        {
            _DtmInfo.LanguageID = languageId;
            return NotifyDtmEvent(EventTypes.LanguageChanged, languageId.ToString());
        }

        #region IUDtmUIConnector

        /// <summary>Registers the user interface opened for a function; gives the function's menu name and operation mode (online only while the DTM is online).</summary>
        public string OnActiveXInit(string invokeId, string functionCall, IUDtmBOConnector boConnector, ref Jigfdt.Fdt100.IFdtContainer container, ref int operationMode)
        {
            int functionId;
            Function function = null;
            if (_DtmFunctions != null && int.TryParse(functionCall, out functionId))
            {
                Functions functions = _DtmFunctions.Functions;
                function = functions.FunctionList.Concat(functions.StandardFunctionsList.SelectMany(f => f.FunctionList)).FirstOrDefault(f => f.FunctionId == functionId);
            }
            if (function == null)
            {
                return null;
            }
            lock (_ActivexMap)
            {
                _ActivexMap[invokeId] = boConnector;
            }
            container = _FdtContainer;
            operationMode = (int)(function.OperationMode == OperationMode.ONLINE && IsOnline ? uDPI.Common.OperationMode.Online : uDPI.Common.OperationMode.Offline);
            return function.Name;
        }

        public string GetDtmInfo()
        {
            return uDPI.Common.Serializer<DtmInfo>.Serialize(_DtmInfo);
        }

        public void OnActiveXRelease(string invokeId)
        {
            lock (_ActivexMap)
            {
                _ActivexMap.Remove(invokeId);
            }
        }

        public void LogAuditTrailEvent(string xmlDocument)
        {
            Jigfdt.Fdt100.IDtmAuditTrailEvents auditTrail = _DtmEvents as Jigfdt.Fdt100.IDtmAuditTrailEvents;
            if (auditTrail != null)
            {
                auditTrail.OnAuditTrailEvent(_DtmInfo.Name, xmlDocument);
            }
        }

        public string ShowUserDialog(string xmlDocument)
        {
            Jigfdt.Fdt100.IFdtDialog dialog = _DtmEvents as Jigfdt.Fdt100.IFdtDialog;
            return dialog == null ? null : dialog.UserDialog(null, xmlDocument);
        }

        public void DisplayProgressBar(short percent, string message, bool show)
        {
            Jigfdt.Fdt100.IDtmEvents events = _DtmEvents as Jigfdt.Fdt100.IDtmEvents;
            if (events != null)
            {
                events.OnProgress(null, message, percent, show);
            }
        }

        public void Read(string context, string data, ref string reply)
        {
            reply = Implementation.Read(context, data);
        }

        public void Write(string context, string data, ref string reply)
        {
            reply = Implementation.Write(context, data);
        }

        #endregion

        protected virtual IUDeviceDtmBOModel CreateDeviceModel()
        {
            return null;
        }

        protected virtual void InitializeLogger()
        {
        }

        protected virtual void InitializeDtmFunctions()
        {
        }

        protected virtual UDeviceDtmImpl GetProtocolSpecificDeviceDtmImpln(Protocols protocol)
        {
            return null;
        }

        /// <summary>True when the DTM may be released; the device model is then disposed.</summary>
        public virtual bool PrepareToRelease()
        {
            if (_DeviceModel != null)
            {
                _DeviceModel.Dispose();
                _DeviceModel = null;
            }
            return true;
        }

        /// <summary>True when communication may be released; an online device is disconnected first.</summary>
        public virtual bool PrepareToReleaseCommunication()
        {
            if (IsOnline)
            {
                DisconnectDevice();
            }
            _Channel = null;
            return true;
        }

        /// <summary>Sends an event to every open user interface; false when one of them refuses it.</summary>
        public bool NotifyDtmEvent(EventTypes eventType, string eventData)
        {
            List<IUDtmBOConnector> connectors;
            lock (_ActivexMap)
            {
                connectors = new List<IUDtmBOConnector>(_ActivexMap.Values);
            }
            bool result = true;
            foreach (IUDtmBOConnector connector in connectors)
            {
                result &= connector.NotifyDtmEvent(eventType, eventData);
            }
            return result;
        }

        #region IOnlineCommunication

        public IAsyncResult BeginTransaction(TransactionRequest request, AsyncCallback callback, object asyncState)
        {
            AsyncOperation<TransactionResponse> operation = new AsyncOperation<TransactionResponse>(request.Id, callback, asyncState);
            IHartCommunication channel = _Channel;
            HartTransactionRequest hartRequest = request as HartTransactionRequest;
            ThreadPool.QueueUserWorkItem(delegate
            {
                HartTransactionResponse response = channel == null || hartRequest == null ? null : channel.Transaction(hartRequest);
                operation.Complete(response ?? new HartTransactionResponse { Id = request.Id, ErrorInformation = new CommunicationError { Error = 1, ErrorDescriptor = "No HART channel" } });
            });
            return operation;
        }

        public TransactionResponse EndTransaction(IAsyncResult asyncResult)
        {
            return ((AsyncOperation<TransactionResponse>)asyncResult).WaitForResult();
        }

        public void CancelTransaction(IAsyncResult asyncResult)
        {
            ((AsyncOperation<TransactionResponse>)asyncResult).Cancel();
        }

        #endregion

        #region IOfflineCommunication

        public IAsyncResult BeginRead(ReadSpecifier readSpecifier, AsyncCallback callback, object asyncState)
        {
            ReadResult result = new ReadResult { Name = readSpecifier.Name, ServerTimestamp = DateTime.Now, SourceTimestamp = DateTime.Now };
            lock (_Dataset)
            {
                object value;
                if (_Dataset.TryGetValue(readSpecifier.Name, out value))
                {
                    result.Value = value;
                }
                else
                {
                    result.StatusCode = uDPI.DataTypes.StatusCode.BadNotFound;
                }
            }
            return Completed(result, callback, asyncState);
        }

        public ReadResult EndRead(IAsyncResult asyncResult)
        {
            return ((AsyncOperation<ReadResult>)asyncResult).WaitForResult();
        }

        public IAsyncResult BeginWrite(WriteSpecifier writeSpecifier, AsyncCallback callback, object asyncState)
        {
            lock (_Dataset)
            {
                _Dataset[writeSpecifier.Name] = writeSpecifier.Value;
            }
            return Completed(new WriteResult { Name = writeSpecifier.Name }, callback, asyncState);
        }

        public WriteResult EndWrite(IAsyncResult asyncResult)
        {
            return ((AsyncOperation<WriteResult>)asyncResult).WaitForResult();
        }

        private static AsyncOperation<T> Completed<T>(T result, AsyncCallback callback, object asyncState)
        {
            AsyncOperation<T> operation = new AsyncOperation<T>(Guid.NewGuid(), callback, asyncState);
            operation.Complete(result);
            return operation;
        }

        #endregion
    }
}

namespace uDTM.Hart
{
    using uDTMBase.DeviceDtm;

    public enum Protocols { HART }

    public enum BusProtocols
    {
        [Description("{036D1498-387B-11D4-86E1-00E0987270B9}")]
        HART
    }

    /// <summary>The frame's HART channel: one request, one response.</summary>
    public partial interface IHartCommunication
    {
        HartTransactionResponse Transaction(HartTransactionRequest request);
    }

    public partial class UHartDeviceDtmImpln : UDeviceDtmImpl
    {
        public UHartDeviceDtmImpln(DtmInfo dtmInfo, FrameInfo frameInfo, DtmInfo parentDtmInfo, IUDeviceDtmBOModel deviceModel, Jigfdt.Fdt100.IFdtContainer container, object package, ILogger log, UDeviceDtm owner)
            : base(dtmInfo, frameInfo, parentDtmInfo, deviceModel, container, package, log, owner)
        {
        }
    }
}
