// Stand-in for the DTM framework's connectors (uDTM.Core, uDTM.Common.DtmCommunication): the links between the
// business object, its user interfaces and the device model's communication.
using System;
using uDTM.Common.DataContracts;

namespace uDTM.Core
{
    public enum EventTypes
    {
        OnlineStateChanged, LanguageChanged, UserLevelChanged, Diagnostic, DtmDisconnectEvent, UploadFinishedEvent,
        PrepareCommunicationRelease
    }

    /// <summary>The business object's end of an open user interface: DTM events reach the UI through it.</summary>
    public partial interface IUDtmBOConnector
    {
        bool NotifyDtmEvent(EventTypes eventType, string eventData);
    }

    /// <summary>The business object's services to an open user interface.</summary>
    public partial interface IUDtmUIConnector
    {
        string OnActiveXInit(string invokeId, string functionCall, IUDtmBOConnector boConnector, ref Jigfdt.Fdt100.IFdtContainer container, ref int operationMode);
        string GetDtmInfo();
        void OnActiveXRelease(string invokeId);
        void LogAuditTrailEvent(string xmlDocument);
        string ShowUserDialog(string xmlDocument);
        void DisplayProgressBar(short percent, string message, bool show);
        void Read(string context, string data, ref string reply);
        void Write(string context, string data, ref string reply);
    }
}

namespace uDTM.Common.DtmCommunication
{
    public partial interface IOnlineCommunication
    {
        IAsyncResult BeginTransaction(TransactionRequest request, AsyncCallback callback, object asyncState);
        TransactionResponse EndTransaction(IAsyncResult asyncResult);
        void CancelTransaction(IAsyncResult asyncResult);
    }

    public partial interface IOfflineCommunication
    {
        IAsyncResult BeginRead(ReadSpecifier readSpecifier, AsyncCallback callback, object asyncState);
        ReadResult EndRead(IAsyncResult asyncResult);
        IAsyncResult BeginWrite(WriteSpecifier writeSpecifier, AsyncCallback callback, object asyncState);
        WriteResult EndWrite(IAsyncResult asyncResult);
    }
}
