using System;
using System.Collections.Generic;
using System.Globalization;

namespace DeviceASDXXXX.Controls
{
    // Automatic check of a signature test :
    // friction / stick-slip / stroke, and comparison with the same kind of test before.
    public static class SignatureDiagnosis
    {
        // Less than this many readings : the signature and the friction are not reliable.
        const int MinReadings = 20;

        // The rising part must reach this position : otherwise the valve did not open fully.
        const double FullOpenMinPv = 98.0;

        // The falling part must end within this much of the end position : otherwise the valve did not close.
        const double ClosedMaxPv = 2.0;

        // Friction above this percentage of the bench set span : high friction
        // (packing over-tightened or stem scored, stick-slip and hunting are likely)
        const double HighFrictionPercent = 5.0;

        // Friction above this percentage of the bench set span : very high friction.
        const double VeryHighFrictionPercent = 10.0;

        // Friction below this pressure : very low friction (packing too loose, leakage at the stem).
        const double VeryLowFrictionBar = 0.010;

        // The highest and lowest friction along the travel differ by more than this share of the mean : uneven friction.
        const double UnevenFrictionRatio = 0.5;

        // The unevenness is considered only when the mean friction is at least this pressure.
        const double UnevenFrictionMinBar = 0.05;

        // The high and low friction must also differ by at least this pressure
        // (a "+50 % above the mean" test alone would flag a close pair of values
        // such as 0.03 / 0.02 bar, which is noise and not real damage)
        const double UnevenFrictionMinDifference = 0.03;

        // Jerky movement (stick-slip) : a jump of the position value between two
        // neighbouring readings of at least this percentage (checked where both
        // readings are inside the checked region)
        const double StickSlipJump = 2.0;
        // A jump is abnormal only when it also stands out among the jumps of the whole
        // signature : a smooth movement still shows several jumps, and those of the same
        // size as the typical ones are expected
        const double StickSlipStepFactor = 3.0;

        // Stick-slip is reported when several such jumps are found
        const int StickSlipMinCount = 3;

        // The region of positions checked for stick-slip
        const double StickSlipLow = 5.0;
        const double StickSlipHigh = 95.0;

        // Comparison with a test before : the friction changed by this rate
        const double FrictionChangePercent = 30.0;

        // The friction comparison is skipped when the two frictions differ by less than this pressure
        const double FrictionChangeMinBar = 0.010;

        // The bench set / seat load changed by this much
        const double PressureChangeBar = 0.10;

        // 1. Build the diagnosis from the result and the same kind of earlier results
        public static List<DiagnosisItem> Analyze(StepTestResult current,
                                                  IList<StepTestResult> compared,
                                                  ValveInformation valve)
        {
            // Without valve data the area is NaN, and CheckFriction then adds no friction force
            // item.
            double actuatorArea = valve == null ? double.NaN : valve.ActuatorAreaMm2;
            List<DiagnosisItem> items = new List<DiagnosisItem>();
            // A missing or empty result gives an empty list, without the "no abnormal point" entry
            // either.
            if (current == null || current.Samples.Count == 0) return items;

            // The current signature is analysed once and reused by every check and by each
            // comparison below.
            SignatureAnalysis analysis = new SignatureAnalysis(current);

            // The number of readings
            CheckReadings(analysis, items);

            // The stroke
            CheckStroke(analysis, items);

            // The friction and its unevenness
            CheckFriction(analysis, actuatorArea, valve, items);

            // The jerky movement
            CheckStickSlip(analysis, items);

            // The comparison with the same kind of test before
            if (compared != null)
            {
                // Each earlier result is compared on its own, so several earlier results can add
                // several sets of change items.
                foreach (StepTestResult one in compared)
                {
                    if (one == null) continue;

                    // The invariant culture keeps the date text in the messages the same whatever
                    // the user's culture is.
                    string when = one.StartTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                    SignatureAnalysis before = new SignatureAnalysis(one);

                    // A result without the return part (the valve did not move over the stroke)
                    if (!before.IsComplete)
                    {
                        // This note is not a warning, so a skipped comparison does not by itself
                        // remove the "no abnormal point" entry.
                        items.Add(new DiagnosisItem(false, "sigdiag_compare_incomplete",
                            "The compared result of {0} is not a complete signature (the valve did not move over the stroke) : it is not compared.", when));
                        continue;
                    }

                    // Another increase rate gives other friction and other readings
                    string nowRate = GetIncreaseRate(current.Conditions);
                    // The rates are compared as plain text with ordinal equality, so "0.50
                    // bar/min" and "0.5 bar/min" count as different rates.
                    string beforeRate = GetIncreaseRate(one.Conditions);
                    // The note is added only when both results carry a rate. The comparison still
                    // runs after it.
                    if (nowRate != null && beforeRate != null && nowRate != beforeRate)
                    {
                        items.Add(new DiagnosisItem(false, "sigdiag_rate_differs",
                            "The compared result of {0} was tested with another increase rate ({1} -> {2}) : the friction and the bench set depend on the rate, compare tests with the same rate.",
                            when, beforeRate, nowRate));
                    }

                    CheckChanges(analysis, before, when, items);
                }
            }

            // No specific remark
            if (!items.Exists(delegate (DiagnosisItem I) { return I.IsWarning; }))
            {
                // Inserted first so that it leads the list. Information items such as the normal
                // friction level do not prevent it.
                items.Insert(0, new DiagnosisItem(false, "sigdiag_ok", "No abnormal point was found by the automatic check."));
            }

            return items;
        }

