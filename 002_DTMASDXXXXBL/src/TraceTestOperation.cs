/*
 * Builds the trace test: a hold at the start position, a ramp up to the end position, a hold, a
 * ramp back down and a final hold. CreateSegments validates the position items and picks a ramp
 * rate, storing them in fields that StartFirmwareCommand later passes to the device.
 * UsesFirmwareCommand reads the software revision, which decides between the firmware command and
 * fixed currents and which GetFirmwareInfo reports. Subclasses reuse this flow by overriding the
 * item and control names.
 */
using System.Collections.Generic;
using System.Globalization;
using DeviceASDXXXX.Controls;
using uDPI.Common;
using uDPI.Log;
using uDPI.UI;

namespace DTMASDXXXX.BL
{
    public class TraceTestOperation : StepTestOperationBase
    {
        /// <summary>
        /// Rate options shared with FirmwareTestCommands; the ramp rate enum value is used as an
        /// index into this array.
        /// </summary>
        private static readonly double[] RampRates = FirmwareTestCommands.RampRates;

        private readonly ILogger _logger;
        string _conditions;
        /// <summary>
        /// Stays -1 until UsesFirmwareCommand stores the revision it read.
        /// </summary>
        private int _softwareRevision = -1;
        double _startPosition;
        double _endPosition;
        double _holdTime;
        int _rateIndex;

        public TraceTestOperation(
          TraceTestOperationDefinition definition,
          IWidgetController widgetController,
          ILogger logger)
          : this((OperationDefinition)definition, widgetController, logger)
        {

        }

        /// <summary>
        /// Accepts any OperationDefinition so that subclasses with their own definition type can
        /// reach the base constructor. The public constructor forwards here.
        /// </summary>
        protected TraceTestOperation(OperationDefinition definition, IWidgetController widgetController, ILogger logger)
          : base(definition, widgetController, logger)
        {
            _logger = logger;
        }

        protected virtual string StartPositionItemName { get { return "Start_Position"; } }
        protected virtual string EndPositionItemName { get { return "End_Position"; } }
        protected virtual string RampRateItemName { get { return "Ramp_Rate"; } }

        protected override string TestType { get { return "Trace"; } }
        protected override string StopOperationName { get { return "StopTraceTest"; } }
        protected override string HoldTimeItemName { get { return "Trace_Hold_Time"; } }
        protected override string StartButtonName { get { return "Start_Trace_Test"; } }
        protected override string StopButtonName { get { return "Stop_Trace_Test"; } }
        protected override string ChartName { get { return "TraceChart"; } }

        protected override List<TestSegment> CreateSegments(double holdTime)
        {
            double startPosition = ReadDouble(StartPositionItemName);
            double endPosition = ReadDouble(EndPositionItemName);
            // Positions must be numbers from 0 to 100 inclusive, and the end must be strictly
            // above the start. Each failure shows its own warning and returns null without
            // updating the stored fields.
            if (double.IsNaN(startPosition) || startPosition < 0.0 || startPosition > 100.0)
            {
                ShowWarning("WarningMessage_Of_StartPosition");
                return null;
            }

            if (double.IsNaN(endPosition) || endPosition < 0.0 || endPosition > 100.0)
            {
                ShowWarning("WarningMessage_Of_EndPosition");
                return null;
            }

            if (endPosition <= startPosition)
            {
                ShowWarning("WarningMessage_Of_EndPosition_Value_Less_Than");
                return null;
            }

            int rateIndex = ReadEnumValue(RampRateItemName);
            // An index outside the array falls back to the first rate instead of throwing.
            rateIndex = rateIndex >= 0 && rateIndex < RampRates.Length ? rateIndex : 0;
            double rate = RampRates[rateIndex];
            // The ramp length is the distance divided by the rate, e.g. start 20 and end 80 at 2
            // %/s gives a 30-second ramp in each direction.
            double rampDuration = (endPosition - startPosition) / rate;
            _startPosition = startPosition;
            _endPosition = endPosition;
            _holdTime = holdTime;
            _rateIndex = rateIndex;
            _conditions = string.Format(
              CultureInfo.InvariantCulture,
              "Start {0:0.#} % / End {1:0.#} % / Ramp {2:0.0#} %/s",
              startPosition,
              endPosition,
              rate);

            // Both ramps use the same rampDuration, and both holds after the first use the
            // caller's holdTime. Only the first segment has a NaN FromPercent.
            return new List<TestSegment>
            {
                new TestSegment { FromPercent = double.NaN, ToPercent = startPosition, Duration = holdTime },
                new TestSegment { FromPercent = startPosition, ToPercent = endPosition, Duration = rampDuration, IsRamp = true },
                new TestSegment { FromPercent = startPosition, ToPercent = endPosition, Duration = holdTime },
                new TestSegment { FromPercent = endPosition, ToPercent = startPosition, Duration = rampDuration, IsRamp = true },
                new TestSegment { FromPercent = endPosition, ToPercent = startPosition, Duration = holdTime }
            };
        }

        protected override string GetConditions() { return _conditions; }

        protected override bool UsesFirmwareCommand()
        {
            _softwareRevision = DeviceFirmware.ReadSoftwareRevision(WidgetController, _logger);
            bool useFirmware = DeviceFirmware.HasNewCommands(_softwareRevision);
            // Logs which path the revision selects: the firmware TRACE command or the fixed
            // current sequence.
            _logger.Info(string.Format(
              "TraceTestOperation :: UsesFirmwareCommand : Software revision {0} : {1}",
              _softwareRevision,
              useFirmware ? "Command 192 TRACE" : "DTM fixed current"));
            return useFirmware;
        }

        /// <summary>
        /// Uses the fields that CreateSegments stores. If CreateSegments has not succeeded, they
        /// keep their default zero values.
        /// </summary>
        protected override bool StartFirmwareCommand()
        {
            return FirmwareTestCommands.StartTrace(WidgetController, _logger, _rateIndex, _startPosition, _endPosition, _holdTime);
        }

        protected override string GetFirmwareInfo()
        {
            // The label text comes from resources with an English fallback. {0} receives the
            // revision read by UsesFirmwareCommand, or -1 if that method has not run.
            return string.Format(GetText("trace_firmware_label", "Firmware SW {0} : the positioner runs the TRACE."), _softwareRevision.ToString(CultureInfo.InvariantCulture));
        }

        private double ReadDouble(string itemName)
        {
            var item = WidgetController.GetItem(itemName);
            double value;
            // Parses with the current culture. It returns NaN for a missing item, a null value or
            // unparseable text, and CreateSegments rejects NaN as an invalid position.
            if (item == null || item.Value == null || !double.TryParse(item.Value.ToString(), out value))
            {
                return double.NaN;
            }

            return value;
        }

        /// <summary>
        /// Returns 0 for a missing or non-integer enum value, which selects the first ramp rate.
        /// </summary>
        private int ReadEnumValue(string itemName)
        {
            var enumItem = WidgetController.GetItem(itemName) as EnumDataItem;
            int value;
            if (enumItem == null || enumItem.CurrentEnumDataValue == null
                || enumItem.CurrentEnumDataValue.EnumItemDefinition == null
                || enumItem.CurrentEnumDataValue.EnumItemDefinition.Value == null
                || !int.TryParse(enumItem.CurrentEnumDataValue.EnumItemDefinition.Value.ToString(), out value))
            {
                return 0;
            }

            return value;
        }
    }
}
