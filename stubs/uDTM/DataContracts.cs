// Stand-in for the DTM framework's data contracts (uDTM.Common.DataContracts): offline dataset read/write,
// HART transactions, progress and abort messages, and the DTM function menu.
using System;
using System.Collections.Generic;
using uDTM.DataTypes;

namespace uDTM.Common.DataContracts
{
    public partial class LocalizedText
    {
        public string Locale { get; set; }
        public string Text { get; set; }
    }

    public partial class DiagnosticInformation
    {
        public LocalizedText ErrorText { get; set; }
    }

    public partial class ReadSpecifier
    {
        public ReadSpecifier(string name, string path)
        {
            Name = name;
            Path = path;
        }

        public string Name { get; set; }
        public string Path { get; set; }
    }

    public partial class ReadResult
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public DateTime ServerTimestamp { get; set; }
        public DateTime SourceTimestamp { get; set; }
        public uDPI.DataTypes.StatusCode StatusCode { get; set; }
        public DiagnosticInformation DiagnosticInfo { get; set; }
    }

    public partial class WriteSpecifier
    {
        public WriteSpecifier(string name, string path, object value)
        {
            Name = name;
            Path = path;
            Value = value;
        }

        public string Name { get; set; }
        public string Path { get; set; }
        public object Value { get; set; }
    }

    public partial class WriteResult
    {
        public string Name { get; set; }
        public uDPI.DataTypes.StatusCode ResultCode { get; set; }
        public DiagnosticInformation DiagnosticInfo { get; set; }
    }

    public partial class ProgressInfo
    {
        public ProgressInfo(int percentComplete)
        {
            PercentComplete = percentComplete;
        }

        public ProgressInfo(int percentComplete, Guid transactionId)
        {
            PercentComplete = percentComplete;
            TransactionId = transactionId;
        }

        public int PercentComplete { get; set; }
        public Guid TransactionId { get; set; }
        public string Message { get; set; }
    }

    public partial class AbortMessage
    {
        public AbortMessage(string details)
        {
            Details = details;
        }

        public string Details { get; set; }
    }

    public partial class CommunicationError
    {
        public int Error { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorDescriptor { get; set; }
    }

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

    public partial class Status
    {
        public BooleanType Enabled { get; set; }
        public BooleanType Toggle { get; set; }
        public BooleanType Hidden { get; set; }
    }

    public partial class FdtApplicationId
    {
        public FdtApplicationIds ApplicationId { get; set; }
    }

    public partial class Function
    {
        public string Label { get; set; }
        public string Name { get; set; }
        public string Help { get; set; }
        public BooleanType HasGUI { get; set; }
        public BooleanType Resizable { get; set; }
        public BooleanType Printable { get; set; }
        public int FunctionId { get; set; }
        public Status Status { get; set; }
        public OperationMode OperationMode { get; set; }
    }

    public partial class StandardFunction
    {
        public string Name { get; set; }
        public string Help { get; set; }
        public int FunctionId { get; set; }
        public BooleanType PrintableStandardFunction { get; set; }
        public OperationMode OperationMode { get; set; }
        public Status Status { get; set; }
        public FdtApplicationId ApplicationId { get; set; }
    }

    public partial class StandardFunctions
    {
        public StandardFunctions(string releaseVersion)
        {
            ReleaseVersion = releaseVersion;
            FunctionList = new List<Function>();
        }

        public string ReleaseVersion { get; private set; }
        public string Name { get; set; }
        public string Help { get; set; }
        public FdtApplicationId ApplicationId { get; set; }
        public Status Status { get; set; }
        public OperationMode OperationMode { get; set; }
        public List<Function> FunctionList { get; set; }
    }

    public partial class Functions
    {
        public string Label { get; set; }
        public string Name { get; set; }
        public string Help { get; set; }
        public List<Function> FunctionList { get; set; }
        public List<StandardFunction> StandardFunctionList { get; set; }
        public List<StandardFunctions> StandardFunctionsList { get; set; }
    }

    public partial class FdtDtmFunctions
    {
        public int OfflinedefaultFunctionId { get; set; }
        public int OnlinedefaultFunctionId { get; set; }
        public Functions Functions { get; set; }
    }
}
