using System;
using System.Collections.Generic;
using System.Globalization;

namespace DeviceASDXXXX.Controls
{
    // Signature analysis of a valve step test. It reports a signed friction band:
    // negative for stiction, positive where the valve must be powered to move.
    public class SignatureAnalysis
    {
        /// <summary>
        /// Both bounds are inclusive, for PV in the friction fit and for the input in the travel
        /// fit.
        /// </summary>
        public const double EvaluationFrom = 10.0;   // % of the evaluated range
        public const double EvaluationTo = 90.0;

        // A step test condition naming the signal the start to end sweep is keyed off of.
        public const string MeasuredInputCondition = "Input DTM";

        // The endpoint conditions that give the ranged travel directly.
        public const string ShutOffCondition = "Shut off";
        public const string FullOpenCondition = "Full open";

        public const double PositionBand = 0.5;
        /// <summary>
        /// This is the PV tolerance, in %, above the end position for the last falling readings to
        /// count as seated.
        /// </summary>
        public const double TopDropBand = 1.0;

        // The seat is judged from this many readings at the end of the falling sweep.
        private const int SeatReadings = 3;

        // PV the sweeps must reach for the test to count as complete.
        private const double CompleteOpenPv = 90;
        private const double CompleteClosedPv = 10;

        private readonly List<StepTestSample> _Rising = new List<StepTestSample> ();
        private readonly List<StepTestSample> _Falling = new List<StepTestSample> ();

        public SignatureAnalysis (StepTestResult result)
        {
            // Every figure starts as NaN, so a null result or too-short sweeps leave them all NaN.
            FrictionAverage = FrictionMax = FrictionMin = double.NaN;
            BenchSetAtFull = BenchSetAtZero = SeatPressure = double.NaN;
            FullRangedTravel = ZeroRangedTravel = double.NaN;
            FrictionMinAt = FrictionMaxAt = double.NaN;
            EndPosition = double.NaN;

            if ( result == null ) return;

            // This is a case-insensitive substring match anywhere in the conditions text.
            HasMeasuredInput = ! string.IsNullOrEmpty (result.Conditions) && result.Conditions.IndexOf (MeasuredInputCondition, StringComparison.OrdinalIgnoreCase) >= 0;

            Split (result);
            Analyze ();

            // Where the conditions name both ends of the ranged travel, they take the
            // place of the values fitted from the sweeps.
            if ( ! HasMeasuredInput )
            {
                double shut = ParseCondition (result.Conditions, ShutOffCondition);
                double open = ParseCondition (result.Conditions, FullOpenCondition);
                
                // The conditions replace the fitted values only when both ends parse.
                if ( ! double.IsNaN (shut) && ! double.IsNaN (open) )
                {
                    ZeroRangedTravel = shut;
                    FullRangedTravel = open;
                    IsRangedTravelFromSetting = true;
                }
            }
        }

        /// <summary>
        /// These are the internal lists. Changing them changes what IsComplete reads.
        /// </summary>
        public List<StepTestSample> Rising{ get{ return _Rising; } }
        public List<StepTestSample> Falling{ get{ return _Falling; } }

        // Signed band of the positioning force, in bar, over the evaluated travel.
        public double FrictionAverage{ get; private set; }
        public double FrictionMax{ get; private set; }
        public double FrictionMin{ get; private set; }

        // Pressure at PV 0% / 100%, from the fitted line.
        public double BenchSetAtZero{ get; private set; }
        public double BenchSetAtFull{ get; private set; }

        // Pressure at seat, from the end of the falling sweep.
        public double SeatPressure{ get; private set; }

        // Input at which the travel reaches 0% / 100%, from the fitted line,
        // or as the conditions name them.
        public double ZeroRangedTravel{ get; private set; }
        public double FullRangedTravel{ get; private set; }

        // The conditions name a measured input DTM.
        public bool HasMeasuredInput{ get; private set; }

        // The ranged travel was taken from the shut off and full open conditions.
       public bool IsRangedTravelFromSetting{ get; private set; }
        
        // Reads a named value out of the conditions - parts separated by ';' or '/', each
        // the name, a space and a culture invariant number, optionally followed by '%'.
        // NaN where the condition is missing or not a number.
        private static double ParseCondition (string conditions, string name)
        {
            if ( string.IsNullOrEmpty (conditions) ) return double.NaN;
            
            // '/' separates parts too, so a value cannot contain one.
            foreach ( string part in conditions.Split (new char[]{';', '/'}) )
            {
                string condition = part.Trim ();
                
                double value;
                
                // The name must be followed by a space. Example: "Shut off 2.5%" gives 2.5.
                if ( condition.StartsWith (name + " ", StringComparison.OrdinalIgnoreCase) &&
                     double.TryParse (condition.Substring (name.Length).Trim ().TrimEnd ('%').Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out value) )
                {
                    return value;
                }
            }

            return double.NaN;
        }

