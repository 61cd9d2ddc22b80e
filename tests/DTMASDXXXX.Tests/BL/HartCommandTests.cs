/*
 * Packs HART request bytes for commands 129 and 198 with the DTM's command classes, then unpacks
 * them by the request definition to check each field. Fields the caller writes keep their values.
 * The others are read from the simulated positioner through HartDataSource, DeviceAccess and an
 * online channel on the frame's DTM. Any field that can't be obtained makes Pack return null. For
 * 198, a first sub-operation byte tells a read from a write.
 */
using System.IO;
using System.Linq;
using DTMASDXXXX.BL;
using DTMASDXXXX.DTMBO;
using FrameHost;
using uDPI.Configuration;
using uDPI.Core;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.Device;
using uDPI.HART;
using Xunit;

namespace DTMASDXXXX.Tests.BL
{
    /// <summary>
    /// HART request packing of commands 3 and 198: fields not written come from the device, read through the
    /// data source, the DTM's online channel, the frame and the positioner.
    /// </summary>
    public class HartCommandTests
    {
        /// <summary>
        /// Like every field here, the model is loaded once per test, since xUnit creates a new
        /// instance of the class for each test.
        /// </summary>
        private readonly DeviceModel _Model = DeviceModel.Load(1033, new AssemblyPackageInformation("DeviceASDXXXX.Package", null, null, Bench.Folder));
        private readonly HartCommandConfiguration _Configuration;
        private readonly HartDataSource _Source;

        public HartCommandTests()
        {
            // Request layouts are worked out through the model's variable definitions.
            _Configuration = new HartCommandConfiguration(_Model.Configuration.GetVariableDefinition);
            Frame frame = new Frame(new StringWriter());
            // The positioner answers at a hundred times HART pace, so reading the unwritten fields
            // doesn't slow the tests.
            frame.Device.TimeScale = 100;
            _Source = new HartDataSource(new DeviceAccess(_Model) { OnlineChannel = new OnlineCommunicationChannel(null, frame.Dtm, Bench.Log) });
        }

        /// <summary>
        /// First throws if the model has no command with that number.
        /// </summary>
        private HartCommandDefinition Command(byte number) => _Model.Configuration.Commands.First(c => c.Number == number);

        private static WriteSpecifier W(string name, DataValue value) => new WriteSpecifier(name, value);

        /// <summary>The request fields of the transaction, read back from the packed bytes.</summary>
        private DpiList<Parameter> Unpack(IConfigurationElement transaction, byte[] data)
        {
            DpiList<Parameter> fields = _Configuration.GetRequestParameters(transaction);
            // Unpacking must succeed and consume exactly the packed length, so a missing or extra
            // byte fails the test.
            Assert.True(HartCodec.Unpack(data, fields));
            Assert.Equal(data.Length, fields.Sum(HartCodec.GetSize));
            return fields;
        }

        /// <summary>Command 198 with its sub-operation code and two variable fields.</summary>
        private static HartCommandDefinition SubOperation(string second)
        {
            // The command is built by hand rather than taken from the model, so its last field can
            // be any name, including one the device doesn't know.
            HartCommandDefinition command = new HartCommandDefinition { Name = "Simulation", Number = 198 };
            // Request and reply get the same three fields in the same order: the sub-operation
            // code, pgain, then the chosen variable.
            foreach (ConfigurationElement part in new ConfigurationElement[] { new RequestDefinition(), new ReplyDefinition() })
            {
                part.AddChild(new ParameterDefinition { Name = "privitec_sub_operation", DataType = "UInt8" });
                part.AddChild(new ParameterDefinition { Name = "privitec_pgain" });
                part.AddChild(new ParameterDefinition { Name = second });
                command.AddChild(part);
            }
            return command;
        }