        // 1.1 Few readings
        static void CheckReadings(SignatureAnalysis analysis, List<DiagnosisItem> items)
        {
            // A short rising curve or a short falling curve alone is enough for the warning.
            if (analysis.Rising.Count < MinReadings || analysis.Falling.Count < MinReadings)
            {
                items.Add(new DiagnosisItem(true, "sigdiag_few_readings",
                    "Few readings (rising {0} / falling {1}) : the values are less reliable. Repeat the test with a slower increase rate.",
                    analysis.Rising.Count, analysis.Falling.Count));
            }
        }

        // 1.2 The stroke : not fully open, not closing
        static void CheckStroke(SignatureAnalysis analysis, List<DiagnosisItem> items)
        {
            // The rising part
            double maxPv = Extreme(analysis.Rising, true);
            // NaN means no rising reading had a position, and then the stroke is not judged.
            if (!double.IsNaN(maxPv) && maxPv < FullOpenMinPv)
            {
                items.Add(new DiagnosisItem(true, "sigdiag_not_open",
                    "Full open was not reached (highest PV {0:0.0} %) : check the supply pressure, the actuator size and the travel stops.",
                    maxPv));
            }

            // The falling part
            double lastPv = analysis.Falling.Count == 0 ? double.NaN : analysis.Falling[analysis.Falling.Count - 1].Pv;
            // A missing end position is taken as 0 %. With an end position of 0 %, a last PV of
            // 2.5 % is flagged and 2.0 % is not.
            double closed = double.IsNaN(analysis.EndPosition) ? 0.0 : analysis.EndPosition;
            if (!double.IsNaN(lastPv) && lastPv > closed + ClosedMaxPv)
            {
                items.Add(new DiagnosisItem(true, "sigdiag_not_closed",
                    "The valve did not close at the end (last PV {0:0.0} %) : check the seat, deposits on the trim and the Shut Off setting. The seat load is not calculated.",
                    lastPv));
            }
        }