        // Position the last ordered step went to, or the lowest PV of the falling
        // sweep where no step was recorded.
        public double EndPosition{ get; private set; }

        // The sweeps covered the whole travel and the analysis produced its figures.
        public bool IsComplete
        {
            get
            {
                double open = Extreme (_Rising, true);
                double closed = Extreme (_Falling, false);
                
                // All five must hold. A NaN bench set or friction fails the test even when the
                // sweeps spanned 10 to 90.
                return ! double.IsNaN (open) && ! double.IsNaN (closed) &&
                       open >= CompleteOpenPv && closed <= CompleteClosedPv &&
                       ! double.IsNaN (BenchSetAtZero) && ! double.IsNaN (BenchSetAtFull) && ! double.IsNaN (FrictionAverage);
            }
        }

        // PV at which each friction extreme occurred.
        public double FrictionMaxAt{ get; private set; }
        public double FrictionMinAt{ get; private set; }

        public List<SignatureValue> GetValues (double actuatorAreaMm2)
        {
            return GetValues (actuatorAreaMm2, double.NaN);
        }

        // Converts a % of the input's range to milliamperes on a 4-20mA loop.
        public static double ToMilliAmpere (double percent)
        {
            // Example: 50% gives 12 mA, and NaN gives NaN.
            return double.IsNaN (percent) ? double.NaN : 4.0 + 16.0 * percent / 100.0;
        }

        public List<SignatureValue> GetValues (double actuatorAreaMm2, double strokeMm)
        {
            // An area or stroke that is NaN, zero or negative counts as unknown. Without an area
            // the figures are reported in bar.
            bool hasArea = ! double.IsNaN (actuatorAreaMm2) && actuatorAreaMm2 > 0;
            bool hasStroke = ! double.IsNaN (strokeMm) && strokeMm > 0;
            
            var values = new List<SignatureValue> ();

            values.Add (new SignatureValue ("Zero Ranged Travel at", "%", ZeroRangedTravel, double.NaN, false, "0.0"));
            values.Add (new SignatureValue ("Full Ranged Travel at", "%", FullRangedTravel, double.NaN, false, "0.0"));

            if ( hasArea )
            {
                values.Add (new SignatureValue ("Average Friction", "N", GetPressureForce (FrictionAverage, actuatorAreaMm2), double.NaN, false, "0"));
                values.Add (new SignatureValue ("Maximum Friction", "N", GetPressureForce (FrictionMax, actuatorAreaMm2), double.NaN, false, "0"));
                values.Add (new SignatureValue ("Minimum Friction", "N", GetPressureForce (FrictionMin, actuatorAreaMm2), double.NaN, false, "0"));
            }
            else
            {
                values.Add (new SignatureValue ("Average Friction", "bar", FrictionAverage, double.NaN, false, "0.000"));
                values.Add (new SignatureValue ("Maximum Friction", "bar", FrictionMax, double.NaN, false, "0.000"));
                values.Add (new SignatureValue ("Minimum Friction", "bar", FrictionMin, double.NaN, false, "0.000"));
            }

            // The band always reads low to high, whichever end the spring pressure is higher at.
            values.Add (new SignatureValue ("Bench Set (Spring Range)", "bar", Math.Min (BenchSetAtZero, BenchSetAtFull), Math.Max (BenchSetAtZero, BenchSetAtFull), true, "0.00"));

            // Spring rate needs a stroke as well as the spring range.
            double range = Math.Abs (BenchSetAtFull - BenchSetAtZero);
            
            if ( hasArea )
            {
                // Example: a 0.8 bar range over 10000 mm2 gives 800 N, and over a 20 mm stroke
                // that is 40 N/mm. The rate is NaN without a stroke.
                values.Add (new SignatureValue ("Spring Rate", "N/mm", hasStroke ? GetPressureForce (range, actuatorAreaMm2) / strokeMm : double.NaN, double.NaN, false, "0.0"));
                values.Add (new SignatureValue ("Seat Load As Tested", "N", GetPressureForce (GetSeatLoadPressure (), actuatorAreaMm2), double.NaN, false, "0"));
            }
            else
            {
                values.Add (new SignatureValue ("Spring Rate", "bar/mm", hasStroke ? range / strokeMm : double.NaN, double.NaN, false, "0.0000"));
                values.Add (new SignatureValue ("Seat Load As Tested", "bar", GetSeatLoadPressure (), double.NaN, false, "0.00"));
            }

            return values;
        }

