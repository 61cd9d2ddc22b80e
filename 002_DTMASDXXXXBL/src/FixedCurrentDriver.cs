using System;
using System.Threading;
using uDPI.Common;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.Delegates;
using uDPI.Log;
using uDPI.UI;

namespace DTMASDXXXX.BL
{
	/// <summary>
	/// Holds the position of the positioner at a fixed value by setting the loop current.
	/// </summary>
	public class FixedCurrentDriver
	{
		/// <summary>
		/// Loop current at 0 % and 100 % position in milliamperes
		/// </summary>
		private const float LowCurrent = 4.0f;
		private const float HighCurrent = 20.0f;

		/// <summary>
		/// Maximum time in milliseconds to wait for a response
		/// </summary>
		private const int TimeoutMilliseconds = 10000;

		private readonly IWidgetController _controller;
		private readonly ILogger _log;

		public FixedCurrentDriver(IWidgetController controller, ILogger logger)
		{
			_controller = controller;
			_log = logger;
		}

		/// <summary>
		/// Switches off the loop mode before the fixed current is set.
		/// </summary>
		public bool Enable()
		{
			// StepTestLoopMode state is shared, so when the loop mode is already off no second
			// request is sent.
			if (StepTestLoopMode.IsDisabled)
			{
				return (true);
			}
			bool isDisabled = false;
			ManualResetEvent done = new ManualResetEvent(false);
			StepTestLoopMode.Disable(
				_controller,
				_log,
				delegate (bool result)
				{
					isDisabled = result;
					done.Set();
				}
			);
			// On timeout isDisabled stays false and Enable reports failure.
			done.WaitOne(30000);
			return (isDisabled);
		}

		/// <summary>
		/// Sets the current of the fixed value
		/// </summary>
		/// <param name="percent">Position in percent, 0 % ... 100 %</param>
		public bool MoveTo(double percent)
		{
			// Clamped to 0 … 100 %: 120 % gives 20 mA, -5 % gives 4 mA.
			float current = ToCurrent(Math.Max(0, Math.Min(100, percent)));
			// Skips the write when the current last set successfully is the same; NaN never
			// equals, so after a failure it is always written again.
			if (StepTestLoopMode.FixedCurrent == current)
			{
				return (true);
			}
			DpiList<WriteSpecifier> writeSpecifiers = new DpiList<WriteSpecifier>();
			writeSpecifiers.Add(new WriteSpecifier("loopCurrent", new FloatValue(current)));

			bool isSuccess = false;
			ManualResetEvent done = new ManualResetEvent(false);
			_controller.WriteAsync(
				new OperationContext() { OperationMode = OperationMode.Online },
				writeSpecifiers,
				delegate (DpiList<WriteResult> writeResponse)
				{
					try
					{
						WriteResult writeResult = (writeResponse == null) ? null : writeResponse.Find(delegate (WriteResult W) { return (W.Name.Equals("loopCurrent")); });
						isSuccess = ((writeResult != null) && (!writeResult.IsStatusBad()));
					}
					finally
					{
						done.Set();
					}
				}
			);
			if (!done.WaitOne(TimeoutMilliseconds))
			{
				_log.Error(string.Format("FixedCurrentDriver :: MoveTo : No response for {0} mA", current), LogType.FileLog);
				// NaN so the next MoveTo writes again even for the same current.
				StepTestLoopMode.FixedCurrent = float.NaN;
				return (false);
			}
			if (!isSuccess)
			{
				_log.Error(string.Format("FixedCurrentDriver :: MoveTo : {0} mA failed", current), LogType.FileLog);
			}
			StepTestLoopMode.FixedCurrent = isSuccess ? current : float.NaN;
			return (isSuccess);
		}

		/// <summary>
		/// Restores the loop mode.
		/// </summary>
		public void Release()
		{
			StepTestLoopMode.Restore(_controller, _log);
		}

		/// <summary>
		/// Position in percent as a loop current in milliamperes
		/// </summary>
		private static float ToCurrent(double percent)
		{
			// 4 + percent × 16 / 100: 50 % gives 12 mA, 25 % gives 8 mA. Rounded to 3 decimals so
			// the same percent compares equal with FixedCurrent.
			return ((float)Math.Round(LowCurrent + (percent * (HighCurrent - LowCurrent) / 100.0), 3));
		}
	}
}
