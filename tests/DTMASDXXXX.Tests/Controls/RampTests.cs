/*
 * Checks DebAnalysis and DriveSignalAnalysis on ramp results from Records.Ramp, whose steps (Time,
 * From, To, IsRamp) and samples (Time, Target, Pv, Ip) both analyses read. Most tests take the
 * standard record and alter it, by mirroring it, cutting steps or samples, or blanking readings,
 * to see how each figure follows or turns NaN. Figures that cannot be found are NaN rather than
 * exceptions. R rounds to six places so computed doubles can be compared exactly inside tuples.
 */
using System;
using System.Collections.Generic;
using DeviceASDXXXX.Controls;
using Xunit;

namespace DTMASDXXXX.Tests.Controls
{
    /// <summary>Dynamic error band and drive signal, both from the up and down ramp test.</summary>
    [Collection("Display settings")]
    public class RampTests
    {
        private static double R(double value) => Math.Round(value, 6);

        [Fact]
        public void DebGivesErrorBandGapDynamicErrorAndRangedTravel()
        {
            var d = new DebAnalysis(Records.Ramp(DebAnalysis.TestType));
            Assert.Equal((15.0, 85.0), (d.RangeFrom, d.RangeTo));
            // The error band 2.35 equals the largest gap reported on the next line, found at 85 %
            // within the 15..85 range.
            Assert.Equal((2.35, -3.0, -1.35, -1.0), (R(d.ErrorBand), R(d.MaxErrorRising), R(d.MaxErrorFalling), R(d.AverageErrorFalling)));
            Assert.Equal((2.35, 85.0, 2.0), (R(d.GapMax), d.GapMaxAt, R(d.GapAverage)));
            Assert.Equal((2.0, 2.35, 1.65, 0.0), (R(d.DynamicErrorAverage), R(d.DynamicErrorMax), R(d.DynamicErrorMin), R(d.DynamicLinearity)));
            Assert.Equal((2.238806, 101.741294), (R(d.ZeroRangedTravel), R(d.FullRangedTravel)));
        }

        [Fact]
        public void DebOfARampGoingDownFirstMirrorsTheUpwardOne()
        {
            StepTestResult r = Records.Ramp(DebAnalysis.TestType);
            // Reflecting every step and sample about 50 % (x becomes 100 - x) turns the ramp into
            // one that goes down first.
            r.Steps.ForEach(s => { s.From = 100 - s.From; s.To = 100 - s.To; });
            r.Samples.ForEach(s => { s.Target = 100 - s.Target; s.Pv = 100 - s.Pv; });
            var d = new DebAnalysis(r);
            // Mirroring flips the sign of every error but leaves the band and the gaps as they
            // were; the largest gap moves from 85 to 100 - 85 = 15.
            Assert.Equal((2.35, 3.0, 1.35), (R(d.ErrorBand), R(d.MaxErrorRising), R(d.MaxErrorFalling)));
            Assert.Equal((2.35, 15.0, 2.0), (R(d.GapMax), d.GapMaxAt, R(d.GapAverage)));
            Assert.Equal((-2.0, -1.65, -2.35, 0.0), (R(d.DynamicErrorAverage), R(d.DynamicErrorMax), R(d.DynamicErrorMin), R(d.DynamicLinearity)));
        }

        [Fact]
        public void DebRepeatsTheCalculationOnTheSvReadFromTheDevice()
        {
            // Under the read-SV condition the samples carry a read SV 0.5 above the time-table SV,
            // so the rising average error against it is -3 - 0.5 = -3.5. Six of the values are
            // main ones and the rest are extras.
            List<SignatureValue> read = new DebAnalysis(Records.Ramp(DebAnalysis.TestType, DebAnalysis.ReadSvCondition, readSvOffset: 0.5)).GetValues();
            Assert.Equal(0.5, read.V("Read SV - time table SV, rising average (%)"), 6);
            Assert.Equal(-3, read.V("Average error rising (%)"), 6);
            Assert.Equal(-3.5, read.V("Average error rising, read SV (%)"), 6);
            Assert.Equal(6, read.FindAll(v => !v.IsExtra).Count);
            // Without the condition the read SV is not used even though the samples carry it, so
            // that figure is NaN.
            List<SignatureValue> unread = new DebAnalysis(Records.Ramp(DebAnalysis.TestType, readSvOffset: 0.5)).GetValues();
            Assert.True(double.IsNaN(unread.V("Average error rising, read SV (%)")));
        }

