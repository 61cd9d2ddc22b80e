using System;
using System.Collections.Generic;

namespace DeviceASDXXXX.Controls
{
	// view switch of the result and summary signatures : with ShowExtra off the rows marked
	// SignatureValue.IsExtra are left out, with ShowDetail off only the Key Indicator rows of the test
	// types listed in KeyRows are left.
	public static class KeyIndicators
	{
		public static bool ShowDetail { get { return _ShowDetail; } set { _ShowDetail = value; } }
		public static bool ShowExtra { get; set; }

		public static List<SignatureValue> Filter(string testType, List<SignatureValue> values)
		{
			if (values != null && !ShowExtra) {
				// With ShowExtra off, null rows are dropped as well.
				values = values.FindAll(delegate(SignatureValue V) { return V != null && !V.IsExtra; });
			}
			string[] keys;
			// Test types without a KeyRows entry keep all their rows.
			if (ShowDetail || values == null || testType == null || !KeyRows.TryGetValue(testType, out keys)) {
				return values;
			}
			return values.FindAll(delegate(SignatureValue V) {
				// Ordinal prefix match, so a row name may carry more text after the key. Row order
				// follows values, not keys.
				return V != null && Array.Exists(keys, delegate(string K) { return V.Name != null && V.Name.StartsWith(K, StringComparison.Ordinal); });
			});
		}

		private static bool _ShowDetail = true;

		private static readonly Dictionary<string, string[]> KeyRows = new Dictionary<string, string[]>(StringComparer.Ordinal) {
			{"DynamicErrorBand", new string[] {"Dynamic error band (%)", "Rising / falling gap max (%)", "Rising / falling gap average (%)"}},
			{"LeakTest", new string[] {"Supply drop, 0 % -> held (bar)", "Output 2 / supply while held (%)", "I/P pressure average (bar)"}},
			{ResolutionAnalysis.TestType, new string[] {"Resolution, not followed ~ followed (%)", "Dead band, not followed ~ followed (%)"}}
		};
	}
}
