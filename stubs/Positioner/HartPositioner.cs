// Stand-in for the HART valve positioner: answers the HART commands the device package defines from its own table
// of values (Positioner.xml, then the package defaults), and takes the values that write commands carry. Where the
// package defines one command number several times (a read and a write told apart by a sub-operation code), the
// definition whose request constants match the request bytes answers (none: response code 2). Nothing moves by
// itself: a value changes only when a command writes it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using uDPI.Common;
using uDPI.Configuration;
using uDPI.Core;
using uDPI.DataTypes;
using uDPI.HART;
using uDTM.Common.DataContracts;
using uDTM.Hart;

namespace Positioner
{
    public class HartPositioner : IHartCommunication
    {
        public const byte CommandNotImplemented = 64;
        public const byte InvalidSelection = 2;
        public const byte TooLarge = 3;
        public const byte TooSmall = 4;

        private readonly List<HartCommandDefinition> _Commands;
        private readonly Dictionary<string, VariableDefinition> _Variables;
        private readonly HartCommandConfiguration _Configuration;

        /// <summary>The positioner as described by the package in the given folder.</summary>
        public HartPositioner(string packageFolder)
        {
            ConfigurationElement root;
            using (Stream stream = new Package(new AssemblyPackageInformation("DeviceASDXXXX.Package", null, null, packageFolder)).GetFileStream("Configuration.xml"))
            {
                root = ConfigurationReader.Read(stream);
            }
            _Commands = root.Descendants<HartCommandDefinition>().ToList();
            _Variables = root.Descendants<VariableDefinition>().ToDictionary(v => v.Name);
            _Configuration = new HartCommandConfiguration(name => _Variables.TryGetValue(name, out VariableDefinition v) ? v : null);
            Values = _Variables.Values.ToDictionary(v => v.Name, v => (object)v.Default);
            using (Stream stream = typeof(HartPositioner).Assembly.GetManifestResourceStream("Positioner.xml"))
            {
                foreach (XElement value in XDocument.Load(stream).Root.Elements("Value"))
                {
                    Values[(string)value.Attribute("Name")] = value.Value;
                }
            }
        }

        /// <summary>The device's current values by variable name.</summary>
        public Dictionary<string, object> Values { get; private set; }

        /// <summary>Number of transactions answered.</summary>
        public int TransactionCount { get; private set; }

        public HartTransactionResponse Transaction(HartTransactionRequest request)
        {
            lock (Values)
            {
                TransactionCount++;
                HartTransactionResponse response = new HartTransactionResponse { Id = request.Id, CommandNumber = request.CommandNumber, ErrorInformation = new uDTM.Common.DataContracts.CommunicationError(), Status = new HartStatus() };
                HartCommandDefinition command = Find(request.CommandNumber, request.CommunicationData ?? new byte[0]);
                if (command == null)
                {
                    // A known number whose sub-operation code no definition has: invalid selection.
                    response.Status.CommandStatus = _Commands.Any(c => c.Number == request.CommandNumber) ? InvalidSelection : CommandNotImplemented;
                    return response;
                }
                DpiList<Parameter> requestParameters = _Configuration.GetRequestParameters(command);
                if (!HartCodec.Unpack(request.CommunicationData ?? new byte[0], requestParameters))
                {
                    response.Status.CommandStatus = 5; // too few data bytes
                    return response;
                }
                foreach (Parameter parameter in requestParameters.Where(p => !p.IsConstant))
                {
                    byte code = Check(parameter);
                    if (code != 0)
                    {
                        response.Status.CommandStatus = code;
                        return response;
                    }
                }
                foreach (Parameter parameter in requestParameters.Where(p => !p.IsConstant))
                {
                    Values[parameter.Name] = parameter.Value;
                }
                DpiList<Parameter> replyParameters = _Configuration.GetReplyParameters(command);
                foreach (Parameter parameter in replyParameters.Where(p => !p.IsConstant))
                {
                    parameter.Value = Values[parameter.Name];
                }
                response.CommunicationData = HartCodec.Pack(replyParameters);
                return response;
            }
        }

        /// <summary>The definition of the command number whose request constants the data holds; null when there is none.</summary>
        private HartCommandDefinition Find(byte number, byte[] data)
        {
            return _Commands.FirstOrDefault(c => c.Number == number && ConstantsMatch(c, data));
        }

        private bool ConstantsMatch(HartCommandDefinition command, byte[] data)
        {
            int offset = 0;
            foreach (Parameter parameter in _Configuration.GetRequestParameters(command))
            {
                int size = HartCodec.GetSize(parameter);
                if (parameter.IsConstant && (offset + size > data.Length || !HartCodec.Encode(parameter).SequenceEqual(data.Skip(offset).Take(size))))
                {
                    return false;
                }
                offset += size;
            }
            return true;
        }

        /// <summary>The HART response code for a value outside the variable's limits, else 0.</summary>
        private byte Check(Parameter parameter)
        {
            VariableDefinition variable = _Variables[parameter.Name];
            double value, limit;
            if (!double.TryParse(Convert.ToString(parameter.Value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return 0;
            }
            if (double.TryParse(variable.UpperLimit, NumberStyles.Float, CultureInfo.InvariantCulture, out limit) && value > limit)
            {
                return TooLarge;
            }
            return double.TryParse(variable.LowerLimit, NumberStyles.Float, CultureInfo.InvariantCulture, out limit) && value < limit ? TooSmall : (byte)0;
        }
    }
}
