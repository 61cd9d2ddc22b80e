/*
 * Converts between the decimal values shown in the UI and the scaled integer values written to and
 * read from the device. Before a write, each recognised item whose name ends in _local is parsed
 * as a float, multiplied by 10 (by 100 for deadzone and igain) and appended to the same write list
 * as a ShortValue under the name without the suffix; the local item itself stays in the list.
 * After a read, each matching device value is divided by the same factor and pushed back into its
 * _local widget field as text with one or two decimals. An item that fails to parse, or whose
 * scaled value is not a whole number within short range, is skipped without any message.
 */
namespace DTMASDXXXX.BL
{
    using System;
    using System.Collections.Generic;
    using uDPI.DataTypes;
    using uDPI.DataTypes.DataValues;
    using uDPI.Log;
    using uDPI.UI;
    using uDPI.UI.Mediators;

    /// <summary>
    /// Implements mediator for reading and writing of Percentage value 
    /// </summary>
    public class PercentageConverter : WidgetMediatorBase, IWidgetMediator, System.IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PercentageConverter"/> class
        /// </summary>
        /// <param name="name">
        /// Name of the mediator
        /// </param>
        /// <param name="deviceWidget">
        /// Device widget referece
        /// </param>
        /// <param name="logger">
        /// The logger.
        /// </param>
        public PercentageConverter(string name, IWidgetController deviceWidget, ILogger logger)
            : base(name, deviceWidget, logger)
        {
        }

