using System;
using System.Collections.Generic;
using System.Globalization;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// The dynamic error band (DEB) of a ramp test of a valve, with the same items as Fisher ValveLink.
    ///
    /// Input = commanded SV at the reading time - 0.3 s (HART measured value delay).
    /// DEB is evaluated from the start + 5 % to the end - 5 % of the ramp.
    /// Dynamic Error = PV falling - PV rising at the same input (average / maximum / minimum).
    /// Dynamic Linearity (Ind) = largest deviation of the middle curve (rising + falling) / 2 from its best fit
    /// line.
    /// Zero / Full-Ranged Travel = input at 0 / 100 % travel on the best fit line.
    /// </summary>
    public class DebAnalysis
    {
        public const string TestType = "DynamicErrorBand";

        // the ramp is evaluated from this distance in on both ends
        private const double EdgeMargin = 5.0;

        // the rising and falling ramps are compared each 1 % of SV
        private const double GridStep = 1.0;

        // the measured value is read 0.3 s late
        public const double ReadDelaySeconds = 0.3;

        public const string DeadZoneCondition = "Dead zone";

        public const string Note = "Same items as Fisher ValveLink.   Input = commanded SV at the reading time - 0.3 s HART response delay.   " +
            "Evaluated from the start + 5 % to the end - 5 % of the ramp (10 -> 90 % test : 15 ~ 85 %).   " +
            "Dynamic Error = PV falling - PV rising at the same input (average / maximum / minimum).   " +
            "Dynamic Linearity (Ind) = largest deviation of the middle curve (rising + falling) / 2 from its best fit line.   " +
            "Zero / Full Ranged Travel = input of 0 / 100 % travel on the best fit line.";

        // conditions text of a result whose samples carry the SV read from the device
        public const string ReadSvCondition = "SV read from device";

        public static bool ReadSvFromDevice { get; set; }

        public DebAnalysis(StepTestResult result)
            : this(result, false)
        {
        }

        private DebAnalysis(StepTestResult result, bool usesReadSv)
        {
            _UsesReadSv = usesReadSv;

            Rising = new List<StepTestSample>();
            Falling = new List<StepTestSample>();
            // NaN marks a value as not computed. With a null result or no usable ramp every value
            // stays NaN and both lists stay empty.
            Start = End = RangeFrom = RangeTo = double.NaN;

            MaxErrorRising = MaxErrorFalling = AverageErrorRising = AverageErrorFalling = double.NaN;

            ErrorBand = GapMax = GapMaxAt = GapAverage = double.NaN;

            DeadZone = double.NaN;

            ZeroRangedTravel = FullRangedTravel = DynamicErrorAverage = DynamicErrorMax = DynamicErrorMin = DynamicLinearity = double.NaN;

            if (result == null) return;

            DeadZone = ParseDeadZone(result.Conditions);

            Split(result);
            // Split must run first because Calculate reads Start, End and both ramps. The nested
            // analysis passes true, so it never builds another one.
            Calculate();

            // when the samples carry the SV read from the device, the same calculation is also done on that SV
            if (!usesReadSv && HasReadSv(result))
                _ReadSvAnalysis = new DebAnalysis(result, true);
        }

        // do the samples carry the SV read from the device?
        public static bool HasReadSv(StepTestResult result)
        {
            // Case-insensitive search anywhere in the conditions. False for a null result or empty
            // conditions.
            return result != null && !String.IsNullOrEmpty(result.Conditions) &&
                   result.Conditions.IndexOf(ReadSvCondition, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public List<StepTestSample> Rising { get; private set; }

        public List<StepTestSample> Falling { get; private set; }

        public double Start { get; private set; }

        public double End { get; private set; }

        public double RangeFrom { get; private set; }

        public double RangeTo { get; private set; }

        // the error PV - SV of the largest magnitude in the evaluation range
        public double MaxErrorRising { get; private set; }

        public double MaxErrorFalling { get; private set; }

        public double AverageErrorRising { get; private set; }

        public double AverageErrorFalling { get; private set; }

        // DEB = highest error - lowest error over both ramps
        public double ErrorBand { get; private set; }

        // difference of PV between the ramps at the same SV
        public double GapMax { get; private set; }

        public double GapMaxAt { get; private set; }

        public double GapAverage { get; private set; }

        // the setting - NaN when the conditions hold no "Dead zone x"
        public double DeadZone { get; private set; }

        public double ZeroRangedTravel { get; private set; }

        public double FullRangedTravel { get; private set; }

        public double DynamicErrorAverage { get; private set; }

        public double DynamicErrorMax { get; private set; }

        public double DynamicErrorMin { get; private set; }

        public double DynamicLinearity { get; private set; }

        /// <summary>
        /// Two readings are the least Interpolate can use.
        /// </summary>
        public bool HasRising { get { return Rising.Count >= 2; } }

        public bool HasFalling { get { return Falling.Count >= 2; } }

        public List<SignatureValue> GetValues()
        {
            // the report's own rows first
            List<SignatureValue> values = new List<SignatureValue>
            {
                new SignatureValue("Zero Ranged Travel at", "%", ZeroRangedTravel, double.NaN, false, "0.0"),
                new SignatureValue("Full Ranged Travel at", "%", FullRangedTravel, double.NaN, false, "0.0"),
                new SignatureValue("Average Dynamic Error", "%", DynamicErrorAverage, double.NaN, false, "0.00"),
                new SignatureValue("Maximum Dynamic Error", "%", DynamicErrorMax, double.NaN, false, "0.00"),
                new SignatureValue("Minimum Dynamic Error", "%", DynamicErrorMin, double.NaN, false, "0.00"),
                new SignatureValue("Dynamic Linearity (Ind)", "%", DynamicLinearity, double.NaN, false, "0.00")
            };

            // supporting values, and the same rows with the SV the device read instead of the time table SV
            List<SignatureValue> extra = new List<SignatureValue>
            {
                new SignatureValue("Dynamic error band (%)", ErrorBand),
                new SignatureValue("Max error rising (%)", MaxErrorRising),
                new SignatureValue("Max error falling (%)", MaxErrorFalling),
                new SignatureValue("Average error rising (%)", AverageErrorRising),
                new SignatureValue("Average error falling (%)", AverageErrorFalling),
                new SignatureValue("Rising / falling gap max (%)", GapMax),
                new SignatureValue("Gap max at SV (%)", GapMaxAt, double.NaN, false, "0"),
                new SignatureValue("Rising / falling gap average (%)", GapAverage),
                new SignatureValue("Evaluated SV range (%)", RangeFrom, RangeTo, true, "0"),
                new SignatureValue("Dead zone setting (%)", DeadZone),

                // the device's own SV against the commanded time table SV at the same reading
                new SignatureValue("Read SV - time table SV, rising average (%)", Mean(_SvDifferencesRising)),
                new SignatureValue("Read SV - time table SV, falling average (%)", Mean(_SvDifferencesFalling)),
                new SignatureValue("Read SV - time table SV, largest (%)", Largest(_SvDifferencesRising, _SvDifferencesFalling)),

                // the same calculation on the SV the device read instead of the time table SV -
                // NaN when the device writes no SV
                new SignatureValue("Dynamic error band, read SV (%)", ReadSv((A) => A.ErrorBand)),
                new SignatureValue("Average error rising, read SV (%)", ReadSv((A) => A.AverageErrorRising)),
                new SignatureValue("Average error falling, read SV (%)", ReadSv((A) => A.AverageErrorFalling)),
                new SignatureValue("Rising / falling gap max, read SV (%)", ReadSv((A) => A.GapMax)),
                new SignatureValue("Rising / falling gap average, read SV (%)", ReadSv((A) => A.GapAverage)),
                new SignatureValue("Average Dynamic Error, read SV (%)", ReadSv((A) => A.DynamicErrorAverage)),
                new SignatureValue("Dynamic Linearity (Ind), read SV (%)", ReadSv((A) => A.DynamicLinearity))
            };
            // Every row after the six report rows is flagged extra.
            foreach (SignatureValue Item in extra) Item.IsExtra = true;
            values.AddRange(extra);

            return values;
        }

        // the same calculation on the SV the device read - NaN when the device writes no SV
        private double ReadSv(System.Func<DebAnalysis, double> value)
        {
            return _ReadSvAnalysis == null ? double.NaN : value(_ReadSvAnalysis);
        }

        private static double Mean(List<double> values)
        {
            // An empty list gives NaN, not zero.
            if (values.Count == 0) return double.NaN;

            double Total = 0.0;
            foreach (double value in values) Total += value;
            return Total / values.Count;
        }

        private static double Largest(List<double> first, List<double> second)
        {
            // Keeps the signed value of the largest magnitude over both lists, and a tie keeps the
            // earlier one. Example: {0.2, -0.5} and {0.3} give -0.5. NaN when both are empty.
            double Largest = double.NaN;
            foreach (List<double> values in new[] { first, second })
                foreach (double value in values)
                    if (double.IsNaN(Largest) || Math.Abs(value) > Math.Abs(Largest)) Largest = value;
            return Largest;
        }

        // the dead zone arrives through the conditions as "Dead zone x.x" - NaN when missing
        private static double ParseDeadZone(string conditions)
        {
            if (String.IsNullOrEmpty(conditions)) return double.NaN;

            int Index = conditions.IndexOf(DeadZoneCondition, StringComparison.OrdinalIgnoreCase);
            if (Index < 0) return double.NaN;

            // Example: "Dead zone 1.5 other" leaves "1.5 other" and parses 1.5. Only the first
            // occurrence counts, and the number must follow the label after blanks only.
            string Rest = conditions.Substring(Index + DeadZoneCondition.Length).Trim();
            int Space = Rest.IndexOf(' ');
            string Number = Space < 0 ? Rest : Rest.Substring(0, Space);

            double DeadZone;
            // The invariant culture needs a decimal point, so "1,5" gives NaN.
            if (!double.TryParse(Number, NumberStyles.Float, CultureInfo.InvariantCulture, out DeadZone)) return double.NaN;

            return DeadZone;
        }

        // the ramps lie between the hold steps - the input is the time table SV at the reading time - 0.3 s
        private void Split(StepTestResult result)
        {
            List<StepTestStep> Holds = new List<StepTestStep>();
            List<StepTestStep> Ramps = new List<StepTestStep>();
            foreach (StepTestStep Step in result.Steps)
                (Step.IsRamp ? Ramps : Holds).Add(Step);

            // Without holds or samples Start stays NaN, and Calculate then leaves every result
            // NaN.
            if (Holds.Count == 0 || result.Samples.Count == 0) return;

            double Hold = result.HoldTime;

            // rising - from the end of the first hold to the second hold
            Start = Holds[0].To;
            // The ramp starts once the first hold has lasted HoldTime.
            double From = Holds[0].Time + Hold;
            double To;
            double RisingSlope;

            if (Holds.Count >= 2)
            {
                End = Holds[1].To;
                To = Holds[1].Time;
                // Example: Start 10 %, End 90 %, first hold ending at 20 s and second starting at
                // 100 s give 80 % over 80 s, or 1 %/s. A zero or negative duration gives NaN, and
                // then neither ramp is filled.
                RisingSlope = To > From ? (End - Start) / (To - From) : double.NaN;
            }
            else
            {
                // With a single hold the end is unknown, so the ramp runs to the last sample and
                // the rate comes from the ramp steps. End stays NaN.
                To = double.MaxValue;
                RisingSlope = GetRampSlope(Ramps, From, To);
            }

            if (!double.IsNaN(RisingSlope))
            {
                foreach (StepTestSample Sample in result.Samples)
                {
                    // The name holds a time, not a percentage: the sample's time less the 0.3 s
                    // HART delay. A reading at 25.3 s is placed at the commanded value of 25.0 s.
                    double SV = Sample.Time - ReadDelaySeconds;
                    // Strict bounds: readings exactly at the ramp's start or end time are left
                    // out.
                    if (!(SV > From && SV < To)) continue;
                    // Example: Start 10 %, slope 1 %/s and the ramp starting at 20 s make a
                    // shifted time of 25 s give 15 %.
                    double TimeTableSV = Start + RisingSlope * (SV - From);
                    // Clamped to End so a reading after the ramp's end is compared with End, not
                    // with a value past it. With one hold End is NaN and no clamp applies.
                    AddReading(Rising, _SvDifferencesRising, Sample, double.IsNaN(End) ? TimeTableSV : (End >= Start ? Math.Min(End, TimeTableSV) : Math.Max(End, TimeTableSV)), result);
                }
            }

            // The falling ramp needs a second hold and a valid rate. Otherwise only the rising
            // ramp is filled.
            if (Holds.Count < 2 || double.IsNaN(RisingSlope)) return;

            // falling - from the end of the second hold back down at the same rate
            From = Holds[1].Time + Hold;
            // Without a third hold the falling ramp runs to the last sample.
            To = Holds.Count >= 3 ? Holds[2].Time : double.MaxValue;

            foreach (StepTestSample Sample in result.Samples)
            {
                double SV = Sample.Time - ReadDelaySeconds;
                if (!(SV > From && SV < To)) continue;
                // The falling ramp mirrors the rising one at the same rate from End. Example: End
                // 90 %, slope 1 %/s, start at 120 s: 130 s gives 80 %.
                double TimeTableSV = End - RisingSlope * (SV - From);
                // Clamped at Start for readings taken after the falling ramp has reached its far
                // end.
                AddReading(Falling, _SvDifferencesFalling, Sample, End >= Start ? Math.Max(Start, TimeTableSV) : Math.Min(Start, TimeTableSV), result);
            }
        }

        // slope of the target over the ramp steps between from and to
        private static double GetRampSlope(List<StepTestStep> ramps, double from, double to)
        {
            StepTestStep First = null;
            StepTestStep Last = null;
            foreach (StepTestStep Ramp in ramps)
            {
                if (Ramp.Time >= from && Ramp.Time <= to)
                {
                    if (First == null) First = Ramp;
                    Last = Ramp;
                }
            }

            // Needs two ramp steps at different times. First and Last are taken in list order.
            if (First == null || Last.Time <= First.Time) return double.NaN;
            return (Last.To - First.To) / (Last.Time - First.Time);
        }

        // each reading is copied with the commanded SV, or with the SV the device read for the read SV analysis
        private readonly bool _UsesReadSv;
        private DebAnalysis _ReadSvAnalysis;
        private readonly List<double> _SvDifferencesRising = new List<double>();
        private readonly List<double> _SvDifferencesFalling = new List<double>();

        private void AddReading(List<StepTestSample> ramp, List<double> differences, StepTestSample sample, double timeTableSv, StepTestResult result)
        {
            bool HasReadSv = !double.IsNaN(sample.Sv) && DebAnalysis.HasReadSv(result);

            // The read SV pass keeps only readings that carry the device's SV and uses that SV as
            // the input. Other readings are dropped, not filled in.
            if (_UsesReadSv)
            {
                if (HasReadSv) ramp.Add(Copy(sample, sample.Sv));
                return;
            }

            // The difference is recorded only where the device SV exists, but the reading is
            // always kept with the time table SV.
            if (HasReadSv) differences.Add(sample.Sv - timeTableSv);
            ramp.Add(Copy(sample, timeTableSv));
        }

        private static StepTestSample Copy(StepTestSample sample, double sv)
        {
            // Target and Sv both take the chosen input, so later steps read the input from Sv. The
            // source sample is left unchanged.
            return new StepTestSample
            {
                Time = sample.Time, Target = sv, Sv = sv, Pv = sample.Pv,
                Pressure = sample.Pressure, Supply = sample.Supply, Out2 = sample.Out2, Ip = sample.Ip
            };
        }

        private void Calculate()
        {
            if (double.IsNaN(Start)) return;

            // Works for either ramp direction. Without End, the top is the highest SV reached on
            // the rising ramp.
            double Low = Math.Min(Start, double.IsNaN(End) ? Start : End);
            double High = Math.Max(Start, double.IsNaN(End) ? GetHighestSv() : End);

            // evaluate the ramp from start + 5 % to end - 5 % only
            RangeFrom = Low + EdgeMargin;
            // Example: Start 10 % and End 90 % give 15 – 85 %.
            RangeTo = High - EdgeMargin;
            // A span of 10 % or less leaves no range, and every computed result stays NaN.
            // Example: 40 → 50 % gives 45 – 45 %.
            if (RangeTo <= RangeFrom) { RangeFrom = RangeTo = double.NaN; return; }

            // DEB = the highest minus the lowest PV error over both ramps, each against its own SV
            double Highest = double.NaN;
            // Highest and Lowest are shared by both ramps, so the band spans the rising and
            // falling errors together.
            double Lowest = double.NaN;
            double AverageRising, AverageFalling, LargestRising, LargestFalling;
            Errors(Rising, ref Highest, ref Lowest, out LargestRising, out AverageRising);
            Errors(Falling, ref Highest, ref Lowest, out LargestFalling, out AverageFalling);

            MaxErrorRising = LargestRising;
            AverageErrorRising = AverageRising;
            MaxErrorFalling = LargestFalling;
            AverageErrorFalling = AverageFalling;
            ErrorBand = double.IsNaN(Highest) ? double.NaN : Highest - Lowest;

            // The gap and the dynamic error interpolate on both ramps, which needs two readings on
            // each.
            if (!HasRising || !HasFalling) return;

            // the difference of PV between the two ramps at the same SV
            double Sum = 0.0;
            int Count = 0;
            // The grid sits on whole multiples of GridStep, so a range of 15.2 – 85 starts at 16.
            // The 1e-9 lets RangeTo itself in when the summed steps land just above it.
            for (double SV = Math.Ceiling(RangeFrom / GridStep) * GridStep; SV <= RangeTo + 1e-9; SV += GridStep)
            {
                double RisingPv = Interpolate(Rising, SV);
                double FallingPv = Interpolate(Falling, SV);
                if (double.IsNaN(RisingPv) || double.IsNaN(FallingPv)) continue;

                // The gap is an absolute value, while the dynamic error is signed.
                double Gap = Math.Abs(FallingPv - RisingPv);
                Sum += Gap;
                Count++;

                // On equal gaps the first one keeps GapMaxAt.
                if (double.IsNaN(GapMax) || Gap > GapMax) { GapMax = Gap; GapMaxAt = SV; }
            }

            GapAverage = Count == 0 ? double.NaN : Sum / Count;

            // dynamic error and Dynamic Linearity (Ind) of the middle curve (rising + falling) / 2
            CalculateFisher();
        }

        // Average / Maximum / Minimum Dynamic Error and Dynamic Linearity (Ind) :
        //   Dynamic Error = the falling ramp PV - the rising ramp PV at the same input
        //   Dynamic Linearity (Ind) = the largest deviation of the middle curve (rising + falling) / 2 from its
        //   best fit line
        //   Zero / Full Ranged Travel = input at 0 / 100 % travel on the best fit line
        private void CalculateFisher()
        {
            List<double> Inputs = new List<double>();
            List<double> Middle = new List<double>();
            List<double> Differences = new List<double>();

            // each falling reading in the evaluation range against the rising ramp at the same SV
            foreach (StepTestSample Sample in Falling)
            {
                if (Sample.Sv < RangeFrom || Sample.Sv > RangeTo || double.IsNaN(Sample.Pv)) continue;

                double RisingPv = Interpolate(Rising, Sample.Sv);
                if (double.IsNaN(RisingPv)) continue;

                // Signed: positive where the falling ramp lies above the rising one.
                Differences.Add(Sample.Pv - RisingPv);
                Inputs.Add(Sample.Sv);
                Middle.Add((Sample.Pv + RisingPv) / 2.0);
            }

            // Without any pair, the dynamic error, linearity and travels stay NaN.
            if (Inputs.Count == 0) return;

            double Sum = 0.0;
            DynamicErrorMax = DynamicErrorMin = Differences[0];
            foreach (double Difference in Differences)
            {
                Sum += Difference;
                DynamicErrorMax = Math.Max(DynamicErrorMax, Difference);
                DynamicErrorMin = Math.Min(DynamicErrorMin, Difference);
            }
            DynamicErrorAverage = Sum / Differences.Count;

            double Slope, Offset;
            // Fewer than three pairs, or a single input value, leaves linearity and travels NaN
            // while the dynamic errors remain.
            if (!FitLine(Inputs, Middle, out Slope, out Offset)) return;

            // Dynamic Linearity = the largest deviation of the middle curve from the best fit line
            double Deviation = 0.0;
            for (int I = 0; I < Inputs.Count; I++)
                Deviation = Math.Max(Deviation, Math.Abs(Middle[I] - (Slope * Inputs[I] + Offset)));
            DynamicLinearity = Deviation;

            // Zero / Full Ranged Travel - input where the best fit line's output is 0 % / 100 %
            if (Math.Abs(Slope) > 1e-6)
            {
                // Example: slope 1.0 and offset -2 give 2 % and 102 %.
                ZeroRangedTravel = -Offset / Slope;
                FullRangedTravel = (100.0 - Offset) / Slope;
            }
        }

        // single pass least squares - y = slope * x + offset. False when the samples cannot give a unique line.
        private static bool FitLine(List<double> x, List<double> y, out double slope, out double offset)
        {
            slope = offset = double.NaN;

            int N = x.Count;
            // Two points always fit exactly, so at least three are required.
            if (N < 3) return false;

            double SumX = 0.0, SumY = 0.0, SumXX = 0.0, SumXY = 0.0;
            for (int I = 0; I < N; I++)
            {
                SumX += x[I]; SumY += y[I];
                SumXX += x[I] * x[I]; SumXY += x[I] * y[I];
            }

            double Denominator = N * SumXX - SumX * SumX;
            // All inputs equal make the denominator zero, and no unique line exists.
            if (Math.Abs(Denominator) < 1e-9) return false;

            slope = (N * SumXY - SumX * SumY) / Denominator;
            offset = (SumY - slope * SumX) / N;
            return true;
        }

        private double GetHighestSv()
        {
            // Starting at Start returns Start when the rising ramp is empty.
            double Highest = Start;
            foreach (StepTestSample Sample in Rising)
                Highest = Math.Max(Highest, Sample.Sv);
            return Highest;
        }

        /// <summary>
        /// highest and lowest carry over between calls and must start as NaN. largest keeps its
        /// sign.
        /// </summary>
        private void Errors(List<StepTestSample> samples, ref double highest, ref double lowest, out double largest, out double average)
        {
            largest = double.NaN;
            double Total = 0.0;
            int Count = 0;

            foreach (StepTestSample Sample in samples)
            {
                if (Sample.Sv < RangeFrom || Sample.Sv > RangeTo || double.IsNaN(Sample.Pv)) continue;

                double Error = Sample.Pv - Sample.Sv;
                Total += Error;
                Count++;

                if (double.IsNaN(largest) || Math.Abs(Error) > Math.Abs(largest)) largest = Error;
                highest = double.IsNaN(highest) ? Error : Math.Max(highest, Error);
                lowest = double.IsNaN(lowest) ? Error : Math.Min(lowest, Error);
            }

            average = Count == 0 ? double.NaN : Total / Count;
        }

        private static double Interpolate(List<StepTestSample> samples, double sv)
        {
            // The first consecutive pair in list order whose SV span holds the value is used.
            // Outside every span the result is NaN.
            for (int I = 1; I < samples.Count; I++)
            {
                StepTestSample First = samples[I - 1];
                StepTestSample Second = samples[I];

                double SvFrom = Math.Min(First.Sv, Second.Sv);
                double SvTo = Math.Max(First.Sv, Second.Sv);
                if (sv < SvFrom || sv > SvTo) continue;
                if (double.IsNaN(First.Pv) || double.IsNaN(Second.Pv)) continue;

                // Equal SVs give no slope, so the two PVs are averaged.
                if (SvTo - SvFrom < 1e-9) return (First.Pv + Second.Pv) / 2.0;
                // Example: (20 %, 19.5 %) and (21 %, 20.7 %) at 20.4 % give 19.5 + 1.2 × 0.4 =
                // 19.98 %.
                return First.Pv + (Second.Pv - First.Pv) * (sv - First.Sv) / (Second.Sv - First.Sv);
            }
            return double.NaN;
        }

        public override string ToString()
        {
            // Invariant culture writes a decimal point whatever the user's settings.
            return String.Format(CultureInfo.InvariantCulture, "DEB {0:0.00} %, gap max {1:0.00} %", ErrorBand, GapMax);
        }
    }
}
