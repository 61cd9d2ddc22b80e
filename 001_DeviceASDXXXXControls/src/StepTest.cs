using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DeviceASDXXXX.Controls {
  /// <summary>
  /// One recorded instant of a step response test. Time, Target, Sv and
  /// Pv are percentages of travel; Pressure (Out 1), Supply, Out2 (Out 2)
  /// and Ip (IP reading) are in bar, NaN when unavailable.
  /// </summary>
  public class StepTestSample {
    public double Time { get; set; }
    public double Target { get; set; }
    public double Sv { get; set; }
    public double Pv { get; set; }
    public double Pressure { get; set; }
    public double Supply { get; set; }
    public double Out2 { get; set; }
    public double Ip { get; set; }
    public StepTestSample() { Pressure = Supply = Out2 = Ip = double.NaN; }
  }

  /// <summary>
  /// One phase of the step test. Time is the phase start in seconds; From and
  /// To are percentages of travel. IsRamp marks a ramp phase.
  /// </summary>
  public class StepTestStep {
    public double Time { get; set; }
    public double From { get; set; }
    public double To { get; set; }
    public bool IsRamp { get; set; }
  }

  /// <summary>
  /// SV and PV of the last sample of one hold phase.
  /// </summary>
  public class StepPhaseValues {
    public StepTestStep Step { get; set; }
    public double Sv { get; set; }
    public double Pv { get; set; }
  }

  /// <summary>
  /// A recorded step response test: the samples and phases plus the test
  /// settings. Saved as one CSV file, with a comment block (prefixed #)
  /// holding the settings and each step so the file reproduces the chart.
  /// </summary>
  public class StepTestResult {
    public const string SubFolderName = "Diagnostics";
    private const string OldSubFolderName = "StepTest";
    private const string FileTimeFormat = "yyyyMMdd_HHmmss";
    private const string HeaderTimeFormat = "yyyy-MM-dd HH:mm:ss";
    private static readonly HashSet<string> _MovedRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly List<StepTestSample> _Samples = new List<StepTestSample>();
    private readonly List<StepTestStep> _Steps = new List<StepTestStep>();

    public StepTestResult(string testType, DateTime startTime, double holdTime, string deviceId) {
      TestType = testType;
      StartTime = startTime;
      HoldTime = holdTime;
      DeviceId = deviceId;
      PlannedDuration = double.NaN;
    }

    public string TestType { get; private set; }
    public DateTime StartTime { get; private set; }
    public double HoldTime { get; private set; }
    public string DeviceId { get; private set; }
    public string FilePath { get; private set; }
    /// <summary>Test conditions note (commissioning / setup / confirmation / tuning).</summary>
    public string Conditions { get; set; }
    /// <summary>Pass/fail verdict, empty when undetermined or never tested.</summary>
    public string Verdict { get; set; }
    public string VerdictDetail { get; set; }
    /// <summary>
    /// Planned sweep duration in seconds set by the operator, NaN when not given.
    /// </summary>
    public double PlannedDuration { get; set; }

    public List<StepTestSample> Samples { get { return _Samples; } }
    public List<StepTestStep> Steps { get { return _Steps; } }
    /// <summary>
    /// 0 when there are no samples.
    /// </summary>
    public double Duration { get { return _Samples.Count == 0 ? 0 : _Samples[_Samples.Count - 1].Time; } }

    /// <summary>
    /// SV and PV of the last sample in each hold phase.
    /// </summary>
    public List<StepPhaseValues> GetPhaseValues() {
      List<StepPhaseValues> Result = new List<StepPhaseValues>();
      for (int i = 0; i < _Steps.Count; i++) {
        if (_Steps[i].IsRamp)
          continue;
        // A hold phase ends where the next phase starts; the last phase has no end. Ramp phases
        // get no entry but still close the hold before them.
        double End = i + 1 < _Steps.Count ? _Steps[i + 1].Time : double.MaxValue;
        StepTestSample Last = null;
        // The last matching sample in list order wins; a phase with no sample gets NaN for both
        // values.
        foreach (StepTestSample Sm in _Samples)
          if (Sm.Time >= _Steps[i].Time && Sm.Time < End)
            Last = Sm;
        Result.Add(new StepPhaseValues {
          Step = _Steps[i],
          Sv = Last == null ? double.NaN : Last.Sv,
          Pv = Last == null ? double.NaN : Last.Pv
        });
      }
      return Result;
    }

    /// <summary>
    /// Diagnostics folder of the device. Files left in an older StepTest
    /// folder beside it are moved into it.
    /// </summary>
    public static string GetDiagnosticsDirectory(string deviceId) {
      string Reference;
      bool Existed;
      string Folder = LogFolder.GetDeviceDirectory(deviceId, SubFolderName, out Reference, out Existed);
      MoveOldResults(Folder);
      return Folder;
    }

    /// <summary>
    /// Folder of one step test type under the Diagnostics folder, created
    /// when missing.
    /// </summary>
    public static string GetDirectory(string deviceId, string testType) {
      string Folder = Path.Combine(GetDiagnosticsDirectory(deviceId),
        LogFolder.MakeSafeFolderName(string.IsNullOrEmpty(testType) ? "Other" : testType));
      // A failure to create the folder is ignored here; Save creates it again and throws there.
      try {
        Directory.CreateDirectory(Folder);
      } catch (Exception) { }
      return Folder;
    }

    /// <summary>
    /// Moves files from the older StepTest folder beside the diagnostics
    /// folder: results go to the folder of their type (the name part before
    /// the first underscore), the valve specification to the diagnostics
    /// folder itself. Each folder is checked once per process; files that
    /// already exist at the target are left in place.
    /// </summary>
    private static void MoveOldResults(string diagnosticsDirectory) {
      // The folder is marked before anything is moved, so a failed move is not retried in this
      // process; only the set is guarded, the moves run outside the lock.
      lock (_MovedRoots) {
        if (string.IsNullOrEmpty(diagnosticsDirectory) || !_MovedRoots.Add(diagnosticsDirectory))
          return;
      }
      try {
        // The old folder sits beside the diagnostics folder, under the same parent.
        string OldStepTestDirectory = Path.Combine(Path.GetDirectoryName(diagnosticsDirectory), OldSubFolderName);
        if (!Directory.Exists(OldStepTestDirectory))
          return;
        foreach (string File in Directory.GetFiles(OldStepTestDirectory)) {
          string Name = Path.GetFileName(File);
          int Separator = Name.IndexOf('_');
          // Names without an underscore, or starting with one, stay behind unless they are the
          // valve specification file.
          string TargetFolder = Separator > 0
            ? Path.Combine(diagnosticsDirectory, LogFolder.MakeSafeFolderName(Name.Substring(0, Separator)))
            : string.Equals(Name, ValveInformation.FileName, StringComparison.OrdinalIgnoreCase)
              ? diagnosticsDirectory : null;
          if (TargetFolder == null)
            continue;
          try {
            Directory.CreateDirectory(TargetFolder);
            string Target = Path.Combine(TargetFolder, Name);
            if (!System.IO.File.Exists(Target))
              System.IO.File.Move(File, Target);
          } catch (Exception) { }
        }
        // The old folder is removed only when nothing at all is left in it, so skipped or clashing
        // files keep it.
        if (Directory.GetFileSystemEntries(OldStepTestDirectory).Length == 0)
          Directory.Delete(OldStepTestDirectory);
      } catch (Exception) { }
    }

    /// <summary>
    /// Writes the result in the given folder; the test type and start time
    /// form the name so each recent test keeps its own file.
    /// </summary>
    public string Save(string directory) {
      Directory.CreateDirectory(directory);
      // The name holds the start time to the second, so a second result of the same type started
      // in the same second replaces the earlier file.
      string Path = System.IO.Path.Combine(directory,
        TestType + "_" + StartTime.ToString(FileTimeFormat, CultureInfo.InvariantCulture) + ".csv");
      StringBuilder Sb = new StringBuilder();
      Sb.AppendLine("# ASD Positioner DTM step response test");
      Sb.AppendLine("# Test," + TestType);
      Sb.AppendLine("# Start," + StartTime.ToString(HeaderTimeFormat, CultureInfo.InvariantCulture));
      Sb.AppendLine("# Device_Id," + DeviceId);
      Sb.AppendLine("# Hold_Time_s," + Format(HoldTime));
      if (!string.IsNullOrEmpty(Conditions))
        Sb.AppendLine("# Conditions," + Conditions.Replace(",", ";"));
      if (!string.IsNullOrEmpty(Verdict))
        Sb.AppendLine("# Result," + Verdict + "," + (VerdictDetail ?? string.Empty).Replace(",", ";"));
      if (!double.IsNaN(PlannedDuration))
        Sb.AppendLine("# Planned_s," + Format(PlannedDuration));
      foreach (StepTestStep S in _Steps)
        Sb.AppendLine("# Step," + Format(S.Time) + "," + Format(S.From) + "," + Format(S.To)
          + (S.IsRamp ? ",R" : string.Empty));
      // Supply, Out 2 and IP columns only when any of them was recorded;
      // the Out 1 column also when any pressure was recorded.
      bool HasValveSignals = _Samples.Exists(S =>
        !double.IsNaN(S.Supply) || !double.IsNaN(S.Out2) || !double.IsNaN(S.Ip));
      // Load finds columns by position only, so the valve signals always follow an Out1 column: a
      // file has four, five or eight columns, never six or seven.
      bool HasPressure = HasValveSignals || _Samples.Exists(S => !double.IsNaN(S.Pressure));
      Sb.AppendLine("Time_s,Target_%,SV_%,PV_%"
        + (HasPressure ? ",Out1_bar" : string.Empty)
        + (HasValveSignals ? ",Supply_bar,Out2_bar,IP_bar" : string.Empty));
      foreach (StepTestSample S in _Samples)
        Sb.AppendLine(Format(S.Time) + "," + Format(S.Target) + "," + Format(S.Sv) + "," + Format(S.Pv)
          + (HasPressure ? "," + Format(S.Pressure) : string.Empty)
          + (HasValveSignals ? "," + Format(S.Supply) + "," + Format(S.Out2) + "," + Format(S.Ip) : string.Empty));
      System.IO.File.WriteAllText(Path, Sb.ToString(), Encoding.UTF8);
      FilePath = Path;
      return Path;
    }

    /// <summary>
    /// Loads a saved result; null when the file is missing or unreadable.
    /// </summary>
    public static StepTestResult Load(string filePath) {
      string[] Lines;
      try {
        // FileShare.ReadWrite lets the file be read while another handle still has it open for
        // writing.
        using (FileStream Fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
          using (StreamReader Reader = new StreamReader(Fs, Encoding.UTF8))
            Lines = Reader.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        }
      } catch (Exception) {
        return null;
      }
      string TestType = string.Empty;
      string DeviceId = string.Empty;
      // Used as the start time when the file has no Start line.
      DateTime Start = File.GetLastWriteTime(filePath);
      double HoldTime = double.NaN;
      string Conditions = null;
      string Verdict = null;
      string VerdictDetail = null;
      double Planned = double.NaN;
      List<StepTestStep> Steps = new List<StepTestStep>();
      List<StepTestSample> Samples = new List<StepTestSample>();
      foreach (string Line in Lines) {
        string[] Parts = Line.Split(',');
        if (Line.StartsWith("#")) {
          string Key = Parts[0].TrimStart('#').Trim();
          // Header lines without a comma, such as the title line, carry no value and are skipped.
          if (Parts.Length < 2)
            continue;
          switch (Key) {
            case "Test":
              TestType = Parts[1].Trim();
              break;
            case "Start":
              DateTime.TryParseExact(Parts[1].Trim(), HeaderTimeFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out Start);
              break;
            case "Device_Id":
              DeviceId = Parts[1].Trim();
              break;
            case "Hold_Time_s":
              HoldTime = Parse(Parts[1]);
              break;
            case "Conditions":
              Conditions = Parts[1].Trim();
              break;
            case "Result":
              Verdict = Parts[1].Trim();
              VerdictDetail = Parts.Length >= 3 ? Parts[2].Trim() : null;
              break;
            case "Planned_s":
              Planned = Parse(Parts[1]);
              break;
            case "Step":
              // A Step line needs time, from and to; shorter ones are skipped, and continue moves
              // on to the next line.
              if (Parts.Length < 4)
                continue;
              // A fifth field of R marks a ramp; any other or missing value makes a hold phase.
              bool IsRamp = Parts.Length >= 5 && Parts[4].Trim() == "R";
              Steps.Add(new StepTestStep {
                Time = Parse(Parts[1]), From = Parse(Parts[2]), To = Parse(Parts[3]), IsRamp = IsRamp
              });
              break;
          }
          continue;
        }
        // Rows need at least time, target, SV and PV.
        if (Parts.Length < 4)
          continue;
        // The column header row and any other row whose first field is not a number give NaN here
        // and are dropped.
        double T = Parse(Parts[0]);
        if (double.IsNaN(T))
          continue;
        // Optional Out 1 / Supply / Out 2 / IP columns
        // (blank when never recorded).
        Samples.Add(new StepTestSample {
          Time = T, Target = Parse(Parts[1]), Sv = Parse(Parts[2]), Pv = Parse(Parts[3]),
          Pressure = Parts.Length >= 5 ? Parse(Parts[4]) : double.NaN,
          Supply = Parts.Length >= 8 ? Parse(Parts[5]) : double.NaN,
          Out2 = Parts.Length >= 8 ? Parse(Parts[6]) : double.NaN,
          Ip = Parts.Length >= 8 ? Parse(Parts[7]) : double.NaN
        });
      }
      // A file without a single sample loads as null even when its header is intact.
      if (Samples.Count == 0)
        return null;
      // Shift times so the first step starts at zero when the samples begin
      // after it.
      double Offset = Steps.Count > 0 && !double.IsNaN(Steps[0].Time) && Samples[0].Time > Steps[0].Time
        ? Steps[0].Time : 0;
      // Example: a first step at 5 s and a first sample at 5.2 s give an offset of 5, so the step
      // starts at 0 and the sample at 0.2 s. When the samples start at or before the first step,
      // times are kept.
      if (Offset != 0) {
        Steps.ForEach(S => S.Time -= Offset);
        Samples.ForEach(S => S.Time -= Offset);
      }
      StepTestResult Result = new StepTestResult(TestType, Start, HoldTime, DeviceId) {
        FilePath = filePath,
        Conditions = Conditions,
        Verdict = Verdict,
        VerdictDetail = VerdictDetail,
        PlannedDuration = Planned
      };
      Result._Steps.AddRange(Steps);
      Result._Samples.AddRange(Samples);
      return Result;
    }

    /// <summary>
    /// Step test files recorded under the folder for one type, newest first.
    /// </summary>
    public static List<string> ListFiles(string directory, string testType) {
      List<string> Result = new List<string>();
      try {
        if (Directory.Exists(directory))
          Result.AddRange(Directory.GetFiles(directory, testType + "_*.csv"));
      } catch (Exception) {
        return Result;
      }
      // Sorting names in descending order puts the newest first because the time part is written
      // largest unit first with fixed width digits.
      Result.Sort((first, second) => string.Compare(Path.GetFileName(second), Path.GetFileName(first),
        StringComparison.OrdinalIgnoreCase));
      return Result;
    }

    public static DateTime? GetFileTime(string filePath, string testType) {
      string Name = Path.GetFileNameWithoutExtension(filePath);
      string Prefix = testType + "_";
      DateTime Start;
      // Null when the name does not start with the type and an underscore, case ignored, or the
      // rest does not match the file time format exactly.
      if (!Name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        return null;
      return DateTime.TryParseExact(Name.Substring(Prefix.Length), FileTimeFormat,
        CultureInfo.InvariantCulture, DateTimeStyles.None, out Start) ? Start : (DateTime?)null;
    }

    private static string Format(double value) {
      // NaN is written as an empty field and Parse turns an empty field back into NaN, so
      // unrecorded values survive a save and load. Invariant culture keeps the decimal point from
      // clashing with the comma separator; values round to three decimals, e.g. 12.34567 becomes
      // 12.346.
      return double.IsNaN(value) ? string.Empty : value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    private static double Parse(string text) {
      double Value;
      return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture,
        out Value) ? Value : double.NaN;
    }
  }

  /// <summary>
  /// Coordinates recordings so two never run at once. One instance is
  /// shared: StepTestSession.Get(device).
  /// </summary>
  public class StepTestSession {
    private static readonly StepTestSession _Session = new StepTestSession();
    private readonly object _Lock = new object();
    private readonly List<Action> _StoppedHandlers = new List<Action>();
    private bool _IsRunning;
    private bool _StopRequested;

    public bool IsRunning  { get { lock (_Lock) { return _IsRunning; } } }
    public bool StopRequested  { get { lock (_Lock) { return _StopRequested; } } }

    /// <summary>
    /// The device is not looked at: every caller shares one instance, so only one recording runs in
    /// the whole process.
    /// </summary>
    public static StepTestSession Get(object device) { return _Session; }

    /// <summary>
    /// Starts a recording; false when one is already running.
    /// </summary>
    public bool TryBegin() {
      lock (_Lock) {
        if (_IsRunning)
          return false;
        _IsRunning = true;
        // A stop left over from an earlier recording must not end the new one at once.
        _StopRequested = false;
        return true;
      }
    }

    public void RequestStop() {
      // Ignored when nothing runs, so no stop is left pending.
      lock (_Lock)
        if (_IsRunning)
          _StopRequested = true;
    }

    /// <summary>
    /// Asks the running recording to stop and reports when it has. When
    /// nothing is running the handler is invoked straight away.
    /// </summary>
    public void RequestStop(Action onStopped) {
      bool WasRunning;
      lock (_Lock) {
        WasRunning = _IsRunning;
        if (WasRunning) {
          _StopRequested = true;
          // Handlers wait for End; when nothing runs they are called at once on the calling
          // thread.
          if (onStopped != null)
            _StoppedHandlers.Add(onStopped);
        }
      }
      // Called outside the lock so the handler is not run while the session is locked.
      if (!WasRunning && onStopped != null)
        onStopped();
    }

    public void End() {
      List<Action> Handlers;
      lock (_Lock) {
        _IsRunning = false;
        _StopRequested = false;
        // Handlers are copied and cleared under the lock and run outside it, on the thread calling
        // End; each runs once, in the order added. An exception from one stops the rest.
        Handlers = new List<Action>(_StoppedHandlers);
        _StoppedHandlers.Clear();
      }
      foreach (Action Handler in Handlers)
        Handler();
    }
  }

  /// <summary>
  /// One row of the valve specification sheet.
  /// </summary>
  public class ValveInformationItem {
    public ValveInformationItem(string group, string key, string label, ValveItemKind kind, string[] suggestions) {
      Group = group;
      Key = key;
      Label = label;
      Kind = kind;
      Suggestions = suggestions;
    }

    public string Group { get; private set; }
    public string Key { get; private set; }
    public string Label { get; private set; }
    public ValveItemKind Kind { get; private set; }
    /// <summary>
    /// Pre set entries offered as suggestions, typed values stay free.
    /// </summary>
    public string[] Suggestions { get; private set; }
  }

  /// <summary>
  /// The valve specification, kept in ValveInformation.txt in a folder or in
  /// session memory. Keys are stable (English).
  /// </summary>
  public class ValveInformation {
    public const string FileName = "ValveInformation.txt";
    public const string ActuatorDiameterKey = "ActuatorDiameter";
    public const string StrokeKey = "Stroke";
    public const string EffectiveAreaKey = "EffectiveArea";

    public static readonly string[][] Groups = new[] {
      new[] { "Valve", "valvespec_group_valve", "Valve" },
      new[] { "Trim", "valvespec_group_trim", "Trim" },
      new[] { "Actuator", "valvespec_group_actuator", "Actuator" },
    };

    public const string ValveGroup = "Valve";
    public const string TrimGroup = "Trim";
    public const string ActuatorGroup = "Actuator";

    private static readonly string[] None = new string[0];

    public static readonly ValveInformationItem[] Items = new[] {
      new ValveInformationItem(ValveGroup, "ValveManufacturer", "Manufacturer", ValveItemKind.Text, None),
      new ValveInformationItem(ValveGroup, "ValveModel", "Model number", ValveItemKind.Text, None),
      new ValveInformationItem(ValveGroup, "ValveType", "Valve type", ValveItemKind.Text, new[] {
        "Globe", "Angle", "Ball", "Butterfly", "Plug", "Gate", "Diaphragm" }),
      new ValveInformationItem(ValveGroup, "BodySizeRating", "Size / class", ValveItemKind.Text, new[] {
        "1 in / 150", "2 in / 150", "2 in / 300", "3 in / 300", "4 in / 300", "DN50 / PN40", "DN80 / PN40",
        "DN100 / PN40" }),
      new ValveInformationItem(ValveGroup, "BodyMaterial", "Body material", ValveItemKind.Text, new[] {
        "WCB (carbon steel)", "WCC (carbon steel)", "LCB (low temp. carbon steel)", "LCC (low temp. carbon steel)",
        "WC6 (1.25Cr-0.5Mo)", "WC9 (2.25Cr-1Mo)", "C5 (5Cr-0.5Mo)", "C12A (9Cr-1Mo-V)", "CF8 (SS304)",
        "CF8M (SS316)", "CF3 (SS304L)", "CF3M (SS316L)", "CD4MCu (duplex SS)", "CE8MN (super duplex SS)",
        "A105 (forged carbon steel)", "F316 (forged SS316)", "Cast iron", "Ductile iron", "Bronze", "Monel",
        "Hastelloy C", "Inconel", "Titanium", "PVC", "PTFE lined" }),
      new ValveInformationItem(ValveGroup, "Stroke", "Rated travel (mm)", ValveItemKind.Length, new[] {
        "10", "15", "20", "25", "30", "40", "50", "60", "80", "100" }),
      new ValveInformationItem(ValveGroup, "StemDiameter", "Stem diameter (mm)", ValveItemKind.Length, new[] {
        "8", "10", "12.7", "16", "19", "25.4", "31.8" }),
      new ValveInformationItem(ValveGroup, "Packing", "Packing", ValveItemKind.Text, new[] {
        "PTFE V-ring", "PTFE V-ring (double)", "PTFE V-ring, live-loaded", "Filled PTFE (carbon / glass)",
        "Graphite (flexible graphite rings)", "Graphite, braided", "Graphite, live-loaded",
        "Graphite + carbon fiber (braided)", "Low emission (ISO 15848)", "PTFE / graphite composite", "Aramid fiber",
        "Bellows seal + packing", "O-ring (elastomer)" }),
      new ValveInformationItem(ValveGroup, "Flow", "Fluid", ValveItemKind.Text, new[] {
        "Water", "Steam", "Air", "Gas", "Oil", "Sea water", "Chemical", "Slurry", "Cryogenic (LNG)", "Hydrogen" }),
      new ValveInformationItem(ValveGroup, "InletPressure", "Inlet pressure", ValveItemKind.Text, None),
      new ValveInformationItem(ValveGroup, "OutletPressure", "Outlet pressure", ValveItemKind.Text, None),
      new ValveInformationItem(TrimGroup, "SeatType", "Seat type", ValveItemKind.Text, new[] {
        "Metal", "Soft (PTFE)", "Soft (elastomer)" }),
      new ValveInformationItem(TrimGroup, "LeakClass", "Leak class", ValveItemKind.Text, new[] {
        "II", "III", "IV", "V", "VI" }),
      new ValveInformationItem(TrimGroup, "PortDiameter", "Port diameter (mm)", ValveItemKind.Length, new[] {
        "12.7", "19", "25.4", "38", "50.8", "76", "101.6" }),
      new ValveInformationItem(TrimGroup, "PortType", "Port type", ValveItemKind.Text, new[] {
        "Unbalanced", "Balanced" }),
      new ValveInformationItem(TrimGroup, "TrimCharacteristic", "Trim characteristic", ValveItemKind.Text, new[] {
        "Linear", "Equal percentage", "Quick opening", "Modified parabolic" }),
      new ValveInformationItem(TrimGroup, "FlowDirection", "Flow direction", ValveItemKind.Text, new[] {
        "Flow to open", "Flow to close", "Up", "Down" }),
      new ValveInformationItem(ActuatorGroup, "ActuatorManufacturer", "Manufacturer", ValveItemKind.Text, None),
      new ValveInformationItem(ActuatorGroup, "ActuatorModel", "Model / size", ValveItemKind.Text, None),
      new ValveInformationItem(ActuatorGroup, "ActuatorType", "Actuator type", ValveItemKind.Text, new[] {
        "Pneumatic diaphragm", "Pneumatic piston", "Rack and pinion", "Scotch yoke" }),
      new ValveInformationItem(ActuatorGroup, "ActuatorAction", "Actuator action", ValveItemKind.Text, new[] {
        "Air to open", "Air to close", "Single acting (spring return)", "Double acting" }),
      new ValveInformationItem(ActuatorGroup, ActuatorDiameterKey, "Actuator Ø (mm)", ValveItemKind.Length, new[] {
        "200", "250", "280", "330", "400", "500", "600" }),
      new ValveInformationItem(ActuatorGroup, EffectiveAreaKey, "Effective area (cm²)", ValveItemKind.Area, None),
      new ValveInformationItem(ActuatorGroup, "FailPosition", "Fail position", ValveItemKind.Text, new[] {
        "Fail close", "Fail open", "Fail last" }),
      new ValveInformationItem(ActuatorGroup, "VolumeBooster", "Volume booster / quick release", ValveItemKind.Text,
        new[] { "No", "Volume booster", "Quick release", "Volume booster + quick release" }),
      new ValveInformationItem(ActuatorGroup, "SupplyAirPressure", "Supply air pressure", ValveItemKind.Text, new[] {
        "2 bar", "2.5 bar", "3 bar", "3.5 bar", "4 bar", "4.5 bar", "5 bar",
        "5.5 bar", "6 bar", "6.5 bar", "7 bar" }),
    };

    /// <summary>
    /// One sheet for the whole process, kept under the empty key; Load and Save copy it, so edits
    /// to a loaded sheet change nothing until it is saved.
    /// </summary>
    private static readonly Dictionary<string, ValveInformation> _MemoryValues =
      new Dictionary<string, ValveInformation>();
    private readonly Dictionary<string, string> _Values = new Dictionary<string, string>();

    public double ActuatorDiameter { get { return ParseNumber(this[ActuatorDiameterKey]); } }
    public double StrokeMm { get { return ParseNumber(this[StrokeKey]); } }
    public double EffectiveAreaCm2 { get { return ParseNumber(this[EffectiveAreaKey]); } }
    /// <summary>
    /// Actuator area in mm² from the effective area, else from the actuator
    /// diameter; NaN when neither is known.
    /// </summary>
    public double ActuatorAreaMm2 {
      get {
        // The effective area wins over the diameter. 1 cm² is 100 mm², so 490 cm² gives 49000 mm²;
        // a 250 mm diameter gives π·250²/4 ≈ 49087 mm².
        double Area = EffectiveAreaCm2;
        if (!double.IsNaN(Area))
          return Area * 100;
        double Diameter = ActuatorDiameter;
        return double.IsNaN(Diameter) ? double.NaN : Math.PI * Diameter * Diameter / 4;
      }
    }
    /// <summary>
    /// True when the effective area value itself is filled in.
    /// </summary>
    public bool HasEffectiveArea { get { return !double.IsNaN(EffectiveAreaCm2); } }

    public string this[string key] {
      get {
        string Value;
        return _Values.TryGetValue(key, out Value) ? Value : string.Empty;
      }
      // Null becomes empty and values are trimmed, so a key set to spaces reads as empty; missing
      // keys read empty too.
      set { _Values[key] = value == null ? string.Empty : value.Trim(); }
    }

    /// <summary>
    /// True when no value is filled in.
    /// </summary>
    public bool IsEmpty {
      get {
        // Keys set to empty values still count as empty.
        foreach (string Value in _Values.Values)
          if (!string.IsNullOrEmpty(Value))
            return false;
        return true;
      }
    }

    /// <summary>
    /// Label of an item for display; size items show the unit the sheet is
    /// displayed in.
    /// </summary>
    public static string GetDisplayLabel(ValveInformationItem item) {
      switch (item.Kind) {
        // Only labels containing exactly "(mm)" or "(cm²)" get their unit swapped.
        case ValveItemKind.Length : return item.Label.Replace("(mm)", "(" + UnitSetting.LengthUnit + ")");
        case ValveItemKind.Area : return item.Label.Replace("(cm²)", "(" + UnitSetting.AreaUnit + ")");
        default : return item.Label;
      }
    }

    /// <summary>
    /// Value of a key converted to the display unit; saved millimetres and
    /// square centimetres otherwise.
    /// </summary>
    public string GetDisplayText(string key) {
      ValveInformationItem Item = Array.Find(Items, I => I.Key == key);
      // A key not in Items is returned as stored.
      return Item == null ? this[key] : ToDisplayText(Item.Kind, this[key]);
    }

    /// <summary>
    /// Value converted to the display unit; text that is not a plain number
    /// passes through unchanged.
    /// </summary>
    public static string ToDisplayText(ValveItemKind kind, string text) {
      double Value;
      // With a length setting of 0, or text that is not a single positive number, the stored text
      // is shown as is.
      if (kind == ValveItemKind.Text || UnitSetting.Length == 0 || !TryParseValue(text, out Value))
        return text;
      // Stored square centimetres reach FromMm2 as square millimetres, hence the factor 100.
      return (kind == ValveItemKind.Length ? UnitSetting.FromMm(Value) : UnitSetting.FromMm2(Value * 100))
        .ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Text converted back to the stored unit (millimetres / square
    /// centimetres) when it was entered in a shown display unit.
    /// </summary>
    public static string ToSavedText(ValveItemKind kind, string text, int shownLengthUnit) {
      double Value;
      if (kind == ValveItemKind.Text || shownLengthUnit <= 0 || !TryParseValue(text, out Value))
        return text;
      // Shown lengths are taken as inches and areas as square inches: 10 becomes 254 mm and 100
      // becomes 645.16 cm², rounded to two decimals.
      return (kind == ValveItemKind.Length ? Value * 25.4 : Value * 6.4516)
        .ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static bool TryParseValue(string text, out double value) {
      value = double.NaN;
      // Unlike ParseNumber, the whole text must be the number; a comma counts as a decimal point,
      // and zero or negative values fail.
      return !string.IsNullOrEmpty(text)
        && double.TryParse(text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
          System.Globalization.CultureInfo.InvariantCulture, out value) && value > 0;
    }

    private static double ParseNumber(string text) {
      // Takes the first number in the text, so "approx. 250 mm" gives 250 and "12,5" gives 12.5; a
      // minus sign is ignored, and zero or no number gives NaN.
      System.Text.RegularExpressions.Match Match =
        System.Text.RegularExpressions.Regex.Match(text ?? string.Empty, @"\d+([.,]\d+)?");
      double Value;
      return Match.Success && double.TryParse(Match.Value.Replace(',', '.'),
        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out Value)
        && Value > 0 ? Value : double.NaN;
    }

    /// <summary>
    /// Loads the valve specification from the given folder; empty when the
    /// file is missing. An empty folder name reads the session memory.
    /// </summary>
    public static ValveInformation Load(string directory) {
      ValveInformation Result = new ValveInformation();
      if (string.IsNullOrEmpty(directory)) {
        ValveInformation Memory;
        return _MemoryValues.TryGetValue(string.Empty, out Memory) ? Memory.Clone() : Result;
      }
      string Path = System.IO.Path.Combine(directory, FileName);
      if (!File.Exists(Path))
        return Result;
      foreach (string Line in File.ReadAllLines(Path, Encoding.UTF8)) {
        int Separator = Line.IndexOf('=');
        // Lines starting with # and lines with nothing before the = are skipped; the value runs to
        // the end of the line, so it may hold further = signs. A repeated key keeps its last
        // value.
        if (Separator > 0 && !Line.StartsWith("#", StringComparison.Ordinal))
          Result[Line.Substring(0, Separator).Trim()] = Line.Substring(Separator + 1);
      }
      return Result;
    }

    public void Save(string directory) {
      if (string.IsNullOrEmpty(directory)) {
        _MemoryValues[string.Empty] = Clone();
        return;
      }
      Directory.CreateDirectory(directory);
      StringBuilder Sb = new StringBuilder();
      Sb.AppendLine("# ASD Positioner DTM control valve specification (lengths mm, area cm2)");
      // Only keys listed in Items are written, in that order; other keys read by Load are dropped.
      // Line breaks become spaces because each value must fit on one line.
      foreach (ValveInformationItem Item in Items)
        Sb.AppendLine(Item.Key + "=" + this[Item.Key].Replace("\r", " ").Replace("\n", " "));
      File.WriteAllText(System.IO.Path.Combine(directory, FileName), Sb.ToString(), Encoding.UTF8);
    }

    public ValveInformation Clone() {
      ValveInformation Result = new ValveInformation();
      foreach (KeyValuePair<string, string> Entry in _Values)
        Result._Values[Entry.Key] = Entry.Value;
      return Result;
    }
  }
}
