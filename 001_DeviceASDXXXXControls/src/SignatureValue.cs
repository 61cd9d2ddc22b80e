/*
 * Holds a named value, or a from-to range, with its number format, and renders it and its signed
 * difference from another SignatureValue as invariant-culture text.
 */
using System;
using System.Globalization;

namespace DeviceASDXXXX.Controls
{
    public class SignatureValue
    {
        private readonly string _NumberFormat;

        /// <summary>
        /// Shorter constructors fill in the rest: no unit, ToValue NaN, not a range, format "0.00".
        /// </summary>
        public SignatureValue(string name, double value) : this(name, value, Double.NaN, false) { }
        public SignatureValue(string name, double value, double toValue, bool isRange) : this(name, value, toValue, isRange, "0.00") { }
        public SignatureValue(string name, double value, double toValue, bool isRange, string numberFormat) : this(name, null, value, toValue, isRange, numberFormat) { }
        public SignatureValue(string label, string unit, double value, double toValue, bool isRange, string numberFormat)
        {
            Label = label;
            Unit = unit;
            // Label "Pressure" with unit "bar" gives the name "Pressure (bar)"; without a unit the
            // name is just the label.
            Name = String.IsNullOrEmpty(unit) ? label : label + " (" + unit + ")";
            Value = value;
            ToValue = toValue;
            IsRange = isRange;
            _NumberFormat = numberFormat;
        }
        public string Name { get; private set; }
        public string Label { get; private set; }
        public string Unit { get; private set; }
        public double Value { get; private set; }
        public double ToValue { get; private set; }
        public bool IsRange { get; private set; }
        public bool IsExtra { get; set; }
        public string NumberFormat { get { return _NumberFormat; } }

        /// <summary>
        /// A range with 1.5 and 2 in the default format gives "1.50 ~ 2.00".
        /// </summary>
        public string Format()
        {
            if (!IsRange) return FormatNumber(Value, false);
            return FormatNumber(Value, false) + " ~ " + FormatNumber(ToValue, false);
        }
        /// <summary>
        /// Value 1.5 against 1.2 gives "+0.30"; for a range, the ToValue difference is added after
        /// " ~ ". A null comparison gives "-".
        /// </summary>
        public string FormatDeviation(SignatureValue compared)
        {
            if (compared == null) return "-";
            string value = FormatNumber(Value - compared.Value, true);
            if (!IsRange) return value;
            return value + " ~ " + FormatNumber(ToValue - compared.ToValue, true);
        }
        /// <summary>
        /// NaN or infinite values, such as an unset ToValue, print as "-"; a plus sign is added
        /// only for positive values.
        /// </summary>
        private string FormatNumber(double value, bool withSign)
        {
            if (Double.IsNaN(value) || Double.IsInfinity(value)) return "-";
            return (withSign && value > 0 ? "+" : String.Empty) + value.ToString(_NumberFormat, CultureInfo.InvariantCulture);
        }
    }
}
