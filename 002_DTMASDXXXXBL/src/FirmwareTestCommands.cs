/*
 * Sends the device test commands by writing or reading named device variables through the widget
 * controller and blocking the caller until the asynchronous callback signals a ManualResetEvent or
 * 10 seconds pass. StartPst, Stop, StartTrace and StartTrace2 all go through Write, which judges
 * success by the result for the first item written, using IsSuccess. RequestStop is the exception:
 * it queues the stop write, does not wait, and clears the shared IsRunning flag at once.
 * ReadPvAndPressure reads two values and uses NaN to mark any value it could not get. IsRunning is
 * a process-wide flag that PstCommand also sets and clears.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using uDPI.Common;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.Log;
using uDPI.UI;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// Device test commands (Command 191 to 194) written directly to the device.
    /// </summary>
    public static class FirmwareTestCommands
    {
        public const byte PstStart = 0x00;  // privitec_test_operation = 0, Start PST
        public const byte TestStop = 0x01;  // privitec_test_operation = 1, Test Stop

        /// <summary>Upper limit of the TRACE hold period in seconds.</summary>
        public const int MaxHoldSeconds = 600;

        /// <summary>Ramp rates in % FS per second by ramp code (index 0..3).</summary>
        public static readonly double[] RampRates = new double[] { 0.2, 0.5, 1.0, 2.0 };

        /// <summary>
        /// Shared by Write and ReadPvAndPressure; once this wait expires the method reports failure
        /// even if the device answers later.
        /// </summary>
        private const int TimeoutMilliseconds = 10000;

        /// <summary>
        /// Volatile so that a value written on one thread is seen by reads on another, such as a
        /// stop request arriving while a test is polled elsewhere.
        /// </summary>
        private static volatile bool _IsRunning;
        public static bool IsRunning
        {
            get { return _IsRunning; }
            set { _IsRunning = value; }
        }

        public static bool StartPst(IWidgetController controller, ILogger logger)
        {
            return Write(controller, logger, "Command 191 PST start",
                new WriteSpecifier("privitec_test_operation", new ByteValue(PstStart)));
        }

        /// <summary>
        /// Blocks until the device answers or the timeout passes, and leaves IsRunning untouched;
        /// PstCommand.Stop clears the flag itself before calling this.
        /// </summary>
        public static bool Stop(IWidgetController controller, ILogger logger)
        {
            return Write(controller, logger, "Command 191 stop",
                new WriteSpecifier("privitec_test_operation", new ByteValue(TestStop)));
        }

        /// <summary>Stops a running PST/TRACE test without waiting for the response.</summary>
        public static void RequestStop(IWidgetController controller, ILogger logger)
        {
            // A null controller returns before anything is sent, so IsRunning keeps its previous
            // value in that case.
            if (controller == null)
            {
                return;
            }

            DpiList<WriteSpecifier> items = new DpiList<WriteSpecifier>();
            items.Add(new WriteSpecifier("privitec_test_operation", new ByteValue(TestStop)));
            // The callback only logs the outcome, so the caller never learns whether the device
            // accepted the stop.
            controller.WriteAsync(new OperationContext { OperationMode = OperationMode.Command }, items,
                delegate(DpiList<WriteResult> writeResponse)
                {
                    if (logger != null) logger.Info("FirmwareTestCommands :: RequestStop : Command 191 stop " + (IsSuccess(writeResponse, "privitec_test_operation") ? "OK" : "failed"), LogType.Both);
                });
            // Cleared as soon as the write is queued, regardless of the device's later answer.
            IsRunning = false;
        }

        /// <param name="rampCode">Ramp rate code: 0 = 0.2, 1 = 0.5, 2 = 1.0, 3 = 2.0 % FS/s.</param>
        /// <param name="startPercent">Start of the trace in % FS (0..100), raw = percent * 10.</param>
        /// <param name="endPercent">End of the trace in % FS (0..100), raw = percent * 10.</param>
        /// <param name="holdSeconds">Hold period in seconds (0..600).</param>
        public static bool StartTrace(IWidgetController controller, ILogger logger, int rampCode, double startPercent, double endPercent, double holdSeconds)
        {
            // Example: rampCode 2, startPercent 12.34 and endPercent 150 with hold 700 give raw
            // values 123 and 1000 and a hold of 600, because ToRaw and ToHold clamp. Success is
            // decided by the result for privitec_trace_ramp, the first item.
            return Write(controller, logger, Describe("Command 192 TRACE", rampCode, startPercent, endPercent, holdSeconds),
                new WriteSpecifier("privitec_trace_ramp", new ByteValue((byte)rampCode)),
                new WriteSpecifier("privitec_trace_start", new UShortValue(ToRaw(startPercent))),
                new WriteSpecifier("privitec_trace_end", new UShortValue(ToRaw(endPercent))),
                new WriteSpecifier("privitec_trace_hold", new UShortValue(ToHold(holdSeconds))));
        }

        /// <summary>Same as StartTrace, but with the DD VARIABLEs privitec_trace2_*.</summary>
        public static bool StartTrace2(IWidgetController controller, ILogger logger, int rampCode, double startPercent, double endPercent, double holdSeconds)
        {
            return Write(controller, logger, Describe("Command 194 TRACE 2", rampCode, startPercent, endPercent, holdSeconds),
                new WriteSpecifier("privitec_trace2_ramp", new ByteValue((byte)rampCode)),
                new WriteSpecifier("privitec_trace2_start", new UShortValue(ToRaw(startPercent))),
                new WriteSpecifier("privitec_trace2_end", new UShortValue(ToRaw(endPercent))),
                new WriteSpecifier("privitec_trace2_hold", new UShortValue(ToHold(holdSeconds))));
        }

        /// <summary>Reads the measured PV and the applied pressure; returns failure on timeout.</summary>
        public static bool ReadPvAndPressure(IWidgetController controller, ILogger logger, out double pv, out double pressure)
        {
            DpiList<ReadSpecifier> items = new DpiList<ReadSpecifier>();
            items.Add(new ReadSpecifier("privitec_fast_pv"));
            items.Add(new ReadSpecifier("privitec_fast_out1"));
            // NaN marks a value as missing; it stays NaN if the callback never runs or the value
            // cannot be parsed.
            double pvValue = double.NaN;
            double pressureValue = double.NaN;
            // Holds the transaction status of the last variable found in the response, or "-" if
            // neither was found.
            string status = "-";

            ManualResetEvent done = new ManualResetEvent(false);
            controller.ReadAsync(new OperationContext { OperationMode = OperationMode.Command }, items,
                delegate(DpiList<ReadResult> readResponse)
                {
                    // The finally block sets the event even if parsing throws, so the waiting
                    // thread is released at once instead of waiting out the full timeout.
                    try
                    {
                        pvValue = GetValue(readResponse, "privitec_fast_pv", ref status);
                        pressureValue = GetValue(readResponse, "privitec_fast_out1", ref status);
                    }
                    finally
                    {
                        done.Set();
                    }
                });

            // Both out parameters are assigned NaN first so that every failure path still leaves
            // them defined.
            pv = pressure = double.NaN;
            if (!done.WaitOne(TimeoutMilliseconds))
            {
                logger.Warning("FirmwareTestCommands :: ReadPvAndPressure : No response (Command 193)", LogType.Both);
                return false;
            }
            // A failure in either variable fails the whole read; the status in the log message
            // comes from the last variable that was found.
            if (double.IsNaN(pvValue) || double.IsNaN(pressureValue))
            {
                logger.Warning("FirmwareTestCommands :: ReadPvAndPressure : Command 193 failed (response " + status + ")", LogType.Both);
                return false;
            }
            pv = pvValue;
            pressure = pressureValue;
            return true;
        }

        /// <summary>Percent of FS to the raw percent register value (0.1 % steps).</summary>
        private static ushort ToRaw(double percent)
        {
            // Rounds to 0.1 % steps and clamps to 0..1000. For example, 45.67 becomes 457, -5
            // becomes 0 and 120 becomes 1000. Math.Round rounds halves to even, so 0.25 becomes 2.
            return (ushort)Math.Max(0, Math.Min(1000, Math.Round(percent * 10)));
        }

        private static ushort ToHold(double seconds)
        {
            // Rounds to whole seconds and clamps to 0..600. For example, 12.5 becomes 12 (half to
            // even) and 900 becomes 600.
            return (ushort)Math.Max(0, Math.Min(MaxHoldSeconds, Math.Round(seconds)));
        }

        private static string Describe(string name, int rampCode, double startPercent, double endPercent, double holdSeconds)
        {
            // A ramp code outside 0..3 prints NaN as its rate instead of throwing. The invariant
            // culture keeps a point as the decimal separator in the log.
            return string.Format(CultureInfo.InvariantCulture, "{0} (ramp {1} = {2} %/s, {3:0.0} -> {4:0.0} %, hold {5:0} s)",
                name, rampCode, rampCode >= 0 && rampCode < RampRates.Length ? RampRates[rampCode] : double.NaN,
                startPercent, endPercent, holdSeconds);
        }

        /// <summary>
        /// Needs at least one item, because items[0] is the item whose result decides success and
        /// supplies the logged status.
        /// </summary>
        private static bool Write(IWidgetController controller, ILogger logger, string description, params WriteSpecifier[] items)
        {
            DpiList<WriteSpecifier> writeItems = new DpiList<WriteSpecifier>();
            writeItems.AddRange(items);
            bool isSuccess = false;
            string status = "-";

            ManualResetEvent done = new ManualResetEvent(false);
            controller.WriteAsync(new OperationContext { OperationMode = OperationMode.Command }, writeItems,
                delegate(DpiList<WriteResult> writeResponse)
                {
                    try
                    {
                        WriteResult result = writeResponse == null ? null : writeResponse.Find(delegate(WriteResult W) { return W.Name.Equals(items[0].Name); });
                        status = result == null ? "-" : Convert.ToString(result.TransactionStatus);
                        isSuccess = IsSuccess(writeResponse, items[0].Name);
                    }
                    finally
                    {
                        done.Set();
                    }
                });

            // On timeout the failure is logged as an error and isSuccess is not consulted.
            if (!done.WaitOne(TimeoutMilliseconds))
            {
                logger.Error("FirmwareTestCommands :: " + description + " : No response", LogType.Both);
                return false;
            }
            if (isSuccess)
            {
                logger.Info("FirmwareTestCommands :: " + description + " : OK", LogType.Both);
            }
            else
            {
                logger.Error("FirmwareTestCommands :: " + description + " : failed (response " + status + ")", LogType.Both);
            }
            return isSuccess;
        }

        private static bool IsSuccess(DpiList<WriteResult> writeResponse, string name)
        {
            if (writeResponse == null)
            {
                return false;
            }
            // A null response is a failure. If the first item's result is present, its own status
            // decides. If it is absent, the write counts as successful only when no result in the
            // response is bad, so an empty response counts as success.
            WriteResult result = writeResponse.Find(delegate(WriteResult W) { return W.Name.Equals(name); });
            if (result == null)
            {
                result = writeResponse.Find(delegate(WriteResult W) { return W.IsStatusBad(); });
                return result == null;
            }
            return !result.IsStatusBad();
        }

        private static double GetValue(DpiList<ReadResult> readResponse, string name, ref string status)
        {
            ReadResult result = readResponse == null ? null : readResponse.Find(delegate(ReadResult R) { return R.Name.Equals(name); });
            if (result != null)
            {
                // The status is updated only when the variable is found, so a missing variable
                // keeps the status from an earlier call.
                status = Convert.ToString(result.TransactionStatus);
            }
            double value;
            // The value's text form is parsed with float styles and the current culture, so its
            // decimal separator must match the local settings or the result is NaN.
            if (result == null || result.IsStatusBad() || result.GetValue() == null || !double.TryParse(result.GetValue().ToString(), NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                return double.NaN;
            }
            return value;
        }
    }
}