        /// <summary>
        /// Implements pre write action
        /// </summary>
        /// <param name="source">
        /// The source.
        /// </param>
        /// <param name="eventArgs">
        /// The event args.
        /// </param>
        public override void OnPreWriteAction(object source, WriteItemsEventArgs eventArgs)
        {
            // With null args or an empty list nothing is converted, and the base pre-write action
            // is not called either, because that call sits inside this block.
            if (eventArgs != null && eventArgs.ItemsToWrite != null && eventArgs.ItemsToWrite.Count > 0)
            {
                // Copying the items first means the loop visits only the entries present on entry;
                // the device items appended below go to eventArgs.ItemsToWrite, not to this copy,
                // so they are never matched against the switch themselves.
                DpiList<WriteSpecifier> writeList = new DpiList<WriteSpecifier>();

                writeList.AddRange(eventArgs.ItemsToWrite);
                // The copy was just created from a non-empty list, so this repeats the count test
                // of the outer condition.
                if (writeList != null && writeList.Count > 0)
                {
                    foreach (WriteSpecifier item in writeList)
                    {
                        // An item with a null name or a null value at either level is skipped,
                        // which also guarantees that the converters below can call ToString on the
                        // value.
                        if (item != null && item.Value != null && item.Value.Value != null && item.Name != null)
                        {
                            // Names not listed here match no case and are written unchanged by
                            // whatever handles the list afterwards.
                            switch (item.Name)
                            {
                                // Convert the Values to EDD Values & Sent.
                                case "privitec_shut_local":
                                    // If the conversion fails, no privitec_shut item is added to
                                    // the write list.
                                    short shutValus = 0;
                                    // Scaling by 10: an entry of 12.5 becomes 125, while 12.34
                                    // gives a product with a fractional part, so the call returns
                                    // false.
                                    if (IsConvertionValue(item.Value.Value, out shutValus))
                                    {
                                        // The device item is appended beside the local one, so a
                                        // single write carries both names.
                                        eventArgs.ItemsToWrite.Add(
                                            new WriteSpecifier(
                                                "privitec_shut",
                                                new ShortValue(shutValus)));
                                    }
                                    // continue moves to the next item of the copy; it acts like
                                    // break because nothing follows the switch in the loop body.
                                    continue;

                                // Fullopen uses the same tenfold scaling as shut, so 50.0 is sent
                                // as 500.
                                case "privitec_fullopen_local":
                                    short fullOpenValue = 0;
                                    if (IsConvertionValue(item.Value.Value, out fullOpenValue))
                                    {
                                        eventArgs.ItemsToWrite.Add(
                                            new WriteSpecifier(
                                                "privitec_fullopen",
                                                new ShortValue(fullOpenValue)));
                                    }

                                    continue;

                                // Deadzone keeps two decimals and is scaled by 100, unlike the
                                // one-decimal entries around it.
                                case "privitec_deadzone_local":
                                    short deadzoneValue = 0;
                                    // With the factor 100, 1.25 becomes 125, while 1.255 leaves a
                                    // fractional product and is not written.
                                    if (this.IsConvertion100Value(item.Value.Value, out deadzoneValue))
                                    {
                                        eventArgs.ItemsToWrite.Add(
                                            new WriteSpecifier(
                                                "privitec_deadzone",
                                                new ShortValue(deadzoneValue)));
                                    }

                                    continue;

                                // The seventeen user-set parameters all follow the same pattern of
                                // tenfold scaling into a short under the name without _local; each
                                // name here needs a matching case in OnPostReadAction for the
                                // value to show again after a read.
                                case "privitec_user_set_parameter_1_local":
                                    short param1 = 0;
                                    // After scaling the value must fit a short, so only entries
                                    // from -3276.8 to 3276.7 are sent.
                                    if (IsConvertionValue(item.Value.Value, out param1))
                                    {
                                        eventArgs.ItemsToWrite.Add(
                                            new WriteSpecifier(
                                                "privitec_user_set_parameter_1",
                                                new ShortValue(param1)));
                                    }

                                    continue;

                                case "privitec_user_set_parameter_2_local":
                                    short param2 = 0;
                                    if (IsConvertionValue(item.Value.Value, out param2))
                                    {
                                        eventArgs.ItemsToWrite.Add(
                                            new WriteSpecifier(
                                                "privitec_user_set_parameter_2",
                                                new ShortValue(param2)));
                                    }
                                    continue;

                                case "privitec_user_set_parameter_3_local":
                                    short param3 = 0;
                                    if (IsConvertionValue(item.Value.Value, out param3))
                                    {
                                        eventArgs.ItemsToWrite.Add(
                                            new WriteSpecifier(
                                                "privitec_user_set_parameter_3",
                                                new ShortValue(param3)));
                                    }
                                    continue;

                                case "privitec_user_set_parameter_4_local":
                                    short param4 = 0;
                                    if (IsConvertionValue(item.Value.Value, out param4))
                                    {
                                        eventArgs.ItemsToWrite.Add(
                                            new WriteSpecifier(
                                                "privitec_user_set_parameter_4",
                                                new ShortValue(param4)));
                                    }
                                    continue;

                                case "privitec_user_set_parameter_5_local":
                                    short param5 = 0;
                                    if (IsConvertionValue(item.Value.Value, out param5))
                                    {
                                        eventArgs.ItemsToWrite.Add(
                                            new WriteSpecifier(
                                                "privitec_user_set_parameter_5",
                                                new ShortValue(param5)));
                                    }
                                    continue;

                                case "privitec_user_set_parameter_6_local":
                                    short param6 = 0;
                                    if (IsConvertionValue(item.Value.Value, out param6))
                                    {
                                        eventArgs.ItemsToWrite.Add(
                                            new WriteSpecifier(
                                                "privitec_user_set_parameter_6",
                                                new ShortValue(param6)));
                                    }
                                    continue;

                                case "privitec_user_set_parameter_7_local":
                                    short param7 = 0;
                                    if (IsConvertionValue(item.Value.Value, out param7))
                                    {
                                        eventArgs.ItemsToWrite.Add(
                                            new WriteSpecifier(
                                                "privitec_user_set_parameter_7",
                                                new ShortValue(param7)));
                                    }
                                    continue;

                                case "privitec_user_set_parameter_8_local":
                                    short param8 = 0;
                                    if (IsConvertionValue(item.Value.Value, out param8))
                                    {
                                        eventArgs.ItemsToWrite.Add(
                                            new WriteSpecifier(
                                                "privitec_user_set_parameter_8",
                                                new ShortValue(param8)));
                                    }
                                    continue;

                                case "privitec_user_set_parameter_9_local":
                                    short param9 = 0;
                                    if (IsConvertionValue(item.Value.Value, out param9))
                                    {
                                        eventArgs.ItemsToWrite.Add(
                                            new WriteSpecifier(
                                                "privitec_user_set_parameter_9",
                                                new ShortValue(param9)));
                                    }
                                    continue;

                                case "privitec_user_set_parameter_10_local":
                                    short param10 = 0;
                                    if (IsConvertionValue(item.Value.Value, out param10))
                                    {
                                        eventArgs.ItemsToWrite.Add(
                                            new WriteSpecifier(
                                                "privitec_user_set_parameter_10",
                                                new ShortValue(param10)));
                                    }
                                    continue;

                                case "privitec_user_set_parameter_11_local":
                                    short param11 = 0;
                                    if (IsConvertionValue(item.Value.Value, out param11))
                                    {
                                        eventArgs.ItemsToWrite.Add(
                                            new WriteSpecifier(
                                                "privitec_user_set_parameter_11",
                                                new ShortValue(param11)));
                                    }
                                    continue;

                                case "privitec_user_set_parameter_12_local":
                                    short param12 = 0;
                                    if (IsConvertionValue(item.Value.Value, out param12))
                                    {
                                        eventArgs.ItemsToWrite.Add(
                                            new WriteSpecifier(
                                                "privitec_user_set_parameter_12",
                                                new ShortValue(param12)));
                                    }
                                    continue;

                                case "privitec_user_set_parameter_13_local":
                                    short param13 = 0;
                                    if (IsConvertionValue(item.Value.Value, out param13))
                                    {
                                        eventArgs.ItemsToWrite.Add(
                                            new WriteSpecifier(
                                                "privitec_user_set_parameter_13",
                                                new ShortValue(param13)));
                                    }
                                    continue;

                                case "privitec_user_set_parameter_14_local":
                                    short param14 = 0;
                                    if (IsConvertionValue(item.Value.Value, out param14))
                                    {
                                        eventArgs.ItemsToWrite.Add(
                                            new WriteSpecifier(
                                                "privitec_user_set_parameter_14",
                                                new ShortValue(param14)));
                                    }
                                    continue;

                                case "privitec_user_set_parameter_15_local":
                                    short param15 = 0;
                                    if (IsConvertionValue(item.Value.Value, out param15))
                                    {
                                        eventArgs.ItemsToWrite.Add(
                                            new WriteSpecifier(
                                                "privitec_user_set_parameter_15",
                                                new ShortValue(param15)));
                                    }
                                    continue;

                                case "privitec_user_set_parameter_16_local":
                                    short param16 = 0;
                                    if (IsConvertionValue(item.Value.Value, out param16))
                                    {
                                        eventArgs.ItemsToWrite.Add(
                                            new WriteSpecifier(
                                                "privitec_user_set_parameter_16",
                                                new ShortValue(param16)));
                                    }
                                    continue;

                                case "privitec_user_set_parameter_17_local":
                                    short param17 = 0;
                                    if (IsConvertionValue(item.Value.Value, out param17))
                                    {
                                        eventArgs.ItemsToWrite.Add(
                                            new WriteSpecifier(
                                                "privitec_user_set_parameter_17",
                                                new ShortValue(param17)));
                                    }
                                    continue;

                                // Igain shares the hundredfold scaling of deadzone, so its
                                // accepted range is -327.68 to 327.67.
                                case "privitec_igain_local":
                                    short iGainValue = 0;
                                    if (this.IsConvertion100Value(item.Value.Value, out iGainValue))
                                    {
                                        eventArgs.ItemsToWrite.Add(
                                            new WriteSpecifier(
                                                "privitec_igain",
                                                new ShortValue(iGainValue)));
                                    }

                                    continue;

                                // Zeroup goes back to the tenfold scaling used by shut and the
                                // user-set parameters.
                                case "privitec_zeroup_local":
                                    short zeroLocal = 0;
                                    if (IsConvertionValue(item.Value.Value, out zeroLocal))
                                    {
                                        eventArgs.ItemsToWrite.Add(
                                            new WriteSpecifier(
                                                "privitec_zeroup",
                                                new ShortValue(zeroLocal)));
                                    }

                                    continue;
                            }
                        }
                    }

                    // The base pre-write action runs once after all conversions, so it sees the
                    // list with the device items added.
                    base.OnPreWriteAction(source, eventArgs);
                }
            }
        }

