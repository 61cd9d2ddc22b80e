/*
 * Checks the static command helpers for the device-run tests and the firmware revision check
 * against a Bench. The Bench holds the seeded name and value pairs, records each write as one
 * string of name=value pairs, and refuses the names put in Bad. Trace and signature positions go
 * in as percent and reach the device on a 0 to 1000 scale. The PST start reads the held parameters
 * first and writes them only when they differ. FirmwareTestCommands.IsRunning is set by a
 * successful start and cleared by every stop.
 */
using System;
using System.Threading;
using DTMASDXXXX.BL;
using Xunit;

namespace DTMASDXXXX.Tests.BL
{
    /// <summary>The device-run tests' commands (191 to 194) and the firmware check, as the test operations send them.</summary>
    [Collection("BL")]
    public class FirmwareCommandTests : IDisposable
    {
        public void Dispose()
        {
            // Each test leaves the static running flag cleared, so a failed start or an unfinished
            // test can't carry it into the next test of the collection.
            FirmwareTestCommands.IsRunning = false;
        }

        [Fact]
        public void TraceWritesRampAndRawPositionsRoundedAndClamped()
        {
            Bench device = new Bench();
            // All four fields go out in one write. Ramp 2 goes as is, 37.25 % becomes 372, the 150
            // % end is clamped to 1000, and the negative hold to 0.
            Assert.True(FirmwareTestCommands.StartTrace(device.Controller, Bench.Log, 2, 37.25, 150, -5));
            Assert.Equal(new[] { "privitec_trace_ramp=2 privitec_trace_start=372 privitec_trace_end=1000 privitec_trace_hold=0" }, device.Writes);
        }

        [Fact]
        public void TraceFailsWhenTheDeviceRefusesIt()
        {
            Bench device = new Bench();
            device.Bad.Add("privitec_trace_ramp");
            // One refused field fails the combined trace write, so StartTrace reports false.
            Assert.False(FirmwareTestCommands.StartTrace(device.Controller, Bench.Log, 0, 0, 100, 10));
        }

        [Fact]
        public void FastReadGivesPvAndPressureOrNeither()
        {
            Bench device = new Bench("privitec_fast_pv", "41.5", "privitec_fast_out1", "2.25");
            double pv, pressure;
            // ReadPvAndPressure and SignatureCommand.Read give the same pair. Once the pressure
            // field is refused, the call returns false and both outputs are NaN, so no half-read
            // pair is left behind.
            Assert.True(FirmwareTestCommands.ReadPvAndPressure(device.Controller, Bench.Log, out pv, out pressure));
            Assert.Equal(new[] { 41.5, 2.25 }, new[] { pv, pressure });
            device.Bad.Add("privitec_fast_out1");
            Assert.False(SignatureCommand.Read(device.Controller, Bench.Log, out pv, out pressure));
            Assert.True(double.IsNaN(pv) && double.IsNaN(pressure));
        }

        [Fact]
        public void PstStartWritesChangedParametersThenStartsTheTest()
        {
            Bench device = new Bench("privitec_pst_cmd", "10", "privitec_pst_ramp", "2", "privitec_pst_response_time", "1");
            // 12.5 reaches the device as 12. Only the set point differs from the held 10, 2 and 1,
            // yet all three parameters go in one write ahead of the start.
            Assert.True(PstCommand.Start(device.Controller, Bench.Log, 12.5, 2, 1));
            Assert.True(FirmwareTestCommands.IsRunning);
            Assert.True(PstCommand.Stop(device.Controller, Bench.Log));
            Assert.False(FirmwareTestCommands.IsRunning);
            Assert.Equal(new[] { "privitec_pst_cmd=12 privitec_pst_ramp=2 privitec_pst_response_time=1", "privitec_test_operation=0", "privitec_test_operation=1" }, device.Writes);
        }

        [Fact]
        public void PstStartSkipsTheParameterWriteWhenTheDeviceHoldsThem()
        {
            Bench device = new Bench("privitec_pst_cmd", "12", "privitec_pst_ramp", "2", "privitec_pst_response_time", "1");
            Assert.True(PstCommand.Start(device.Controller, Bench.Log, 12, 2, 1));
            // 12, 2 and 1 match what the device holds, so the only write is the start,
            // test_operation 0.
            Assert.Equal(new[] { "privitec_test_operation=0" }, device.Writes);
        }

        [Fact]
        public void PstIsNotRunningWhenParametersCanNotBeReadOrTheStartFails()
        {
            Bench unread = new Bench("privitec_pst_cmd", "10", "privitec_pst_response_time", "1");
            // With privitec_pst_ramp missing, the held parameters can't be compared, so Start
            // fails before writing anything.
            Assert.False(PstCommand.Start(unread.Controller, Bench.Log, 12, 2, 1));
            Assert.Empty(unread.Writes);
            Bench refusing = new Bench("privitec_pst_cmd", "10", "privitec_pst_ramp", "2", "privitec_pst_response_time", "1");
            refusing.Bad.Add("privitec_test_operation");
            // The parameters are written, but the refused start leaves IsRunning false.
            Assert.False(PstCommand.Start(refusing.Controller, Bench.Log, 12, 2, 1));
            Assert.False(FirmwareTestCommands.IsRunning);
        }

        [Fact]
        public void SignatureRunsTrace2OverTheFullRangeAndStopsEvenWhenRefused()
        {
            Bench device = new Bench();
            // Signature uses the trace2 fields. 30 goes to the hold and 1 to the ramp, while start
            // and end are fixed at 0 and 1000, the full travel.
            Assert.True(SignatureCommand.Start(device.Controller, Bench.Log, 30, 1));
            Assert.True(FirmwareTestCommands.IsRunning);
            device.Bad.Add("privitec_test_operation");
            // Stop returns false for the refused write but still clears IsRunning.
            Assert.False(SignatureCommand.Stop(device.Controller, Bench.Log));
            Assert.False(FirmwareTestCommands.IsRunning);
            Assert.Equal("privitec_trace2_ramp=1 privitec_trace2_start=0 privitec_trace2_end=1000 privitec_trace2_hold=30", device.Writes[0]);
        }

        [Fact]
        public void RequestStopClearsTheRunningFlagAndSendsTheStop()
        {
            Bench device = new Bench();
            FirmwareTestCommands.IsRunning = true;
            // RequestStop clears the flag at once and sends the stop write later, so the test
            // polls for it for up to 5 s.
            FirmwareTestCommands.RequestStop(device.Controller, Bench.Log);
            Assert.False(FirmwareTestCommands.IsRunning);
            Assert.True(SpinWait.SpinUntil(() => device.Writes.Count == 1, 5000));
            Assert.Equal("privitec_test_operation=1", device.Writes[0]);
        }

        [Fact]
        public void FirmwareRevisionDecidesTheNewCommands()
        {
            Bench device = new Bench("software_revision", "3");
            // Revision 3 counts as having the new commands. A refused read gives -1, which
            // HasNewCommands rejects.
            Assert.True(DeviceFirmware.HasNewCommands(DeviceFirmware.ReadSoftwareRevision(device.Controller, Bench.Log)));
            device.Bad.Add("software_revision");
            Assert.Equal(-1, DeviceFirmware.ReadSoftwareRevision(device.Controller, Bench.Log));
            Assert.False(DeviceFirmware.HasNewCommands(-1));
        }
    }
}
