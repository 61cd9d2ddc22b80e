/*
 * Converts between the decimal values shown in "_local" widget items and the scaled 16-bit
 * integers held under the same names without that suffix. Before a write, each matched "_local"
 * item is parsed, multiplied by 10 or 100, rounded, and appended to the same write list under the
 * unsuffixed name. After a read, each matched unsuffixed integer is divided by the same factor and
 * pushed back to its "_local" widget as text with one or two decimals. The write handler calls the
 * base mediator after appending, so the base sees the extra items; the read handler calls the base
 * first. Input that cannot be parsed or does not fit is skipped: no converted item is written, or
 * the widget is left as it was.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Mediators;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// Mediator attached to a widget controller, with two hooks: one rewrites outgoing write lists
    /// and one rewrites incoming read results. Every supported parameter appears twice: once in the
    /// pre-write switch and once in the post-read switch. A new parameter needs a case in both
    /// switches, and the two cases must use the same factor, or values will not survive a round
    /// trip.
    /// </summary>
    public class PercentageConverter : WidgetMediatorBase, IWidgetMediator
    {
        /// <summary>
        /// Adds no state of its own; the name, controller and logger go to the base class, which
        /// supplies _Log and _WidgetController used below.
        /// </summary>
        public PercentageConverter(string name, IWidgetController deviceWidget, ILogger logger)
            : base(name, deviceWidget, logger)
        {
        }

        /// <summary>
        /// Runs before a write is sent and extends eventArgs.ItemsToWrite in place. The original
        /// "_local" items stay in the list, and each successful conversion is added next to them as
        /// a new item.
        /// </summary>
        public override void OnPreWriteAction(object source, WriteItemsEventArgs eventArgs)
        {
            // A null argument, a null list or an empty list means there is nothing to convert; the
            // base handler is not called in that case.
            if (eventArgs == null || eventArgs.ItemsToWrite == null || eventArgs.ItemsToWrite.Count <= 0)
            {
                return;
            }

            // The loop walks this copy while appending to eventArgs.ItemsToWrite, so the
            // collection being enumerated never changes during the loop. The appended unsuffixed
            // items are not visited again.
            DpiList<WriteSpecifier> localItemsToWrite = new DpiList<WriteSpecifier>();
            localItemsToWrite.AddRange(eventArgs.ItemsToWrite);

            if (localItemsToWrite == null || localItemsToWrite.Count <= 0)
            {
                return;
            }

            // Items whose names match no case fall through the switch untouched. Duplicated
            // "_local" names each add their own converted item.
            foreach (WriteSpecifier writeSpecifierResult in localItemsToWrite)
            {
                // Both the wrapper and its inner Value must be non-null before ToString is called
                // on them inside the conversion helpers.
                if (writeSpecifierResult != null && writeSpecifierResult.Value != null &&
                    writeSpecifierResult.Value.Value != null && writeSpecifierResult.Name != null)
                {
                    switch (writeSpecifierResult.Name)
                    {
                        // Example: "12.3" becomes 123 and is appended as "privitec_shut".
                        case "privitec_shut_local":
                            short localshortShutVolumeValue = 0;
                            // In this switch, continue has the same effect as break: it moves to
                            // the next item. TryScale has already logged the reason for the
                            // failure.
                            if (!IsConvertionValue(writeSpecifierResult.Value.Value, out localshortShutVolumeValue))
                            {
                                continue;
                            }

                            // ShortValue carries the scaled integer; the list now holds both
                            // "privitec_shut_local" and "privitec_shut".
                            eventArgs.ItemsToWrite.Add(new WriteSpecifier("privitec_shut", new ShortValue(localshortShutVolumeValue)));
                            break;
                        case "privitec_fullopen_local":
                            short localshortFullOpenVolumeValue = 0;
                            if (!IsConvertionValue(writeSpecifierResult.Value.Value, out localshortFullOpenVolumeValue))
                            {
                                continue;
                            }

                            eventArgs.ItemsToWrite.Add(new WriteSpecifier("privitec_fullopen", new ShortValue(localshortFullOpenVolumeValue)));
                            break;
                        // Example with factor 100: "0.05" becomes 5.
                        case "privitec_deadzone_local":
                            short localshortDeadZoneValue = 0;
                            if (!IsConvertion100Value(writeSpecifierResult.Value.Value, out localshortDeadZoneValue))
                            {
                                continue;
                            }

                            eventArgs.ItemsToWrite.Add(new WriteSpecifier("privitec_deadzone", new ShortValue(localshortDeadZoneValue)));
                            break;
                        // User-set parameters 1 through 17 all follow the same pattern with factor
                        // 10; only the names differ.
                        case "privitec_user_set_parameter_1_local":
                            short localshortUserSetParameter1Value = 0;
                            if (!IsConvertionValue(writeSpecifierResult.Value.Value, out localshortUserSetParameter1Value))
                            {
                                continue;
                            }

                            eventArgs.ItemsToWrite.Add(new WriteSpecifier("privitec_user_set_parameter_1", new ShortValue(localshortUserSetParameter1Value)));
                            break;
                        case "privitec_user_set_parameter_2_local":
                            short localshortUserSetParameter2Value = 0;
                            if (!IsConvertionValue(writeSpecifierResult.Value.Value, out localshortUserSetParameter2Value))
                            {
                                continue;
                            }

                            eventArgs.ItemsToWrite.Add(new WriteSpecifier("privitec_user_set_parameter_2", new ShortValue(localshortUserSetParameter2Value)));
                            break;
                        case "privitec_user_set_parameter_3_local":
                            short localshortUserSetParameter3Value = 0;
                            if (!IsConvertionValue(writeSpecifierResult.Value.Value, out localshortUserSetParameter3Value))
                            {
                                continue;
                            }

                            eventArgs.ItemsToWrite.Add(new WriteSpecifier("privitec_user_set_parameter_3", new ShortValue(localshortUserSetParameter3Value)));
                            break;
                        case "privitec_user_set_parameter_4_local":
                            short localshortUserSetParameter4Value = 0;
                            if (!IsConvertionValue(writeSpecifierResult.Value.Value, out localshortUserSetParameter4Value))
                            {
                                continue;
                            }

                            eventArgs.ItemsToWrite.Add(new WriteSpecifier("privitec_user_set_parameter_4", new ShortValue(localshortUserSetParameter4Value)));
                            break;
                        case "privitec_user_set_parameter_5_local":
                            short localshortUserSetParameter5Value = 0;
                            if (!IsConvertionValue(writeSpecifierResult.Value.Value, out localshortUserSetParameter5Value))
                            {
                                continue;
                            }

                            eventArgs.ItemsToWrite.Add(new WriteSpecifier("privitec_user_set_parameter_5", new ShortValue(localshortUserSetParameter5Value)));
                            break;
                        case "privitec_user_set_parameter_6_local":
                            short localshortUserSetParameter6Value = 0;
                            if (!IsConvertionValue(writeSpecifierResult.Value.Value, out localshortUserSetParameter6Value))
                            {
                                continue;
                            }

                            eventArgs.ItemsToWrite.Add(new WriteSpecifier("privitec_user_set_parameter_6", new ShortValue(localshortUserSetParameter6Value)));
                            break;
                        case "privitec_user_set_parameter_7_local":
                            short localshortUserSetParameter7Value = 0;
                            if (!IsConvertionValue(writeSpecifierResult.Value.Value, out localshortUserSetParameter7Value))
                            {
                                continue;
                            }

                            eventArgs.ItemsToWrite.Add(new WriteSpecifier("privitec_user_set_parameter_7", new ShortValue(localshortUserSetParameter7Value)));
                            break;
                        case "privitec_user_set_parameter_8_local":
                            short localshortUserSetParameter8Value = 0;
                            if (!IsConvertionValue(writeSpecifierResult.Value.Value, out localshortUserSetParameter8Value))
                            {
                                continue;
                            }

                            eventArgs.ItemsToWrite.Add(new WriteSpecifier("privitec_user_set_parameter_8", new ShortValue(localshortUserSetParameter8Value)));
                            break;
                        case "privitec_user_set_parameter_9_local":
                            short localshortUserSetParameter9Value = 0;
                            if (!IsConvertionValue(writeSpecifierResult.Value.Value, out localshortUserSetParameter9Value))
                            {
                                continue;
                            }

                            eventArgs.ItemsToWrite.Add(new WriteSpecifier("privitec_user_set_parameter_9", new ShortValue(localshortUserSetParameter9Value)));
                            break;
                        case "privitec_user_set_parameter_10_local":
                            short localshortUserSetParameter10Value = 0;
                            if (!IsConvertionValue(writeSpecifierResult.Value.Value, out localshortUserSetParameter10Value))
                            {
                                continue;
                            }

                            eventArgs.ItemsToWrite.Add(new WriteSpecifier("privitec_user_set_parameter_10", new ShortValue(localshortUserSetParameter10Value)));
                            break;
                        case "privitec_user_set_parameter_11_local":
                            short localshortUserSetParameter11Value = 0;
                            if (!IsConvertionValue(writeSpecifierResult.Value.Value, out localshortUserSetParameter11Value))
                            {
                                continue;
                            }

                            eventArgs.ItemsToWrite.Add(new WriteSpecifier("privitec_user_set_parameter_11", new ShortValue(localshortUserSetParameter11Value)));
                            break;
                        case "privitec_user_set_parameter_12_local":
                            short localshortUserSetParameter12Value = 0;
                            if (!IsConvertionValue(writeSpecifierResult.Value.Value, out localshortUserSetParameter12Value))
                            {
                                continue;
                            }

                            eventArgs.ItemsToWrite.Add(new WriteSpecifier("privitec_user_set_parameter_12", new ShortValue(localshortUserSetParameter12Value)));
                            break;
                        case "privitec_user_set_parameter_13_local":
                            short localshortUserSetParameter13Value = 0;
                            if (!IsConvertionValue(writeSpecifierResult.Value.Value, out localshortUserSetParameter13Value))
                            {
                                continue;
                            }

                            eventArgs.ItemsToWrite.Add(new WriteSpecifier("privitec_user_set_parameter_13", new ShortValue(localshortUserSetParameter13Value)));
                            break;
                        case "privitec_user_set_parameter_14_local":
                            short localshortUserSetParameter14Value = 0;
                            if (!IsConvertionValue(writeSpecifierResult.Value.Value, out localshortUserSetParameter14Value))
                            {
                                continue;
                            }

                            eventArgs.ItemsToWrite.Add(new WriteSpecifier("privitec_user_set_parameter_14", new ShortValue(localshortUserSetParameter14Value)));
                            break;
                        case "privitec_user_set_parameter_15_local":
                            short localshortUserSetParameter15Value = 0;
                            if (!IsConvertionValue(writeSpecifierResult.Value.Value, out localshortUserSetParameter15Value))
                            {
                                continue;
                            }

                            eventArgs.ItemsToWrite.Add(new WriteSpecifier("privitec_user_set_parameter_15", new ShortValue(localshortUserSetParameter15Value)));
                            break;
                        case "privitec_user_set_parameter_16_local":
                            short localshortUserSetParameter16Value = 0;
                            if (!IsConvertionValue(writeSpecifierResult.Value.Value, out localshortUserSetParameter16Value))
                            {
                                continue;
                            }

                            eventArgs.ItemsToWrite.Add(new WriteSpecifier("privitec_user_set_parameter_16", new ShortValue(localshortUserSetParameter16Value)));
                            break;
                        case "privitec_user_set_parameter_17_local":
                            short localshortUserSetParameter17Value = 0;
                            if (!IsConvertionValue(writeSpecifierResult.Value.Value, out localshortUserSetParameter17Value))
                            {
                                continue;
                            }

                            eventArgs.ItemsToWrite.Add(new WriteSpecifier("privitec_user_set_parameter_17", new ShortValue(localshortUserSetParameter17Value)));
                            break;
                        // Same factor-100 path as dead zone. Example: "1.25" becomes 125.
                        case "privitec_igain_local":
                            short localshortIGainParameterValue = 0;
                            if (!IsConvertion100Value(writeSpecifierResult.Value.Value, out localshortIGainParameterValue))
                            {
                                continue;
                            }

                            eventArgs.ItemsToWrite.Add(new WriteSpecifier("privitec_igain", new ShortValue(localshortIGainParameterValue)));
                            break;
                        // Factor 10. A negative entry such as "-2.5" gives -25, because TryScale
                        // accepts anything inside the signed 16-bit range.
                        case "privitec_zeroup_local":
                            short localshortZeroUpValue = 0;
                            if (!IsConvertionValue(writeSpecifierResult.Value.Value, out localshortZeroUpValue))
                            {
                                continue;
                            }

                            eventArgs.ItemsToWrite.Add(new WriteSpecifier("privitec_zeroup", new ShortValue(localshortZeroUpValue)));
                            break;
                        // Unlike the other cases, this one does not go through TryScale. It parses
                        // a float in the current culture only, checks its own 0 to 99.99 range,
                        // and logs nothing when it rejects a value.
                        case "privitec_shape_factor_local":
                            float fValue;
                            // When parsing fails, nothing is added for this item and the loop
                            // continues silently.
                            if (float.TryParse(writeSpecifierResult.Value.Value.ToString(), out fValue))
                            {
                                // The range check runs on the unscaled value, so the largest
                                // stored result is 9999.
                                if (fValue >= 0 && fValue <= 99.99f)
                                {
                                    // Math.Round without a mode rounds midpoints to the nearest
                                    // even number, whereas TryScale rounds them away from zero.
                                    // Example: 45.6 times 100 gives 4560.
                                    eventArgs.ItemsToWrite.Add(new WriteSpecifier("privitec_shape_factor", new ShortValue((short)Math.Round(fValue * 100))));
                                }
                            }

                            break;
                    }
                }
            }

            // Called after the loop so the base handler receives the list with the converted items
            // appended.
            base.OnPreWriteAction(source, eventArgs);
        }

        private bool IsConvertion100Value(object value, out short localIntValue)
        {
            return TryScale(value, 100, out localIntValue);
        }

        /// <summary>
        /// Converts a display percentage to its fixed-point device value; fractions are rounded,
        /// anything outside the signed 16-bit range is rejected instead of wrapping around.
        /// </summary>
        private bool TryScale(object value, int scale, out short localIntValue)
        {
            // Set to 0 up front so the out value is defined on every false return.
            localIntValue = 0;
            double parsed;
            // Trimming lets values with surrounding spaces parse. ToString relies on the earlier
            // null check of the value.
            string text = value.ToString().Trim();
            // The current culture is tried first, then the invariant culture. Example: under a
            // culture that uses a comma as the decimal mark, "12,5" parses on the first try.
            // "12.5" fails there, because NumberStyles.Float does not allow group separators, and
            // then parses on the invariant try.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed)
                && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
            {
                // Both parses failed, so the caller drops this item.
                _Log.Error("PercentageConverter :: TryScale : Invalid value " + text, LogType.CallStack);
                return false;
            }

            // AwayFromZero sends halves outward. Example: 0.25 times 10 is 2.5, which becomes 3;
            // -0.25 becomes -3.
            double scaled = Math.Round(parsed * scale, MidpointRounding.AwayFromZero);
            // The check runs on the double before the cast. Example: 3276.7 times 10 gives 32767
            // and is kept, while 3276.8 gives 32768, which is above short.MaxValue and is
            // rejected.
            if (scaled < short.MinValue || scaled > short.MaxValue)
            {
                _Log.Error("PercentageConverter :: TryScale : Out of range " + text, LogType.CallStack);
                return false;
            }

            // The cast is exact here because scaled is a whole number inside the short range.
            localIntValue = (short)scaled;
            // The small tolerance keeps ordinary decimal input, whose product carries only tiny
            // binary error, from being reported as rounded. Only real loss of digits, such as
            // "0.25" at factor 10, is logged.
            if (Math.Abs((parsed * scale) - scaled) > 0.000001)
            {
                // Informational only; the rounded value is still returned as a success. Example
                // message: "0.25 rounded to 3 / 10".
                _Log.Info(string.Format("PercentageConverter :: TryScale : {0} rounded to {1} / {2}", text, localIntValue, scale), LogType.CallStack);
            }

            // Reached only when parsing succeeded and the scaled value fits in a short.
            return true;
        }

        /// <summary>
        /// Factor-10 variant used by most cases; it keeps one decimal place.
        /// </summary>
        private bool IsConvertionValue(object value, out short localIntValue)
        {
            return TryScale(value, 10, out localIntValue);
        }

        /// <summary>
        /// Runs after a read completes and copies converted values into the "_local" widgets
        /// through _WidgetController. It does not change the read results themselves.
        /// </summary>
        public override void OnPostReadAction(object source, ReadResultItemsEventArgs eventArgs)
        {
            // The base handler runs before the widgets are updated, and unlike the write hook it
            // runs even when the response is empty.
            base.OnPostReadAction(source, eventArgs);

            // A missing or empty response leaves the widgets unchanged.
            if (eventArgs == null || eventArgs.Response == null || eventArgs.Response.Count <= 0)
            {
                return;
            }

            // Each result is handled on its own, so a failed conversion skips only that widget.
            foreach (ReadResult readResult in eventArgs.Response)
            {
                // Results flagged DataType.Invalid are skipped, so a failed read never overwrites
                // the value the widget already shows.
                if (readResult != null && readResult.Value != null && readResult.Value.DataType != DataType.Invalid && readResult.Value.Value != null && readResult.Name != null)
                {
                    switch (readResult.Name)
                    {
                        // Inverse of the write case. Example: 123 is divided by 10 to give 12.3,
                        // which is shown as "12.3".
                        case "privitec_shut":
                            double localShutVolumeValue = 0;
                            if (!IsConvertionBackValue(readResult.Value.Value, out localShutVolumeValue))
                            {
                                continue;
                            }

                            // The "0.0" format always shows one decimal, so 120 appears as "12.0".
                            // The string uses the current culture's decimal mark, and TryScale
                            // parses that mark first when the value is written back.
                            _WidgetController.SetValue("privitec_shut_local", localShutVolumeValue.ToString("0.0"));
                            break;
                        case "privitec_fullopen":
                            double localFullOpenVolumeValue = 0;
                            if (!IsConvertionBackValue(readResult.Value.Value, out localFullOpenVolumeValue))
                            {
                                continue;
                            }
                            _WidgetController.SetValue("privitec_fullopen_local", localFullOpenVolumeValue.ToString("0.0"));
                            break;
                        // Factor-100 inverse, matching the write side. Example: 5 becomes 0.05.
                        case "privitec_deadzone":
                            double localDeadZoneValue = 0;
                            if (!IsConvertionBack100Value(readResult.Value.Value, out localDeadZoneValue))
                            {
                                continue;
                            }
                            // Two decimals match the resolution of factor 100.
                            _WidgetController.SetValue("privitec_deadzone_local", localDeadZoneValue.ToString("0.00"));
                            break;
                        // User-set parameters 1 through 17 use factor 10 and one decimal, matching
                        // their write cases.
                        case "privitec_user_set_parameter_1":
                            double localUserSetParameter1Value = 0;
                            if (!IsConvertionBackValue(readResult.Value.Value, out localUserSetParameter1Value))
                            {
                                continue;
                            }
                            _WidgetController.SetValue("privitec_user_set_parameter_1_local", localUserSetParameter1Value.ToString("0.0"));
                            break;
                        case "privitec_user_set_parameter_2":
                            double localUserSetParameter2Value = 0;
                            if (!IsConvertionBackValue(readResult.Value.Value, out localUserSetParameter2Value))
                            {
                                continue;
                            }
                            _WidgetController.SetValue("privitec_user_set_parameter_2_local", localUserSetParameter2Value.ToString("0.0"));
                            break;
                        case "privitec_user_set_parameter_3":
                            double localUserSetParameter3Value = 0;
                            if (!IsConvertionBackValue(readResult.Value.Value, out localUserSetParameter3Value))
                            {
                                continue;
                            }
                            _WidgetController.SetValue("privitec_user_set_parameter_3_local", localUserSetParameter3Value.ToString("0.0"));
                            break;
                        case "privitec_user_set_parameter_4":
                            double localUserSetParameter4Value = 0;
                            if (!IsConvertionBackValue(readResult.Value.Value, out localUserSetParameter4Value))
                            {
                                continue;
                            }
                            _WidgetController.SetValue("privitec_user_set_parameter_4_local", localUserSetParameter4Value.ToString("0.0"));
                            break;
                        case "privitec_user_set_parameter_5":
                            double localUserSetParameter5Value = 0;
                            if (!IsConvertionBackValue(readResult.Value.Value, out localUserSetParameter5Value))
                            {
                                continue;
                            }
                            _WidgetController.SetValue("privitec_user_set_parameter_5_local", localUserSetParameter5Value.ToString("0.0"));
                            break;
                        case "privitec_user_set_parameter_6":
                            double localUserSetParameter6Value = 0;
                            if (!IsConvertionBackValue(readResult.Value.Value, out localUserSetParameter6Value))
                            {
                                continue;
                            }
                            _WidgetController.SetValue("privitec_user_set_parameter_6_local", localUserSetParameter6Value.ToString("0.0"));
                            break;
                        case "privitec_user_set_parameter_7":
                            double localUserSetParameter7Value = 0;
                            if (!IsConvertionBackValue(readResult.Value.Value, out localUserSetParameter7Value))
                            {
                                continue;
                            }
                            _WidgetController.SetValue("privitec_user_set_parameter_7_local", localUserSetParameter7Value.ToString("0.0"));
                            break;
                        case "privitec_user_set_parameter_8":
                            double localUserSetParameter8Value = 0;
                            if (!IsConvertionBackValue(readResult.Value.Value, out localUserSetParameter8Value))
                            {
                                continue;
                            }
                            _WidgetController.SetValue("privitec_user_set_parameter_8_local", localUserSetParameter8Value.ToString("0.0"));
                            break;
                        case "privitec_user_set_parameter_9":
                            double localUserSetParameter9Value = 0;
                            if (!IsConvertionBackValue(readResult.Value.Value, out localUserSetParameter9Value))
                            {
                                continue;
                            }
                            _WidgetController.SetValue("privitec_user_set_parameter_9_local", localUserSetParameter9Value.ToString("0.0"));
                            break;
                        case "privitec_user_set_parameter_10":
                            double localUserSetParameter10Value = 0;
                            if (!IsConvertionBackValue(readResult.Value.Value, out localUserSetParameter10Value))
                            {
                                continue;
                            }
                            _WidgetController.SetValue("privitec_user_set_parameter_10_local", localUserSetParameter10Value.ToString("0.0"));
                            break;
                        case "privitec_user_set_parameter_11":
                            double localUserSetParameter11Value = 0;
                            if (!IsConvertionBackValue(readResult.Value.Value, out localUserSetParameter11Value))
                            {
                                continue;
                            }
                            _WidgetController.SetValue("privitec_user_set_parameter_11_local", localUserSetParameter11Value.ToString("0.0"));
                            break;
                        case "privitec_user_set_parameter_12":
                            double localUserSetParameter12Value = 0;
                            if (!IsConvertionBackValue(readResult.Value.Value, out localUserSetParameter12Value))
                            {
                                continue;
                            }
                            _WidgetController.SetValue("privitec_user_set_parameter_12_local", localUserSetParameter12Value.ToString("0.0"));
                            break;
                        case "privitec_user_set_parameter_13":
                            double localUserSetParameter13Value = 0;
                            if (!IsConvertionBackValue(readResult.Value.Value, out localUserSetParameter13Value))
                            {
                                continue;
                            }
                            _WidgetController.SetValue("privitec_user_set_parameter_13_local", localUserSetParameter13Value.ToString("0.0"));
                            break;
                        case "privitec_user_set_parameter_14":
                            double localUserSetParameter14Value = 0;
                            if (!IsConvertionBackValue(readResult.Value.Value, out localUserSetParameter14Value))
                            {
                                continue;
                            }
                            _WidgetController.SetValue("privitec_user_set_parameter_14_local", localUserSetParameter14Value.ToString("0.0"));
                            break;
                        case "privitec_user_set_parameter_15":
                            double localUserSetParameter15Value = 0;
                            if (!IsConvertionBackValue(readResult.Value.Value, out localUserSetParameter15Value))
                            {
                                continue;
                            }
                            _WidgetController.SetValue("privitec_user_set_parameter_15_local", localUserSetParameter15Value.ToString("0.0"));
                            break;
                        case "privitec_user_set_parameter_16":
                            double localUserSetParameter16Value = 0;
                            if (!IsConvertionBackValue(readResult.Value.Value, out localUserSetParameter16Value))
                            {
                                continue;
                            }
                            _WidgetController.SetValue("privitec_user_set_parameter_16_local", localUserSetParameter16Value.ToString("0.0"));
                            break;
                        case "privitec_user_set_parameter_17":
                            double localUserSetParameter17Value = 0;
                            if (!IsConvertionBackValue(readResult.Value.Value, out localUserSetParameter17Value))
                            {
                                continue;
                            }
                            _WidgetController.SetValue("privitec_user_set_parameter_17_local", localUserSetParameter17Value.ToString("0.0"));
                            break;
                        case "privitec_igain":
                            double localIGainValue = 0;
                            if (!IsConvertionBack100Value(readResult.Value.Value, out localIGainValue))
                            {
                                continue;
                            }
                            _WidgetController.SetValue("privitec_igain_local", localIGainValue.ToString("0.00"));
                            break;
                        // Factor 10 and one decimal. Example: -25 is shown as "-2.5".
                        case "privitec_zeroup":
                            double localZeroUp = 0;
                            if (!IsConvertionBackValue(readResult.Value.Value, out localZeroUp))
                            {
                                continue;
                            }
                            _WidgetController.SetValue("privitec_zeroup_local", localZeroUp.ToString("0.0"));
                            break;
                        // Written with a positive if rather than continue, but the result is the
                        // same. A value that does not parse leaves the widget unchanged.
                        case "privitec_shape_factor":
                            double localShapeFactor = 0;
                            // Example: 4560 is divided by 100 to give 45.6, which is shown as
                            // "45.60".
                            if (IsConvertionBack100Value(readResult.Value.Value, out localShapeFactor))
                            {
                                _WidgetController.SetValue("privitec_shape_factor_local", localShapeFactor.ToString("0.00"));
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Turns a stored integer into a factor-100 display value. Text that is not a whole number,
        /// such as "12.5", makes it return false.
        /// </summary>
        private bool IsConvertionBack100Value(object value, out double localDoubleValue)
        {
            int intValue = 0;
            localDoubleValue = 0;
            // int.TryParse uses the current culture and rejects decimals, so only whole-number
            // values convert.
            if (int.TryParse(value.ToString(), out intValue))
            {
                // Dividing by 100.0 forces floating-point division. Example: 125 becomes 1.25,
                // where integer division would have given 1.
                localDoubleValue = intValue / 100.0;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Factor-10 counterpart of the method above; the same parse rules apply.
        /// </summary>
        private bool IsConvertionBackValue(object value, out double localDoubleValue)
        {
            int intValue = 0;
            localDoubleValue = 0;
            if (int.TryParse(value.ToString(), out intValue))
            {
                // Example: 123 becomes 12.3, and -25 becomes -2.5.
                localDoubleValue = intValue / 10.0;
                return true;
            }

            return false;
        }

        #region IWidgetMediator Members

        /// <summary>
        /// Explicit interface member. The unqualified this.Name refers to the class's public Name,
        /// not back to this member, so the call does not recurse.
        /// </summary>
        string IWidgetMediator.Name
        {
            get
            {
                return this.Name;
            }
        }

        /// <summary>
        /// An explicit interface member cannot be called as this.Dispose(), so this call reaches
        /// the class's public Dispose instead of recursing.
        /// </summary>
        void IDisposable.Dispose()
        {
            this.Dispose();
        }

        #endregion
    }
}