        /// <summary>
        /// Is to convert 100 value.
        /// </summary>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <param name="localIntValue">
        /// The local int value.
        /// </param>
        /// <returns>
        /// Successfully converted the value.
        /// </returns>
        private bool IsConvertion100Value(object value, out short localIntValue)
        {
            // Parses the value's text as a float, multiplies by 100 and accepts the result only if
            // its own text parses as a short.
            float inLocalValue = 0F;
            // The out value is zero whenever the method returns false.
            localIntValue = 0;
            // float.TryParse without a format provider uses the current culture, so the decimal
            // separator in the value's text must match that culture.
            if (float.TryParse(value.ToString(), out inLocalValue))
            {
                // short.TryParse with the default style rejects a decimal point and anything
                // outside -32768 to 32767; this is how a fractional or too-large product is
                // refused, for example 400 × 100 = 40000 fails.
                if (short.TryParse((inLocalValue * 100).ToString(), out localIntValue))
                {
                    return true;
                }
            }

            // Reached when either parse fails; localIntValue stays at zero.
            return false;
        }

        /// <summary>
        /// Is Convertion value.
        /// </summary>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <param name="localIntValue">
        /// The local int value.
        /// </param>
        /// <returns>
        /// Successfully converted the value.
        /// </returns>
        private bool IsConvertionValue(object value, out short localIntValue)
        {
            // Same steps as the hundredfold version but with a factor of 10, so one decimal place
            // survives.
            float inLocalValue = 0F;
            localIntValue = 0;
            // Example: the text 3.5 parses to 3.5, the product 35 formats as 35 and parses to the
            // short 35.
            if (float.TryParse(value.ToString(), out inLocalValue))
            {
                // The tenfold product must be a whole number within short range, so at most one
                // decimal place and magnitudes up to 3276.7 (down to -3276.8) are accepted.
                if (short.TryParse((inLocalValue * 10).ToString(), out localIntValue))
                {
                    return true;
                }
            }

            // A false return leaves localIntValue at zero and the caller adds no device item.
            return false;
        }