        // 1.3 Friction : the level and its unevenness
        static void CheckFriction(SignatureAnalysis analysis, double area, ValveInformation valve, List<DiagnosisItem> items)
        {
            double friction = analysis.FrictionAverage;
            // Without an average friction, the level, the unevenness and the force items are all
            // skipped.
            if (double.IsNaN(friction))
            {
                items.Add(new DiagnosisItem(true, "sigdiag_no_friction",
                    "The friction could not be calculated (the rising and falling curves do not both pass 10 ~ 90 % travel). Check the stroke of the test."));
                return;
            }

            // The friction as a share of the bench set span
            double span = Math.Abs(analysis.BenchSetAtFull - analysis.BenchSetAtZero);
            // A bench set span of 0.01 bar or less gives no ratio. Example : friction 0.060 bar
            // over a span of 1.00 bar gives 6 %, which is high friction.
            double ratio = span > 0.01 ? friction / span * 100.0 : double.NaN;

            // The level
            if (!double.IsNaN(ratio) && ratio >= VeryHighFrictionPercent)
            {
                // Very high is tested before high, so one friction gives only one level item.
                items.Add(new DiagnosisItem(true, "sigdiag_friction_very_high",
                    "Very high friction ({0:0.000} bar = {1:0.0} % of the bench set span) : check the packing (over-tightened gland, dry or aged packing), stem scoring / corrosion and the guides. Stick-slip and hunting are likely.",
                    friction, ratio).Units(new string[] { "bar", null }));
            }
            else if (!double.IsNaN(ratio) && ratio >= HighFrictionPercent)
            {
                items.Add(new DiagnosisItem(true, "sigdiag_friction_high",
                    "High friction ({0:0.000} bar = {1:0.0} % of the bench set span) : check the packing tightness and the stem condition.",
                    friction, ratio).Units(new string[] { "bar", null }));
            }
            else if (friction < VeryLowFrictionBar)
            {
                // Reached only when the ratio is below 5 % or unknown, so low friction is judged
                // by the pressure alone.
                items.Add(new DiagnosisItem(true, "sigdiag_friction_low",
                    "Very low friction ({0:0.000} bar) : check that the packing is not loose (leakage at the stem).", friction)
                    .Units(new string[] { "bar" }));
            }
            else
            {
                // This is an information item and does not count as a warning.
                items.Add(new DiagnosisItem(false, "sigdiag_friction_normal",
                    "Friction {0:0.000} bar ({1} of the bench set span) : no remark.",
                    friction, double.IsNaN(ratio) ? "-"
                        : ratio.ToString("0.0", CultureInfo.InvariantCulture) + " %").Units(new string[] { "bar", null }));
            }

            // The unevenness along the travel (local damage of the stem / plug)
            double span2 = analysis.FrictionMax - analysis.FrictionMin;
            // All three rules must hold. Example : a mean of 0.080 with a max of 0.120 and a min
            // of 0.070 gives a difference of 0.050, which is at least 0.03 and above 0.040, so it
            // is flagged. A mean below 0.05 bar is never flagged.
            if (friction >= UnevenFrictionMinBar && span2 >= UnevenFrictionMinDifference
                && span2 > friction * UnevenFrictionRatio)
            {
                items.Add(new DiagnosisItem(true, "sigdiag_friction_uneven",
                    "The friction differs along the travel ({0:0.000} bar at {1:0} %, {2:0.000} bar at {3:0} %) : local damage of the stem / plug or misalignment near {1:0} %.",
                    analysis.FrictionMax, analysis.FrictionMaxAt, analysis.FrictionMin, analysis.FrictionMinAt)
                    .Units(new string[] { "bar", null, "bar", null }));
            }

            // The friction in force from the pressure and the effective area
            if (!double.IsNaN(area) && area > 0.0 && valve != null && valve.HasEffectiveArea)
            {
                // The area is in mm², shown in cm² by dividing by 100 (45000 mm² -> 450 cm²). The
                // effective area branch takes precedence over the circle area branch.
                items.Add(new DiagnosisItem(false, "sigdiag_friction_force_area",
                    "Friction force : {0:0} N on average, {1:0} N max (friction x {2:0} cm² effective area of the actuator). Compare it with the packing friction given by the valve maker.",
                    SignatureAnalysis.GetPressureForce(friction, area), SignatureAnalysis.GetPressureForce(analysis.FrictionMax, area), area / 100.0)
                    .Units(new string[] { "N", "N", "mm2" }));
            }
            else if (!double.IsNaN(area) && area > 0.0 && valve != null)
            {
                // Without an effective area, the message states that the area is a circle from the
                // actuator diameter.
                items.Add(new DiagnosisItem(false, "sigdiag_friction_force",
                    "Friction force : {0:0} N on average, {1:0} N max (friction x {2:0} cm² = circle area of Ø {3:0} mm; a diaphragm has a smaller effective area). Compare it with the packing friction given by the valve maker.",
                    SignatureAnalysis.GetPressureForce(friction, area), SignatureAnalysis.GetPressureForce(analysis.FrictionMax, area),
                    area / 100.0, valve.ActuatorDiameter).Units(new string[] { "N", "N", "mm2", "mm" }));
            }
        }

