/*
 * Runs the test commands end to end against the simulated positioner. A frame is brought online,
 * the device package model is loaded, and a widget controller is built on a client device over the
 * DTM's frame UI. Each test sends its commands through that controller, then checks the values the
 * simulated device now holds in _Frame.Device.Values.
 */
using System;
using System.IO;
using DTMASDXXXX.BL;
using DTMASDXXXX.UI;
using FrameHost;
using uDPI.Common;
using uDPI.Core;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.Device;
using uDPI.UI;
using Xunit;

namespace DTMASDXXXX.Tests.BL
{
    /// <summary>
    /// The test commands as the operations send them, the whole way: widget controller, client device over the frame UI,
    /// the DTM's jobs, the device package's HART commands and the positioner, whose values they change.
    /// </summary>
    [Collection("BL")]
    public class DeviceCommandTests : IDisposable
    {
        private readonly Frame _Frame = new Frame(new StringWriter());
        private readonly WidgetController _Controller;

        public DeviceCommandTests()
        {
            // The commands wait for no valve: the link runs at a hundred times a HART link's pace.
            _Frame.Device.TimeScale = 100;
            // The frame is initialised and put online before the controller is built, so commands
            // sent through _Frame.Dtm reach the device.
            _Frame.Run(new[] { "init", "online" });
            DeviceModel model = DeviceModel.Load(1033, new AssemblyPackageInformation("DeviceASDXXXX.Package", null, null, Bench.Folder));
            _Controller = new WidgetController(new ClientDevice(model, new DTMASDXXXXFrameUi(_Frame.Dtm, Bench.Log)), Bench.Log);
        }

        public void Dispose()
        {
            // IsRunning is static and shared with the other classes of the BL collection, so every
            // test here ends with it cleared.
            FirmwareTestCommands.IsRunning = false;
        }

        [Fact]
        public void PstStartWritesTheParametersWith172ThenStartsAndStopsWith191()
        {
            // The three arguments land in privitec_pst_cmd, privitec_pst_ramp and
            // privitec_pst_response_time. The start is test_operation 0 with pid_group 1, and Stop
            // writes test_operation 1.
            Assert.True(PstCommand.Start(_Controller, Bench.Log, 20, 3, 2));
            Assert.Equal(20L, _Frame.Device.Values["privitec_pst_cmd"]);
            Assert.Equal(3UL, _Frame.Device.Values["privitec_pst_ramp"]);
            Assert.Equal(2UL, _Frame.Device.Values["privitec_pst_response_time"]);
            Assert.Equal(0UL, _Frame.Device.Values["privitec_test_operation"]);
            Assert.Equal(1UL, _Frame.Device.Values["privitec_pid_group"]);
            Assert.True(PstCommand.Stop(_Controller, Bench.Log));
            Assert.Equal(1UL, _Frame.Device.Values["privitec_test_operation"]);
        }

        [Fact]
        public void TraceAndFastReadGoThrough192And193()
        {
            // Positions go to the device on a 0 to 1000 scale, so 90 % arrives as
            // privitec_trace_end 900.
            Assert.True(FirmwareTestCommands.StartTrace(_Controller, Bench.Log, 2, 10, 90, 5));
            Assert.Equal(900UL, _Frame.Device.Values["privitec_trace_end"]);
            double pv, pressure;
            // Read must return the fast PV and the first output pressure the device holds, each
            // within 0.001.
            Assert.True(SignatureCommand.Read(_Controller, Bench.Log, out pv, out pressure));
            Assert.Equal(Convert.ToDouble(_Frame.Device.Values["privitec_fast_pv"]), pv, 0.001);
            Assert.Equal(Convert.ToDouble(_Frame.Device.Values["privitec_fast_out1"]), pressure, 0.001);
        }

        [Fact]
        public void SubOperationCodeTellsTheReadAndTheWriteOf198Apart()
        {
            bool? written = null;
            // If the callback never ran, written stays null and Assert.True fails.
            _Controller.WriteAsync(new OperationContext { OperationMode = OperationMode.Online },
                new DpiList<WriteSpecifier>(new WriteSpecifier("privitec_sensitivity_fine", new ByteValue(4))), r => written = !r[0].IsStatusBad()).AsyncWaitHandle.WaitOne();
            Assert.True(written);
            Assert.Equal(4UL, _Frame.Device.Values["privitec_sensitivity_fine"]);
            Assert.Equal(3UL, _Frame.Device.Values["privitec_ctype_index"]);
        }
    }
}
