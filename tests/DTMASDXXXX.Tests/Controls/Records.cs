using System;
using System.Collections.Generic;
using System.Linq;
using DeviceASDXXXX.Controls;

namespace DTMASDXXXX.Tests.Controls
{
    /// <summary>Recorded tests made up for the analyses, with known answers.</summary>
    internal static class Records
    {
        public static readonly DateTime Start = new DateTime(2025, 3, 6, 14, 30, 25);

        public static double V(this List<SignatureValue> values, string name) => values.Single(v => v.Name == name).Value;

        private static StepTestStep Step(double time, double from, double to, bool ramp = false) => new StepTestStep { Time = time, From = from, To = to, IsRamp = ramp };

        /// <summary>
        /// Signature sweep 0 → top at 1 %/s, held, back to 0 and seated. Out 1 = 1 + 0.01 PV ± friction
        /// (bench set 1.0 ~ 2.0 bar), 0.4 bar on the seat; the input is 5 + 0.9 PV (ranged travel 5 ~ 95 %).
        /// </summary>
        public static StepTestResult Signature(double friction, string conditions = "Input DTM", DateTime? start = null, double top = 100, Func<double, double> shape = null)
        {
            var r = new StepTestResult("Signature", start ?? Start, 10, "DEV1") { Conditions = conditions };
            r.Steps.AddRange(new[] { Step(0, double.NaN, 0), Step(5, 0, top, true), Step(5 + top, 0, top), Step(15 + top, top, 0, true), Step(15 + 2 * top, top, 0) });
            for (int t = 0; t <= 20 + 2 * top; t++)
            {
                bool falling = t > 15 + top;
                double pv = t < 5 ? 0 : t <= 5 + top ? t - 5 : falling ? Math.Max(0, top - (t - 15 - top)) : top;
                pv = shape == null ? pv : shape(pv);
                bool seated = pv == 0;
                r.Samples.Add(new StepTestSample { Time = t, Target = pv, Sv = 5 + 0.9 * pv, Pv = pv, Pressure = seated ? 0.4 : 1 + 0.01 * pv + (falling ? -friction : friction) });
            }
            return r;
        }

        /// <summary>
        /// Leak test: 0 % for 10 s, held at 50 % from 20 s (rising, Out 1 2.30 bar on average with a top-up
        /// every 10 s) and from 60 s (falling, 2.10 bar) to 90 s.
        /// </summary>
        public static StepTestResult Leak(double zeroSupply, double heldSupply, double heldOut2, double ip = 0.6, DateTime? start = null)
        {
            var r = new StepTestResult("LeakTest", start ?? Start, 30, "DEV1");
            r.Steps.AddRange(new[] { Step(0, double.NaN, 0), Step(10, 0, 50), Step(20, 50, 50), Step(50, 50, 60), Step(60, 50, 50) });
            for (int t = 0; t < 90; t++)
            {
                bool zero = t < 10, held = t >= 20 && t < 50 || t >= 60;
                r.Samples.Add(new StepTestSample
                {
                    Time = t, Target = zero ? 0 : 50, Sv = zero ? 0 : 50, Pv = zero ? 0 : 50,
                    Pressure = zero ? 0 : t < 50 ? 2.3225 - 0.005 * ((t - 20) % 10) : 2.10,
                    Supply = zero ? zeroSupply : held ? heldSupply : 1.2, Out2 = zero ? zeroSupply : held ? heldOut2 : 0.3, Ip = held ? ip : 0.9
                });
            }
            return r;
        }

        /// <summary>
        /// Ramp test lo → hi → lo at 1 %/s (hold 20 s each end), read 0.3 s late. PV = SV - 3 rising and SV - 1 + 0.01 (SV - 50)
        /// falling; I/P 2.0 + 0.01 SV rising and 1.9 + 0.01 SV falling on a 5 bar supply. The device SV is
        /// written as SV + readSvOffset (NaN: none).
        /// </summary>
        public static StepTestResult Ramp(string type, string conditions = null, double lo = 10, double hi = 90, double readSvOffset = double.NaN)
        {
            double span = hi - lo, top = 20 + span;
            var r = new StepTestResult(type, Start, 20, "DEV1") { Conditions = conditions };
            r.Steps.AddRange(new[] { Step(0, double.NaN, lo), Step(20, lo, hi, true), Step(top, lo, hi), Step(top + 20, hi, lo, true), Step(top + 20 + span, hi, lo) });
            for (int k = 0; k < 60 + 2 * span; k++)
            {
                bool falling = k > top + 20;
                double sv = k <= 20 ? lo : k < top ? lo + k - 20 : k <= top + 20 ? hi : Math.Max(lo, hi - (k - top - 20));
                r.Samples.Add(new StepTestSample { Time = k + 0.3, Target = sv, Sv = sv + readSvOffset, Pv = sv - (falling ? 1 - 0.01 * (sv - 50) : 3), Ip = (falling ? 1.9 : 2.0) + 0.01 * sv, Supply = 5 });
            }
            return r;
        }

        /// <summary>
        /// Resolution test around 50 % for the step sizes 2 … 0.1 %, 10 s holds with ±0.01 % PV noise. A step
        /// not followed leaves the PV where it was.
        /// </summary>
        public static StepTestResult Resolution(Func<double, bool> followsUp, Func<double, bool> followsReversal)
        {
            var r = new StepTestResult(ResolutionAnalysis.TestType, Start, 10, "DEV1");
            double time = 0, previous = double.NaN, pv = 50;
            foreach (double size in new[] { 2, 1, 0.5, 0.25, 0.1 })
            {
                double[] targets = { 49, 50, 50 + size, 50 + 2 * size, 50 + 3 * size, 50 + 2 * size, 50 + size, 50 };
                for (int i = 0; i < targets.Length; i++, time += 10)
                {
                    bool follows = i < 2 || i > 5 || (i < 5 ? followsUp(size) : followsReversal(size));
                    pv = follows ? targets[i] : pv;
                    r.Steps.Add(Step(time, previous, targets[i]));
                    previous = targets[i];
                    for (int t = 0; t < 10; t++)
                        r.Samples.Add(new StepTestSample { Time = time + t, Target = targets[i], Sv = targets[i], Pv = pv + (t % 2 == 0 ? 0.01 : -0.01) });
                }
            }
            return r;
        }
    }
}
