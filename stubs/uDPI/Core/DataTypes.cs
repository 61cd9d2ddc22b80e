// Stand-in for the uDPI data types (uDPI.DataTypes, uDPI.DataTypes.DataValues): read/write specifiers and results,
// status and diagnostics, progress and abort messages, typed data values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;
using uDPI.DataTypes.DataValues;

namespace uDPI.DataTypes
{
    public partial class DpiList<T> : List<T>
    {
        public DpiList()
        {
        }

        public DpiList(params T[] items)
            : base(items)
        {
        }

        public DpiList(IEnumerable<T> items)
            : base(items)
        {
        }
    }

    public enum StatusCode
    {
        Good = 0,
        Bad = 1,
        BadNotFound = 2,
        BadOutOfRange = 3,
        BadCommunication = 4,
        BadNotWritable = 5
    }

    public partial class LocalizedText
    {
        public LocalizedText()
        {
        }

        public LocalizedText(string locale, string text)
        {
            Locale = locale;
            Text = text;
        }

        public string Locale { get; set; }
        public string Text { get; set; }
    }

    public partial class DiagnosticInformation
    {
        public DiagnosticInformation()
        {
        }

        public DiagnosticInformation(LocalizedText errorText)
        {
            ErrorText = errorText;
        }

        public LocalizedText ErrorText { get; set; }
    }

    public partial class ReadSpecifier
    {
        public ReadSpecifier()
        {
        }

        public ReadSpecifier(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
        public string Path { get; set; }
    }

    public partial class ReadResult
    {
        public string Name { get; set; }
        public DataValue Value { get; set; }
        public DateTime ServerTimestamp { get; set; }
        public DateTime SourceTimestamp { get; set; }
        public StatusCode StatusCode { get; set; }
        public DiagnosticInformation DiagnosticInfo { get; set; }

        public bool IsStatusBad()
        {
            return StatusCode != StatusCode.Good;
        }

        public bool IsStatusGood()
        {
            return StatusCode == StatusCode.Good;
        }

        public object GetValue()
        {
            return Value == null ? null : Value.Value;
        }
    }

    public partial class WriteSpecifier
    {
        public WriteSpecifier()
        {
        }

        public WriteSpecifier(string name, DataValue value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public string Path { get; set; }
        public DataValue Value { get; set; }

        public object GetValue()
        {
            return Value == null ? null : Value.Value;
        }
    }

    public partial class WriteResult
    {
        public WriteResult()
        {
        }

        public WriteResult(string name, StatusCode statusCode, DiagnosticInformation diagnosticInfo)
        {
            Name = name;
            StatusCode = statusCode;
            DiagnosticInfo = diagnosticInfo;
        }

        public string Name { get; set; }
        public StatusCode StatusCode { get; set; }
        public DiagnosticInformation DiagnosticInfo { get; set; }

        public bool IsStatusBad()
        {
            return StatusCode != StatusCode.Good;
        }
    }

    public partial class ProgressInfo
    {
        public int PercentComplete { get; set; }
        public Guid TransactionId { get; set; }
        public string Message { get; set; }
    }

    public partial class AbortMessage
    {
        public string Details { get; set; }
    }

    public partial class CommunicationError
    {
        public int Error { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorDescriptor { get; set; }
    }

    public partial class AuditTrailNotification
    {
    }

    public partial class NamedValue
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public partial class ParameterChangeNotification : AuditTrailNotification
    {
        public NamedValue BeforeChange { get; set; }
        public NamedValue AfterChange { get; set; }
    }

    public partial class FunctionNotication : AuditTrailNotification
    {
        public string Name { get; set; }
        public string Descriptor { get; set; }
    }

    public partial class FunctionStartNotification : FunctionNotication
    {
    }

