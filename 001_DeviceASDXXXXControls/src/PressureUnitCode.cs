using System;
using System.Collections.Generic;
using uDPI.DataTypes;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Reads the firmware pressure-unit selection and converts pressure values to bar.
    /// </summary>
    public static class PressureUnitCode
    {
        /// <summary>
        /// Unit code the firmware uses for bar. ToBar passes it through unchanged by its default
        /// case.
        /// </summary>
        public const int Bar = 7;

        /// <summary>The unit selection item that belongs to a pressure item, or null.</summary>
        public static string GetUnitItem(string pressureItem)
        {
            return (pressureItem == "supply_pressure" || pressureItem == "out1_pressure" ||
                    pressureItem == "out2_pressure" || pressureItem == "IP_pressure")
                ? pressureItem + "_unit" : null;
        }

        /// <summary>Converts firmware psi, mbar, kg/cm2, Pa, kPa, atm or MPa to bar.</summary>
        public static double ToBar(double value, int unitCode)
        {
            // Unknown codes, and Bar itself, return the value unchanged. Example: 29.0 with code 6
            // gives about 2.0 bar, and 250 with code 12 gives 2.5 bar.
            switch (unitCode)
            {
                case 6: return value / 14.503774;   // psi
                case 8: return value / 1000.0;      // mbar
                case 10: return value / 1.0197162;  // kg/cm2
                case 11: return value / 100000.0;   // Pa
                case 12: return value / 100.0;      // kPa
                case 14: return value * 1.01325;    // atm
                case 237: return value * 10.0;      // MPa
                default: return value;
            }
        }

        public static bool IsKnown(int unitCode)
        {
            // These are the codes ToBar converts, plus Bar.
            return Array.IndexOf(new[] { 6, 7, 8, 10, 11, 12, 14, 237 }, unitCode) >= 0;
        }

        /// <summary>Adds missing pressure-unit items so every batched pressure value can be converted locally.</summary>
        public static void AddUnitItems(DpiList<ReadSpecifier> itemsToRead)
        {
            // The names are copied first because itemsToRead is added to inside the next loop.
            var names = new List<string>();
            foreach (ReadSpecifier specifier in itemsToRead)
            {
                names.Add(specifier.Name);
            }

            foreach (string name in names)
            {
                string unitItem = GetUnitItem(name);
                // The Find check also catches a unit item added earlier in this loop, so a
                // pressure item listed twice yields one unit item.
                if (unitItem != null && !names.Contains(unitItem) &&
                    itemsToRead.Find(R => R.Name == unitItem) == null)
                {
                    itemsToRead.Add(new ReadSpecifier(unitItem));
                }
            }
        }

        /// <summary>Returns the value unchanged when the paired unit value is absent or invalid.</summary>
        public static double ToBar(DpiList<ReadResult> readResponse, string pressureItem, double value)
        {
            string unitItem = GetUnitItem(pressureItem);
            if (unitItem == null || readResponse == null || double.IsNaN(value))
            {
                return value;
            }

            ReadResult unit = readResponse.Find(delegate(ReadResult R) { return R.Name.Equals(unitItem); });
            int unitCode;
            // The unit value must parse as an invariant integer. A value such as "6.0" fails and
            // leaves the pressure unconverted.
            if (unit == null || unit.IsStatusBad() || unit.GetValue() == null ||
                !int.TryParse(unit.GetValue().ToString(), System.Globalization.NumberStyles.Integer,
                              System.Globalization.CultureInfo.InvariantCulture, out unitCode))
            {
                return value;
            }

            return ToBar(value, unitCode);
        }
    }
}