        // Signed seat load in bar - the spring's pressure at the seat less the friction.
        public double GetSeatLoadPressure ()
        {
            if ( double.IsNaN (BenchSetAtZero) || double.IsNaN (BenchSetAtFull) || double.IsNaN (SeatPressure) || double.IsNaN (FrictionAverage) ) return double.NaN;
            
            // The sign follows the direction of the fitted line, so the seat load is positive when
            // the seat pressure lies beyond the zero-travel bench set. Example: zero 1.0, full
            // 2.0, seat 0.4 gives a spring of 0.6 bar, and with friction 0.1 a load of 0.5 bar.
            double spring = BenchSetAtFull > BenchSetAtZero ? BenchSetAtZero - SeatPressure : SeatPressure - BenchSetAtZero;
            
            return spring - FrictionAverage;
        }

        // Seat load in N, for a given actuator area (in mm2).
        public double GetSeatLoad (double actuatorAreaMm2)
        {
            // A NaN area gives NaN, as in GetValues.
            if ( double.IsNaN (actuatorAreaMm2) ) return double.NaN;
            
            return GetPressureForce (GetSeatLoadPressure (), actuatorAreaMm2);
        }

        // Convert pressure (bar) to force (N) for a known actuator area in mm2.
        // 1 bar = 0.1 N/mm2, therefore F = p_bar * 0.1 * A_mm2
        public static double GetPressureForce (double pressureBar, double actuatorAreaMm2)
        {
            // Example: 0.2 bar on 10000 mm2 gives 200 N. A NaN pressure gives NaN.
            return pressureBar * 0.1 * actuatorAreaMm2;
        }


        // Splits the recorded samples into the rising and falling sweeps. The turning
        // point is the first ramp after the highest ordered step, or, where the record
        // shows it, the time the PV first fell from the top of travel - no later than
        // half a hold after the top was reached.
        private void Split (StepTestResult result)
        {
            double fallTime = double.NaN;
            
            int last = -1;
            
            for ( int i = 0; i < result.Steps.Count; i++ )
            {
                StepTestStep step = result.Steps[i];
                if ( step.IsRamp ) continue;
                
                // The strict comparison keeps the earliest of equally high steps, so the ramp
                // search starts after it.
                if ( last < 0 || step.To > result.Steps[last].To ) last = i;
                // This is overwritten at every ordered step, so it ends as the last one.
                EndPosition = step.To;
            }
            
            if ( last >= 0 )
            {
                for ( int i = last + 1; i < result.Steps.Count; i++ )
                {
                    if ( result.Steps[i].IsRamp )
                    {
                        fallTime = result.Steps[i].Time;
                        break;
                    }
                }
            }

            double top;
            // When the readings show a fall from the top, that time replaces the turn taken from
            // the ordered steps.
            double fallStart = GetFallStartTime (result.Samples, out top);
            
            if ( ! double.IsNaN (fallStart) )
            {
                fallTime = fallStart;
                
                // The PV-based turn is capped at half a hold after the top was first reached.
                // Example: top reached at 100 s with a 30 s hold gives a turn no later than 115 s.
                if ( ! double.IsNaN (top) && result.HoldTime > 0 ) fallTime = Math.Min (fallStart, top + result.HoldTime / 2);
            }

            foreach ( StepTestSample sample in result.Samples )
            {
                // A reading lacking PV or pressure joins neither sweep.
                if ( double.IsNaN (sample.Pressure) || double.IsNaN (sample.Pv) ) continue;

                // With no turning point found, every reading goes to the rising sweep. The falling
                // sweep then stays empty and Analyze produces nothing.
                if ( double.IsNaN (fallTime) || sample.Time <= fallTime )
                {
                    _Rising.Add (sample);
                }
                else
                {
                    _Falling.Add (sample);
                }
            }

            // The two sweeps are joined at the turning reading.
            if ( _Rising.Count > 0 && _Falling.Count > 0 ) _Falling.Insert (0, _Rising[_Rising.Count - 1]);
            
            // Without an ordered step, the end position is the lowest PV the falling sweep reached.
            if ( double.IsNaN (EndPosition) && _Falling.Count > 0 ) EndPosition = Extreme (_Falling, false);
        }