        /// <summary>
        /// Implements post read action
        /// </summary>
        /// <param name="source">
        /// The source.
        /// </param>
        /// <param name="eventArgs">
        /// The event args.
        /// </param>
        public override void OnPostReadAction(object source, ReadResultItemsEventArgs eventArgs)
        {
            // The base post-read action runs before the conversions here, whereas on the write
            // path the base call comes last.
            base.OnPostReadAction(source, eventArgs);

            // Null args or an empty response leave every local field untouched.
            if (eventArgs != null && eventArgs.Response != null && eventArgs.Response.Count > 0)
            {
                foreach (ReadResult item in eventArgs.Response)
                {
                    // Items whose value has DataType.None are skipped, as are null names or
                    // values, so an unset read result never overwrites a local field.
                    if (item != null && item.Value != null && item.Value.DataType != DataType.None && item.Value.Value != null && item.Name != null)
                    {
                        // Names without a case pass with no effect; only device names that have a
                        // _local counterpart are handled.
                        switch (item.Name)
                        {
                            // Convert the EDD Values to local Values.
                            case "privitec_shut":
                                double shutValus = 0;
                                // A stored 125 is shown as 12.5; the value's text must parse as an
                                // int, so a device value whose text is not a whole number leaves
                                // the local field unchanged.
                                if (this.IsConvertionBackValue(item.Value.Value, out shutValus))
                                {
                                    // The format 0.0 always shows one decimal, so 120 appears as
                                    // 12.0; the text uses the current culture's decimal separator.
                                    this._WidgetController.SetValue(
                                        "privitec_shut_local", shutValus.ToString("0.0"));
                                }
                                continue;

                            case "privitec_fullopen":
                                double fullOpenValue = 0;
                                if (this.IsConvertionBackValue(item.Value.Value, out fullOpenValue))
                                {
                                    this._WidgetController.SetValue(
                                        "privitec_fullopen_local", fullOpenValue.ToString("0.0"));
                                }

                                continue;

                            // Deadzone reverses the hundredfold write scaling and is shown with
                            // two decimals.
                            case "privitec_deadzone":
                                double deadzoneValue = 0;
                                // A stored 125 becomes 1.25 and a stored 5 becomes 0.05.
                                if (this.IsConvertionBack100Value(item.Value.Value, out deadzoneValue))
                                {
                                    this._WidgetController.SetValue(
                                        "privitec_deadzone_local", deadzoneValue.ToString("0.00"));
                                }
                                continue;

                            // The user-set parameters reverse the tenfold write scaling, so a
                            // value written as 3.5 (sent as 35) reads back as 3.5.
                            case "privitec_user_set_parameter_1":
                                double paramValue1 = 0;
                                if (this.IsConvertionBackValue(item.Value.Value, out paramValue1))
                                {
                                    this._WidgetController.SetValue(
                                        "privitec_user_set_parameter_1_local", paramValue1.ToString("0.0"));
                                }
                                continue;

                            case "privitec_user_set_parameter_2":
                                double paramValue2 = 0;
                                if (this.IsConvertionBackValue(item.Value.Value, out paramValue2))
                                {
                                    this._WidgetController.SetValue(
                                        "privitec_user_set_parameter_2_local", paramValue2.ToString("0.0"));
                                }
                                continue;

                            case "privitec_user_set_parameter_3":
                                double paramValue3 = 0;
                                if (this.IsConvertionBackValue(item.Value.Value, out paramValue3))
                                {
                                    this._WidgetController.SetValue(
                                        "privitec_user_set_parameter_3_local", paramValue3.ToString("0.0"));
                                }
                                continue;

                            case "privitec_user_set_parameter_4":
                                double paramValue4 = 0;
                                if (this.IsConvertionBackValue(item.Value.Value, out paramValue4))
                                {
                                    this._WidgetController.SetValue(
                                        "privitec_user_set_parameter_4_local", paramValue4.ToString("0.0"));
                                }
                                continue;

                            case "privitec_user_set_parameter_5":
                                double paramValue5 = 0;
                                if (this.IsConvertionBackValue(item.Value.Value, out paramValue5))
                                {
                                    this._WidgetController.SetValue(
                                        "privitec_user_set_parameter_5_local", paramValue5.ToString("0.0"));
                                }
                                continue;

                            case "privitec_user_set_parameter_6":
                                double paramValue6 = 0;
                                if (this.IsConvertionBackValue(item.Value.Value, out paramValue6))
                                {
                                    this._WidgetController.SetValue(
                                        "privitec_user_set_parameter_6_local", paramValue6.ToString("0.0"));
                                }
                                continue;

                            case "privitec_user_set_parameter_7":
                                double paramValue7 = 0;
                                if (this.IsConvertionBackValue(item.Value.Value, out paramValue7))
                                {
                                    this._WidgetController.SetValue(
                                        "privitec_user_set_parameter_7_local", paramValue7.ToString("0.0"));
                                }
                                continue;

                            case "privitec_user_set_parameter_8":
                                double paramValue8 = 0;
                                if (this.IsConvertionBackValue(item.Value.Value, out paramValue8))
                                {
                                    this._WidgetController.SetValue(
                                        "privitec_user_set_parameter_8_local", paramValue8.ToString("0.0"));
                                }
                                continue;

                            case "privitec_user_set_parameter_9":
                                double paramValue9 = 0;
                                if (this.IsConvertionBackValue(item.Value.Value, out paramValue9))
                                {
                                    this._WidgetController.SetValue(
                                        "privitec_user_set_parameter_9_local", paramValue9.ToString("0.0"));
                                }
                                continue;

                            case "privitec_user_set_parameter_10":
                                double paramValue10 = 0;
                                if (this.IsConvertionBackValue(item.Value.Value, out paramValue10))
                                {
                                    this._WidgetController.SetValue(
                                        "privitec_user_set_parameter_10_local", paramValue10.ToString("0.0"));
                                }
                                continue;

                            case "privitec_user_set_parameter_11":
                                double paramValue11 = 0;
                                if (this.IsConvertionBackValue(item.Value.Value, out paramValue11))
                                {
                                    this._WidgetController.SetValue(
                                        "privitec_user_set_parameter_11_local", paramValue11.ToString("0.0"));
                                }
                                continue;

                            case "privitec_user_set_parameter_12":
                                double paramValue12 = 0;
                                if (this.IsConvertionBackValue(item.Value.Value, out paramValue12))
                                {
                                    this._WidgetController.SetValue(
                                        "privitec_user_set_parameter_12_local", paramValue12.ToString("0.0"));
                                }
                                continue;

                            case "privitec_user_set_parameter_13":
                                double paramValue13 = 0;
                                if (this.IsConvertionBackValue(item.Value.Value, out paramValue13))
                                {
                                    this._WidgetController.SetValue(
                                        "privitec_user_set_parameter_13_local", paramValue13.ToString("0.0"));
                                }
                                continue;

                            case "privitec_user_set_parameter_14":
                                double paramValue14 = 0;
                                if (this.IsConvertionBackValue(item.Value.Value, out paramValue14))
                                {
                                    this._WidgetController.SetValue(
                                        "privitec_user_set_parameter_14_local", paramValue14.ToString("0.0"));
                                }
                                continue;

                            case "privitec_user_set_parameter_15":
                                double paramValue15 = 0;
                                if (this.IsConvertionBackValue(item.Value.Value, out paramValue15))
                                {
                                    this._WidgetController.SetValue(
                                        "privitec_user_set_parameter_15_local", paramValue15.ToString("0.0"));
                                }
                                continue;

                            case "privitec_user_set_parameter_16":
                                double paramValue16 = 0;
                                if (this.IsConvertionBackValue(item.Value.Value, out paramValue16))
                                {
                                    this._WidgetController.SetValue(
                                        "privitec_user_set_parameter_16_local", paramValue16.ToString("0.0"));
                                }
                                continue;

                            case "privitec_user_set_parameter_17":
                                double paramValue17 = 0;
                                if (this.IsConvertionBackValue(item.Value.Value, out paramValue17))
                                {
                                    this._WidgetController.SetValue(
                                        "privitec_user_set_parameter_17_local", paramValue17.ToString("0.0"));
                                }
                                continue;

                            // Igain is divided by 100 like deadzone, so a stored 7 is shown as
                            // 0.07.
                            case "privitec_igain":
                                double iGainValue = 0;
                                if (this.IsConvertionBack100Value(item.Value.Value, out iGainValue))
                                {
                                    this._WidgetController.SetValue(
                                        "privitec_igain_local", iGainValue.ToString("0.00"));
                                }

                                continue;

                            // Zeroup reverses the tenfold scaling and is shown with one decimal.
                            case "privitec_zeroup":
                                double zeroLocal = 0;
                                if (this.IsConvertionBackValue(item.Value.Value, out zeroLocal))
                                {
                                    this._WidgetController.SetValue(
                                        "privitec_zeroup_local", zeroLocal.ToString("0.0"));
                                }
                                continue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Is Convertion back 100 value.
        /// </summary>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <param name="localDoubleValue">
        /// The local double value.
        /// </param>
        /// <returns>
        /// True if successfully converted; otherwise false.
        /// </returns>
        private bool IsConvertionBack100Value(object value, out double localDoubleValue)
        {
            // Parses the value's text as an int and divides by 100; the float literal is widened
            // to double, so 125 gives 1.25.
            int inLocalValue = 0;
            // The out value is zero whenever parsing fails.
            localDoubleValue = 0.0F;
            // int.TryParse rejects text with a decimal point or outside int range, so such a
            // device value is not converted.
            if (int.TryParse(value.ToString(), out inLocalValue))
            {
                localDoubleValue = (double)inLocalValue / 100F;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Is Convertion back value.
        /// </summary>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <param name="localDoubleValue">
        /// The local double value.
        /// </param>
        /// <returns>
        /// True if successfully converted; otherwise false.
        /// </returns>
        private bool IsConvertionBackValue(object value, out double localDoubleValue)
        {
            // Same as the hundredfold version but divides by 10, so -35 becomes -3.5.
            int inLocalValue = 0;
            localDoubleValue = 0.0F;
            if (int.TryParse(value.ToString(), out inLocalValue))
            {
                // The division happens in double arithmetic, so an odd value such as 7 gives 0.7
                // rather than an integer result.
                localDoubleValue = (double)inLocalValue / 10F;
                return true;
            }

            return false;
        }

        #region IDpiUIWidgetMediator

        /// <summary>
        /// gets name
        /// </summary>
        string IWidgetMediator.Name
        {
            // Explicit interface member that returns the Name this mediator inherits.
            get
            {
                return this.Name;
            }
        }

        /// <summary>
        /// Clean up all the managed resources
        /// </summary>
        void System.IDisposable.Dispose()
        {
            // Forwards to the parameterless Dispose reached through the base mediator; this class
            // adds no disposal steps of its own.
            this.Dispose();
        }
        #endregion
    }
}