    public partial class FunctionEndNotification : FunctionNotication
    {
        public string ExecutionResult { get; set; }
        public string FailureInfo { get; set; }
    }
}

namespace uDPI.DataTypes.DataValues
{
    /// <summary>The data types a package variable can have; a DataValue converts text and numbers to its type.</summary>
    public enum DataType
    {
        String, Packed, Bool, Byte, UInt8, UInt16, UInt24, UInt32, UInt64, Int8, Int16, Int24, Int32, Int64, HexDecimal,
        Float, Double, Date, Time, Invalid
    }

    [XmlInclude(typeof(FloatValue)), XmlInclude(typeof(UIntValue)), XmlInclude(typeof(ByteValue)), XmlInclude(typeof(ShortValue)), XmlInclude(typeof(UShortValue))]
    public partial class DataValue
    {
        public DataValue()
        {
        }

        public DataValue(DataType dataType, object value)
        {
            DataType = dataType;
            Value = value;
        }

        public DataType DataType { get; set; }
        public object Value { get; set; }

        /// <summary>Converts a value (text, number or another DataValue) to the given type.</summary>
        public static DataValue GetDataValue(DataType dataType, object value)
        {
            DataValue other = value as DataValue;
            if (other != null)
            {
                value = other.Value;
            }
            if (value == null)
            {
                return new DataValue(dataType, null);
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            string text = value as string;
            switch (dataType)
            {
                case DataType.String:
                case DataType.Packed:
                    return new DataValue(dataType, Convert.ToString(value, inv));
                case DataType.Bool:
                    return new DataValue(dataType, text != null ? (text == "1" || bool.Parse(text)) : Convert.ToBoolean(value, inv));
                case DataType.Float:
                    return new DataValue(dataType, Convert.ToSingle(value, inv));
                case DataType.Double:
                    return new DataValue(dataType, Convert.ToDouble(value, inv));
                case DataType.Date:
                case DataType.Time:
                    return new DataValue(dataType, value is DateTime ? value : DateTime.Parse(Convert.ToString(value, inv), inv));
                case DataType.HexDecimal:
                    return new DataValue(dataType, text != null ? Convert.ToUInt64(text.Replace("0x", string.Empty), 16) : Convert.ToUInt64(value, inv));
                case DataType.Int8:
                case DataType.Int16:
                case DataType.Int24:
                case DataType.Int32:
                case DataType.Int64:
                    return new DataValue(dataType, Convert.ToInt64(text != null ? (object)decimal.Parse(text, inv) : value, inv));
                default:
                    return new DataValue(dataType, Convert.ToUInt64(text != null ? (object)decimal.Parse(text, inv) : value, inv));
            }
        }

        /// <summary>Converts as GetDataValue does; false for a value that doesn't convert to the type (text that isn't a number, or too big).</summary>
        public static bool TryGetDataValue(DataType dataType, object value, out DataValue result)
        {
            try
            {
                result = GetDataValue(dataType, value);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                result = null;
                return false;
            }
        }

        public override string ToString()
        {
            return Value == null ? string.Empty : Convert.ToString(Value, CultureInfo.InvariantCulture);
        }
    }

    public partial class FloatValue : DataValue
    {
        public FloatValue() { DataType = DataType.Float; }
        public FloatValue(float value) : base(DataType.Float, value) { }
    }

    public partial class UIntValue : DataValue
    {
        public UIntValue() { DataType = DataType.UInt32; }
        public UIntValue(uint value) : base(DataType.UInt32, (ulong)value) { }
    }

    public partial class ByteValue : DataValue
    {
        public ByteValue() { DataType = DataType.UInt8; }
        public ByteValue(byte value) : base(DataType.UInt8, (ulong)value) { }
    }

    public partial class ShortValue : DataValue
    {
        public ShortValue() { DataType = DataType.Int16; }
        public ShortValue(short value) : base(DataType.Int16, (long)value) { }
    }

    public partial class UShortValue : DataValue
    {
        public UShortValue() { DataType = DataType.UInt16; }
        public UShortValue(ushort value) : base(DataType.UInt16, (ulong)value) { }
    }
}
