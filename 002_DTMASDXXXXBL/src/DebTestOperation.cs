/*
 * Configures the dynamic error band variant of the trace test by overriding the trace test's item,
 * button, chart and operation names, and supplies a conditions text read from the device.
 * ReadDeviceConditions starts an asynchronous read of one device item, blocks on an event that the
 * callback sets, and turns the result into a line such as "Dead zone 1.50 %". When ReadsSvPv is
 * true it appends an SV note to that line.
 */
using System;
using System.Globalization;
using System.Threading;
using DeviceASDXXXX.Controls;
using uDPI.Common;
using uDPI.DataTypes;
using uDPI.Log;
using uDPI.UI;

namespace DTMASDXXXX.BL
{
    public class DebTestOperation : TraceTestOperation
    {
        /// <summary>
        /// Upper bound on the blocking wait in ReadDeviceConditions. A callback that arrives later
        /// is ignored, because the method has already returned.
        /// </summary>
        private const int ReadTimeoutMilliseconds = 10000;
        private readonly ILogger _logger;

        public DebTestOperation(
          DebTestOperationDefinition definition,
          IWidgetController widgetController,
          ILogger logger)
          : base(definition, widgetController, logger)
        {
            _logger = logger;
        }

        protected override string TestType { get { return "DynamicErrorBand"; } }
        /// <summary>
        /// Comes from DebAnalysis and decides both the conditions suffix and the readings count
        /// that is logged below.
        /// </summary>
        protected override bool ReadsSvPv { get { return DebAnalysis.ReadSvFromDevice; } }
        protected override string StopOperationName { get { return "StopDebTest"; } }
        protected override string HoldTimeItemName { get { return "DEB_Hold_Time"; } }
        protected override string StartButtonName { get { return "Start_Deb_Test"; } }
        protected override string StopButtonName { get { return "Stop_Deb_Test"; } }
        protected override string ChartName { get { return "DynamicErrorBandChart"; } }
        protected override string StartPositionItemName { get { return "DEB_Start_Position"; } }
        protected override string EndPositionItemName { get { return "DEB_End_Position"; } }
        protected override string RampRateItemName { get { return "DEB_Ramp_Rate"; } }

        protected override string ReadDeviceConditions()
        {
            DpiList<ReadSpecifier> readSpecifierList = new DpiList<ReadSpecifier>
            {
                new ReadSpecifier("privitec_deadzone")
            };

            // NaN marks "no usable value". The callback overwrites it only after a successful
            // parse, so a bad status, a missing entry or unparseable text all end in the not-read
            // branch.
            double deadZone = double.NaN;
            var done = new ManualResetEvent(false);

            try
            {
                WidgetController.ReadAsync(new OperationContext { OperationMode = OperationMode.Asynchronous }, readSpecifierList, delegate(DpiList<ReadResult> readResponse)
                {
                    try
                    {
                        ReadResult result = readResponse == null ? null : readResponse.Find(delegate(ReadResult R) { return R.Name.Equals("privitec_deadzone"); });
                        double value;
                        if (result != null && !result.IsStatusBad() && result.GetValue() != null
                            && double.TryParse(result.GetValue().ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                        {
                            // The raw value is scaled down by 100, e.g. 150 becomes 1.50 and is
                            // shown as "1.50 %".
                            deadZone = value / 100.0;
                        }
                    }
                    finally
                    {
                        // Set in finally so the waiting thread is released even when the lookup or
                        // parse throws inside the callback.
                        done.Set();
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.Error("DebTestOperation :: ReadDeviceConditions : " + ex.Message);
                // If starting the read throws, the text falls back to the SV note alone, or to
                // null when the SV is not read.
                return ReadsSvPv ? "SV read from device" : null;
            }

            if (!done.WaitOne(ReadTimeoutMilliseconds) || double.IsNaN(deadZone))
            {
                _logger.Warning("DebTestOperation :: ReadDeviceConditions : Dead zone not read");
                return ReadsSvPv ? "SV read from device" : null;
            }

            _logger.Info(string.Format(
              CultureInfo.InvariantCulture,
              "DebTestOperation :: ReadDeviceConditions : Dead zone {0:0.00} %, readings Command {1}",
              deadZone,
              ReadsSvPv ? 3 : 1));
            return string.Format(CultureInfo.InvariantCulture, "{0} {1:0.00} %",
              "Dead zone",
              deadZone) + (ReadsSvPv
                ? " / SV read from device"
                : string.Empty);
        }
    }
}