        [Fact]
        public void OperationalCommandPacksTheWrittenFieldAndTheOthersFromTheDevice()
        {
            HartCommandDefinition command = Command(129);
            // Only the deadzone is written. pgain and equal must be filled from what the device
            // holds, 2.5 and 1.
            byte[] data = new OperationalCommand(_Source, command, _Configuration, Bench.Log).Pack(command, new DpiList<WriteSpecifier>(W("privitec_deadzone", new ShortValue(150))));
            DpiList<Parameter> fields = Unpack(command, data);
            Assert.Equal(150L, fields.Single(p => p.Name == "privitec_deadzone").Value);
            Assert.Equal(2.5f, fields.Single(p => p.Name == "privitec_pgain").Value);
            Assert.Equal(1UL, fields.Single(p => p.Name == "privitec_equal").Value);
        }

        [Fact]
        public void OperationalCommandPacksNothingWithoutTransactionRequestOrHartSource()
        {
            HartCommandDefinition command = Command(129);
            DpiList<WriteSpecifier> deadzone = new DpiList<WriteSpecifier>(W("privitec_deadzone", new FloatValue(1.5f)));
            // Pack returns null with no transaction, with a write list naming only Tag, and with
            // no data source.
            Assert.Null(new OperationalCommand(_Source, command, _Configuration, Bench.Log).Pack(null, deadzone));
            Assert.Null(new OperationalCommand(_Source, command, _Configuration, Bench.Log).Pack(command, new DpiList<WriteSpecifier>(W("Tag", new DataValue(DataType.Packed, "X")))));
            Assert.Null(new OperationalCommand(null, command, _Configuration, Bench.Log).Pack(command, deadzone));
        }

        [Fact]
        public void SubOperationReadPacksOnlyTheReadCode()
        {
            HartCommandDefinition command = SubOperation("privitec_igain");
            SubOperationCommand sub = new SubOperationCommand(_Source, command, _Configuration, Bench.Log);
            // A read packs just the code byte 0; a read naming only Tag packs nothing and gives
            // null.
            Assert.Equal(new byte[] { 0 }, sub.Pack(command, new DpiList<ReadSpecifier>(new ReadSpecifier("privitec_pgain"))));
            Assert.Null(sub.Pack(command, new DpiList<ReadSpecifier>(new ReadSpecifier("Tag"))));
        }

        [Fact]
        public void SubOperationWriteForcesTheWriteCodeAndReadsFieldsWithoutValue()
        {
            HartCommandDefinition command = SubOperation("privitec_dgain");
            // The caller's code 0 is replaced by the write code 1. pgain, sent with a null value,
            // is read from the device as 2.5, and dgain keeps 3.5, so the fields come back as 1,
            // 2.5 and 3.5 in order.
            byte[] data = new SubOperationCommand(_Source, command, _Configuration, Bench.Log).Pack(command, new DpiList<WriteSpecifier>(
                W("privitec_sub_operation", new ByteValue(0)), W("privitec_dgain", new FloatValue(3.5f)), W("privitec_pgain", new DataValue(DataType.Float, null))));
            DpiList<Parameter> fields = Unpack(command, data);
            Assert.Equal(new object[] { 1UL, 2.5f, 3.5f }, fields.Select(p => p.Value));
        }

        [Fact]
        public void SubOperationWriteAbortsWhenAFieldCanNotBeRead()
        {
            HartCommandDefinition command = SubOperation("privitec_unknown");
            SubOperationCommand sub = new SubOperationCommand(_Source, command, _Configuration, Bench.Log);
            // privitec_unknown can't be read, so the whole write is dropped rather than packed
            // with a gap. A missing data source drops it as well.
            Assert.Null(sub.Pack(command, new DpiList<WriteSpecifier>(W("privitec_pgain", new FloatValue(3f)))));
            Assert.Null(new SubOperationCommand(null, command, _Configuration, Bench.Log).Pack(command, new DpiList<WriteSpecifier>(W("privitec_pgain", new FloatValue(3f)))));
        }
    }
}
