using System.Collections.Generic;
using System.Globalization;

namespace DeviceASDXXXX.Controls
{
    // Interprets the air supply leak test :
    // the air supply drop while the position is held, against a test made before.
    public static class LeakDiagnosis
    {
        // The overall result
        public enum LeakLevel
        {
            /// <summary>
            /// Unknown stays the result when there are no readings or the supply drop is missing.
            /// </summary>
            Unknown,
            NoLeak,         // no leak : no air flows to keep the position
            SmallLeak,      // a small leak to be watched against the same test before
            Leak            // a leak : the positioner keeps feeding air into the actuator
        }

        // Provisional limits :
        //   the supply drop while the position is held :
        //     0.00 ~ 0.02 bar : no leak
        //     0.03 ~ 0.10 bar : small leak suspected (check in several days)
        //     above 0.10 bar  : leak (compared with the test before)
        //   The arrangement (compressor, regulator, supply line) sets the drop at 0 % position, so a drop is checked relatively, not only by the size.
        const double NoLeakMaxDrop = 0.025;
        /// <summary>
        /// A drop above 0.025 and up to 0.100 bar is a small leak. A drop of exactly 0.100 bar is
        /// still small, because the leak test is strictly greater.
        /// </summary>
        const double LeakMinDrop = 0.100;

        // The output 2 as a share of the supply at 0 % from which output 2 is judged while the position is held
        const double Out2SupplyAtZero = 90.0;

        // While the position is held, output 2 below this share of the supply means the relay is still feeding output 1 like while moving = relay leaking
        const double Out2VentedRatio = 50.0;

        // I/P rise against the test before : the relay opens more to feed air
        const double IpRise = 0.050;

