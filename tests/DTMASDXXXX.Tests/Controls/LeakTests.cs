/*
 * Checks the leak test's analysis and diagnosis on results built by Records.Leak, whose first
 * three arguments are the supply pressure at 0 %, the supply pressure while the position is held,
 * and output 2 while held. LeakAnalysis turns a result into named signature values.
 * LeakDiagnosis.Analyze grades a result into a LeakLevel with diagnosis items, optionally against
 * an earlier baseline result. Being in the Display settings collection keeps these tests from
 * running in parallel with the other classes in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceASDXXXX.Controls;
using Xunit;
using Level = DeviceASDXXXX.Controls.LeakDiagnosis.LeakLevel;

namespace DTMASDXXXX.Tests.Controls
{
    [Collection("Display settings")]
    public class LeakTests
    {
        [Fact]
        public void AnalysisGivesSupplyDropOutputsAndTopUps()
        {
            List<SignatureValue> v = new LeakAnalysis(Records.Leak(1.40, 1.35, 1.30)).GetValues();
            Assert.Equal(50, v.V("Test position (%)"));
            // With 1.40, 1.35 and 1.30, the drop is 1.40 - 1.35 = 0.05 bar and output 2 over the
            // held supply is 1.30 / 1.35 = 96.296 %.
            Assert.Equal(0.05, v.V("Supply drop, 0 % -> held (bar)"), 6);
            Assert.Equal(96.296, v.V("Output 2 / supply while held (%)"), 3);
            // The friction-compensated middle 2.2 equals (2.3 + 2.1) / 2, and the half band 0.1
            // equals (2.3 - 2.1) / 2.
            Assert.Equal((2.3, 2.1, 2.2, 0.1), (Math.Round(v.V("Output 1 - rising approach (bar)"), 6), Math.Round(v.V("Output 1 - falling approach (bar)"), 6),
                Math.Round(v.V("Output 1 middle, friction compensated (bar)"), 6), Math.Round(v.V("Friction at the position, half band (bar)"), 6)));
            Assert.Equal((2.0, 0.0), (v.V("Output 1 top-ups - rising (count)"), v.V("Output 1 top-ups - falling (count)")));
            Assert.Equal(-0.3, v.V("Output 1 fall between top-ups - rising (bar/min)"), 6);
            Assert.Equal(0.6, v.V("I/P pressure average (bar)"), 6);
            Assert.Equal(29, v.V("Measuring time each (s)"));
        }

        /// <summary>
        /// Going by supply drop and the output 2 share, 0.01 bar with 93.5 % is no leak, 0.05 bar
        /// is a small leak, and 0.15 bar is a leak. A drop of only 0.01 bar is still a leak when
        /// output 2 has fallen to 0.50, which is 36 % of supply.
        /// </summary>
        [Theory]
        [InlineData(1.39, 1.30, Level.NoLeak, "leakdiag_result_ok")]
        [InlineData(1.35, 1.30, Level.SmallLeak, "leakdiag_result_small")]
        [InlineData(1.25, 1.20, Level.Leak, "leakdiag_result_leak")]
        [InlineData(1.39, 0.50, Level.Leak, "leakdiag_result_leak")]
        public void SupplyDropAndVentedOutput2SetTheLevel(double heldSupply, double heldOut2, Level expected, string first)
        {
            List<DiagnosisItem> items = LeakDiagnosis.Analyze(Records.Leak(1.40, heldSupply, heldOut2), null, out Level level);
            Assert.Equal(expected, level);
            Assert.Equal(first, items[0].Key);
        }

        [Fact]
        public void RisenIpAgainstAnEarlierBaselineMeansASmallLeak()
        {
            // The fourth argument is the I/P pressure. 0.66 now against 0.60 a week earlier raises
            // leakdiag_ip_high and a small leak, although supply and output 2 alone mean no leak.
            // The same baseline without the earlier start leaves the level at NoLeak.
            StepTestResult now = Records.Leak(1.40, 1.39, 1.30, 0.66);
            List<DiagnosisItem> items = LeakDiagnosis.Analyze(now, Records.Leak(1.40, 1.39, 1.30, 0.60, Records.Start.AddDays(-7)), out Level level);
            Assert.Equal(Level.SmallLeak, level);
            Assert.Contains(items, i => i.Key == "leakdiag_ip_high");
            LeakDiagnosis.Analyze(now, Records.Leak(1.40, 1.39, 1.30, 0.60), out level);
            Assert.Equal(Level.NoLeak, level);
        }

        [Fact]
        public void MissingReadingsLeaveTheLevelUnknown()
        {
            // A null result gives no items, a NaN supply reading gives only leakdiag_no_supply,
            // and in both cases the level stays Unknown.
            Assert.Empty(LeakDiagnosis.Analyze(null, null, out Level level));
            Assert.Equal(Level.Unknown, level);
            List<DiagnosisItem> items = LeakDiagnosis.Analyze(Records.Leak(double.NaN, 1.35, 1.30), null, out level);
            Assert.Equal((Level.Unknown, "leakdiag_no_supply"), (level, items.Single().Key));
        }
    }
}