        private void Analyze ()
        {
            // Interpolating on the falling sweep needs at least two readings in each sweep.
            if ( _Rising.Count < 2 || _Falling.Count < 2 ) return;

            var friction = new List<double> ();
            var positions = new List<double> ();
            var balances = new List<double> ();

            // At each rising reading within the evaluated range, the falling sweep is
            // searched for the same position. Half the difference of the two pressures
            // is the friction there, their mean the balance.
            foreach ( StepTestSample sample in _Rising )
            {
                // The bounds are inclusive: PV 10 and 90 are evaluated.
                if ( sample.Pv < EvaluationFrom || sample.Pv > EvaluationTo ) continue;

                // This takes the first downward crossing of this PV on the falling sweep. NaN, and
                // the reading is skipped, where the falling sweep never crossed it.
                double fallingPressure = GetValueAt (_Falling, sample.Pv, false, delegate(StepTestSample s){ return s.Pv; }, delegate(StepTestSample s){ return s.Pressure; });
                if ( double.IsNaN (fallingPressure) ) continue;

                // Rising minus falling gives the signed band. Example: rising 2.2 bar and falling
                // 1.8 bar give a friction of 0.2 and a balance of 2.0.
                friction.Add ((sample.Pressure - fallingPressure) / 2);
                positions.Add (sample.Pv);
                balances.Add ((sample.Pressure + fallingPressure) / 2);
            }

            if ( friction.Count > 0 )
            {
                double sum = 0, max = double.MinValue, min = double.MaxValue;
                
                for ( int i = 0; i < friction.Count; i++ )
                {
                    double value = friction[i];
                    
                    sum += value;
                    
                    if ( value > max )
                    {
                        max = value;
                        // The strict comparisons keep the first position at which a tied extreme
                        // occurred.
                        FrictionMaxAt = positions[i];
                    }
                    
                    if ( value < min )
                    {
                        min = value;
                        FrictionMinAt = positions[i];
                    }
                }
                
                FrictionAverage = sum / friction.Count;
                FrictionMax = max;
                FrictionMin = min;
            }

            // Pressure at PV = 0% and PV = 100%, from the regression line through the
            // balances of the two sweeps.
            double slope, intercept;
            
            // This needs at least three balances spread over PV. Otherwise both bench sets stay
            // NaN.
            if ( FitLine (positions, balances, out slope, out intercept) )
            {
                BenchSetAtZero = intercept;
                // Example: intercept 0.8 bar and slope 0.012 bar per % give 0.8 and 2.0 bar.
                BenchSetAtFull = intercept + 100 * slope;
            }

            // The seat pressure is the average of the last readings of the falling sweep,
            // taken only where the valve came down to the end position.
            int seats = Math.Min (SeatReadings, _Falling.Count);
            
            double pressure = 0;
            // This is the highest PV among the seat readings, checked against the end position
            // below.
            double highest = double.MinValue;
            
            for ( int i = _Falling.Count - seats; i < _Falling.Count; i++ )
            {
                pressure += _Falling[i].Pressure;
                highest = Math.Max (highest, _Falling[i].Pv);
            }
            
            // Without an end position, the seat is judged against PV 0.
            double end = double.IsNaN (EndPosition) ? 0 : EndPosition;
            
            // The seat pressure stays NaN if any of the last readings sits more than TopDropBand
            // above the end position. Example: end 0 accepts a highest PV of 0.8 but not 1.5.
            if ( seats > 0 && highest <= end + TopDropBand ) SeatPressure = pressure / seats;

            // The ranged travel is only fitted where a measured input drove the sweep.
            if ( ! HasMeasuredInput ) return;

            var travelled = new List<double> ();
            var pv = new List<double> ();
            
            foreach ( StepTestSample sample in _Rising )
            {
                // Only rising readings whose input lies between 10 and 90 inclusive are used.
                if ( double.IsNaN (sample.Sv) || sample.Sv < EvaluationFrom || sample.Sv > EvaluationTo ) continue;

                // The PV the falling sweep held at the same input is averaged with the rising one.
                var rising = sample;
                
                // The PV comes from the first downward crossing of this input on the falling
                // sweep.
                double keyed = GetValueAt (_Falling, rising.Sv, false, delegate (StepTestSample S){ return S.Sv; }, delegate (StepTestSample S){ return S.Pv; });
                if ( double.IsNaN (keyed) ) continue;

                travelled.Add (rising.Sv);
                pv.Add ((rising.Pv + keyed) / 2);
            }

            // A near-flat slope would push both ends towards infinity, so the sweep's values are
            // kept (NaN) instead.
            if ( FitLine (travelled, pv, out slope, out intercept) && Math.Abs (slope) > 1e-6 )
            {
                // These are the inputs where the averaged PV line reaches 0 and 100. Example:
                // intercept -5 and slope 1.1 give 4.5% and 95.5%.
                ZeroRangedTravel = -intercept / slope;
                FullRangedTravel = (100.0 - intercept) / slope;
            }
        }

