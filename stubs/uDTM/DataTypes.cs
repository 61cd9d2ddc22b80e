// Stand-in for the DTM framework's FDT data types (uDTM.DataTypes): the FDT XML contracts for items,
// parameters, status, compare, documentation, user messages and audit trail.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;

namespace uDTM.DataTypes
{
    public enum FdtDataType
    {
        BINARY, UNSIGNED, INTEGER, FLOAT, DOUBLE, VISIBLESTRING, PACKED, TIME, DURATION, DATE, DATE_AND_TIME, BIT_STRING,
        Enumerated, Integer, FloatingPointNumber, FixedPointNumber, VisibleString, OctetString, ReferenceRecord,
        ReferenceEnum, BitEnumerated, PackedASCII, EUC, UTF8, Date, Time, TimeValue, DurationValue, OctetString500,
        ReferenceOctetString500, Structure, Invalid, Unsigned8, Unsigned16, Unsigned32, Signed32, FloatingPoint, Index,
        Float, Double, BinaryData, TimeofDay, ByteField, UUID, BOOLEAN, DATA_QUALITY, ACCESS, DIAGNOSTIC_INFORMATION,
        ENUMERATOR, BIT_ENUMERATED, ASCII_CHARACTER_STRING, VISIBLE_CHARACTER_STRING, OCTET_STRING, PASSWORD,
        ATTRIBUTE_LIST, DATETIME, TIME_VALUE, BLOB_BINARY_DATA, BINARY_DATA
    }

    public enum OperationMode { ONLINE, OFFLINE, DEVICE_INDEPENDENT, Online = ONLINE, Offline = OFFLINE }

    public enum BooleanType { False, True }

    public enum FdtApplicationIds { HOST_MENU, DEVICE_CONFIGURATION }

    public enum UserLevel { OBSERVER, OPERATOR, MAINTENANCE, PLANNINGENGINEER, ADMINISTRATOR, OEMSERVICE }

    public enum ItemType { Parameter }

    public enum ItemKindEnum { UserOther }

    public enum StatusFlag { None, Valid, Invalid, Error }

    public enum CompareStatusFlag { Equal, NotEqual, CommunicationError }

    public enum CommunicationErrorsEnum { notConnected }

    public enum QualityBitsEnum { Good, GoodLocalOverride, Bad, BadNoSpecificReason, BadDeviceFailure, NonSpecific }

    public enum LimitBitsEnum { None, NotLimited }

    public enum ItemErrorDescriptionEnum { NoError, CommOk, NotFound, OperationAbort }

    public enum DTMState { Configured, PerformingOnline, ExecutingOnline }

    public enum ResultStatus { Ok, Cancel }

    /// <summary>The FDT message button kinds, as the device interpreter's buttons.</summary>
    public static class MessageButtons
    {
        public const uDPI.Common.MessageButtons MB_OK = uDPI.Common.MessageButtons.OK;
    }

    public static class MessageType
    {
        public const uDPI.Common.MessageType Information = uDPI.Common.MessageType.Information;
    }

    public static class ResultMessage
    {
        public const uDPI.Common.MessageBoxResult Cancel = uDPI.Common.MessageBoxResult.Cancel;
    }

    public partial class TextLine
    {
        public string String { get; set; }
    }

    /// <summary>An FDT user message: what the frame's user dialog shows, and the user's answer.</summary>
    public partial class FDTUserMessage
    {
        public string Title { get; set; }
        public List<TextLine> TextLine { get; set; }
        public uDPI.Common.MessageButtons MessageButtons { get; set; }
        public uDPI.Common.MessageType MessageType { get; set; }
        public uDPI.Common.MessageBoxResult MessageDefault { get; set; }
        public uDPI.Common.MessageBoxResult ResultMessage { get; set; }
        public ResultStatus ResultStatus { get; set; }
    }

    public partial class FDTUserMessageRoot
    {
        public FDTUserMessage FDTUserMessage { get; set; }
    }

    public partial class AuditTrailVariable
    {
        public string Display { get; set; }
    }

