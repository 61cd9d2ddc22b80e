/*
 * Starts and stops the pressure sweep test. Start first reads the three PST parameters from the
 * device and writes them only if any differ from the request. It then issues the PST start through
 * FirmwareTestCommands and sets the shared IsRunning flag only when both steps succeed. Stop
 * clears that flag before sending the stop write. Each device read or write blocks for at most 10
 * seconds.
 */
using System;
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
    /// Pressure Sweep Test start and stop: writes the PST parameters and issues
    /// Command 191 with test operation 0 (Start PST) or 1 (Test Stop).
    /// </summary>
    public static class PstCommand
    {
        /// <summary>
        /// Applied separately to the read and to the write in WriteParameters, so a start can block
        /// for up to 20 seconds there before StartPst waits a further 10.
        /// </summary>
        private const int TimeoutMilliseconds = 10000;

        public static bool IsAvailable
        {
            get { return true; }
        }

        public static bool Start(IWidgetController controller, ILogger logger, double commandSet, int rampIndex, int responseIndex)
        {
            // commandSet is rounded to a whole percent before the cast, so 49.6 becomes 50; the
            // ramp and response indices are cast to byte unchanged.
            if (!WriteParameters(controller, logger, (short)Math.Round(commandSet), (byte)rampIndex, (byte)responseIndex))
            {
                return false;
            }
            if (!FirmwareTestCommands.StartPst(controller, logger))
            {
                return false;
            }
            // Set only after the device has accepted the start command.
            FirmwareTestCommands.IsRunning = true;
            return true;
        }

        public static bool Stop(IWidgetController controller, ILogger logger)
        {
            // Cleared before the write, so the flag is false even when the stop fails or times
            // out.
            FirmwareTestCommands.IsRunning = false;
            return FirmwareTestCommands.Stop(controller, logger);
        }

        /// <summary>Reads the current PST parameters and writes them only if they differ.</summary>
        private static bool WriteParameters(IWidgetController controller, ILogger logger, short commandSet, byte ramp, byte response)
        {
            DpiList<ReadSpecifier> readItems = new DpiList<ReadSpecifier>();
            readItems.Add(new ReadSpecifier("privitec_pst_cmd"));
            readItems.Add(new ReadSpecifier("privitec_pst_ramp"));
            readItems.Add(new ReadSpecifier("privitec_pst_response_time"));
            // -1 means "not read"; a value stays -1 if the callback never runs or GetInt cannot
            // parse the value.
            int deviceCommandSet = -1;
            int deviceRamp = -1;
            int deviceResponse = -1;

            ManualResetEvent readDone = new ManualResetEvent(false);
            controller.ReadAsync(new OperationContext { OperationMode = OperationMode.Command }, readItems,
                delegate(DpiList<ReadResult> readResponse)
                {
                    try
                    {
                        deviceCommandSet = GetInt(readResponse, "privitec_pst_cmd");
                        deviceRamp = GetInt(readResponse, "privitec_pst_ramp");
                        deviceResponse = GetInt(readResponse, "privitec_pst_response_time");
                    }
                    finally
                    {
                        readDone.Set();
                    }
                });
            // Any parameter that was not read aborts the start before anything is written.
            // GetInt's -1 and any negative device value both fail this check.
            if (!readDone.WaitOne(TimeoutMilliseconds) || deviceCommandSet < 0 || deviceRamp < 0 || deviceResponse < 0)
            {
                logger.Error("PstCommand :: WriteParameters : PST parameters of the device (Command 171) not read", LogType.Both);
                return false;
            }
            // If all three match, for example device 50/1/2 against request 50/1/2, nothing is
            // written and the start proceeds.
            if (deviceCommandSet == commandSet && deviceRamp == ramp && deviceResponse == response)
            {
                logger.Info(string.Format(CultureInfo.InvariantCulture,
                    "PstCommand :: WriteParameters : Device already set (command set {0} %, ramp {1}, response {2})",
                    commandSet, ramp, response), LogType.Both);
                return true;
            }

            DpiList<WriteSpecifier> items = new DpiList<WriteSpecifier>();
            items.Add(new WriteSpecifier("privitec_pst_cmd", new ShortValue(commandSet)));
            items.Add(new WriteSpecifier("privitec_pst_ramp", new ByteValue(ramp)));
            items.Add(new WriteSpecifier("privitec_pst_response_time", new ByteValue(response)));
            bool isSuccess = false;

            ManualResetEvent done = new ManualResetEvent(false);
            controller.WriteAsync(new OperationContext { OperationMode = OperationMode.Command }, items,
                delegate(DpiList<WriteResult> writeResponse)
                {
                    try
                    {
                        // Success needs a non-empty response with no bad status on any item, so an
                        // empty response fails here, unlike in FirmwareTestCommands.IsSuccess.
                        isSuccess = writeResponse != null && writeResponse.Count > 0 && writeResponse.Find(delegate(WriteResult W) { return W.IsStatusBad(); }) == null;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
            bool responded = done.WaitOne(TimeoutMilliseconds);
            // The message records each old and new value together with the outcome, whether that
            // is "no response", "OK" or "failed".
            string message = string.Format(CultureInfo.InvariantCulture,
                "PstCommand :: WriteParameters : Command 172 command set {0} -> {1} %, ramp {2} -> {3}, response {4} -> {5} : {6}",
                deviceCommandSet, commandSet, deviceRamp, ramp, deviceResponse, response, !responded ? "no response" : isSuccess ? "OK" : "failed");
            if (responded && isSuccess)
            {
                logger.Info(message, LogType.Both);
                return true;
            }
            logger.Error(message, LogType.Both);
            return false;
        }

        /// <summary>Device value of a read parameter; -1 when it could not be read.</summary>
        private static int GetInt(DpiList<ReadResult> readResponse, string name)
        {
            ReadResult result = readResponse == null ? null : readResponse.Find(delegate(ReadResult R) { return R.Name.Equals(name); });
            int value;
            // The text is trimmed and parsed with int.TryParse, so a value with a fractional part
            // or extra characters yields -1.
            if (result == null || result.IsStatusBad() || result.GetValue() == null || !int.TryParse(result.GetValue().ToString().Trim(), out value))
            {
                return -1;
            }
            return value;
        }
    }
}
