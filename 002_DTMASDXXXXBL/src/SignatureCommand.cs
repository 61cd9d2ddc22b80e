/*
 * Static commands for the firmware signature test, built on FirmwareTestCommands. Start sends
 * StartTrace2 over the full 0..100 % span and sets the shared IsRunning flag only on success; Stop
 * clears that flag before sending the stop. Read hands off to FirmwareTestCommands, while
 * ReadLegacy reads the PV, output pressure 1 and the pressure unit items in one offline read and
 * converts the pressure to bar.
 */
using System;
using System.Globalization;
using System.Threading;
using DeviceASDXXXX.Controls;
using uDPI.Common;
using uDPI.DataTypes;
using uDPI.Delegates;
using uDPI.Log;
using uDPI.UI;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// Commands of the firmware signature test: start, stop and the readings of the
    /// process variable and the output pressure.
    /// </summary>
    public static class SignatureCommand
    {
        private const int ReadTimeoutMilliseconds = 10000;

        /// <summary>
        /// Span in percent passed to StartTrace2.
        /// </summary>
        public const double Low = 0d;
        public const double High = 100d;

        /// <summary>Always true.</summary>
        public static bool IsStartAvailable { get { return true; } }

        public static bool Start(IWidgetController controller, ILogger logger, double holdTime, int rateIndex)
        {
            // A failed start leaves IsRunning unchanged.
            if (!FirmwareTestCommands.StartTrace2(controller, logger, rateIndex, Low, High, holdTime)) return false;
            FirmwareTestCommands.IsRunning = true;
            return true;
        }

        public static bool Stop(IWidgetController controller, ILogger logger)
        {
            // The flag is cleared even when the stop command fails.
            FirmwareTestCommands.IsRunning = false;
            return FirmwareTestCommands.Stop(controller, logger);
        }

        public static bool Read(IWidgetController controller, ILogger logger, out double pv, out double pressure)
        {
            return FirmwareTestCommands.ReadPvAndPressure(controller, logger, out pv, out pressure);
        }

        /// <summary>
        /// Reads the process variable and the output pressure 1 (converted to bar) in one read.
        /// Returns false when either value could not be read.
        /// </summary>
        public static bool ReadLegacy(IWidgetController controller, ILogger logger, out double pv, out double pressure)
        {
            DpiList<ReadSpecifier> itemsToRead = new DpiList<ReadSpecifier>();
            itemsToRead.Add(new ReadSpecifier("PVvalveValueCmd1"));
            itemsToRead.Add(new ReadSpecifier("out1_pressure"));
            // The unit items travel in the same read, and the callback hands the whole response to
            // ToBar together with the raw pressure.
            DeviceASDXXXX.Controls.PressureUnitCode.AddUnitItems(itemsToRead);

            // NaN marks a value that was not read; both stay NaN if the callback never runs.
            double pvValue = double.NaN, pressureValue = double.NaN;
            ManualResetEvent done = new ManualResetEvent(false);
            controller.ReadAsync(new OperationContext { OperationMode = OperationMode.OFF_LINE }, itemsToRead,
                delegate (DpiList<ReadResult> readResponse)
                {
                    try
                    { pvValue = GetValue(readResponse, "PVvalveValueCmd1"); pressureValue = PressureUnitCode.ToBar(readResponse, "out1_pressure", GetValue(readResponse, "out1_pressure")); }
                    finally { done.Set(); }
                });

            // On timeout both outs are set to NaN and false is returned.
            if (!done.WaitOne(ReadTimeoutMilliseconds))
            { logger.Warning("SignatureCommand :: Read : No response", LogType.UI); pv = pressure = double.NaN; return false; }

            pv = pvValue; pressure = pressureValue;
            if (double.IsNaN(pv) || double.IsNaN(pressure))
            { logger.Warning("SignatureCommand :: Read : PV or output pressure 1 read failed", LogType.UI); return false; }
            return true;
        }

        /// <summary>
        /// Parses with the current culture; a missing item, a bad status, a null value or
        /// unparseable text gives NaN.
        /// </summary>
        private static double GetValue(DpiList<ReadResult> readResponse, string name)
        {
            ReadResult result = readResponse == null ? null : readResponse.Find(R => R.Name.Equals(name));
            double value;
            return result == null || result.IsStatusBad() || result.GetValue() == null
                || !double.TryParse(result.GetValue().ToString(), NumberStyles.Float, CultureInfo.CurrentCulture, out value) ? double.NaN : value;
        }
    }
}
