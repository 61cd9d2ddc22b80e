using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DeviceASDXXXX.Controls
{
	// The valve is moved in fixed steps, for each step size : approach from below, 3 steps up, a reversal
	// step down, then 2 more steps down. A step is followed when the settled PV (mean of the second half of
	// the hold) is within half a step plus a small PV tolerance of the target. Resolution = the smallest step
	// size of which all the 3 steps up were followed, dead band = the smallest step size of which the
	// reversal step was followed. Steps smaller than the Dead Zone of the device are not corrected by the
	// positioner.
	public class ResolutionAnalysis
	{
		public const string TestType = "ResolutionDeadband";

		/// <summary>
		/// Holds of one size in order: i and i+1 approach, with i+1 the start of the steps. i+2 to
		/// i+4 are the steps up and i+5 is the reversal. i+6 and i+7 only add to the noise.
		/// </summary>
		public const int HoldsPerSize = 8;
		/// <summary>
		/// Error rows in GetValues are shown for these sizes only. Other sizes in the data still
		/// count for resolution and dead band.
		/// </summary>
		public static readonly double[] StepSizes = new double[] {0.1, 0.25, 0.5, 1.0, 2.0};

		// the approach starts this far below the center (%)
		public const double ApproachDistance = 1.0;
		// the PV error allowed beyond half of the step for the step to be called followed (%)
		public const double PvTolerance = 0.04;

		public const string Note =
			"Each step size : approach from below (center - approach distance -> center), 3 steps up, 1 step down (reversal), 2 more steps down. " +
			"Error = settled PV (mean of the second half of the hold) - target. A step is followed when |error| <= step / 2 + "
			+ "0.04" + " % (0.1 % step : 0.09 %, 0.25 % : 0.165 %, 0.5 % : 0.29 %, 1 % : 0.54 %, 2 % : 1.04 %). " +
			"Resolution = smallest step size whose 3 steps up were all followed, dead band = smallest step size whose reversal step was followed " +
			"(shown as largest size not followed ~ smallest size followed; \"-\" at the left = followed at every size). " +
			"Steps smaller than the Dead Zone of the device are not corrected by the positioner. PV resolution of the device about 0.1 %.";

		public ResolutionAnalysis(StepTestResult result)
		{
			Sizes = new List<SizeResult>();
			if (result == null) {
				return;
			}
			// Ramp steps are left out so the hold indices below count holds only.
			List<StepTestStep> steps = result.Steps.FindAll(S => !S.IsRamp);
			// PV of each hold (mean of the second half) and its spread, keps in the step order
			List<double> pv     = new List<double>();
			List<double> spread = new List<double>();
			for (int i = 0; i < steps.Count; i++) {
				StepTestStep  step = steps[i];
				// The last hold has no following step, so its end becomes the time of its last
				// sample. Without samples the end stays at MaxValue and the hold gets NaN.
				double        end  = i + 1 < steps.Count ? steps[i + 1].Time : double.MaxValue;
				List<StepTestSample> samples = result.Samples.FindAll(S => S.Time >= step.Time && S.Time < end);
				if (end == double.MaxValue && samples.Count > 0) {
					end = samples[samples.Count - 1].Time;
				}
				// Example: a hold from 10 s to 20 s is settled from 15 s on.
				double half = step.Time + (end - step.Time) / 2.0;
				List<StepTestSample> settled = samples.FindAll(S => S.Time >= half && !double.IsNaN(S.Pv));
				pv.Add(Mean(settled));
				spread.Add(Spread(settled));
			}
			// the steps, HoldsPerSize in a row per size : approach, 3 up, 1 down (reversal), 2 more down
			for (int i = 0; i + HoldsPerSize <= steps.Count; i += HoldsPerSize) {
				// Rounded to 3 decimals so a size like 0.25000000001 still matches StepSizes. A
				// non-positive size means the block does not go up, and it is skipped.
				double size = Math.Round(steps[i + 2].To - steps[i + 1].To, 3);
				if (size <= 0) {
					continue;
				}
				SizeResult result1 = new SizeResult {Size = size};
				for (int j = 2; j <= 5; j++) {
					double error = pv[i + j] - steps[i + j].To;
					if (j == 5) {
						result1.ReversalError = error;
					} else {
						result1.UpErrors.Add(error);
					}
				}
				for (int j = i; j < i + HoldsPerSize; j++) {
					if (double.IsNaN(spread[j])) {
						continue;
					}
					// The approach holds count too.
					result1.Noise = double.IsNaN(result1.Noise) ? spread[j] : Math.Max(result1.Noise, spread[j]);
				}
				Sizes.Add(result1);
			}
			// GetLimit walks from the largest size, so this ascending order is required.
			Sizes.Sort(delegate(SizeResult A, SizeResult B) { return A.Size.CompareTo(B.Size); });
		}

		public List<SizeResult> Sizes { get; private set; }

		// not followed and followed step size of the resolution : the smallest size of which all the 3 steps up
		// were followed (not followed ~ followed). A "not followed" shown by "-" means every tested size was
		// followed
		public void GetResolution(out double notResponded, out double responded)
		{
			GetLimit(S => S.SameDirectionResponded, out notResponded, out responded);
		}

		// the largest tested size whose reversal step was not followed and the smallest one that was (in %)
		public void GetDeadBand(out double notResponded, out double responded)
		{
			GetLimit(S => S.ReversalResponded, out notResponded, out responded);
		}

		public List<SignatureValue> GetValues()
		{
			double resNot, resFollowed, deadNot, deadFollowed;
			GetResolution(out resNot, out resFollowed);
			GetDeadBand(out deadNot, out deadFollowed);
			// These names must start with the KeyRows strings for this test type, or the rows
			// vanish when ShowDetail is off.
			List<SignatureValue> values = new List<SignatureValue> {
				new SignatureValue("Resolution, not followed ~ followed (%)", resNot, resFollowed, true),
				new SignatureValue("Dead band, not followed ~ followed (%)", deadNot, deadFollowed, true)
			};
			double noiseMax = double.NaN;
			foreach (double size in StepSizes) {
				SizeResult r = Sizes.Find(S => Math.Abs(S.Size - size) < 0.001);
				// Invariant culture keeps the decimal point: 0.25 gives "0.25 %" and 1.0 gives
				// "1.0 %".
				string label = size.ToString("0.0#", CultureInfo.InvariantCulture) + " %";
				values.Add(new SignatureValue(label + " steps up - largest error to target (%)", r == null ? double.NaN : r.LargestUpError));
				values.Add(new SignatureValue(label + " reversal step - error to target (%)", r == null ? double.NaN : r.ReversalError));
				if (r != null && !double.IsNaN(r.Noise)) {
					noiseMax = double.IsNaN(noiseMax) ? r.Noise : Math.Max(noiseMax, r.Noise);
				}
			}
			// PV noise : the largest spread of the PV over a hold
			values.Add(new SignatureValue("PV noise in a hold, max - min (%)", noiseMax));
			return values;
		}

		// respondedSize : the smallest size of the run of followed sizes counted from the largest size,
		// notRespondedSize : the first size below that run that was not followed (all the tested sizes are
		// followed : the not followed size is NaN, shown as "-")
		private void GetLimit(Predicate<SizeResult> responded, out double notRespondedSize, out double respondedSize)
		{
			// Example: 2, 1 and 0.5 followed, 0.25 not followed, 0.1 followed. This gives 0.5
			// followed and 0.25 not followed, and 0.1 is never looked at. If the largest size
			// fails, the followed size is NaN.
			notRespondedSize = double.NaN;
			respondedSize = double.NaN;
			for (int i = Sizes.Count - 1; i >= 0; i--) {
				if (responded(Sizes[i])) {
					respondedSize = Sizes[i].Size;
				} else {
					notRespondedSize = Sizes[i].Size;
					break;
				}
			}
		}

		private static double Mean(List<StepTestSample> readings)
		{
			List<double> values = new List<double>();
			foreach (StepTestSample reading in readings) {
				values.Add(reading.Pv);
			}
			return Mean(values);
		}

		private static double Mean(List<double> values)
		{
			double sum = 0;
			int count = 0;
			foreach (double v in values) {
				if (double.IsNaN(v)) {
					continue;
				}
				sum += v;
				count++;
			}
			return count == 0 ? double.NaN : sum / count;
		}

		private static double Spread(List<StepTestSample> readings)
		{
			if (readings.Count == 0) {
				return double.NaN;
			}
			// The only caller passes the settled readings, which have no NaN PV.
			double min = double.MaxValue;
			double max = double.MinValue;
			foreach (StepTestSample reading in readings) {
				min = Math.Min(min, reading.Pv);
				max = Math.Max(max, reading.Pv);
			}
			return max - min;
		}

		public class SizeResult
		{
			public SizeResult()
			{
				UpErrors = new List<double>();
				ReversalError = double.NaN;
				Noise = double.NaN;
			}
			// the step size (%)
			public double Size { get; set; }
			// error to the target (%) of the steps 3 up from below
			public List<double> UpErrors { get; private set; }
			// error to the target (%) of the reversal step down
			public double ReversalError { get; set; }
			// PV noise (%) : the largest spread of the PV within a hold of the size
			public double Noise { get; set; }
			// the step followed band of the size : half of the step plus the PV tolerance
			public double Limit { get { return Size / 2.0 + ResolutionAnalysis.PvTolerance; } }
			// every step up from below was followed
			public bool SameDirectionResponded
			{
				// An empty list counts as not followed, and a NaN error in any step up fails the
				// size.
				get { return UpErrors.Count > 0 && UpErrors.TrueForAll(delegate(double E) { return IsFollowed(E); }); }
			}

			public bool ReversalResponded { get { return IsFollowed(ReversalError); } }
			// the error of the steps up with the largest magnitude
			public double LargestUpError
			{
				get
				{
					double error = double.NaN;
					foreach (double e in UpErrors) {
						if (double.IsNaN(e)) {
							continue;
						}
						// NaN is skipped so one hold without a settled PV does not hide the
						// others; the sign is kept.
						if (double.IsNaN(error) || Math.Abs(e) > Math.Abs(error)) {
							error = e;
						}
					}
					return error;
				}
			}

			private bool IsFollowed(double error)
			{
				// Example: a 0.25 % step allows 0.125 + 0.04 = 0.165 %. The margin keeps an error
				// equal to the limit followed despite rounding.
				return !double.IsNaN(error) && Math.Abs(error) <= Limit + 0.000000001;
			}
		}
	}
}
