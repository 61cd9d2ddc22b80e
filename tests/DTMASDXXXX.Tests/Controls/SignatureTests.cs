/*
 * Runs SignatureAnalysis and SignatureDiagnosis on synthetic signature records. Records.Signature
 * takes the friction in bar as its first argument. Its optional conditions, shape and top
 * arguments change the setting text, the position curve and the highest position reached. The
 * analysis turns the rising and falling pressure runs into friction, bench set, seat pressure and
 * ranged travel, and GetValues reports these in bar or, when given an area and stroke, as forces.
 * Diagnosis turns the same figures into keyed findings, compares them with earlier complete
 * results and formats its messages in the current display units. Dispose resets SI units because
 * one test switches to US.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceASDXXXX.Controls;
using Xunit;

namespace DTMASDXXXX.Tests.Controls
{
    [Collection("Display settings")]
    public class SignatureTests : IDisposable
    {
        public void Dispose() => UnitSetting.SetSi();

        /// <summary>
        /// Returns only the keys, in the order Analyze gives them, because several tests compare
        /// the exact sequence.
        /// </summary>
        private static List<string> Keys(StepTestResult result, IList<StepTestResult> compared = null, ValveInformation valve = null) =>
            SignatureDiagnosis.Analyze(result, compared, valve).Select(i => i.Key).ToList();

        [Fact]
        public void AnalysisFindsFrictionBenchSetSeatLoadAndRangedTravel()
        {
            var a = new SignatureAnalysis(Records.Signature(0.1));
            Assert.True(a.IsComplete);
            // A constant friction band gives equal average, maximum and minimum.
            Assert.Equal((0.1, 0.1, 0.1), (Math.Round(a.FrictionAverage, 6), Math.Round(a.FrictionMax, 6), Math.Round(a.FrictionMin, 6)));
            Assert.Equal((1.0, 2.0, 0.4), (Math.Round(a.BenchSetAtZero, 6), Math.Round(a.BenchSetAtFull, 6), Math.Round(a.SeatPressure, 6)));
            Assert.Equal(0.5, a.GetSeatLoadPressure(), 6);
            // This record has no ranged-travel setting, so 5 and 95 % are measured values; the
            // theory below covers the setting case.
            Assert.Equal((5.0, 95.0), (Math.Round(a.ZeroRangedTravel, 6), Math.Round(a.FullRangedTravel, 6)));
            // the PV left the top at 116 s, but the turn is capped half a hold after the top was reached (104 s)
            Assert.Equal(109, a.Rising.Last().Time);
        }

        [Fact]
        public void ValuesTurnPressuresIntoForcesWithAreaAndStroke()
        {
            var a = new SignatureAnalysis(Records.Signature(0.1));
            // With area 10000 mm² and stroke 20 mm: 0.1 bar is 0.01 N/mm², times 10000 gives 100
            // N. The 1 bar bench set span gives 1000 N over 20 mm, which is 50 N/mm. The 0.5 bar
            // seat load gives 500 N. With a NaN area the values stay in bar and there is no spring
            // rate.
            List<SignatureValue> n = a.GetValues(10000, 20), bar = a.GetValues(double.NaN);
            Assert.Equal(100, n.V("Average Friction (N)"), 6);
            Assert.Equal(50, n.V("Spring Rate (N/mm)"), 6);
            Assert.Equal(500, n.V("Seat Load As Tested (N)"), 6);
            Assert.Equal("1.00 ~ 2.00", n.Single(v => v.Label == "Bench Set (Spring Range)").Format());
            Assert.Equal(0.1, bar.V("Average Friction (bar)"), 6);
            Assert.True(double.IsNaN(bar.V("Spring Rate (bar/mm)")));
            Assert.Equal(0.5, bar.V("Seat Load As Tested (bar)"), 6);
        }

        [Theory]
        [InlineData("Shut off 2.5 %; Full open 97", 2.5, 97, true)]
        [InlineData("Shut off 2.5 / Full open 97%", 2.5, 97, true)]
        [InlineData("Shut off 2.5 %", double.NaN, double.NaN, false)]
        [InlineData("Input DTM; Shut off 2.5 %; Full open 97", 5, 95, false)]
        public void RangedTravelComesFromTheSettingOnlyWithoutAMeasuredInput(string conditions, double zero, double full, bool fromSetting)
        {
            // The setting text gives the ranged travel only when it states both Shut off and Full
            // open. An "Input DTM" text marks a measured input, and the measured 5 and 95 then
            // apply.
            var a = new SignatureAnalysis(Records.Signature(0.1, conditions));
            Assert.Equal((zero, full, fromSetting), (Math.Round(a.ZeroRangedTravel, 6), Math.Round(a.FullRangedTravel, 6), a.IsRangedTravelFromSetting));
        }

        [Fact]
        public void SeatAndCompletenessNeedTheValveAtBothEnds()
        {
            // Holding the position at 1.5 % or above means the valve never seats, so the seat
            // pressure and seat load are NaN.
            var stuck = new SignatureAnalysis(Records.Signature(0.1, shape: p => Math.Max(p, 1.5)));
            Assert.True(double.IsNaN(stuck.SeatPressure));
            Assert.True(double.IsNaN(stuck.GetSeatLoad(10000)));
            // Travel stops at 50 %, so the record is incomplete, yet friction is still measured
            // over the part travelled.
            var half = new SignatureAnalysis(Records.Signature(0.1, top: 50));
            Assert.False(half.IsComplete);
            Assert.Equal(0.1, half.FrictionAverage, 6);
            // A null record gives NaN values and not an exception.
            var none = new SignatureAnalysis(null);
            Assert.False(none.IsComplete);
            Assert.True(double.IsNaN(none.FrictionAverage));
        }

        [Fact]
        public void SignatureValuesFormatRangesAndDeviations()
        {
            var range = new SignatureValue("Bench", 1, 2.5, true);
            Assert.Equal("1.00 ~ 2.50", range.Format());
            // Each end has the compared value subtracted; a single value pairs only with the low
            // end, so 1 − 0.5 = +0.50 and the high end shows "-".
            Assert.Equal("+0.50 ~ -", range.FormatDeviation(new SignatureValue("Bench", 0.5)));
            Assert.Equal("-0.25", new SignatureValue("F", 1.75).FormatDeviation(new SignatureValue("F", 2)));
            Assert.Equal("-", new SignatureValue("F", double.NaN).Format());
            Assert.Equal("-", range.FormatDeviation(null));
        }

        [Fact]
        public void DiagnosisOfAHealthyValveFindsNothingAbnormal()
        {
            // An effective area of 490 is stored as 49000 mm², as the ×100 in the area test shows.
            // So 0.03 bar (0.003 N/mm²) × 49000 gives the 147 N below.
            var valve = new ValveInformation { [ValveInformation.EffectiveAreaKey] = "490" };
            List<DiagnosisItem> items = SignatureDiagnosis.Analyze(Records.Signature(0.03), null, valve);
            Assert.Equal(new[] { "sigdiag_ok", "sigdiag_friction_normal", "sigdiag_friction_force_area" }, items.Select(i => i.Key));
            Assert.StartsWith("Friction force : 147 N on average", items[2].Format(null));
        }

        [Theory]
        [InlineData(0.005, "sigdiag_friction_low")]
        [InlineData(0.03, "sigdiag_friction_normal")]
        [InlineData(0.06, "sigdiag_friction_high")]
        [InlineData(0.12, "sigdiag_friction_very_high")]
        public void FrictionLevelIsJudgedAgainstTheBenchSetSpan(double friction, string key)
        {
            List<string> keys = Keys(Records.Signature(friction));
            // The bench set span is 1 bar, so these frictions are 0.5, 3, 6 and 12 % of it, and
            // each record gets exactly one friction level key.
            Assert.Single(keys, k => k.StartsWith("sigdiag_friction_"));
            Assert.Contains(key, keys);
        }

        [Fact]
        public void FrictionPeakAlongTheTravelIsFlagged()
        {
            StepTestResult r = Records.Signature(0.04);
            // On the rising run (up to 105 s), 0.2 bar is added between 40 and 60 %, and 0.3 bar
            // at 50 %. Friction is half the rise-fall gap, so at 50 % it is 0.04 + 0.15 = 0.190
            // bar.
            foreach (StepTestSample s in r.Samples.Where(s => s.Time <= 105 && s.Pv >= 40 && s.Pv < 60)) s.Pressure += s.Pv == 50 ? 0.3 : 0.2;
            DiagnosisItem uneven = SignatureDiagnosis.Analyze(r, null, null).Single(i => i.Key == "sigdiag_friction_uneven");
            Assert.StartsWith("The friction differs along the travel (0.190 bar at 50 %", uneven.Format(null));
        }

        [Fact]
        public void MovementFaultsAreWarned()
        {
            // Stopping at 90 % leaves the valve short of open, and clamping at 3 % leaves it short
            // of closed.
            Assert.Contains("sigdiag_not_open", Keys(Records.Signature(0.03, top: 90)));
            Assert.Contains("sigdiag_not_closed", Keys(Records.Signature(0.03, shape: p => Math.Max(p, 3))));
            // Quantising the position into 5 % steps makes the travel jump like stick-slip.
            Assert.Contains("sigdiag_stick_slip", Keys(Records.Signature(0.03, shape: p => 5 * Math.Floor(p / 5))));
            StepTestResult sparse = Records.Signature(0.03);
            // Keeping only readings on whole multiples of ten seconds thins the record below what
            // the diagnosis accepts.
            sparse.Samples.RemoveAll(s => s.Time % 10 != 0);
            Assert.Contains("sigdiag_few_readings", Keys(sparse));
            // A null record gives no findings at all.
            Assert.Empty(Keys(null));
        }

        [Fact]
        public void EarlierResultsAreComparedWhenComplete()
        {
            StepTestResult before = Records.Signature(0.03, "Increase rate 0.5 bar/min", Records.Start.AddDays(-30));
            // The earlier records are a complete one with a different rate, an incomplete one (top
            // 50) and a null. They produce rate_differs, the doubling from 0.03 to 0.06 as
            // friction_increased, and compare_incomplete, and the null adds nothing.
            List<string> keys = Keys(Records.Signature(0.06, "Increase rate 1 bar/min"), new[] { before, Records.Signature(0.03, top: 50), null });
            Assert.Equal(new[] { "sigdiag_friction_high", "sigdiag_rate_differs", "sigdiag_friction_increased", "sigdiag_compare_incomplete" }, keys);
            DiagnosisItem decreased = SignatureDiagnosis.Analyze(before, new[] { Records.Signature(0.06) }, null).Single(i => i.Key == "sigdiag_friction_decreased");
            // Reversing the comparison, 0.03 against 0.06 is a 50 % decrease.
            Assert.StartsWith("Friction decreased by 50 %", decreased.Format(null));
            StepTestResult stiffer = Records.Signature(0.03);
            // Adds pressure that falls linearly from 0.2 bar just above 0 % to nothing at 100 %.
            // This changes the slope and the seat-end pressure but leaves the friction band as it
            // was.
            stiffer.Samples.ForEach(s => s.Pressure += s.Pv > 0 ? 0.2 * (1 - s.Pv / 100) : 0);
            Assert.Equal(new[] { "sigdiag_friction_normal", "sigdiag_spring_changed", "sigdiag_seatload_changed" }, Keys(Records.Signature(0.03), new[] { stiffer }));
        }

        [Fact]
        public void DiagnosisTextFollowsTheDisplayUnitsAndFallsBackToEnglish()
        {
            DiagnosisItem high = SignatureDiagnosis.Analyze(Records.Signature(0.06), null, null).Single(i => i.Key == "sigdiag_friction_high");
            UnitSetting.SetUs();
            // 0.06 bar is 0.870 psi to three decimals; the percentage of the span is unit free.
            Assert.StartsWith("High friction (0.870 psi = 6.0 % of the bench set span)", high.Format(null));
            // A translation that returns a template whose placeholder the item does not fill,
            // "{9}", gives the same text as the English format.
            Assert.Equal(high.Format(null), high.Format((key, english) => "{9}"));
        }
    }
}