        // 1.4 Jerky movement (stick-slip) : a jump of the position value between two neighbouring readings
        static void CheckStickSlip(SignatureAnalysis analysis, List<DiagnosisItem> items)
        {
            // steps and placed are parallel lists : the same index gives the size of a jump and
            // its position.
            List<double> steps = new List<double>();
            List<double> placed = new List<double>();
            foreach (List<StepTestSample> curve in new List<StepTestSample>[] { analysis.Rising, analysis.Falling })
            {
                for (int i = 1; i < curve.Count; i++)
                {
                    double before = curve[i - 1].Pv;
                    double now = curve[i].Pv;
                    if (double.IsNaN(before) || double.IsNaN(now)) continue;
                    // Both readings of a pair must lie within 5 ~ 95 %. A pair that crosses either
                    // limit is left out.
                    if (Math.Min(before, now) < StickSlipLow || Math.Max(before, now) > StickSlipHigh) continue;

                    // The rising and the falling jumps are pooled into one set.
                    steps.Add(Math.Abs(now - before));
                    // A jump is placed at the middle of its two readings.
                    placed.Add((now + before) / 2.0);
                }
            }

            // The size that is normal for this movement : the middle of all jumps
            if (steps.Count == 0) return;
            // Sorting a copy keeps steps aligned with placed.
            List<double> sorted = new List<double>(steps);
            sorted.Sort();
            // With an even count this takes the upper middle value. Example : 0.5, 0.6, 0.8, 1.0
            // gives 0.8.
            double typical = sorted[sorted.Count / 2];
            // A typical jump of 0.8 gives a limit of 2.4 %. A typical jump of 0.5 gives 1.5, so
            // the 2.0 % floor applies.
            double limit = Math.Max(StickSlipJump, StickSlipStepFactor * typical);

            int count = 0;
            double largest = 0.0;
            double largestAt = double.NaN;
            for (int i = 0; i < steps.Count; i++)
            {
                double step = steps[i];
                // A jump equal to the limit does not count.
                if (step > limit)
                {
                    count++;
                    // With equal largest jumps, the first one found keeps the position.
                    if (step > largest) { largest = step; largestAt = placed[i]; }
                }
            }

            // Fewer jumps add no item at all, not even an information item.
            if (count >= StickSlipMinCount)
            {
                items.Add(new DiagnosisItem(true, "sigdiag_stick_slip",
                    "Jerky movement (stick-slip) : {0} jumps of more than {1:0.0} % between readings, largest {2:0.0} % near {3:0} % : check the packing friction and the stem.",
                    count, limit, largest, largestAt));
            }
        }