        // 1. Build the diagnosis from the result and a test before
        public static List<DiagnosisItem> Analyze(StepTestResult current, StepTestResult baseline,
                                                  out LeakLevel level)
        {
            List<DiagnosisItem> items = new List<DiagnosisItem>();
            // The out parameter is set before the early returns below.
            level = LeakLevel.Unknown;
            if (current == null || current.Samples.Count == 0) return items;

            LeakAnalysis now = new LeakAnalysis(current);

            // 1.1 The supply pressure drop (the main criterion)
            double drop = now.SupplyDrop;
            if (double.IsNaN(drop))
            {
                items.Add(new DiagnosisItem(true, "leakdiag_no_supply",
                    "The supply pressure at 0 % or while the position is held is missing : the leak cannot be judged."));
                // This returns without an overall result item, so level stays Unknown.
                return items;
            }

            // The readings are gathered apart so the overall result, which the later checks can
            // still raise, is placed first.
            List<DiagnosisItem> reading = new List<DiagnosisItem>();
            bool isLeak = drop > LeakMinDrop;
            bool isSmall = !isLeak && drop > NoLeakMaxDrop;
            if (isLeak)
            {
                reading.Add(new DiagnosisItem(true, "leakdiag_supply_leak",
                    "Supply drop {0:0.00} bar (0 % {1:0.00} -> held {2:0.00} bar), more than {3:0.00} bar : the positioner keeps feeding much air to hold the position.",
                    drop, now.ZeroSupply, now.HoldSupply, LeakMinDrop).Units(new string[] { "bar", "bar", "bar", "bar" }));
            }
            else if (isSmall)
            {
                // 0.025 + 0.005 prints as 0.03, matching the "0.03 ~ 0.10" band in the 0.00
                // format.
                reading.Add(new DiagnosisItem(true, "leakdiag_supply_small",
                    "Supply drop {0:0.00} bar (0 % {1:0.00} -> held {2:0.00} bar), {3:0.00} ~ {4:0.00} bar : the positioner keeps feeding air to hold the position.",
                    drop, now.ZeroSupply, now.HoldSupply, NoLeakMaxDrop + 0.005, LeakMinDrop).Units(new string[] { "bar", "bar", "bar", "bar", "bar" }));
            }
            else
            {
                reading.Add(new DiagnosisItem(false, "leakdiag_supply_ok",
                    "Supply drop {0:0.00} bar (0 % {1:0.00} -> held {2:0.00} bar), up to {3:0.00} bar : no air flow to hold the position.",
                    drop, now.ZeroSupply, now.HoldSupply, 0.02).Units(new string[] { "bar", "bar", "bar", "bar" }));
            }

            // 1.2 The relay output while the position is held
            double outZero = now.ZeroOut2Ratio;
            double outHold = now.HoldOut2Ratio;
            // Output 2 is judged only when it was at least 90 % of the supply at 0 %. Otherwise
            // there is no output 2 item.
            if (!double.IsNaN(outZero) && !double.IsNaN(outHold) && outZero >= Out2SupplyAtZero)
            {
                if (outHold < Out2VentedRatio)
                {
                    // A vented output 2 makes the result a leak whatever the supply drop is.
                    isLeak = true;
                    reading.Add(new DiagnosisItem(true, "leakdiag_out2_vented",
                        "Output 2 stayed at {0:0} % of the supply while the position was held (normally the supply pressure) : the relay feeds output 1 as strongly as when the valve moves.",
                        outHold));
                }
                else
                {
                    reading.Add(new DiagnosisItem(false, "leakdiag_out2_ok",
                        "Output 2 {0:0} % of the supply while the position was held : the relay is not feeding output 1 strongly.",
                        outHold));
                }
            }

            // 1.3 Against the test before at the same position : the I/P current
            if (baseline != null && baseline.Samples.Count > 0 && baseline.StartTime != current.StartTime)
            {
                // A baseline with the same start time as the current result is not compared with
                // it.
                LeakAnalysis before = new LeakAnalysis(baseline);
                double ipNow = now.HoldIp;
                double ipBefore = before.HoldIp;
                string beforeDate = baseline.StartTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                // The positions must be equal exactly, not within a tolerance.
                if (!double.IsNaN(ipNow) && !double.IsNaN(ipBefore)
                    && now.Position == before.Position)
                {
                    // Example : 0.60 -> 0.66 bar is a rise of 0.06, which is at least 0.05, so it
                    // is flagged.
                    if (ipNow - ipBefore >= IpRise)
                    {
                        // An I/P rise lifts "no leak" to "small leak" but never changes a leak.
                        isSmall |= !isLeak;
                        reading.Add(new DiagnosisItem(true, "leakdiag_ip_high",
                            "I/P {0:0.00} bar is {1:+0.00} bar higher than the baseline of {2} : the relay is opened more to feed air.",
                            ipNow, ipNow - ipBefore, beforeDate).Units(new string[] { "bar", "bar", null }));
                    }
                    else
                    {
                        // The three-part format shows the sign for a rise and for a fall, and no
                        // sign for zero.
                        reading.Add(new DiagnosisItem(false, "leakdiag_ip_ok",
                            "I/P {0:0.00} bar, {1:+0.00;-0.00;0.00} bar against the baseline of {2}.",
                            ipNow, ipNow - ipBefore, beforeDate).Units(new string[] { "bar", "bar", null }));
                    }
                }
            }

            // 1.4 The overall result
            level = isLeak ? LeakLevel.Leak : isSmall ? LeakLevel.SmallLeak : LeakLevel.NoLeak;
            // Leak takes precedence over small leak, and small leak over no leak.
            if (level == LeakLevel.Leak)
            {
                items.Add(new DiagnosisItem(true, "leakdiag_result_leak",
                    "Result : LEAK. Check the fittings and the tubing of output 1 and the actuator (diaphragm / piston seals) with leak spray."));
            }
            else if (level == LeakLevel.SmallLeak)
            {
                items.Add(new DiagnosisItem(true, "leakdiag_result_small",
                    "Result : SMALL LEAK SUSPECTED. Check the fittings and the tubing of output 1 and the actuator with leak spray, repeat the test."));
            }
            else
            {
                items.Add(new DiagnosisItem(false, "leakdiag_result_ok",
                    "Result : NO LEAK found."));
            }
            items.AddRange(reading);

            // This text is fixed : it repeats the limits above and does not follow the constants
            // if they change.
            items.Add(new DiagnosisItem(false, "leakdiag_limits",
                "Limits (provisional, test bench 2026-10-26) : supply drop up to 0.02 bar no leak, 0.03 ~ 0.10 bar small leak suspected, more than 0.10 bar or output 2 below 50 % of the supply leak, I/P +0.05 bar against the baseline supports a leak. The supply drop depends on the regulator and the supply line : compare with the baseline."));

            return items;
        }
    }
}
