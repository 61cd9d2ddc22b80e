using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DeviceASDXXXX.Controls;
using DTMASDXXXX.BL;
using DTMASDXXXX.UI;
using FrameHost;
using uDPI.Common;
using uDPI.Core;
using uDPI.DataTypes;
using uDPI.Device;
using uDPI.UI;
using Xunit;

namespace DTMASDXXXX.Tests.BL
{
    /// <summary>
    /// The valve's jobs the whole way to the positioner (widget controller, client device over the frame UI, the DTM's
    /// jobs): a fixed current step, the leak test's valve action at 0 %, the firmware signature and the PST. The test
    /// operations hold a WPF chart and do not load under Mono, so each test runs the BL commands and rules they call.
    /// </summary>
    [Collection("Valve")]
    public class ValveJobTests : IDisposable
    {
        private readonly Frame _Frame = new Frame(new StringWriter());
        private readonly WidgetController _Controller;
        private readonly string _Dir = Path.Combine(Path.GetTempPath(), "valve-" + Guid.NewGuid().ToString("N"));

        public ValveJobTests()
        {
            _Frame.Run(new[] { "init", "online" });
            DeviceModel model = DeviceModel.Load(1033, new AssemblyPackageInformation("DeviceASDXXXX.Package", null, null, Bench.Folder));
            _Controller = new WidgetController(new ClientDevice(model, new DTMASDXXXXFrameUi(_Frame.Dtm, Bench.Log)), Bench.Log);
        }

        public void Dispose()
        {
            StepTestLoopMode.Restore(null, null);
            StepTestLoopMode.FixedCurrent = float.NaN;
            FirmwareTestCommands.IsRunning = false;
            if (Directory.Exists(_Dir)) Directory.Delete(_Dir, true);
        }

        /// <summary>Position (Cmd 1, as the PST reads it) and output 1 in bar.</summary>
        private double Pv(out double out1)
        {
            double pv;
            Assert.True(SignatureCommand.ReadLegacy(_Controller, Bench.Log, out pv, out out1));
            return pv;
        }

        /// <summary>Output 1 over the supply, in bar as the step tests read them.</summary>
        private double Out1Ratio()
        {
            DpiList<ReadSpecifier> items = new DpiList<ReadSpecifier>(new ReadSpecifier("out1_pressure"), new ReadSpecifier("supply_pressure"));
            PressureUnitCode.AddUnitItems(items);
            DpiList<ReadResult> read = null;
            _Controller.ReadAsync(new OperationContext { OperationMode = OperationMode.OFF_LINE }, items, r => read = r).AsyncWaitHandle.WaitOne();
            Func<string, double> bar = name => PressureUnitCode.ToBar(read, name, Convert.ToDouble(read.Find(r => r.Name == name).GetValue()));
            return bar("out1_pressure") / bar("supply_pressure");
        }

        [Fact]
        public void FixedCurrentStepMovesThePositionToTheNewSetPointAfterAWhile()
        {
            FixedCurrentDriver driver = new FixedCurrentDriver(_Controller, Bench.Log);
            Assert.True(driver.Enable());
            Assert.True(driver.MoveTo(90));
            double out1;
            Assert.InRange(Pv(out out1), 52, 80);
            Assert.True(SpinWait.SpinUntil(() => Math.Abs(Pv(out out1) - 90) < 0.1, 5000));
        }

        [Fact]
        public void LeakTestFindsTheValveActionFromOutput1AtZero()
        {
            _Frame.Device.TimeScale = 10;
            FixedCurrentDriver driver = new FixedCurrentDriver(_Controller, Bench.Log);
            Assert.True(driver.Enable() && driver.MoveTo(0));
            // Below 10 % of the supply at 0 %: air to open (LeakTestOperation.AirToOpenRatio).
            Assert.True(SpinWait.SpinUntil(() => Out1Ratio() < 0.1, 5000));
            Assert.True(driver.MoveTo(100));
            Assert.True(SpinWait.SpinUntil(() => Out1Ratio() > 0.8, 5000));
        }

        [Fact]
        public void FirmwareSignatureStartedFullOpenStrokesToTheTopAndBackEndsAndIsSaved()
        {
            // 5 s holds at 0, 100 and 0 % and ramps at 2 %/s: 115 s, in 5.75 s. The valve starts in service at 100 %,
            // 2 s from 50 %; times in the device's seconds, as the operation counts them at TimeScale 1.
            _Frame.Device.TimeScale = 20;
            FixedCurrentDriver driver = new FixedCurrentDriver(_Controller, Bench.Log);
            double pv, pressure, time;
            Assert.True(driver.Enable() && driver.MoveTo(100) && SpinWait.SpinUntil(() => Pv(out pressure) >= 99.9, 5000));
            Assert.True(SignatureCommand.Start(_Controller, Bench.Log, 5, 3));
            // As SignatureTestOperation builds it: the turn unknown, the final hold from 110 s.
            FinalPositionDetector end = new FinalPositionDetector(double.NaN, 0, 110, 115, Bench.Log, "Test");
            StepTestResult result = new StepTestResult("Signature", DateTime.Now, 5, "4711");
            Stopwatch watch = Stopwatch.StartNew();
            do
            {
                Assert.True(SignatureCommand.Read(_Controller, Bench.Log, out pv, out pressure));
                time = watch.Elapsed.TotalSeconds * _Frame.Device.TimeScale;
                result.Samples.Add(new StepTestSample { Time = time, Pv = pv, Pressure = pressure });
            }
            while (!end.Update(time, pv) && time < 200);
            // Ended after the return to 0 %: down to 0, up to the top, back to 0.
            Assert.InRange(time, 110 + FinalPositionDetector.DelaySeconds, 200);
            int top = result.Samples.FindIndex(result.Samples.FindIndex(s => s.Pv <= 1), s => s.Pv >= 99.9);
            Assert.True(top > 0);
            Assert.InRange(result.Samples.Skip(top).Min(s => s.Pv), 0, 1);
            Assert.True(File.Exists(result.Save(_Dir)));
        }

        [Fact]
        public void PstStrokesByTheCommandSetAndReturns()
        {
            _Frame.Device.TimeScale = 10;
            // 10 % at 1 %/s, 5 s at the target: 52.5 % down to 42.5 % and back in 30 s.
            Assert.True(PstCommand.Start(_Controller, Bench.Log, 10, 4, 0));
            Stopwatch watch = Stopwatch.StartNew();
            double out1, lowest = 100;
            while (watch.Elapsed.TotalSeconds < 3.5) lowest = Math.Min(lowest, Pv(out out1));
            // Within the PST's ±2 % of the target, then back at the start.
            Assert.InRange(lowest, 40.5, 44.5);
            Assert.InRange(Pv(out out1), 52.4, 52.6);
        }
    }
}
