/*
 * Describes the fixed set of trends. Each TrendDefinition names a read group, a unit, default y
 * limits and its series. Each TrendSeries ties a column name to a chart color, a label resource
 * key with fallback text, and the data item to read. All is built once and searched by Find, and
 * FilePrefix gives the start of a trend's file names. TrendSample holds one time stamp with its
 * values.
 */
using System;
using System.Collections.Generic;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// One recorded trend: the items read together (ReadGroup) and drawn in one chart, and its CSV file prefix.
    /// </summary>
    public class TrendDefinition
    {
        /// <summary>
        /// Order matters to Find: on a partial match, the first trend in this list wins.
        /// </summary>
        public static readonly List<TrendDefinition> All = new List<TrendDefinition>
        {
            new TrendDefinition("Position", "Command3", "%", 0d, 100d,
                new TrendSeries("SV", 0xFF0000, "SVValve_SVPercentValue_label", "SV", "SVvalveSValue"),
                new TrendSeries("PV", 0x333399, "PVValve_PVPercentValue_label", "PV", "PVvalveValue")),
            new TrendDefinition("Temperature", "Command3", "degC", -40d, 85d,
                new TrendSeries("Temperature", 0xE08000, "Temperature_label", "Temperature", "QVvalveValue")),
            new TrendDefinition("Pressure", "Command185", "bar", 0d, 7d,
                new TrendSeries("Supply", 0x2D862D, "Supply_Pressure_label", "Supply", "supply_pressure"),
                new TrendSeries("Out1", 0x4682B4, "Out1_Pressure_label", "Output 1", "out1_pressure"),
                new TrendSeries("Out2", 0x9400D3, "Out2_Pressure_label", "Output 2", "out2_pressure"),
                new TrendSeries("IP", 0xADAD2F, "IP_Pressure_label", "I/P", "IP_pressure"))
        };

        public TrendDefinition(string key, string readGroup, string unit, double defaultYMin, double defaultYMax, params TrendSeries[] series)
        {
            Key = key;
            ReadGroup = readGroup;
            Unit = unit;
            DefaultYMin = defaultYMin;
            DefaultYMax = defaultYMax;
            // The params array is copied, so later changes to an array passed in do not alter
            // Series.
            Series = new List<TrendSeries>(series);
        }

        public string Key { get; private set; }
        public string ReadGroup { get; private set; }
        public string Unit { get; private set; }
        public double DefaultYMin { get; private set; }
        public double DefaultYMax { get; private set; }
        public List<TrendSeries> Series { get; private set; }

        public string FilePrefix
        {
            // "Position" gives "Position_".
            get { return Key + "_"; }
        }

        /// <summary>
        /// The trend whose key the name is, else contains (a control "PositionTrend" finds "Position"); null if none.
        /// </summary>
        public static TrendDefinition Find(string name)
        {
            // Exact matches, ignoring case, are tried over the whole list before any partial
            // match. "PressureTemperature" matches no key exactly and contains both "Temperature"
            // and "Pressure"; Temperature comes earlier in All, so it is returned.
            return name == null ? null : All.Find(t => name.Equals(t.Key, StringComparison.OrdinalIgnoreCase))
                ?? All.Find(t => name.IndexOf(t.Key, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }

    public class TrendSeries
    {
        public TrendSeries(string columnName, int color, string labelKey, string defaultLabel, string itemName)
        {
            ColumnName = columnName;
            Color = color;
            LabelKey = labelKey;
            DefaultLabel = defaultLabel;
            ItemName = itemName;
        }

        public string ColumnName { get; private set; }
        public int Color { get; private set; }
        public string LabelKey { get; private set; }
        public string DefaultLabel { get; private set; }
        public string ItemName { get; private set; }
    }

    public class TrendSample
    {
        public DateTime Time { get; set; }
        public double[] Values { get; set; }
    }
}