    public partial class ChangedFrom
    {
        public AuditTrailVariable AuditTrailVariable { get; set; }
    }

    public partial class ChangedTo
    {
        public AuditTrailVariable AuditTrailVariable { get; set; }
    }

    public partial class AuditTrailVariableEvent
    {
        public string Name { get; set; }
        public ChangedFrom ChangedFrom { get; set; }
        public ChangedTo ChangedTo { get; set; }
    }

    public partial class AuditTrailFunctionEvent
    {
        public string Display { get; set; }
    }

    public partial class AuditTrailEvent
    {
        public string Descriptor { get; set; }
        public AuditTrailVariableEvent AuditTrailVariableEvent { get; set; }
        public AuditTrailFunctionEvent AuditTrailFunctionEvent { get; set; }
    }

    /// <summary>An FDT audit trail document; its text is its XML.</summary>
    public partial class FdtAuditTrail
    {
        public AuditTrailEvent AuditTrailEvent { get; set; }

        public override string ToString()
        {
            return uDPI.Common.Serializer<FdtAuditTrail>.Serialize(this);
        }
    }

    public partial class FDTUserInformation
    {
        public UserLevel UserLevel { get; set; }
    }

    public partial class UserInfo
    {
        public FDTUserInformation FDTUserInformation { get; set; } = new FDTUserInformation { UserLevel = UserLevel.MAINTENANCE };
    }

    public partial class SemanticInformation
    {
        public string SemanticId { get; set; }
        public string ApplicationDomain { get; set; }
    }

    public partial class ItemKind
    {
        public ItemKindEnum ItemKindAttr { get; set; }
    }

    public partial class ItemReference
    {
        public string Idref { get; set; }
    }

    public partial class UnitDescription
    {
        public ItemReference ItemReference { get; set; }
    }

    public partial class NumberData
    {
        public string Number { get; set; }
    }

    public partial class StringData
    {
        public string String { get; set; }
    }

    public partial class TimeData
    {
        public DateTime Time { get; set; }
    }

    public partial class RangeDescriptionType
    {
        public ItemReference ItemReference { get; set; }
        public NumberData NumberData { get; set; }
        public StringData StringData { get; set; }
        public TimeData TimeData { get; set; }
    }

    public partial class RangeDescription
    {
        public RangeDescriptionType LowerRangeDescription { get; set; }
        public RangeDescriptionType UpperRangeDescription { get; set; }
    }

    public partial class RangeDescriptions
    {
        public List<RangeDescription> RangeDescription { get; set; }
    }

    public partial class EnumeratorEntry
    {
        public string Name { get; set; }
        public uint Index { get; set; }
        public string Descriptor { get; set; }
    }

    public partial class EnumeratorEntries
    {
        public List<EnumeratorEntry> EnumeratorEntry { get; set; }
    }

    public partial class PossibleEnumerations
    {
        public EnumeratorEntries EnumeratorEntries { get; set; }
    }

    public partial class ValueDescription
    {
        public PossibleEnumerations PossibleEnumerations { get; set; }
    }

