using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceASDXXXX.Controls
{
	// The valve is moved slowly up and down while the I/P pressure (pilot pressure of the relay) is recorded.
	// The input is the commanded SV at the reading time, evaluated over the range of the dynamic error band
	// analysis. The signature is the I/P pressure over the input, separately for the increasing (rising) and
	// the decreasing (falling) movement : rising - falling at the same input (relay dead band), the change
	// over the range by a line fitted through the samples, the noise around that line, and the average I/P
	// pressure in % of the supply pressure (a flow type relay keeps nearly the same I/P).
	public class DriveSignalAnalysis
	{
		public const string TestType = "DriveSignal";

		public const string Note =
			"I/P pressure (pilot pressure of the relay) over the input while the valve moves slowly up and down. " +
			"Input = commanded SV at the reading time - 0.3 s, evaluated from the start + 5 % to the end - 5 % of the ramp. " +
			"Rising - falling = difference at the same input (relay dead band, I/P hysteresis). " +
			"Change over the range = slope of the I/P line (a flow type relay keeps nearly the same I/P). " +
			"Noise = standard deviation from that line (hunting). " +
			"Fisher ValveLink shows the drive current of the I/P coil in % instead of the pressure : the values cannot be compared directly.";

		/// <summary>
		/// Without a ramp step every value stays NaN and both sample lists stay empty, so
		/// IsComplete is false.
		/// </summary>
		public DriveSignalAnalysis(StepTestResult result)
		{
			Rising = new List<StepTestSample>();
			Falling = new List<StepTestSample>();
			// NaN means "not measured" throughout. Calculate sets only what it can work out, and
			// the min and max passes seed from NaN.
			Start = End = RangeFrom = RangeTo = RisingMin = RisingMax = FallingMin = FallingMax = double.NaN;
			RisingAverage = FallingAverage = DifferenceAverage = DifferenceMax = double.NaN;
			ChangeRising = ChangeFalling = Noise = SupplyMin = SupplyAverage = IpPerSupply = double.NaN;

			if (result == null || !result.Steps.Exists(S => S.IsRamp)) {
				return;
			}

			DebAnalysis  d = new DebAnalysis(result);
			Start     = d.Start;
			End       = d.End;
			RangeFrom = d.RangeFrom;
			RangeTo   = d.RangeTo;
			// Samples without an I/P reading are dropped here once, so Average, FitChange,
			// Interpolate and the I/P sum in Calculate can add Ip without checking it.
			Rising    = d.Rising.FindAll(S => !double.IsNaN(S.Ip));
			Falling   = d.Falling.FindAll(S => !double.IsNaN(S.Ip));
			Calculate();
		}

		// samples of the movement with the increasing (rising) and the decreasing (falling) input, out of the
		// capture time
		public List<StepTestSample> Rising { get; private set; }
		public List<StepTestSample> Falling { get; private set; }

		public double Start { get; private set; }
		public double End { get; private set; }
		public double RangeFrom { get; private set; }
		public double RangeTo { get; private set; }

		public double RisingAverage { get; private set; }
		public double FallingAverage { get; private set; }
		public double RisingMin { get; private set; }
		public double RisingMax { get; private set; }
		public double FallingMin { get; private set; }
		public double FallingMax { get; private set; }
		// the relay dead band (hysteresis of the relay) : I/P pressure rising - falling at the same input
		public double DifferenceAverage { get; private set; }
		public double DifferenceMax { get; private set; }
		// I/P pressure difference between the two ends of the evaluated input range, by a line fitted through
		// the samples (the noise of a single sample does not change the result)
		public double ChangeRising { get; private set; }
		public double ChangeFalling { get; private set; }
		// standard deviation of the I/P pressure around the fitted line (noise, hunting)
		public double Noise { get; private set; }
		// average I/P pressure in % of the supply pressure (flow type relay keeps nearly the same I/P)
		public double IpPerSupply { get; private set; }
		public double SupplyAverage { get; private set; }
		public double SupplyMin { get; private set; }

		/// <summary>
		/// Only the rising - falling average decides. It is NaN when no grid input is covered by
		/// both movements.
		/// </summary>
		public bool IsComplete { get { return !double.IsNaN(DifferenceAverage); } }

		public List<SignatureValue> GetValues()
		{
			return new List<SignatureValue> {
				new SignatureValue("I/P average, rising (bar)", RisingAverage),
				new SignatureValue("I/P average, falling (bar)", FallingAverage),
				new SignatureValue("I/P lowest ~ highest, rising (bar)", RisingMin, RisingMax, true),
				new SignatureValue("I/P lowest ~ highest, falling (bar)", FallingMin, FallingMax, true),
				new SignatureValue("I/P rising - falling, average (bar)", DifferenceAverage),
				new SignatureValue("I/P rising - falling, largest (bar)", DifferenceMax),
				new SignatureValue("I/P change over the range, rising (bar)", ChangeRising),
				new SignatureValue("I/P change over the range, falling (bar)", ChangeFalling),
				new SignatureValue("I/P noise, std. deviation (bar)", Noise, double.NaN, false, "0.000"),
				new SignatureValue("I/P average / supply (%)", IpPerSupply, double.NaN, false, "0"),
				new SignatureValue("Supply average (bar)", SupplyAverage),
				new SignatureValue("Supply min (bar)", SupplyMin),
				new SignatureValue("Evaluated input range (%)", RangeFrom, RangeTo, true, "0")
			};
		}

		/// <summary>
		/// Example: a range of 5.3 to 94.7 % is compared at 6, 7, ... 94 %, which is 89 inputs.
		/// </summary>
		private const double GridStep = 1.0;	// % of the input for the rising - falling comparison

		private bool InRange(StepTestSample sample)
		{
			return sample.Sv >= RangeFrom && sample.Sv <= RangeTo;
		}

		/// <summary>
		/// Every value comes from the in-range samples only. Without a range everything stays NaN.
		/// </summary>
		private void Calculate()
		{
			if (double.IsNaN(RangeFrom) || double.IsNaN(RangeTo)) {
				return;
			}
			List<StepTestSample> rising  = Rising.FindAll(InRange);
			List<StepTestSample> falling = Falling.FindAll(InRange);
			double min, max;
			RisingAverage  = Average(rising, out min, out max);
			RisingMin = min;
			RisingMax = max;
			FallingAverage = Average(falling, out min, out max);
			FallingMin = min;
			FallingMax = max;
			// the relay dead band : rising - falling at the same ramp input, by the grid
			double sum = 0, sumSquares = 0;
			int count = 0, countSquares = 0;
			// Both fits add to the same sums, so Noise is one deviation pooled over both
			// movements. Each fit adds 3 or more deviations or none, so Noise is NaN only when
			// neither movement could be fitted.
			ChangeRising  = FitChange(rising, ref sumSquares, ref countSquares);
			ChangeFalling = FitChange(falling, ref sumSquares, ref countSquares);
			Noise = countSquares < 3 ? double.NaN : Math.Sqrt(sumSquares / countSquares);
			// Starts at the first grid input at or above RangeFrom. The small margin keeps RangeTo
			// when it lies on the grid, despite rounding in the repeated addition.
			for (double input = Math.Ceiling(RangeFrom / GridStep) * GridStep; input <= RangeTo + 0.000000001; input += GridStep) {
				double r = Interpolate(rising, input);
				double f = Interpolate(falling, input);
				if (double.IsNaN(r) || double.IsNaN(f)) {
					continue;
				}
				double difference = r - f;
				sum += difference;
				count++;
				// Keeps the sign of the largest magnitude: differences of 0.02 and -0.05 bar give
				// -0.05.
				if (double.IsNaN(DifferenceMax) || Math.Abs(difference) > Math.Abs(DifferenceMax)) {
					DifferenceMax = difference;
				}
			}
			DifferenceAverage = count == 0 ? double.NaN : sum / count;
			// supply pressure, and the I/P share of it
			List<StepTestSample> all = new List<StepTestSample>(rising);
			all.AddRange(falling);
			double supplySum = 0;
			int supplyCount = 0;
			double ipSum = 0;
			int ipCount = 0;
			foreach (StepTestSample sample in all) {
				if (!double.IsNaN(sample.Supply)) {
					supplySum += sample.Supply;
					supplyCount++;
					// SupplyMin is NaN from the constructor, so the first reading seeds it.
					SupplyMin = double.IsNaN(SupplyMin) ? sample.Supply : Math.Min(SupplyMin, sample.Supply);
				}
				ipSum += sample.Ip;
				ipCount++;
			}
			SupplyAverage = supplyCount == 0 ? double.NaN : supplySum / supplyCount;
			// A supply at or below zero gives NaN instead of dividing by it. Example: an I/P
			// average of 2.1 bar on a 5.6 bar supply gives 37.5 %.
			IpPerSupply = ipCount == 0 || double.IsNaN(SupplyAverage) || SupplyAverage <= 0 ? double.NaN : (ipSum / ipCount) / SupplyAverage * 100.0;
		}

		// average I/P pressure in the movement, and the range of the I/P pressure
		private static double Average(List<StepTestSample> samples, out double min, out double max)
		{
			// An empty movement gives NaN for the average, min and max alike.
			min = max = double.NaN;
			if (samples.Count == 0) {
				return double.NaN;
			}
			double sum = 0;
			foreach (StepTestSample sample in samples) {
				sum += sample.Ip;
				min = double.IsNaN(min) ? sample.Ip : Math.Min(min, sample.Ip);
				max = double.IsNaN(max) ? sample.Ip : Math.Max(max, sample.Ip);
			}
			return sum / samples.Count;
		}

		// I/P pressure difference between the two ends of the evaluated range, by a least squares line of the
		// I/P pressure on the input : the noise does not change the result like it would do with the first
		// and last sample. The sum of squared deviations from that line is added to the given ones (count too)
		// so one overall standard deviation can be calculated over both movements
		private double FitChange(List<StepTestSample> samples, ref double sumSquares, ref int count)
		{
			// Fewer than 3 samples, or all samples at the same input (denominator near zero), give
			// NaN and add nothing to the noise sums.
			int n = samples.Count;
			if (n < 3) {
				return double.NaN;
			}
			double sumX = 0, sumY = 0, sumXX = 0, sumXY = 0;
			foreach (StepTestSample sample in samples) {
				sumX += sample.Sv;
				sumY += sample.Ip;
				sumXX += sample.Sv * sample.Sv;
				sumXY += sample.Sv * sample.Ip;
			}
			double denominator = n * sumXX - sumX * sumX;
			if (Math.Abs(denominator) < 0.000000001) {
				return double.NaN;
			}
			double slope = (n * sumXY - sumX * sumY) / denominator;
			double intercept = (sumY - slope * sumX) / n;
			foreach (StepTestSample sample in samples) {
				double fit = sample.Ip - (slope * sample.Sv + intercept);
				sumSquares += fit * fit;
				count++;
			}
			// The slope is in bar per % of input, so it is scaled to the evaluated width: 0.01
			// bar/% over 5 to 95 % gives 0.9 bar.
			return slope * (RangeTo - RangeFrom);
		}

		// linear interpolation of the I/P pressure between the two samples framing the input (their average
		// when both are at the same input), NaN when the input is out of the framed range
		private static double Interpolate(List<StepTestSample> samples, double input)
		{
			// Pairs are walked in list order, so when the movement passes an input more than once
			// the first framing pair decides.
			for (int i = 1; i < samples.Count; i++) {
				StepTestSample previous = samples[i - 1];
				StepTestSample current = samples[i];
				double lowest = Math.Min(previous.Sv, current.Sv);
				double highest = Math.Max(previous.Sv, current.Sv);
				if (input < lowest || input > highest) {
					continue;
				}
				// Two samples at the same input would divide by zero, so their average is used
				// instead. Example: Sv 10 -> 12 % with I/P 2.0 -> 2.4 bar gives 2.2 bar at 11 %.
				return highest - lowest < 0.000000001 ? (previous.Ip + current.Ip) / 2.0
					: previous.Ip + (current.Ip - previous.Ip) * (input - previous.Sv) / (current.Sv - previous.Sv);
			}
			return double.NaN;
		}
	}
}
