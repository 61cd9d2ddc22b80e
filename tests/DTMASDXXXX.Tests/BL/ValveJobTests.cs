using System;
using System.Collections.Generic;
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
    /// jobs): a fixed current step, the leak test, the dynamic error band, the firmware signature, the classic and the
    /// firmware PST, each judged by the analysis or rule of its operation. The test operations hold a WPF chart and do not
    /// load under Mono, so each test sends their commands in their order, at the positioner's time scale.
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

        /// <summary>Device seconds since the watch started.</summary>
        private double Now(Stopwatch watch)
        {
            return watch.Elapsed.TotalSeconds * _Frame.Device.TimeScale;
        }

        /// <summary>The items read in one request, as the step tests read them (pressures in bar); NaN for one not read.</summary>
        private Func<string, double> Read(params string[] names)
        {
            DpiList<ReadSpecifier> items = new DpiList<ReadSpecifier>(names.Select(n => new ReadSpecifier(n)));
            PressureUnitCode.AddUnitItems(items);
            DpiList<ReadResult> read = null;
            _Controller.ReadAsync(new OperationContext { OperationMode = OperationMode.StartUp }, items, r => read = r).AsyncWaitHandle.WaitOne();
            return name => read.Exists(r => r.Name == name) ? PressureUnitCode.ToBar(read, name, Convert.ToDouble(read.Find(r => r.Name == name).GetValue())) : double.NaN;
        }

        /// <summary>
        /// A step test recorded as StepTestOperationBase.RunTest records it: a hold (from, to, device seconds) writes its
        /// loop current unless the device runs the test and is noted as a step, a ramp notes (and writes) its target before
        /// each reading; the readings of the position (Cmd 1), with the pressures when asked, follow one another to the
        /// segment's end.
        /// </summary>
        private StepTestResult Record(string type, double hold, bool byDevice, bool pressures, params (double From, double To, double Seconds, bool IsRamp)[] segments)
        {
            FixedCurrentDriver driver = new FixedCurrentDriver(_Controller, Bench.Log);
            StepTestResult result = new StepTestResult(type, DateTime.Now, hold, "4711");
            string[] items = pressures ? new[] { "PVvalveValueCmd1", "supply_pressure", "out1_pressure", "out2_pressure", "IP_pressure" } : new[] { "PVvalveValueCmd1" };
            Stopwatch watch = Stopwatch.StartNew();
            double start = 0, target = double.NaN;
            foreach ((double From, double To, double Seconds, bool IsRamp) segment in segments)
            {
                if (!segment.IsRamp)
                {
                    Assert.True(byDevice || driver.MoveTo(segment.To));
                    result.Steps.Add(new StepTestStep { Time = start, From = segment.From, To = target = segment.To });
                }
                for (double time = Now(watch); time < start + segment.Seconds; time = Now(watch))
                {
                    if (segment.IsRamp)
                    {
                        double to = segment.From + (segment.To - segment.From) * (time - start) / segment.Seconds;
                        Assert.True(byDevice || driver.MoveTo(to));
                        result.Steps.Add(new StepTestStep { Time = time, From = target, To = target = to, IsRamp = true });
                    }
                    Func<string, double> read = Read(items);
                    result.Samples.Add(new StepTestSample { Time = Now(watch), Target = target, Sv = target, Pv = read(items[0]),
                        Supply = read("supply_pressure"), Pressure = read("out1_pressure"), Out2 = read("out2_pressure"), Ip = read("IP_pressure") });
                }
                start += segment.Seconds;
            }
            return result;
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
        public void LeakTestOfTheTightValveFindsNoLeak()
        {
            _Frame.Device.TimeScale = 50;
            FixedCurrentDriver driver = new FixedCurrentDriver(_Controller, Bench.Log);
            Assert.True(driver.Enable() && driver.MoveTo(0));
            // Output 1 below 10 % of the supply at 0 %: air to open, measured at 90 % (LeakTestOperation.PrepareSegments).
            Assert.True(SpinWait.SpinUntil(() => { Func<string, double> read = Read("out1_pressure", "supply_pressure"); return read("out1_pressure") < 0.1 * read("supply_pressure"); }, 5000));
            // Method A (the default): 5 s at 0 %, then 90 % approached from 80 % and from 100 % at 0.5 %/s, settled 10 s, held 10 s.
            StepTestResult result = Record(LeakAnalysis.TestType, 10, false, true, (double.NaN, 0, 5, false),
                (0, 80, 10, false), (80, 90, 20, true), (80, 90, 10, false), (90, 90, 10, false),
                (90, 100, 10, false), (100, 90, 20, true), (100, 90, 10, false), (90, 90, 10, false));
            LeakDiagnosis.Analyze(result, null, out LeakDiagnosis.LeakLevel level);
            Assert.Equal(LeakDiagnosis.LeakLevel.NoLeak, level);
        }

        [Fact]
        public void DynamicErrorBandRecordsAtAHartRateAndIsAnalysed()
        {
            _Frame.Device.TimeScale = 25;
            // DebTestOperation on firmware SW 3: Cmd 192 runs 10 -> 90 % and back at 2 %/s with 10 s holds, 110 s.
            Assert.True(FirmwareTestCommands.StartTrace(_Controller, Bench.Log, 3, 10, 90, 10));
            StepTestResult result = Record(DebAnalysis.TestType, 10, true, false, (double.NaN, 10, 10, false),
                (10, 90, 40, true), (10, 90, 10, false), (90, 10, 40, true), (90, 10, 10, false));
            // One Cmd 1 transaction takes about 0.3 s.
            Assert.InRange(result.Samples.Count, 50, 110 / 0.3);
            DebAnalysis deb = new DebAnalysis(result);
            Assert.InRange(deb.ErrorBand, 0, 3);
        }

        [Fact]
        public void FirmwareSignatureStartedFullOpenEndsAfterItsReturnAtAHartRateWithTheBenchSetAndAPositiveFriction()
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
                time = Now(watch);
                result.Samples.Add(new StepTestSample { Time = time, Pv = pv, Pressure = pressure });
            }
            while (!end.Update(time, pv) && time < 500);
            // Ended after the return to 0 %: down to 0, up to the top, back to 0.
            Assert.InRange(time, 110 + FinalPositionDetector.DelaySeconds, 500);
            int top = result.Samples.FindIndex(result.Samples.FindIndex(s => s.Pv <= 1), s => s.Pv >= 99.9);
            Assert.True(top > 0);
            Assert.InRange(result.Samples.Skip(top).Min(s => s.Pv), 0, 1);
            // One Cmd 193 transaction takes about 0.35 s.
            Assert.InRange(result.Samples.Count, 50, 118 / 0.35);
            SignatureAnalysis analysis = new SignatureAnalysis(result);
            Assert.True(analysis.IsComplete);
            Assert.Equal(Positioner.HartPositioner.SpringFrom, analysis.BenchSetAtZero, 1);
            Assert.Equal(Positioner.HartPositioner.SpringTo, analysis.BenchSetAtFull, 1);
            Assert.InRange(analysis.FrictionAverage, 0.01, 0.1);
            Assert.True(File.Exists(result.Save(_Dir)));
        }

        [Fact]
        public void ClassicPstAtThePackageDefaultsIsGood()
        {
            _Frame.Device.TimeScale = 100;
            FixedCurrentDriver driver = new FixedCurrentDriver(_Controller, Bench.Log);
            Assert.True(driver.Enable());
            Func<string, double> settings = Read("MaximumDeltaP", "privitec_pst_cmd");
            double deltaP = settings("MaximumDeltaP"), stroke = settings("privitec_pst_cmd");
            // PSTStartOperation at the device's ramp 2 (0.25 % a step) and response time 1 (the 10th of 11 readings): it
            // settles where the valve is, strokes away from 50 % and back, settling at either end. Output 1 reaching its
            // first reading ± the maximum delta P stops it; the position settled after the stroke within 1 % of its
            // target is Good.
            List<double> out1 = new List<double>();
            Func<double> reading = () => { Func<string, double> read = Read("SVvalveSValue", "PVvalveValue", "out1_pressure"); out1.Add(read("out1_pressure")); return read("PVvalveValue"); };
            Func<double, double> settle = target => { Assert.True(double.IsNaN(target) || driver.MoveTo(target)); return Enumerable.Range(0, 11).Select(i => reading()).ToList()[9]; };
            Action<double, double> ramp = (from, to) => { for (int i = 1; i * 0.25 < Math.Abs(to - from); i++) { Assert.True(driver.MoveTo(from + Math.Sign(to - from) * i * 0.25)); reading(); } };
            double start = settle(double.NaN), target = start > 50 ? start - stroke : start + stroke;
            ramp(start, target);
            double settled = settle(target);
            ramp(settled, start);
            settle(start);
            Assert.DoesNotContain(out1, p => p >= Math.Round(out1[0] + deltaP, 2) || p <= Math.Round(out1[0] - deltaP, 2));
            Assert.InRange(settled, target - 1, target + 1);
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