        // 1.5 Differences against a test before
        static void CheckChanges(SignatureAnalysis now, SignatureAnalysis before, string date, List<DiagnosisItem> items)
        {
            // The friction
            if (!double.IsNaN(now.FrictionAverage) && !double.IsNaN(before.FrictionAverage)
                && before.FrictionAverage > 0.0
                && Math.Abs(now.FrictionAverage - before.FrictionAverage) >= FrictionChangeMinBar)
            {
                // Example : 0.040 -> 0.055 bar is a difference of 0.015 and a rate of +37.5 %, so
                // friction increased. 0.020 -> 0.028 bar is +40 % but is skipped, because the
                // difference of 0.008 bar is below the minimum.
                double rate = (now.FrictionAverage - before.FrictionAverage) / before.FrictionAverage * 100.0;
                if (rate >= FrictionChangePercent)
                {
                    items.Add(new DiagnosisItem(true, "sigdiag_friction_increased",
                        "Friction increased by {0:0} % since {1} ({2:0.000} -> {3:0.000} bar) : tightened or aged packing, deposits on the stem.",
                        rate, date, before.FrictionAverage, now.FrictionAverage).Units(new string[] { null, null, "bar", "bar" }));
                }
                else if (rate <= -FrictionChangePercent)
                {
                    // The rate is negated so the decrease is shown as a positive percentage.
                    items.Add(new DiagnosisItem(true, "sigdiag_friction_decreased",
                        "Friction decreased by {0:0} % since {1} ({2:0.000} -> {3:0.000} bar) : check that the packing has not loosened (leakage at the stem).",
                        -rate, date, before.FrictionAverage, now.FrictionAverage).Units(new string[] { null, null, "bar", "bar" }));
                }
            }

            // The bench set range (the actuator spring range)
            if (IsChanged(now.BenchSetAtZero, before.BenchSetAtZero) || IsChanged(now.BenchSetAtFull, before.BenchSetAtFull))
            {
                // A change at either end of the range gives one single item.
                items.Add(new DiagnosisItem(true, "sigdiag_spring_changed",
                    "The bench set (spring range) changed since {0} ({1:0.00} ~ {2:0.00} -> {3:0.00} ~ {4:0.00} bar) : check the spring (fatigue / break), the diaphragm (air leakage) and the bench setting.",
                    date, before.BenchSetAtZero, before.BenchSetAtFull, now.BenchSetAtZero, now.BenchSetAtFull)
                    .Units(new string[] { null, "bar", "bar", "bar", "bar" }));
            }

            // The seat load pressure
            double loadNow = now.GetSeatLoadPressure();
            double loadBefore = before.GetSeatLoadPressure();
            // A seat load that is missing in either result gives no item (IsChanged rejects NaN).
            if (IsChanged(loadNow, loadBefore))
            {
                items.Add(new DiagnosisItem(true, "sigdiag_seatload_changed",
                    "The seat load changed since {0} ({1:0.00} -> {2:0.00} bar) : check the seat / trim wear, the plug at the seat and the travel calibration.",
                    date, loadBefore, loadNow).Units(new string[] { null, "bar", "bar" }));
            }
        }

        // The increase rate stored in the Conditions ("Increase rate 0.50 bar/min")
        static string GetIncreaseRate(string conditions)
        {
            // No conditions text gives null, and the rate comparison is then skipped.
            if (string.IsNullOrEmpty(conditions)) return null;
            // Entries are separated by ';'. The first entry with the prefix wins, whatever its
            // letter case, and the rest is returned with its unit ("0.50 bar/min").
            string[] parts = conditions.Split(';');
            foreach (string one in parts)
            {
                string text = one.Trim();
                if (text.StartsWith("Increase rate ", StringComparison.OrdinalIgnoreCase))
                    return text.Substring("Increase rate ".Length).Trim();
            }
            return null;
        }

        // A pressure changed enough (the readings differ by at least PressureChangeBar)
        static bool IsChanged(double now, double before)
        {
            // The limit is inclusive : a difference of exactly 0.10 bar counts as changed.
            return !double.IsNaN(now) && !double.IsNaN(before)
                && Math.Abs(now - before) >= PressureChangeBar;
        }

        // The highest (isHighest is true) or the lowest position variable of the readings
        static double Extreme(List<StepTestSample> samples, bool isHighest)
        {
            // NaN is returned when the list is empty or no reading has a position.
            double value = double.NaN;
            foreach (StepTestSample one in samples)
            {
                if (double.IsNaN(one.Pv)) continue;
                value = double.IsNaN(value)
                    ? one.Pv
                    : (isHighest ? Math.Max(value, one.Pv) : Math.Min(value, one.Pv));
            }
            return value;
        }
    }
}
