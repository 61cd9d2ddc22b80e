// Stand-in for the HART valve positioner: answers the HART commands the device package defines from its own table
// of values (Positioner.xml, then the package defaults), and takes the values that write commands carry. Where the
// package defines one command number several times (a read and a write told apart by a sub-operation code), the
// definition whose request constants match the request bytes answers (none: response code 2).
// It holds a plain valve, brought up to date from the time elapsed whenever a command comes (no thread): the set
// point is the percent of the loop current (4..20 mA), or of the fixed current Cmd 40 sets (0 leaves fixed mode);
// a firmware test started by Cmd 191 (PST), 192 (trace) or 194 (signature) drives the set point from its request
// fields (rates and times from the package's enumeration labels) until it ends, showing PST_Run_Mode and test operation
// 0 meanwhile; the position follows the set point at StrokeRate (TimeScale device seconds per second). Its pressures are
// a healthy air-to-open spring actuator's: output 1 is 0 at the seat and the supply at full open, and between the ends
// follows the position within the spring range (bench set), Friction above it after an opening move and below it after
// a closing one; output 2 stays at the supply while the valve holds and drops only while it moves (by its share of the
// stroke rate); the I/P pressure is the supply share of the drive signal. Cmd 3 reports the current in use and the
// fixed-mode bits follow Cmd 40. Auto-calibration (Cmd 181 write) counts the tune status from 5 down to 0 over
// TuneSeconds, then reports 10 (complete); Cmd 180 stops it (2), and parameter reset (3) and cold start (4, which also
// ends fixed mode and tests) set the device parameters (commands 128 and up) back to the package defaults. An
// enumeration value the package lacks is refused (response code 2). Each answer comes after the time a HART link at
// 1200 baud takes for the request and its reply (11 bits a character, 5 preambles, long frame address), divided by
// TimeScale; the link carries one transaction at a time.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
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
        /// <summary>Speed of the valve in % per second.</summary>
        public const double StrokeRate = 25;
        /// <summary>The actuator's spring range (bench set) in bar: output 1 at 0 % and 100 % of the travel.</summary>
        public const double SpringFrom = 0.8;
        public const double SpringTo = 2.4;
        /// <summary>Output 1 in bar beyond the spring's that moves the valve against its friction.</summary>
        public const double Friction = 0.05;
        /// <summary>Length of an auto-calibration in device seconds.</summary>
        public const double TuneSeconds = 12;
        /// <summary>Step in device seconds by which the valve is brought up to date.</summary>
        private const double Step = 0.05;
        /// <summary>Seconds a character takes on the link: start, 8 data, parity and stop bit at 1200 baud.</summary>
        private const double CharacterSeconds = 11.0 / 1200;
        /// <summary>Characters of a request besides its data (5 preambles, delimiter, 5 address bytes, command, byte count, checksum); a reply adds 2 status bytes.</summary>
        private const int FrameCharacters = 14;

        private readonly List<HartCommandDefinition> _Commands;
        private readonly Dictionary<string, VariableDefinition> _Variables;
        private readonly HartCommandConfiguration _Configuration;
        private readonly Dictionary<string, List<EnumItemDefinition>> _Enumerations;
        /// <summary>The device parameters: what the device-specific commands (128 and up) write and the device keeps.</summary>
        private readonly List<string> _Parameters;
        private readonly Stopwatch _Clock = Stopwatch.StartNew();
        /// <summary>The HART link, which carries one transaction at a time.</summary>
        private readonly object _Link = new object();
        private double _Elapsed;
        private readonly double _LoopCurrent;
        private double _Position;
        /// <summary>Speed of the valve in % per second at the last step.</summary>
        private double _Speed;
        /// <summary>Direction of the valve's last move: 1 opening, -1 closing, 0 before any.</summary>
        private int _Direction;
        /// <summary>The running firmware test's set point: pairs of time (device seconds) and percent; null when none runs.</summary>
        private double[] _Profile;
        private double _TestTime;
        /// <summary>Device seconds since the auto-calibration started; NaN when none runs.</summary>
        private double _TuneTime = double.NaN;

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
            _Enumerations = root.Descendants<EnumerationDefinition>().ToDictionary(e => e.Name, e => e.Descendants<EnumItemDefinition>().ToList());
            _Parameters = _Commands.Where(c => c.Number >= 128).SelectMany(c => _Configuration.GetRequestParameters(c))
                .Where(p => !p.IsConstant && _Variables[p.Name].StorageType == "Static").Select(p => p.Name).Distinct().ToList();
            Values = _Variables.Values.ToDictionary(v => v.Name, v => (object)v.Default);
            using (Stream stream = typeof(HartPositioner).Assembly.GetManifestResourceStream("Positioner.xml"))
            {
                foreach (XElement value in XDocument.Load(stream).Root.Elements("Value"))
                {
                    Values[(string)value.Attribute("Name")] = value.Value;
                }
            }
            _LoopCurrent = Number("PVLoopcurrent");
            _Position = SetPoint();
            Publish();
        }

        /// <summary>Device seconds per second: a test lets the valve and the HART link run faster.</summary>
        public double TimeScale { get; set; } = 1;

        /// <summary>The device's current values by variable name.</summary>
        public Dictionary<string, object> Values { get; private set; }

        /// <summary>Number of transactions answered.</summary>
        public int TransactionCount { get; private set; }

        public HartTransactionResponse Transaction(HartTransactionRequest request)
        {
            lock (_Link)
            {
                Transmit(FrameCharacters + (request.CommunicationData ?? new byte[0]).Length);
                HartTransactionResponse response = Answer(request);
                Transmit(FrameCharacters + 2 + (response.CommunicationData ?? new byte[0]).Length);
                return response;
            }
        }

        /// <summary>Waits while the characters travel over the link.</summary>
        private void Transmit(int characters)
        {
            Thread.Sleep((int)Math.Ceiling(characters * CharacterSeconds * 1000 / TimeScale));
        }

        private HartTransactionResponse Answer(HartTransactionRequest request)
        {
            lock (Values)
            {
                TransactionCount++;
                Advance();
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
                if (requestParameters.Any(p => !p.IsConstant))
                {
                    Start(request.CommandNumber);
                    Publish();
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

        /// <summary>The HART response code for a value outside the variable's limits or enumeration, else 0.</summary>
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
            if (double.TryParse(variable.LowerLimit, NumberStyles.Float, CultureInfo.InvariantCulture, out limit) && value < limit)
            {
                return TooSmall;
            }
            return variable.Enum != null && _Enumerations.TryGetValue(variable.Enum, out List<EnumItemDefinition> items) && !items.Any(i => i.Value == Convert.ToString(value, CultureInfo.InvariantCulture)) ? InvalidSelection : (byte)0;
        }

        /// <summary>What a write command starts or ends.</summary>
        private void Start(byte number)
        {
            switch (number)
            {
                case 191:
                    _Profile = Number("privitec_test_operation") == 0 ? Pst() : null;
                    _TestTime = 0;
                    break;
                case 192:
                case 194:
                    string prefix = number == 192 ? "privitec_trace_" : "privitec_trace2_";
                    double hold = Number(prefix + "hold");
                    _Profile = Ramps(Number(prefix + "start") / 10, Number(prefix + "end") / 10, Label(prefix + "ramp"), hold, hold);
                    _TestTime = 0;
                    break;
                case 181:
                    _TuneTime = 0;
                    break;
                case 180:
                    double code = Number("privitec_tune_control_code");
                    if (code == 2 || code == 4)
                    {
                        _TuneTime = double.NaN;
                    }
                    if (code == 3 || code == 4)
                    {
                        _Parameters.ForEach(name => Values[name] = _Variables[name].Default);
                    }
                    if (code == 4)
                    {
                        _Profile = null;
                        Values["loopCurrent"] = 0;
                    }
                    break;
            }
        }

        /// <summary>The partial stroke: by the stroke away from the set point (down from 50 % and above, else up), back, at the PST ramp.</summary>
        private double[] Pst()
        {
            double start = SetPoint();
            double stroke = Number("privitec_pst_cmd");
            double target = start >= 50 ? Math.Max(0, start - stroke) : Math.Min(100, start + stroke);
            return Ramps(start, target, Label("privitec_pst_ramp"), 0, Label("privitec_pst_response_time"));
        }

        /// <summary>Hold at the start, ramp to the end, hold, ramp back, hold.</summary>
        private static double[] Ramps(double from, double to, double rate, double firstHold, double hold)
        {
            double ramp = Math.Abs(to - from) / rate;
            return new[] { 0, from, firstHold, from, firstHold + ramp, to, firstHold + ramp + hold, to, firstHold + 2 * ramp + hold, from, firstHold + 2 * ramp + 2 * hold, from };
        }

        /// <summary>Brings the running test, the auto-calibration and the valve up to now.</summary>
        private void Advance()
        {
            double elapsed = _Clock.Elapsed.TotalSeconds;
            for (double left = (elapsed - _Elapsed) * TimeScale; left > 0; left -= Step)
            {
                double dt = Math.Min(left, Step);
                if (_Profile != null && (_TestTime += dt) >= _Profile[_Profile.Length - 2])
                {
                    _Profile = null;
                }
                if ((_TuneTime += dt) >= TuneSeconds)
                {
                    _TuneTime = double.NaN;
                }
                double setPoint = SetPoint();
                double move = Math.Max(-StrokeRate * dt, Math.Min(StrokeRate * dt, setPoint - _Position));
                _Position = Math.Abs(move) < StrokeRate * dt ? setPoint : _Position + move;
                _Speed = move / dt;
                _Direction = move == 0 ? _Direction : Math.Sign(move);
            }
            _Elapsed = elapsed;
            Publish();
        }

        /// <summary>The set point in %: the running test's, else the percent of the fixed or the loop current.</summary>
        private double SetPoint()
        {
            if (_Profile == null)
            {
                return Math.Max(0, Math.Min(100, (Current() - 4) / 16 * 100));
            }
            int i = 2;
            while (i < _Profile.Length - 2 && _TestTime > _Profile[i])
            {
                i += 2;
            }
            double span = _Profile[i] - _Profile[i - 2];
            return span <= 0 ? _Profile[i + 1] : _Profile[i - 1] + (_Profile[i + 1] - _Profile[i - 1]) * Math.Min(1, (_TestTime - _Profile[i - 2]) / span);
        }

        /// <summary>The fixed current of Cmd 40, else the loop current.</summary>
        private double Current()
        {
            double fixedCurrent = Number("loopCurrent");
            return fixedCurrent > 0 ? fixedCurrent : _LoopCurrent;
        }

        /// <summary>The values the valve's state shows in.</summary>
        private void Publish()
        {
            double current = Current();
            double setPoint = SetPoint();
            double supply = Number("supply_pressure");
            double drive = Math.Max(0, Math.Min(100, 50 + Number("privitec_pgain") * (setPoint - _Position)));
            Values["PVLoopcurrent"] = current;
            Values["percentRange"] = (current - 4) / 16 * 100;
            Values["SVvalveSValue"] = setPoint;
            Values["PVvalveValue"] = Values["PVvalveValueCmd1"] = Values["privitec_fast_pv"] = _Position;
            Values["TVvalveValue"] = drive;
            Values["out1_pressure"] = Values["privitec_fast_out1"] = _Position <= 0 ? 0 : _Position >= 100 ? supply
                : SpringFrom + (SpringTo - SpringFrom) * _Position / 100 + Friction * _Direction;
            Values["out2_pressure"] = supply * (1 - Math.Abs(_Speed) / StrokeRate);
            Values["IP_pressure"] = supply * drive / 100;
            Values["Loop_Fixed_Mode"] = Values["NE107_Loop_Fixed_Mode"] = Number("loopCurrent") > 0;
            Values["PST_Run_Mode"] = _Profile != null;
            Values["privitec_test_operation"] = _Profile != null ? 0UL : 1UL;
            Values["Tunning_Mode"] = !double.IsNaN(_TuneTime);
            Values["privitec_tune_status"] = double.IsNaN(_TuneTime) ? 10 : 5 - (int)(_TuneTime * 6 / TuneSeconds);
        }

        /// <summary>The number that starts the label of the variable's enumeration item (a rate in %/s, a time in s).</summary>
        private double Label(string name)
        {
            string value = Convert.ToString(Values[name], CultureInfo.InvariantCulture);
            string label = _Enumerations[_Variables[name].Enum].First(i => i.Value == value).Label;
            return double.Parse(label.Split(' ')[0], CultureInfo.InvariantCulture);
        }

        private double Number(string name)
        {
            return Convert.ToDouble(Values[name], CultureInfo.InvariantCulture);
        }
    }
}
