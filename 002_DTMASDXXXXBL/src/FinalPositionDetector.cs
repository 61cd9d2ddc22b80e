using System.Globalization;
using uDPI.Log;

namespace DTMASDXXXX.BL
{
	/// <summary>
	/// Shared end of test rule of the Deadband and Step tests :
	/// the test is ended shortly after the PV has reached the final position.
	/// The end is allowed 3 seconds after the final position is reached.
	/// The final position is reached within 1 % of it, not necessarily exactly
	/// </summary>
	internal class FinalPositionDetector
	{
		/// <summary>
		/// The final position must be reached within this many percent of it
		/// </summary>
		public const double Band = 1;

		/// <summary>
		/// Delay in seconds from the PV reaching the final position to the end of the test
		/// </summary>
		public const double DelaySeconds = 3;

		/// <summary>
		/// Arming distance in percent from the final position.
		/// </summary>
		private readonly double _armDistance;

		/// <summary>
		/// Final position of the test
		/// </summary>
		private readonly double _finalPosition;

		/// <summary>
		/// Start time of the final hold in seconds, arming time for a short distance between the two positions
		/// </summary>
		private readonly double _finalHoldStart;

		/// <summary>
		/// End of the drive maneuvers in seconds, only for the log
		/// </summary>
		private readonly double _plannedEnd;

		/// <summary>
		/// Distance between the two positions is at most 2 % or unknown, so arming waits for the final hold instead
		/// </summary>
		private readonly bool _isArmedByTime;

		private readonly ILogger _log;
		private readonly string _owner;

		/// <summary>
		/// True when reaching the final position within the band means the end of the test
		/// </summary>
		private bool _isArmed;

		public FinalPositionDetector(double turnPosition, double finalPosition, double finalHoldStart, double plannedEnd, ILogger log, string owner)
		{
			double distance = System.Math.Abs(turnPosition - finalPosition);
			// For a short or unknown move the PV may never get 2 % away from the final position,
			// so arming waits for the final hold start time instead.
			_isArmedByTime = (double.IsNaN(distance)) || (distance <= 2);
			// Half the move, at least 2 %: turn 20 %, final 80 % arms 30 % away; a move of 3 %
			// arms 2 % away.
			_armDistance = System.Math.Max(2, distance / 2);
			_finalPosition = finalPosition;
			_finalHoldStart = finalHoldStart;
			_plannedEnd = plannedEnd;
			_log = log;
			_owner = owner;
			ReachedTime = double.NaN;
		}

		/// <summary>
		/// Time in seconds the PV reached the final position, NaN until then
		/// </summary>
		public double ReachedTime { get; private set; }

		/// <summary>
		/// Final position of the test
		/// </summary>
		public double FinalPosition
		{
			get { return (_finalPosition); }
		}

		/// <summary>
		/// Updates the detector with a new PV capture.
		/// The end of the test is reported for the first capture at least 3 seconds after the PV has reached the final position, otherwise false.
		/// </summary>
		public bool Update(double time, double pv)
		{
			// A NaN PV neither arms nor reaches, but the time based end below is still checked.
			if (!double.IsNaN(pv))
			{
				if (!_isArmed)
				{
					// Arming first keeps a PV that starts near the final position from ending the
					// test at once.
					if (_isArmedByTime ? time >= _finalHoldStart : System.Math.Abs(pv - _finalPosition) >= _armDistance)
					{
						_isArmed = true;
						Log("Armed at {0:0.0} s (PV {1:0.00} %, {2})", time, pv, _isArmedByTime ? "final hold of the time table" : string.Format(CultureInfo.InvariantCulture, "{0:0.#} % away from the final position", _armDistance));
					}
				}
				// Set once only; the PV leaving the band later does not reset it.
				if ((_isArmed) && (double.IsNaN(ReachedTime)) && (System.Math.Abs(pv - _finalPosition) <= Band))
				{
					ReachedTime = time;
					Log("Final position {0:0.#} % reached at {1:0.0} s (PV {2:0.00} %, planned end {3:0.0} s) : end after {4:0} s", _finalPosition, time, pv, _plannedEnd, DelaySeconds);
				}
			}
			// True on every update from ReachedTime + 3 s on: reached at 12.4 s gives true from
			// 15.4 s.
			return ((!double.IsNaN(ReachedTime)) && (time >= ReachedTime + DelaySeconds));
		}

		private void Log(string format, params object[] args)
		{
			if (_log != null)
			{
				_log.Info(_owner + " :: FinalPositionDetector : " + string.Format(CultureInfo.InvariantCulture, format, args), LogType.FileLog);
			}
		}
	}
}
