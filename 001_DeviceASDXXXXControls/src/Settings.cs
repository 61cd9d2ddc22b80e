using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using uDPI.Localization;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Display units. Values are kept in bar, mm, N and °C; the From* methods convert them to the chosen units.
    /// </summary>
    public static class UnitSetting
    {
        private static readonly string[] PressureUnits = { "bar", "kPa", "MPa", "psi", "kgf/cm²" };
        private static readonly double[] PressureFactors = { 1d, 100d, 0.1d, 14.503774d, 1.0197162d };
        private static readonly string[] LengthUnits = { "mm", "in" };
        private static readonly string[] ForceUnits = { "N", "lbf", "kgf" };
        private static readonly double[] ForceFactors = { 1d, 0.22480894d, 0.10197162d };
        private static readonly string[] TemperatureUnits = { "°C", "°F" };

        public static event Action Changed;

        public static int Pressure { get; private set; }
        public static int Length { get; private set; }
        public static int Force { get; private set; }
        public static int Temperature { get; private set; }

        public static bool IsBase
        {
            get { return Pressure == 0 && Length == 0 && Force == 0 && Temperature == 0; }
        }

        public static string PressureUnit { get { return PressureUnits[Pressure]; } }
        public static string LengthUnit { get { return LengthUnits[Length]; } }
        public static string AreaUnit { get { return Length == 0 ? "cm²" : "in²"; } }
        public static string ForceUnit { get { return ForceUnits[Force]; } }
        public static string TemperatureUnit { get { return TemperatureUnits[Temperature]; } }
        public static double PressureFactor { get { return PressureFactors[Pressure]; } }

        public static double FromBar(double value) { return value * PressureFactor; }
        public static double FromN(double value) { return value * ForceFactors[Force]; }
        public static double FromMm(double value) { return Length == 0 ? value : value / 25.4d; }
        public static double FromMm2(double value) { return Length == 0 ? value / 100d : value / 645.16d; }
        public static double FromCelsius(double value) { return Temperature == 0 ? value : value * 1.8d + 32d; }

        /// <summary>
        /// Out of range indices keep the current unit. Changed is raised when a unit changes.
        /// </summary>
        public static void Set(int pressure, int length, int force, int temperature)
        {
            int[] old = { Pressure, Length, Force, Temperature };
            Pressure = Pick(pressure, PressureUnits.Length, Pressure);
            Length = Pick(length, LengthUnits.Length, Length);
            Force = Pick(force, ForceUnits.Length, Force);
            Temperature = Pick(temperature, TemperatureUnits.Length, Temperature);
            if ((old[0] != Pressure || old[1] != Length || old[2] != Force || old[3] != Temperature) && Changed != null)
            {
                Changed();
            }
        }

        private static int Pick(int index, int count, int current)
        {
            return index >= 0 && index < count ? index : current;
        }

        public static void SetSi() { Set(0, 0, 0, 0); }

        public static void SetUs() { Set(3, 1, 1, 1); }

        /// <summary>
        /// A number format with the decimals moved by the decades of the factor: "0.00" with 100 gives "0", with 0.1 "0.000".
        /// </summary>
        public static string AdjustFormat(string format, double factor)
        {
            int point = format.IndexOf('.');
            int decimals = point < 0 ? 0 : format.Length - point - 1;
            decimals = Math.Max(0, decimals - (int)Math.Round(Math.Log10(factor)));
            return decimals == 0 ? "0" : "0." + new string('0', decimals);
        }

        /// <summary>
        /// The unit words of a text in base units (bar, mm, cm², N) replaced by the display units.
        /// </summary>
        public static string ReplaceUnitWords(string text)
        {
            if (text == null || IsBase)
            {
                return text;
            }
            text = Regex.Replace(text, @"\bbar\b", PressureUnit);
            text = Regex.Replace(text, @"\bmm\b", LengthUnit);
            text = text.Replace("cm²", AreaUnit);
            return Regex.Replace(text, @"(?<=[\d\s(])N\b", ForceUnit);
        }

        /// <summary>
        /// Rows whose unit (or the unit in brackets at the end of the name) is bar, mm, cm² or N, converted to the display units.
        /// </summary>
        public static List<SignatureValue> Convert(List<SignatureValue> values)
        {
            if (values == null || IsBase)
            {
                return values;
            }
            List<SignatureValue> result = new List<SignatureValue>();
            foreach (SignatureValue value in values)
            {
                string unit = value == null ? null : value.Unit;
                Match match = value != null && unit == null ? Regex.Match(value.Name, @"\(([^()]*)\)$") : Match.Empty;
                string word = unit ?? (match.Success ? match.Groups[1].Value : string.Empty);
                string baseUnit = Regex.Match(word, @"^(bar|mm|cm²|N)\b").Value;
                if (baseUnit.Length == 0)
                {
                    result.Add(value);
                    continue;
                }
                double factor = baseUnit == "bar" ? FromBar(1d) : baseUnit == "mm" ? FromMm(1d) : baseUnit == "N" ? FromN(1d) : FromMm2(100d);
                string display = ReplaceUnitWords(word);
                string label = unit == null ? value.Name.Substring(0, match.Index) + "(" + display + ")" : value.Label;
                result.Add(new SignatureValue(label, unit == null ? null : display, value.Value * factor, value.ToValue * factor, value.IsRange,
                    AdjustFormat(value.NumberFormat, factor)) { IsExtra = value.IsExtra });
            }
            return result;
        }
    }

    /// <summary>
    /// SV and PV shown reversed (100 - %) or as they are.
    /// </summary>
    public static class DisplaySetting
    {
        public static event Action Changed;

        public static bool InvertSv { get; private set; }
        public static bool InvertPv { get; private set; }

        public static double Sv(double value) { return InvertSv ? 100d - value : value; }
        public static double Pv(double value) { return InvertPv ? 100d - value : value; }

        public static void Set(bool invertSv, bool invertPv)
        {
            bool changed = invertSv != InvertSv || invertPv != InvertPv;
            InvertSv = invertSv;
            InvertPv = invertPv;
            if (changed && Changed != null)
            {
                Changed();
            }
        }

        /// <summary>
        /// "SV reverse, PV reverse" for the reversed values; empty when none is.
        /// </summary>
        public static string GetNote(string reverseWord)
        {
            List<string> parts = new List<string>();
            if (InvertSv) parts.Add("SV " + reverseWord);
            if (InvertPv) parts.Add("PV " + reverseWord);
            return string.Join(", ", parts.ToArray());
        }
    }

    /// <summary>
    /// Folders of the recorded data: Log\(device) beside the DTM's assemblies, else under the user's local application data.
    /// </summary>
    public static class LogFolder
    {
        public static string GetDeviceDirectory(string deviceId, string subFolder, out string folder, out bool useFallback)
        {
            string device = MakeSafeFolderName(string.IsNullOrEmpty(deviceId) ? "Unknown" : deviceId);
            folder = Combine(Path.Combine(Path.GetDirectoryName(typeof(LogFolder).Assembly.Location), "Log"), device, subFolder);
            useFallback = !TryCreate(folder);
            if (!useFallback)
            {
                return folder;
            }
            string fallback = Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DTMASDXXXX", "Log"), device, subFolder);
            TryCreate(fallback);
            return fallback;
        }

        private static string Combine(string root, string device, string subFolder)
        {
            return string.IsNullOrEmpty(subFolder) ? Path.Combine(root, device) : Path.Combine(root, device, subFolder);
        }

        private static bool TryCreate(string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                string probe = Path.Combine(folder, ".write");
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        public static string MakeSafeFolderName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            name = name.Trim().TrimEnd('.');
            return name.Length == 0 ? "_" : name;
        }
    }

    /// <summary>
    /// UI language: the frame's language ("auto") or one chosen by the user.
    /// </summary>
    public static class LanguageSetting
    {
        public const string Auto = "auto";
        public const string DefaultCulture = "en-US";

        public static readonly string[][] Choices =
        {
            new[] { Auto, "Auto (frame language)" },
            new[] { "en-US", "English" },
            new[] { "ja-JP", "日本語" }
        };

        private static string _Choice = Auto;

        public static string Choice
        {
            get { return _Choice; }
            set { _Choice = Array.Exists(Choices, c => c[0] == value) ? value : Auto; }
        }

        public static string FrameCulture { get; private set; }

        public static string EffectiveCulture
        {
            get { return Choice != Auto ? Choice : FrameCulture ?? DefaultCulture; }
        }

        /// <summary>
        /// Takes the frame's culture. True when the user interfaces follow it (the choice is "auto"), so each open one
        /// applies it, whether or not another has taken it before.
        /// </summary>
        public static bool SetFrameCulture(string culture)
        {
            FrameCulture = culture;
            return Choice == Auto;
        }

        /// <summary>
        /// Loads the effective culture's strings, else the default culture's.
        /// </summary>
        public static void Apply(IResourceProvider provider)
        {
            if (provider != null && !provider.ChangeLanguage(EffectiveCulture))
            {
                provider.ChangeLanguage(DefaultCulture);
            }
        }
    }

    /// <summary>
    /// NE107 state of the dashboard, in priority order.
    /// </summary>
    public static class DashboardState
    {
        public const int Failure = 1;
        public const int OutOfSpecification = 2;
        public const int MaintenanceRequired = 3;
        public const int CheckFunction = 4;
        public const int Good = 5;
    }
}
