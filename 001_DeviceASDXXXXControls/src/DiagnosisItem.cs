using System;
using System.Globalization;

namespace DeviceASDXXXX.Controls
{
    // A diagnosis message with its English text, the key of its translation and the measured values
    // the text is for. Format looks the text up by the given translation function, which falls back
    // to the English text when there is no translation.
    public class DiagnosisItem
    {
        private string[] _Kinds;

        public DiagnosisItem(bool isWarning, string key, string englishText, params object[] args)
        {
            IsWarning   = isWarning;
            Key         = key;
            EnglishText = englishText;
            // A null params array becomes empty, so ConvertArgs and string.Format never get null.
            Args        = args ?? new object[0];
        }

        public bool IsWarning { get; private set; }
        public string Key { get; private set; }
        public string EnglishText { get; private set; }
        public object[] Args { get; private set; }

        // the unit each Args value is in ("bar" for pressure, "N" for force, "mm" for travel, "mm2"
        // for the valve seat area (value in cm2, 100 mm2), null for anything else), so the messages
        // keep up with the Display Units setting
        public DiagnosisItem Units(params string[] kinds)
        {
            // Kinds pair with Args by position. Entries past the shorter of the two are left
            // alone.
            _Kinds = kinds;
            return this;
        }

        public string Format(Func<string, string, string> getString)
        {
            string format  = getString == null ? EnglishText : getString(Key, EnglishText);
            object[] args  = ConvertArgs();
            // A translation with a marker beyond Args falls back to the English text. That second
            // call is not caught, so the English text must fit Args.
            try {
                return string.Format(CultureInfo.InvariantCulture, UnitSetting.ReplaceUnitWords(format), args);
            } catch (FormatException) {
                // a translation file can come with a different number of {0} markers than the code
                return string.Format(CultureInfo.InvariantCulture, UnitSetting.ReplaceUnitWords(EnglishText), args);
            }
        }

        private object[] ConvertArgs()
        {
            if (_Kinds == null || UnitSetting.IsBase) {
                return Args;
            }
            // Converting a copy keeps the stored Args in base units, so a later Format after a
            // Display Units change still converts from base.
            object[] converted = (object[])Args.Clone();
            for (int i = 0; i < converted.Length && i < _Kinds.Length; i++) {
                // Only a boxed double is converted; an int or float is shown as passed.
                if (_Kinds[i] == null || !(converted[i] is double)) {
                    continue;
                }
                double value = (double)converted[i];
                switch (_Kinds[i]) {
                    case "bar":
                        converted[i] = UnitSetting.FromBar(value);
                        break;
                    case "N":
                        converted[i] = UnitSetting.FromN(value);
                        break;
                    case "mm":
                        converted[i] = UnitSetting.FromMm(value);
                        break;
                    case "mm2":
                        // The area comes in cm2, so 12.5 cm2 becomes 1250 mm2 before the
                        // conversion.
                        converted[i] = UnitSetting.FromMm2(value * 100.0);
                        break;
                }
            }
            return converted;
        }
    }
}
