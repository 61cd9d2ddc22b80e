/*
 * Builds a history table from saved valve signature results. Load reads each file through
 * StepTestResult.Load, skips files that return null and sorts the rest by start time, oldest
 * first. It runs a SignatureAnalysis on each result, keeps three of its values converted to
 * display units, and turns each result into one HistoryReportRow. It also fills in the column
 * heads, the baseline and latest dates, the covered period, and the counts of used and incomplete
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DeviceASDXXXX.Controls {
  //===============================================
  /// <summary>
  /// Row of history report
  /// </summary>
  public class HistoryReportRow  {
    public DateTime Date              { get; set; }
    public bool IsUsed                { get; set; }
    public bool IsComplete            { get; set; }
    public bool IsBaseline            { get; set; }
    public string[] Values            { get; set; }
    public int Readings               { get; set; }
  }

  //===============================================
  /// <summary>
  /// Data for history report
  /// </summary>
  public class HistoryReportData {
    public HistoryReportData() {
      Rows = new List<HistoryReportRow>();
      TestName = "Valve Signature"; 
      Heads = new string[0];
    }

    public string TestName                              { get; set; }
    public string[] Heads                               { get; set; }
    public string Baseline                              { get; set; }
    public string Latest                                { get; set; }
    public string Period                                { get; set; }
    public int Used                                     { get; set; }
    public int Excluded                                 { get; set; }
    public int Incomplete                               { get; set; }
    public string Summary                               { get; set; }
    public List<HistoryReportRow> Rows                  { get; private set; }

    /// <summary>
    /// The saved valve signature results (the files StepTestResult.ListFiles gives), oldest first,
    /// against the baseline file (null: no baseline): friction, bench set and seat load of each in
    /// the display units. A result whose values could not be calculated is not used.
    /// </summary>
    public static HistoryReportData Load(IEnumerable<string> files, string baselineFile) {
      // A value is kept when its Label matches an entry here, but the columns follow the order
      // GetValues returns, not the order of this array.
      string[] Used = { "Average Friction", "Bench Set (Spring Range)", "Seat Load As Tested" };
      HistoryReportData History = new HistoryReportData();
      List<StepTestResult> Results = files.Select(StepTestResult.Load).Where(R => R != null).OrderBy(R => R.StartTime).ToList();
      foreach (StepTestResult Result in Results) {
        SignatureAnalysis Analysis = new SignatureAnalysis(Result);
        List<SignatureValue> Values = UnitSetting.Convert(Analysis.GetValues(double.NaN)).Where(V => Used.Contains(V.Label)).ToList();
        // Heads is overwritten on every pass, so it ends up holding the names from the newest
        // result; with no results it stays the empty array set in the constructor.
        History.Heads = Values.Select(V => V.Name).ToArray();
        // IsUsed and IsComplete both come from Analysis.IsComplete, so Used plus Incomplete always
        // equals the row count.
        HistoryReportRow Row = new HistoryReportRow {
          Date = Result.StartTime, IsUsed = Analysis.IsComplete, IsComplete = Analysis.IsComplete, Readings = Result.Samples.Count,
          IsBaseline = string.Equals(Result.FilePath, baselineFile, StringComparison.OrdinalIgnoreCase),
          Values = Values.Select(V => V.Format()).ToArray()
        };
        History.Rows.Add(Row);
        // If more than one row matches the baseline path, Baseline keeps the date of the last one,
        // which is the newest.
        if (Row.IsBaseline)
          History.Baseline = Text(Row.Date);
      }
      History.Used = History.Rows.Count(R => R.IsUsed);
      History.Incomplete = History.Rows.Count(R => !R.IsComplete);
      // With no results, Latest and Period stay null.
      if (Results.Count > 0) {
        History.Latest = Text(Results.Last().StartTime);
        History.Period = Text(Results.First().StartTime) + " ~ " + History.Latest;
      }
      return History;
    }

    private static string Text(DateTime time) {
      // Invariant culture keeps the text the same on any machine; seconds are dropped.
      return time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }
  }
}
