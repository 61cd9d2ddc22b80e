// Stand-in for uDPI's communication contracts (uDPI.Communication, uDPI.DataTypes.Communication(.HART)),
// delegates (uDPI.Delegates) and utilities (uDPI.Util).
using System;
using System.ComponentModel;
using System.Reflection;
using uDPI.DataTypes;
using uDPI.DataTypes.Communication;

namespace uDPI.DataTypes.Communication
{
    public partial class TransactionRequest
    {
        public Guid Id { get; set; }
    }

    public partial class TransactionResponse
    {
        public Guid Id { get; set; }
        public CommunicationError ErrorInformation { get; set; }
        public int ServiceError { get; set; }
    }
}

namespace uDPI.DataTypes.Communication.HART
{
    public partial class HartTransactionRequest : TransactionRequest
    {
        public byte CommandNumber { get; set; }
        public byte[] CommunicationData { get; set; }
        public byte[] DeviceAddress { get; set; }
    }

    public partial class HartStatus
    {
        public byte CommandStatus { get; set; }
        public byte CommunicationStatus { get; set; }
        public byte DeviceStatus { get; set; }
    }

    public partial class HartTransactionResponse : TransactionResponse
    {
        public bool BurstFrame { get; set; }
        public byte CommandNumber { get; set; }
        public byte[] CommunicationData { get; set; }
        public HartStatus Status { get; set; }
    }
}

namespace uDPI.Communication
{
    public partial class ConnectRequest { }

    public partial class ConnectResponse { }

    public partial class DisconnectRequest { }

    public partial class DisconnectResponse { }

    public partial interface ICommunicationChannel : IDisposable
    {
        IAsyncResult BeginEnableCommunication(ConnectRequest connectRequest, AsyncCallback asyncCallback, object asyncState);
        ConnectResponse EndEnableCommunication(IAsyncResult asyncResult);
        IAsyncResult BeginDisableCommunication(DisconnectRequest disconnectRequest, AsyncCallback asyncCallback, object asyncState);
        DisconnectResponse EndDisableCommunication(IAsyncResult asyncResult);
    }

    public partial interface IOnlineCommunicationChannel : ICommunicationChannel
    {
        IAsyncResult BeginTransaction(TransactionRequest transactionRequest, AsyncCallback asyncCallback, object asyncState);
        TransactionResponse EndTransaction(IAsyncResult asyncResult);
        void CancelTransaction(IAsyncResult asyncResult);
    }

    public partial interface IOfflineCommunicationChannel : ICommunicationChannel
    {
        IAsyncResult BeginRead(ReadSpecifier readRequest, AsyncCallback asyncCallback, object asyncState);
        ReadResult EndRead(IAsyncResult asyncResult);
        IAsyncResult BeginWrite(WriteSpecifier writeRequest, AsyncCallback asyncCallback, object asyncState);
        WriteResult EndWrite(IAsyncResult asyncResult);
    }
}

namespace uDPI.Delegates
{
    public delegate void DeviceReadCallback(DpiList<ReadResult> readResults);

    public delegate void DeviceWriteCallback(DpiList<WriteResult> writeResults);

    public delegate void CancelEventHandler(object sender, CancelEventArgs e);

    public delegate void ShowPopupDelegate(string name);

    public delegate void ShowMethodDelegate(string name);

    public delegate void OnlineStateChangeEventDelegate(bool isOnline);
}

namespace uDPI.Util
{
    using uDPI.DataTypes.DataValues;

    public static partial class DPIUtility
    {
        /// <summary>The data type of a package type name; unknown names are read as text.</summary>
        public static DataType GetDataType(string dataType)
        {
            DataType result;
            return Enum.TryParse(dataType, true, out result) ? result : DataType.String;
        }
    }

    public static partial class EnumUtility
    {
        /// <summary>The [Description] of an enum member, or its name.</summary>
        public static string GetEnumDescription(Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            DescriptionAttribute attribute = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attribute == null ? value.ToString() : attribute.Description;
        }
    }
}