    public partial class DtmItemInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Label { get; set; }
        public string Descriptor { get; set; }
        public List<SemanticInformation> SemanticInformations { get; set; }
        public BooleanType WriteAccess { get; set; }
        public BooleanType ReadAccess { get; set; }
        public FdtDataType DataType { get; set; }
        public ItemType ItemType { get; set; }
        public List<ItemKind> ItemKind { get; set; }
        public UnitDescription UnitDescription { get; set; }
        public RangeDescriptions RangeDescriptions { get; set; }
        public ValueDescription ValueDescription { get; set; }
    }

    public partial class DtmItemInfoList
    {
        public List<DtmItemInfo> DtmItemInfo { get; set; }
    }

    public partial class DtmItemSelection
    {
        public string Id { get; set; }
    }

    public partial class DtmItemSelectionList
    {
        public List<DtmItemSelection> DtmItemSelections { get; set; }
    }

    public partial class FdtVariable
    {
        public EnumeratorEntry EnumeratorEntry { get; set; }
    }

    public partial class EnumeratorVariable
    {
        public FdtVariable Variable { get; set; }
        public EnumeratorEntries EnumeratorEntries { get; set; }
    }

    public partial class BinaryVariable
    {
        public string BinData { get; set; }
    }

    public partial class StructElement
    {
        public string Name { get; set; }
        public Variant Variant { get; set; }
    }

    public partial class Variant
    {
        public FdtDataType DataType { get; set; }
        public NumberData NumberData { get; set; }
        public StringData StringData { get; set; }
        public TimeData TimeData { get; set; }
        public EnumeratorVariable EnumeratorVariable { get; set; }
        public BinaryVariable BinaryVariable { get; set; }
        public List<StructElement> StructElements { get; set; }

        /// <summary>A variant holding the value as number, date or text, as its type and value allow.</summary>
        public static Variant GetVariant(FdtDataType dataType, object value)
        {
            Variant variant = new Variant { DataType = dataType };
            double number;
            if (value is EnumeratorVariable)
            {
                variant.EnumeratorVariable = (EnumeratorVariable)value;
            }
            else if (value is DateTime)
            {
                variant.TimeData = new TimeData { Time = (DateTime)value };
            }
            else if (value != null && !(value is string) && double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                variant.NumberData = new NumberData { Number = Convert.ToString(value, CultureInfo.InvariantCulture) };
            }
            else
            {
                variant.StringData = new StringData { String = Convert.ToString(value, CultureInfo.InvariantCulture) };
            }
            return variant;
        }
    }

    public partial class DtmItem
    {
        public string Id { get; set; }
        public TimeData TimeStamp { get; set; }
        public QualityBitsEnum Quality { get; set; }
        public LimitBitsEnum Limit { get; set; }
        public string Message { get; set; }
        public ItemErrorDescriptionEnum ItemError { get; set; }
        public Variant Variant { get; set; }

        public static DtmItem GetDtmItem(string id, TimeData timeStamp, QualityBitsEnum quality, LimitBitsEnum limit, string message, ItemErrorDescriptionEnum itemError)
        {
            return GetDtmItem(id, timeStamp, quality, limit, message, itemError, null);
        }

        public static DtmItem GetDtmItem(string id, TimeData timeStamp, QualityBitsEnum quality, LimitBitsEnum limit, string message, ItemErrorDescriptionEnum itemError, Variant variant)
        {
            return new DtmItem { Id = id, TimeStamp = timeStamp, Quality = quality, Limit = limit, Message = message, ItemError = itemError, Variant = variant };
        }
    }

    public partial class DtmItemList
    {
        public List<DtmItem> DtmItem { get; set; }
    }

    public partial class DtmVariableValue
    {
        public Variant Variant { get; set; }
    }

    public partial class DtmVariable
    {
        public string Name { get; set; }
        public DtmVariableValue Value { get; set; }
        public List<SemanticInformation> SemanticInformation { get; set; }
        public string LowerLimit { get; set; }
        public string UpperLimit { get; set; }

        private static DtmVariable Create(string name, Variant variant)
        {
            return new DtmVariable { Name = name, Value = new DtmVariableValue { Variant = variant } };
        }

        public static DtmVariable CreateNumberVariable(string name, FdtDataType dataType, object value, string lowerLimit, string upperLimit)
        {
            DtmVariable variable = Create(name, new Variant { DataType = dataType, NumberData = new NumberData { Number = Convert.ToString(value, CultureInfo.InvariantCulture) } });
            variable.LowerLimit = lowerLimit;
            variable.UpperLimit = upperLimit;
            return variable;
        }

        public static DtmVariable CreateEnumeratorVariable(string name, FdtDataType dataType, string value, Dictionary<uint, string> items)
        {
            List<EnumeratorEntry> entries = new List<EnumeratorEntry>();
            EnumeratorEntry selected = null;
            foreach (KeyValuePair<uint, string> item in items)
            {
                EnumeratorEntry entry = new EnumeratorEntry { Index = item.Key, Name = item.Value };
                entries.Add(entry);
                if (item.Key.ToString(CultureInfo.InvariantCulture) == value)
                {
                    selected = entry;
                }
            }
            return Create(name, new Variant
            {
                DataType = dataType,
                NumberData = new NumberData { Number = value },
                EnumeratorVariable = new EnumeratorVariable { Variable = new FdtVariable { EnumeratorEntry = selected }, EnumeratorEntries = new EnumeratorEntries { EnumeratorEntry = entries } }
            });
        }

        public static DtmVariable CreateStringVariable(string name, FdtDataType dataType, string value)
        {
            return Create(name, new Variant { DataType = dataType, StringData = new StringData { String = value } });
        }

        public static DtmVariable CreateDateTimeVariable(string name, FdtDataType dataType, DateTime value)
        {
            return Create(name, new Variant { DataType = dataType, TimeData = new TimeData { Time = value } });
        }

        public static DtmVariable CreateBinaryVariable(string name, FdtDataType dataType, string value)
        {
            return Create(name, new Variant { DataType = dataType, BinaryVariable = new BinaryVariable { BinData = value } });
        }

        public static DtmVariable CreateStructuredVariable(string name, FdtDataType dataType, string value, List<StructElement> elements)
        {
            return Create(name, new Variant { DataType = dataType, StringData = new StringData { String = value }, StructElements = elements });
        }
    }

    public partial class DtmVariables
    {
        public string Name { get; set; }
        public List<DtmVariable> DtmVariable { get; set; } = new List<DtmVariable>();
        public List<DtmVariables> DtmVariableList { get; set; } = new List<DtmVariables>();
    }

    public partial class DtmDeviceStatus
    {
        public StatusFlag StatusFlag { get; set; }
        public BooleanType Valid { get; set; }
        public string Status { get; set; }
        public string Description { get; set; }

        public DtmDeviceStatus GetDtmDeviceStatus(StatusFlag statusFlag, BooleanType valid, string status, string description)
        {
            return new DtmDeviceStatus { StatusFlag = statusFlag, Valid = valid, Status = status, Description = description };
        }
    }

    public partial class DeviceStatusConfiguration
    {
        public DtmDeviceStatus DtmDeviceStatus { get; set; }
    }

    public partial class StatusInformation
    {
        public List<EnumeratorEntry> EnumeratorEntries { get; set; }
    }

    public partial class CompareResult
    {
        public CompareStatusFlag StatusFlag { get; set; }
        public StatusInformation StatusInformation { get; set; }
    }

    public partial class FdtCommunicationError
    {
        public CommunicationErrorsEnum CommunicationErrorAttr { get; set; }
        public string Tag { get; set; }
    }

    public partial class OnlineCompareResult
    {
        public CompareResult CompareResult { get; set; }
        public FdtCommunicationError CommunicationError { get; set; }
    }

    public partial class GraphicReference
    {
        public string Path { get; set; }
    }

    public partial class DocumentVariables
    {
        public string Name { get; set; }
        public List<DocumentVariables> ChildDocumentVariables { get; set; }
        public List<GraphicReference> GraphicReference { get; set; }
        public List<DocumentVariable> DocumentVariable { get; set; }
    }
}

namespace uDTM.DataTypes.Common
{
    public partial class RangeType
    {
        public NumberData NumberData { get; set; }
    }

    public partial class Range
    {
        public RangeType LowerRange { get; set; }
        public RangeType UpperRange { get; set; }
    }

    public partial class Ranges
    {
        public List<Range> Range { get; set; }
    }

    public partial class Unit
    {
        public EnumeratorVariable EnumeratorVariable { get; set; }
    }
}

namespace uDTM.DataTypes
{
    using uDTM.DataTypes.Common;

    public partial class DocumentVariable
    {
        public string Name { get; set; }
        public string Descriptor { get; set; }
        public string Display { get; set; }
        public StatusFlag StatusFlag { get; set; }
        public Unit Unit { get; set; }
        public Ranges Ranges { get; set; }
    }
}