        // Least-squares line through the points - y = slope * x + intercept - for the
        // regression fit. False where there are too few points, or none spanning any
        // range of x, to define one.
        private static bool FitLine (List<double> x, List<double> y, out double slope, out double intercept)
        {
            slope = intercept = double.NaN;

            int count = x.Count;
            // Fewer than three points leave slope and intercept NaN.
            if ( count < 3 ) return false;

            double sumX = 0, sumY = 0, sumXX = 0, sumXY = 0;
            
            for ( int i = 0; i < count; i++ )
            {
                sumX += x[i];
                sumY += y[i];
                sumXX += x[i] * x[i];
                sumXY += x[i] * y[i];
            }

            double denominator = count * sumXX - sumX * sumX;
            
            // The denominator is zero when every x is the same, for example when all points share
            // one PV.
            if ( Math.Abs (denominator) < 1e-9 ) return false;

            slope = (count * sumXY - sumX * sumY) / denominator;
            intercept = (sumY - slope * sumX) / count;
            
            return true;
        }
        
        // Time of the last reading at the top of travel before the PV first fell from it,
        // with the time the top was first reached. NaN where there are no usable readings.
        private static double GetFallStartTime (List<StepTestSample> samples, out double topReached)
        {
            topReached = double.NaN;
            
            double top = double.MinValue;
            
            foreach ( StepTestSample sample in samples )
            {
                if ( double.IsNaN (sample.Pv) || double.IsNaN (sample.Pressure) ) continue;
                top = Math.Max (top, sample.Pv);
            }
            
            // No reading had both a PV and a pressure.
            if ( top == double.MinValue ) return double.NaN;

            double start = double.NaN;
            bool atTop = false;
            
            foreach ( StepTestSample sample in samples )
            {
                if ( double.IsNaN (sample.Pv) || double.IsNaN (sample.Pressure) ) continue;

                // Any reading within 1 of the highest PV counts as being at the top. Example: a
                // top of 98.6 accepts 97.6.
                if ( sample.Pv >= top - 1 )
                {
                    // Only the first arrival at the top is reported.
                    if ( ! atTop ) topReached = sample.Time;
                    
                    atTop = true;
                    
                    start = sample.Time;
                }
                else if ( atTop )
                {
                    // The search stops at the first drop, so a later return to the top does not
                    // move the start.
                    break;
                }
            }
            
            return start;
        }

        // Extremes of PV over a sweep. NaN when the sweep recorded no usable PV.
        private static double Extreme (List<StepTestSample> samples, bool isHighest)
        {
            double value = double.NaN;
            
            foreach ( StepTestSample sample in samples )
            {
                if ( double.IsNaN (sample.Pv) ) continue;
                
                value = double.IsNaN (value) ? sample.Pv : isHighest ? Math.Max (value, sample.Pv) : Math.Min (value, sample.Pv);
            }
            
            return value;
        }

        // Linear interpolation of a signal, as a function of one key, on a sweep - the value the sweep held where the key
        // crossed the level given. NaN where it did not cross.
        private static double GetValueAt (List<StepTestSample> samples, double level, bool isUpwards, Func<StepTestSample, double> key, Func<StepTestSample, double> output)
        {
            for ( int i = 1; i < samples.Count; i++ )
            {
                double x1 = key (samples[i - 1]);
                double x2 = key (samples[i]);

                // The test is strict on the earlier reading and inclusive on the later one, so a
                // reading exactly at the level matches once and x2 never equals x1.
                if ( ! ( isUpwards ? x1 < level && x2 >= level : x1 > level && x2 <= level ) ) continue;
                if ( double.IsNaN (output (samples[i - 1])) || double.IsNaN (output (samples[i])) ) continue;

                // Example: x1 52, x2 48 and level 50 give a fraction of 0.5, the midpoint of the
                // two outputs.
                double fraction = ( level - x1 ) / ( x2 - x1 );
                
                return output (samples[i - 1]) + ( output (samples[i]) - output (samples[i - 1]) ) * fraction;
            }

            return double.NaN;
        }
    }
}
