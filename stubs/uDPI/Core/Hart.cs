// Stand-in for uDPI's HART command model (uDPI.HART): the package's command definitions (request and reply
// parameters) and the packing of parameter values into HART data bytes and back.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using uDPI.Common;
using uDPI.Configuration;
using uDPI.DataTypes;

namespace uDPI.Core
{
    /// <summary>A field of a HART request or reply with its value.</summary>
    public partial class Parameter
    {
        public string Name { get; set; }
        public string DataType { get; set; }
        public int Size { get; set; }
        public object Value { get; set; }
        public bool IsConstant { get; set; }
    }
}

namespace uDPI.HART
{
    using uDPI.Core;

    /// <summary>A HART command of the package: its Request and Reply children list ParameterDefinitions in wire order.</summary>
    public partial class HartCommandDefinition : ConfigurationElement
    {
        public byte Number { get; set; }
    }

    public partial class RequestDefinition : ConfigurationElement { }

    public partial class ReplyDefinition : ConfigurationElement { }

    /// <summary>A field of a request or reply: a package variable, or a constant when Value is given.</summary>
    public partial class ParameterDefinition : ConfigurationElement
    {
        public string DataType { get; set; }
        public int Size { get; set; }
        public string Value { get; set; }
    }

    public partial class HartCommandConfiguration
    {
        private readonly Func<string, VariableDefinition> _GetVariable;

        public HartCommandConfiguration(Func<string, VariableDefinition> getVariable)
        {
            _GetVariable = getVariable;
        }

        public DpiList<Parameter> GetRequestParameters(IConfigurationElement transaction)
        {
            return GetParameters<RequestDefinition>(transaction);
        }

        public DpiList<Parameter> GetReplyParameters(IConfigurationElement transaction)
        {
            return GetParameters<ReplyDefinition>(transaction);
        }

        private DpiList<Parameter> GetParameters<T>(IConfigurationElement transaction) where T : ConfigurationElement
        {
            DpiList<Parameter> parameters = new DpiList<Parameter>();
            T part = transaction.Children.OfType<T>().FirstOrDefault();
            if (part == null)
            {
                return parameters;
            }
            foreach (ParameterDefinition definition in part.Children.OfType<ParameterDefinition>())
            {
                VariableDefinition variable = _GetVariable(definition.Name);
                parameters.Add(new Parameter
                {
                    Name = definition.Name,
                    DataType = definition.DataType ?? (variable == null ? "UInt8" : variable.DataType),
                    Size = definition.Size > 0 ? definition.Size : (variable == null ? 0 : variable.Size),
                    Value = definition.Value,
                    IsConstant = definition.Value != null
                });
            }
            return parameters;
        }
    }

    /// <summary>HART data encoding: integers and floats big-endian, text as space-padded ASCII, dates as day, month, year-1900, flags as one byte 0/1.</summary>
    public static partial class HartCodec
    {
        public static int GetSize(Parameter parameter)
        {
            switch (parameter.DataType)
            {
                case "Float": case "UInt32": case "Int32": return 4;
                case "Double": case "UInt64": case "Int64": return 8;
                case "UInt16": case "Int16": return 2;
                case "UInt24": case "Int24": case "Date": return 3;
                case "String": case "Packed": return parameter.Size;
                default: return 1;
            }
        }

        public static byte[] Pack(DpiList<Parameter> parameters)
        {
            return parameters.SelectMany(p => Encode(p)).ToArray();
        }

        /// <summary>Fills the parameters' values from the data; false when the data is too short.</summary>
        public static bool Unpack(byte[] data, DpiList<Parameter> parameters)
        {
            int offset = 0;
            foreach (Parameter parameter in parameters)
            {
                int size = GetSize(parameter);
                if (data == null || offset + size > data.Length)
                {
                    return false;
                }
                parameter.Value = Decode(parameter, data, offset, size);
                offset += size;
            }
            return true;
        }

        public static byte[] Encode(Parameter parameter)
        {
            int size = GetSize(parameter);
            CultureInfo inv = CultureInfo.InvariantCulture;
            object value = parameter.Value is DataTypes.DataValues.DataValue ? ((DataTypes.DataValues.DataValue)parameter.Value).Value : parameter.Value;
            switch (parameter.DataType)
            {
                case "Float":
                    return Reverse(BitConverter.GetBytes(Convert.ToSingle(value ?? 0f, inv)));
                case "Double":
                    return Reverse(BitConverter.GetBytes(Convert.ToDouble(value ?? 0d, inv)));
                case "String":
                case "Packed":
                    return Encoding.ASCII.GetBytes(Convert.ToString(value ?? string.Empty, inv).PadRight(size).Substring(0, size));
                case "Bool":
                    return new[] { (byte)((bool)DataTypes.DataValues.DataValue.GetDataValue(DataTypes.DataValues.DataType.Bool, value ?? false).Value ? 1 : 0) };
                case "Date":
                    DateTime date = value is DateTime ? (DateTime)value : DateTime.Parse(Convert.ToString(value, inv), inv);
                    return new[] { (byte)date.Day, (byte)date.Month, (byte)(date.Year - 1900) };
                default:
                    ulong number = value is bool ? ((bool)value ? 1UL : 0UL) : unchecked((ulong)Convert.ToInt64(Convert.ToDecimal(value ?? 0, inv)));
                    byte[] bytes = new byte[size];
                    for (int i = size - 1; i >= 0; i--, number >>= 8)
                    {
                        bytes[i] = (byte)number;
                    }
                    return bytes;
            }
        }

        private static object Decode(Parameter parameter, byte[] data, int offset, int size)
        {
            byte[] field = new byte[size];
            Array.Copy(data, offset, field, 0, size);
            switch (parameter.DataType)
            {
                case "Float":
                    return BitConverter.ToSingle(Reverse(field), 0);
                case "Double":
                    return BitConverter.ToDouble(Reverse(field), 0);
                case "String":
                case "Packed":
                    return Encoding.ASCII.GetString(field).TrimEnd(' ', '\0');
                case "Date":
                    return new DateTime(1900 + field[2], Math.Max((int)field[1], 1), Math.Max((int)field[0], 1));
                case "Bool":
                    return field[0] != 0;
                default:
                    ulong number = 0;
                    foreach (byte b in field)
                    {
                        number = (number << 8) | b;
                    }
                    if (parameter.DataType.StartsWith("Int", StringComparison.Ordinal) && size < 8 && (field[0] & 0x80) != 0)
                    {
                        return (long)number - (1L << (8 * size));
                    }
                    return parameter.DataType.StartsWith("Int", StringComparison.Ordinal) ? (object)(long)number : number;
            }
        }

        private static byte[] Reverse(byte[] bytes)
        {
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return bytes;
        }
    }
}
