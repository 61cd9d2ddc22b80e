/*
 * Splits the step test samples into one window per held position and a zero window before the
 * first step, then reduces them to leak figures on demand. The constructor only partitions samples
 * into Windows, WindowStarts, ZeroReadings and Position. Every figure is recomputed from those
 * lists on each property read or GetValues call, so nothing is cached. Missing data yields NaN
 * rather than an exception: NaN readings are dropped by Values, and empty windows give NaN
 * averages that carry through the derived ratios and differences.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Leak test of a valve - evaluated at rest on the held test positions of the step test samples : the supply
    /// drop against the 0 % step, output 1 after the rising and falling approach, its change and top-ups, and the
    /// output 2 and I/P pressures.
    /// </summary>
    public class LeakAnalysis
    {
        public const string TestType = "LeakTest";

        public const string Note = "Supply drop = supply at 0 % (no air flow) - supply while the position is held (shaded windows) : " +
            "the air fed to make up a leak lowers the supply pressure. Output 2 / supply : output 2 is vented while " +
            "the relay feeds output 1 strongly (large leak). Rising / falling = output 1 after a slow approach with " +
            "rising / falling output pressure, middle = (rising + falling) / 2 cancels the friction. Output 1 change " +
            "and top-ups are for reference : the positioner makes up the leak continuously.";

        // a rise of output 1 of at least this is a top-up - the fall rate is taken between them
        private const double TopUpRise = 0.03;

        /// <summary>
        /// All lists are set before the null check, so a null result leaves empty lists and a NaN
        /// Position instead of null members.
        /// </summary>
        public LeakAnalysis(StepTestResult result)
        {
            Windows = new List<List<StepTestSample>>();
            ZeroReadings = new List<StepTestSample>();
            WindowStarts = new List<double>();
            Position = double.NaN;

            if (result == null) return;

            List<StepTestStep> Steps = result.Steps;
            for (int I = 0; I < Steps.Count; I++)
            {
                StepTestStep Step = Steps[I];
                if (Step.IsRamp) continue;
                // A step counts as held only when it is not a ramp and has a real From equal to
                // its To. A first step with a NaN From is never a window, even when it is the 0 %
                // step.
                if (double.IsNaN(Step.From) || Step.From != Step.To) continue;

                // A window runs from its step's time up to, but not including, the next step's
                // time. The last step's window is open ended.
                double End = I + 1 < Steps.Count ? Steps[I + 1].Time : double.MaxValue;
                Windows.Add(result.Samples.FindAll(delegate(StepTestSample S) { return S.Time >= Step.Time && S.Time < End; }));
                WindowStarts.Add(Step.Time);
                // Overwritten on each held step, so Position ends up as the target of the last
                // held step.
                Position = Step.To;
            }

            // the 0 % step comes first - the valve sits there with no air flowing
            if (Steps.Count > 1 && double.IsNaN(Steps[0].From) && Steps[0].To == 0.0)
                ZeroReadings = result.Samples.FindAll(delegate(StepTestSample S) { return S.Time < Steps[1].Time; });
        }

        // one sample list per test position held - in test order
        public List<List<StepTestSample>> Windows { get; private set; }

        /// <summary>
        /// Parallel to Windows: entry i is the start time of window i.
        /// </summary>
        public List<double> WindowStarts { get; private set; }

        // the samples of the 0 % step before the first test position
        public List<StepTestSample> ZeroReadings { get; private set; }

        /// <summary>
        /// NaN when no step is held.
        /// </summary>
        public double Position { get; private set; }

        public double ZeroSupply { get { return Average(ZeroReadings, delegate(StepTestSample S) { return S.Supply; }); } }

        /// <summary>
        /// Pools the samples of every window, so longer windows weigh more in the average.
        /// </summary>
        public double HoldSupply { get { return Average(AllWindowReadings(), delegate(StepTestSample S) { return S.Supply; }); } }

        /// <summary>
        /// Positive when the held supply is lower than the supply at 0 %, for example 6.0 - 5.8 =
        /// 0.2 bar.
        /// </summary>
        public double SupplyDrop { get { return ZeroSupply - HoldSupply; } }

        // output 2 / supply in % - see Note
        public double ZeroOut2Ratio { get { return Average(ZeroReadings, delegate(StepTestSample S) { return S.Out2; }) / ZeroSupply * 100.0; } }

        /// <summary>
        /// NaN whenever either the output 2 average or HoldSupply is NaN.
        /// </summary>
        public double HoldOut2Ratio { get { return Average(AllWindowReadings(), delegate(StepTestSample S) { return S.Out2; }) / HoldSupply * 100.0; } }

        public double HoldIp { get { return Average(AllWindowReadings(), delegate(StepTestSample S) { return S.Ip; }); } }

        public List<SignatureValue> GetValues()
        {
            // The first and second held windows are taken as the rising and falling approaches
            // purely by their order. A missing window becomes an empty list, so its figures are
            // NaN.
            List<StepTestSample> Rising = GetWindow(0);
            List<StepTestSample> Falling = GetWindow(1);
            List<StepTestSample> Held = AllWindowReadings();

            System.Func<StepTestSample, double> PressureValue = delegate(StepTestSample S) { return S.Pressure; };
            System.Func<StepTestSample, double> IpValue = delegate(StepTestSample S) { return S.Ip; };
            System.Func<StepTestSample, double> SupplyValue = delegate(StepTestSample S) { return S.Supply; };

            double RisingAverage = Average(Rising, PressureValue);
            double FallingAverage = Average(Falling, PressureValue);
            double ZeroAverage = Average(ZeroReadings, PressureValue);
            double SupplyAtZero = ZeroSupply;

            // Half the rising minus falling difference is reported as friction, and their mean as
            // the friction compensated output 1. With 2.10 and 1.90 bar this gives 0.10 and 2.00
            // bar.
            return new List<SignatureValue>
            {
                new SignatureValue("Test position (%)", Windows.Count == 0 ? double.NaN : Position, double.NaN, false, "0"),

                new SignatureValue("Supply at 0 % (bar)", SupplyAtZero),
                new SignatureValue("Supply while held (bar)", HoldSupply),
                new SignatureValue("Supply drop, 0 % -> held (bar)", SupplyDrop),
                new SignatureValue("Output 2 / supply while held (%)", HoldOut2Ratio, double.NaN, false, "0"),
                new SignatureValue("Output 1 / supply at 0 % (%)", ZeroAverage / SupplyAtZero * 100.0, double.NaN, false, "0"),

                new SignatureValue("Output 1 - rising approach (bar)", RisingAverage),
                new SignatureValue("Output 1 - falling approach (bar)", FallingAverage),
                new SignatureValue("Output 1 middle, friction compensated (bar)", (RisingAverage + FallingAverage) / 2.0),
                new SignatureValue("Friction at the position, half band (bar)", (RisingAverage - FallingAverage) / 2.0),

                new SignatureValue("Output 1 change - rising (bar/min)", SlopePerMinute(Rising, PressureValue), double.NaN, false, "0.000"),
                new SignatureValue("Output 1 change - falling (bar/min)", SlopePerMinute(Falling, PressureValue), double.NaN, false, "0.000"),
                new SignatureValue("Output 1 fall between top-ups - rising (bar/min)", FallRatePerMinute(Rising), double.NaN, false, "0.000"),
                new SignatureValue("Output 1 fall between top-ups - falling (bar/min)", FallRatePerMinute(Falling), double.NaN, false, "0.000"),
                new SignatureValue("Output 1 top-ups - rising (count)", CountTopUps(Rising), double.NaN, false, "0"),
                new SignatureValue("Output 1 top-ups - falling (count)", CountTopUps(Falling), double.NaN, false, "0"),
                new SignatureValue("I/P pressure average (bar)", Average(Held, IpValue)),
                new SignatureValue("I/P change (bar/min)", MeanOfValid(SlopePerMinute(Rising, IpValue), SlopePerMinute(Falling, IpValue)), double.NaN, false, "0.000"),

                new SignatureValue("PV max - min (%)", MaxOfValid(Spread(Rising, delegate(StepTestSample S) { return S.Pv; }),
                    Spread(Falling, delegate(StepTestSample S) { return S.Pv; }))),
                new SignatureValue("Supply average (bar)", Average(Held, SupplyValue)),
                new SignatureValue("Supply min (bar)", Min(Held, SupplyValue)),
                new SignatureValue("Measuring time each (s)", Duration(Rising), double.NaN, false, "0")
            };
        }

        /// <summary>
        /// Returns a new empty list for an index past the last window, which keeps callers free of
        /// range checks.
        /// </summary>
        private List<StepTestSample> GetWindow(int index)
        {
            return index < Windows.Count ? Windows[index] : new List<StepTestSample>();
        }

        /// <summary>
        /// Builds a fresh concatenation in window order on each call.
        /// </summary>
        private List<StepTestSample> AllWindowReadings()
        {
            List<StepTestSample> Readings = new List<StepTestSample>();
            foreach (List<StepTestSample> Window in Windows) Readings.AddRange(Window);
            return Readings;
        }

        /// <summary>
        /// Drops NaN values, so every helper built on it ignores readings that lack the field.
        /// </summary>
        private static List<double> Values(List<StepTestSample> readings, System.Func<StepTestSample, double> value)
        {
            List<double> Values = new List<double>();
            foreach (StepTestSample Reading in readings)
            {
                double Value = value(Reading);
                if (!double.IsNaN(Value)) Values.Add(Value);
            }
            return Values;
        }

        private static double Average(List<StepTestSample> readings, System.Func<StepTestSample, double> value)
        {
            List<double> Values = LeakAnalysis.Values(readings, value);
            if (Values.Count == 0) return double.NaN;

            double Total = 0.0;
            foreach (double Value in Values) Total += Value;
            return Total / Values.Count;
        }

        /// <summary>
        /// Sorts a copy built by Values, so the readings themselves keep their order.
        /// </summary>
        private static double Min(List<StepTestSample> readings, System.Func<StepTestSample, double> value)
        {
            List<double> Values = LeakAnalysis.Values(readings, value);
            if (Values.Count == 0) return double.NaN;
            Values.Sort();
            return Values[0];
        }

        private static double Spread(List<StepTestSample> readings, System.Func<StepTestSample, double> value)
        {
            List<double> Values = LeakAnalysis.Values(readings, value);
            if (Values.Count == 0) return double.NaN;
            Values.Sort();
            return Values[Values.Count - 1] - Values[0];
        }

        /// <summary>
        /// Uses the first and last reading times even when those readings carry NaN values.
        /// </summary>
        private static double Duration(List<StepTestSample> readings)
        {
            return readings.Count <= 1 ? double.NaN : readings[readings.Count - 1].Time - readings[0].Time;
        }

        // counts the rises of output 1 of at least TopUpRise between consecutive readings
        private static double CountTopUps(List<StepTestSample> readings)
        {
            // Only non-NaN pressures are compared, so a NaN reading between two values lets them
            // count as consecutive. The count is returned as a double so it can be NaN with fewer
            // than two values.
            List<double> Values = LeakAnalysis.Values(readings, delegate(StepTestSample S) { return S.Pressure; });
            if (Values.Count < 2) return double.NaN;

            int Count = 0;
            for (int I = 1; I < Values.Count; I++)
                if (Values[I] - Values[I - 1] >= TopUpRise) Count++;
            return Count;
        }

        // the output 1 fall in bar/min over the times between the top-ups only - a plain
        // least squares slope fits the rises too
        private static double FallRatePerMinute(List<StepTestSample> readings)
        {
            // Total sums only the falls. Time sums the duration of every interval that is not a
            // top-up.
            double Total = 0.0;
            double Time = 0.0;

            StepTestSample Last = null;
            foreach (StepTestSample Reading in readings)
            {
                if (double.IsNaN(Reading.Pressure)) continue;
                if (Last != null)
                {
                    double Rise = Reading.Pressure - Last.Pressure;
                    // An interval that rises by less than TopUpRise still adds its time. A small
                    // rise adds 0 to Total, which lowers the rate.
                    if (Rise < TopUpRise)
                    {
                        // Example at 1 s spacing with pressures 2.00, 1.98, 1.96, 2.00, 1.99: the
                        // +0.04 step is a top-up and is skipped. The other steps give -0.05 bar
                        // over 3 s, that is -1.0 bar/min.
                        Total += Math.Min(0.0, Rise);
                        Time += Reading.Time - Last.Time;
                    }
                }
                // Last only advances on readings with a valid pressure, so intervals span any
                // readings with NaN pressure.
                Last = Reading;
            }

            // NaN when no interval qualifies. The result is zero or negative because rises never
            // add to Total.
            return Time <= 0.0 ? double.NaN : Total / Time * 60.0;
        }

        /// <summary>
        /// Averages when both values are valid, returns the valid one when only one is, and returns
        /// NaN when both are NaN.
        /// </summary>
        private static double MeanOfValid(double first, double second)
        {
            if (!double.IsNaN(first)) return double.IsNaN(second) ? first : (first + second) / 2.0;
            return second;
        }

        /// <summary>
        /// Same NaN handling as MeanOfValid, but keeps the larger value.
        /// </summary>
        private static double MaxOfValid(double first, double second)
        {
            if (!double.IsNaN(first)) return double.IsNaN(second) ? first : Math.Max(first, second);
            return second;
        }

        // least squares slope of the value over time, in units per minute
        private static double SlopePerMinute(List<StepTestSample> readings, System.Func<StepTestSample, double> value)
        {
            // The sums use only readings whose value is not NaN, with time in the readings' own
            // units. The factor 60 turns a per second slope into per minute.
            double SumTime = 0, SumValue = 0, SumTimeTime = 0, SumTimeValue = 0;
            int Count = 0;
            foreach (StepTestSample Reading in readings)
            {
                double Value = value(Reading);
                if (double.IsNaN(Value)) continue;

                SumTime += Reading.Time;
                SumValue += Value;
                SumTimeTime += Reading.Time * Reading.Time;
                SumTimeValue += Reading.Time * Value;
                Count++;
            }

            double Denominator = Count * SumTimeTime - SumTime * SumTime;
            // At least three valid readings are required, and nearly identical times make the
            // denominator vanish. Example: 2.00, 1.99, 1.98 bar at 0, 30 and 60 s give -0.02
            // bar/min.
            return Count < 3 || Math.Abs(Denominator) < 1e-12 ? double.NaN : (Count * SumTimeValue - SumTime * SumValue) / Denominator * 60.0;
        }

        /// <summary>
        /// Shows output 1 average and trend for the first two windows. Each is NaN when its window
        /// is missing.
        /// </summary>
        public override string ToString()
        {
            System.Func<StepTestSample, double> Pressure = delegate(StepTestSample S) { return S.Pressure; };
            return String.Format(CultureInfo.InvariantCulture, "Out1 {0:0.00} / {1:0.00} bar, {2:+0.000;-0.000} / {3:+0.000;-0.000} bar/min",
                Average(GetWindow(0), Pressure), Average(GetWindow(1), Pressure),
                SlopePerMinute(GetWindow(0), Pressure), SlopePerMinute(GetWindow(1), Pressure));
        }
    }
}
