using System;
using System.Collections.Generic;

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
    /// <summary>
    /// Rows and Heads start empty, never null, so callers can add rows and read Heads without null
    /// checks on a new report.
    /// </summary>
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
    /// <summary>
    /// The list itself cannot be replaced; callers fill this instance.
    /// </summary>
    public List<HistoryReportRow> Rows                  { get; private set; }
  }
}