        /// <summary>
        /// The dead zone is the number after the words dead zone, in either letter case, with a
        /// point as the decimal mark; a comma or missing text gives NaN.
        /// </summary>
        [Theory]
        [InlineData("Dead zone 1.5 %", 1.5)]
        [InlineData("Ramp 1 %/s; dead zone 0.8", 0.8)]
        [InlineData("Dead zone 1,5", double.NaN)]
        [InlineData(null, double.NaN)]
        public void DeadZoneIsReadFromTheConditions(string conditions, double expected)
        {
            Assert.Equal(expected, new DebAnalysis(new StepTestResult(DebAnalysis.TestType, Records.Start, 20, "DEV1") { Conditions = conditions }).DeadZone);
        }

        [Fact]
        public void DebWithOneHoldTakesTheRateFromTheRampSteps()
        {
            // Keeps the steps up to 20 s, ends the second step at 10 and adds a single 10 to 90
            // ramp at 100 s, with no samples after it. This leaves no end time, no falling
            // movement and no gap, and the range stops at 84.
            StepTestResult r = Records.Ramp(DebAnalysis.TestType);
            r.Steps.RemoveAll(s => s.Time > 20);
            r.Steps[1].To = 10;
            r.Steps.Add(new StepTestStep { Time = 100, From = 10, To = 90, IsRamp = true });
            r.Samples.RemoveAll(s => s.Time > 100);
            var d = new DebAnalysis(r);
            Assert.True(double.IsNaN(d.End));
            Assert.Equal((15.0, 84.0), (d.RangeFrom, d.RangeTo));
            Assert.False(d.HasFalling);
            // With the rising side alone, the rising error is still found while the error band is
            // 0.
            Assert.Equal((-3.0, 0.0), (R(d.MaxErrorRising), R(d.ErrorBand)));
            Assert.True(double.IsNaN(d.GapMax));
        }

        [Fact]
        public void DebWithoutAUsableRampStaysEmpty()
        {
            // A null result and a ramp spanning only 40 to 50 % both leave every figure NaN.
            Assert.True(double.IsNaN(new DebAnalysis(null).ErrorBand));
            var narrow = new DebAnalysis(Records.Ramp(DebAnalysis.TestType, lo: 40, hi: 50));
            Assert.Equal((double.NaN, double.NaN), (narrow.RangeFrom, narrow.ErrorBand));
        }

        [Fact]
        public void DriveSignalGivesRelayDeadBandChangeNoiseAndSupplyShare()
        {
            var a = new DriveSignalAnalysis(Records.Ramp(DriveSignalAnalysis.TestType));
            Assert.True(a.IsComplete);
            Assert.Equal((0.1, 0.1), (R(a.DifferenceAverage), R(a.DifferenceMax)));
            // 2.5 - 2.4 = 0.1, the same as DifferenceAverage above.
            Assert.Equal((2.5, 2.4, 2.05), (R(a.RisingAverage), R(a.FallingAverage), R(a.FallingMin)));
            Assert.Equal((0.7, 0.7, 0.0), (R(a.ChangeRising), R(a.ChangeFalling), R(a.Noise)));
            Assert.Equal((49.0, 5.0), (R(a.IpPerSupply), a.SupplyMin));
        }

        [Fact]
        public void DriveSignalNeedsARampAndIpOnBothMovements()
        {
            StepTestResult noRamp = Records.Ramp(DriveSignalAnalysis.TestType);
            // With the ramp steps removed there is nothing to average, so RisingAverage is NaN.
            noRamp.Steps.RemoveAll(s => s.IsRamp);
            Assert.True(double.IsNaN(new DriveSignalAnalysis(noRamp).RisingAverage));
            StepTestResult noIp = Records.Ramp(DriveSignalAnalysis.TestType);
            // Blanking I/P after 120.3 s removes it from the falling movement only, so the rising
            // average is still 2.5, but the result is incomplete and the falling change is NaN.
            noIp.Samples.ForEach(s => s.Ip = s.Time > 120.3 ? double.NaN : s.Ip);
            var a = new DriveSignalAnalysis(noIp);
            Assert.False(a.IsComplete);
            Assert.Equal(2.5, a.RisingAverage, 6);
            Assert.True(double.IsNaN(a.ChangeFalling));
        }
    }
}
