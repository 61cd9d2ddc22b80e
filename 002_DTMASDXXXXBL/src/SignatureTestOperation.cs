/*
 * Runs a valve signature test on a worker thread and charts, analyses and saves its readings.
 * Execute checks the hold time, claims the device's StepTestSession, locks the inputs and queues
 * RunTest, while a Stop definition only flags that session. RunTest chooses a path by firmware
 * revision. On newer firmware it starts the device's own signature, polls PV and pressure against
 * an ideal SignaturePlan, and lets FinalPositionDetector end the run. Otherwise it drives the
 * valve itself through Hold and Ramp, which share the _readFailures and _holdTimeouts counters.
 * RunTest's finally block always cleans up and releases the session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using DeviceASDXXXX.Controls;
using uDPI.Common;
using uDPI.Configuration;
using uDPI.Data;
using uDPI.DataTypes;
using uDPI.Device;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Operations;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// Operation of the valve signature test.
    /// 
    /// Firmware with the new commands : the test is started with command 194 (TRACE 2) and the 
    /// DTM reads PV / output pressure with command 193 until the test has ended.
    /// 
    /// Older firmware : the DTM moves the valve itself with the fixed loop current and 
    /// collects PV / output pressure at each part of the stroke.
    /// </summary>
    public class SignatureTestOperation : OperationBase
    {
        /// <summary>
        /// Passed to StepTestResult, and used with the device id to pick the save directory.
        /// </summary>
        private const string TestType = "Signature";

        /// <summary>
        /// Stroke end points of the fixed-current path, used instead of 0 and 100, so its
        /// conditions text reads "Stroke 1 -&gt; 99 -&gt; 1 %".
        /// </summary>
        private const double FixedCurrentLow = 1;
        private const double FixedCurrentHigh = 99;

        /// <summary>
        /// Consecutive failed reads that end the test; command mode counts them in a local,
        /// fixed-current mode in _readFailures.
        /// </summary>
        private const int MaxReadFailures = 5;
        /// <summary>
        /// Wait for the asynchronous reads of the device id and the cutoff values; after it the
        /// value is taken as not read.
        /// </summary>
        private const int ReadTimeoutMilliseconds = 10000;

        /// <summary>
        /// Spacing of the ideal ramp steps built by CreateIdealSteps; a 0 to 100 ramp at 0.5 %/s
        /// lasts 200 s and gives 400 steps.
        /// </summary>
        private const double RampStepSeconds = 0.5;
        /// <summary>
        /// A hold is reached when the absolute difference between PV and the hold position is at
        /// most this, in percent.
        /// </summary>
        private const double HoldTolerance = 0.5;

        /// <summary>
        /// Lower limit of the time a hold waits for its position (seconds).
        /// </summary>
        private const double MinHoldTimeout = 30;

        /// <summary>
        /// Indexed by the Signature_Rate selection; the same index is sent to
        /// SignatureCommand.Start, and ReadEnumValue keeps it within 0..3, defaulting to 1 (0.5
        /// %/s).
        /// </summary>
        private static readonly double[] IncreaseRates = { 0.2, 0.5, 1, 2 };

        /// <summary>
        /// Consecutive failed fixed-current reads, reset per run and after each good read; RunTest
        /// reads it after a -1 result to tell a read failure from a write failure.
        /// </summary>
        private int _readFailures;
        /// <summary>
        /// Holds that ended by timeout instead of reaching HoldTolerance; reported as a warning
        /// only when the run completed.
        /// </summary>
        private int _holdTimeouts;

        private readonly IWidgetController _widgetController;
        private readonly OperationDefinition _definition;

        /// <summary>
        /// These four are set in Execute and then used by the worker thread running RunTest.
        /// </summary>
        private StepResponseChart _chart;
        private StepTestSession _session;
        private IClientDevice _device;
        private ILogger _log;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="definition">Operation definition.</param>
        /// <param name="widgetController">Widget controller.</param>
        /// <param name="logger">Logger.</param>
        public SignatureTestOperation(SignatureTestOperationDefinition definition, IWidgetController widgetController, ILogger logger)
            : base(definition, widgetController, logger)
        {
            _widgetController = widgetController;
            _definition = definition;
        }

        /// <summary>
        /// Start button executes, the Stop button requests the test to stop.
        /// </summary>
        /// <returns>true, always.</returns>
        public override bool Execute()
        {
            // Declared outside the check because TryParse fills it and the worker delegate
            // captures it.
            double holdTime;
            // Taken from the base class on every call, including a Stop call, so a Stop re-reads
            // the same device.
            _device = _Device;
            _log = _Log;

            // Nothing can run without both; the method still returns true, as on every path.
            if (_widgetController == null || _device == null)
            {
                _log.Error("SignatureTestOperation :: Execute : WidgetController or Device is Null");
                return true;
            }

            // Both the start and the stop definitions get the same per-device session, which is
            // how a Stop call reaches a running worker.
            _session = StepTestSession.Get(_device);

            // The Stop button runs this operation under another definition name; it only sets the
            // session's flag, which IsStopRequested polls between reads.
            if (_definition.Name == "StopSignatureWindowTest")
            {
                _log.Info("SignatureTestOperation :: Execute : Stop requested by the user");
                _session.RequestStop();
                return true;
            }

            // The hold time must parse with the current culture and lie within 1..60 s; "0.5" or
            // "90" shows the warning and nothing starts.
            IDataItem holdTimeItem = _widgetController.GetItem("Signature_Hold_Time");
            if (holdTimeItem == null || holdTimeItem.Value == null
                || !double.TryParse(holdTimeItem.Value.ToString(), out holdTime)
                || holdTime < 1 || holdTime > 60)
            {
                ShowWarning("WarningMessage_Of_HoldTime");
                return true;
            }

            // Falls back to index 1 when the item is missing, unparsable or out of range.
            int    rateIndex = ReadEnumValue("Signature_Rate", 1);
            _chart  = _widgetController.GetControl("SignatureChart") as StepResponseChart;
            if (_chart == null)
            {
                _log.Error("SignatureTestOperation :: Execute : StepResponseChart is Null");
                return true;
            }

            // Only one test may run per session. From here the session stays claimed until
            // RunTest's finally calls End.
            if (!_session.TryBegin())
            {
                _log.Warning("SignatureTestOperation :: Execute : A test is already running");
                return true;
            }

            _chart.RegisterStartEvent(_definition.Name);
            // Inputs are locked before the worker starts, so hold time and rate cannot change
            // while the test runs.
            ControlEnableOrDisable(false);

            // Execute returns at once while the test runs on a pool thread. This catch only logs
            // what RunTest's own handling let through, and it swallows a logging failure as well,
            // so no exception escapes on the pool thread.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    RunTest(holdTime, rateIndex);
                }
                catch (Exception ex)
                {
                    try { _log.Error("SignatureTestOperation :: RunTest : " + ex.Message + Environment.NewLine + ex.StackTrace); }
                    catch (Exception) { /* Logging failure is safe to ignore. */ }
                }
            });

            return true;
        }

        /// <summary>
        /// Background worker that runs the test and saves the result.
        /// </summary>
        /// <param name="holdTime">Hold time in seconds.</param>
        /// <param name="rateIndex">Index in IncreaseRates.</param>
        private void RunTest(double holdTime, int rateIndex)
        {
            // The finally block reads these flags: completed decides saving, and isCommandMode
            // plus completed decide whether the firmware is told to stop.
            StepTestResult result = null;
            string         savePath = null;
            string         warning = null;
            bool           hasError = false;
            bool           completed = false;
            bool           isCommandMode = false;
            // Non-null only on the fixed-current path; later code tests it to tell the two paths
            // apart.
            FixedCurrentDriver driver = null;

            try
            {
                // Paused for the whole run; the finally block resumes it even when a setup step
                // returns early.
                TrendSettings.PauseForTest();

                double rate = IncreaseRates[rateIndex];
                string deviceId = ReadDeviceId();
                // The revision alone picks the path: useCommand runs the firmware signature,
                // otherwise the DTM moves the valve itself.
                int softwareRevision = DeviceFirmware.ReadSoftwareRevision(_widgetController, _log);
                bool useCommand      = DeviceFirmware.HasNewCommands(softwareRevision);
                Stopwatch stopwatch = Stopwatch.StartNew();
                double lowPosition  = useCommand ? 0  : FixedCurrentLow;
                double highPosition = useCommand ? 100 : FixedCurrentHigh;
                // Appended to the conditions only in fixed-current mode.
                string commandPath = "Input DTM";

                // With rate 0.5 and hold 10 this gives "Increase rate 0.5 %/s; Hold time 10 s;
                // Stroke 0 -> 100 -> 0 %"; the 0.# format shows 12.5 as "12.5" and 10 as "10".
                string conditions = useCommand
                    ? string.Format(CultureInfo.InvariantCulture,
                        "Increase rate {0} %/s; Hold time {1:0.#} s; Stroke 0 -> 100 -> 0 %", rate, holdTime)
                    : string.Format(CultureInfo.InvariantCulture,
                        "Increase rate {0} %/s; Hold time {1:0.#} s; Stroke {2:0} -> {3:0} -> {2:0} %; {4}",
                        rate, holdTime, lowPosition, highPosition, commandPath);
                // When both values were read this adds, for example, "; Shut off 2.5 %; Full open
                // 98.5 %"; a failed read adds nothing.
                string cutoff = ReadCutoffConditions();
                if (!string.IsNullOrEmpty(cutoff))
                {
                    conditions += "; " + cutoff;
                }

                // Created before the device is prepared. An early return below leaves completed
                // false, so the finally block neither saves it nor sends Stop, but it still passes
                // it to EndTest along with the warning.
                result = new StepTestResult(TestType, DateTime.Now, holdTime, deviceId) { Conditions = conditions };

                if (!useCommand)
                {
                    driver = new FixedCurrentDriver(_widgetController, _log);
                    // An early return jumps to the finally block with hasError set; BeginTest has
                    // not run yet at that point.
                    if (!driver.Enable())
                    {
                        warning = GetText("steptest_loop_mode_error_label", "The Loop Current Mode could not be disabled.");
                        hasError = true;
                        return;
                    }
                    // The valve is sent to the low end before timeOffset is taken, so the first
                    // hold starts there.
                    if (!driver.MoveTo(lowPosition))
                    {
                        warning = GetText("steptest_write_error_label", "The loop current could not be written. The test was stopped.");
                        hasError = true;
                        return;
                    }
                }
                else
                {
                    double pv;
                    double pressure;
                    // A first read probes support: if it fails, the device is treated as having no
                    // signature and the test ends before anything is started.
                    if (!SignatureCommand.Read(_widgetController, _log, out pv, out pressure))
                    {
                        warning = GetText("signature_not_supported_label",
                            "This device does not support the valve signature (Graphic LCD model with firmware SW 3 or later).");
                        hasError = true;
                        return;
                    }

                    // isCommandMode becomes true only after Start succeeds, so Stop is sent only
                    // to firmware that was really started.
                    if (!SignatureCommand.Start(_widgetController, _log, holdTime, rateIndex))
                    {
                        warning = GetText("signature_start_error_label", "The valve signature could not be started. The test was stopped.");
                        hasError = true;
                        return;
                    }
                    isCommandMode = true;
                }

                // Time zero of every step and sample; the setup reads and the start command do not
                // count toward test time.
                double timeOffset = stopwatch.Elapsed.TotalSeconds;
                SignaturePlan plan = null;

                if (driver == null)
                {
                    // With hold 10 s and rate 0.5 %/s, End is 10 + 200 + 10 + 200 + 10 = 430 s.
                    plan = SignaturePlan.CreateFirmware(holdTime, rate);
                    result.PlannedDuration = plan.End;

                    List<StepTestStep> idealSteps = plan.CreateIdealSteps();
                    // The ideal course is stored in the result, so the saved file keeps the
                    // planned steps alongside the samples.
                    result.Steps.AddRange(idealSteps);

                    _chart.BeginTest(result, plan.End);
                    _chart.AddSteps(idealSteps);
                }
                else
                {
                    // The fixed-current chart length covers only the two ramps: 2 × (99 − 1) / 0.5
                    // = 392 s, without the holds.
                    _chart.BeginTest(result, 2 * (highPosition - lowPosition) / rate);
                }

                _log.Info(string.Format(CultureInfo.InvariantCulture,
                    "SignatureTestOperation :: RunTest : Start, {0}, end {1}, software revision {2}, {3}, device {4}",
                    conditions,
                    plan == null ? "-" : plan.End.ToString("0.0", CultureInfo.InvariantCulture) + " s",
                    softwareRevision,
                    useCommand ? "Command 194 TRACE 2 started, Command 193 readings" : "DTM fixed current",
                    deviceId));

                if (!useCommand)
                {
                    // A negative revision is shown as "?".
                    _chart.ShowMessage(string.Format(GetText("pst_fixed_current_label", "Firmware SW {0} : the DTM moves the valve with the fixed loop current."), softwareRevision < 0 ? "?" : softwareRevision.ToString(CultureInfo.InvariantCulture)), false);
                }

                // Set before the measuring loops, which clear it on stop or failure.
                completed = true;
                // Used only by the command-mode loop below; the fixed-current path counts in
                // _readFailures.
                int consecutiveFailures = 0;

                if (driver != null)
                {
                    int fixedResult = RunWithFixedCurrent(result, stopwatch, timeOffset, driver,
                        lowPosition, highPosition, rate, holdTime);

                    // -1 comes either from five consecutive failed reads or from a failed MoveTo;
                    // the failure counter tells which.
                    if (fixedResult < 0)
                    {
                        warning = _readFailures >= MaxReadFailures
                            ? GetText("signature_read_error_label", "PV / output pressure could not be read. The test was stopped.")
                            : GetText("steptest_write_error_label", "The loop current could not be written. The test was stopped.");
                        hasError = true;
                    }

                    // A 0 (stopped) leaves warning null, so the finally block later shows the
                    // "stopped" text.
                    completed = fixedResult > 0;
                    // Hold timeouts produce a warning but not an error, and the result is still
                    // saved.
                    if (completed && _holdTimeouts > 0)
                    {
                        warning = string.Format(GetText("signature_hold_timeout_label",
                            "{0} hold(s) ended by the hold time : PV did not come within ±0.5 % of the hold position."), _holdTimeouts);
                    }
                }

                // Built only in command mode, where plan is set. The valve may start anywhere, even
                // 50 % or more away from 0, so no PV tells the stroke's top from the start: the turn is
                // given as unknown and the detector arms at the final hold's start, after the return.
                FinalPositionDetector endDetector = driver == null
                    ? new FinalPositionDetector(double.NaN, 0, plan.End - holdTime, plan.End, _log, "SignatureTestOperation")
                    : null;

                // Runs only in command mode; with a driver the condition is false at once. It ends
                // on a stop, on five failed reads in a row, or when the detector reports the end.
                while (driver == null)
                {
                    // Clearing completed makes the finally block send Stop to the firmware and
                    // skip saving.
                    if (IsStopRequested())
                    {
                        completed = false;
                        break;
                    }

                    double pv;
                    double pressure;
                    // The loop has no delay of its own, so its pace is set by how long each read
                    // takes; a failed read is retried at once.
                    bool isRead = SignatureCommand.Read(_widgetController, _log, out pv, out pressure);
                    // Taken after the read returns, so the time includes the read's duration.
                    double time = stopwatch.Elapsed.TotalSeconds - timeOffset;

                    if (!isRead)
                    {
                        if (++consecutiveFailures >= MaxReadFailures)
                        {
                            warning = GetText("signature_read_error_label", "PV / output pressure could not be read. The test was stopped.");
                            hasError = true;
                            completed = false;
                            break;
                        }
                        continue;
                    }
                    consecutiveFailures = 0;

                    // SV comes from the ideal plan, not from the device: with hold 10 and rate
                    // 0.5, t = 110 s lies in the first ramp, giving 100 × 100 / 200 = 50 %.
                    double sv = plan.GetSv(time);
                    StepTestSample sample = new StepTestSample { Time = time, Target = sv, Sv = sv, Pv = pv, Pressure = pressure };
                    result.Samples.Add(sample);
                    _chart.AddSample(sample);

                    // An end found by the detector leaves completed true, so the result is
                    // analysed and saved and no Stop is sent.
                    if (endDetector.Update(time, pv))
                    {
                        break;
                    }
                }

                if (completed)
                {
                    // The analysis figures are only logged here.
                    SignatureAnalysis analysis = new SignatureAnalysis(result);
                    _log.Info(string.Format(CultureInfo.InvariantCulture,
                        "SignatureTestOperation :: RunTest : Friction avg {0:0.000} / max {1:0.000} / min {2:0.000} bar, bench set {3:0.00} ~ {4:0.00} bar, seat {5:0.00} bar, ranged travel {6:0.00} ~ {7:0.00} %",
                        analysis.FrictionAverage, analysis.FrictionMax, analysis.FrictionMin,
                        analysis.BenchSetAtZero, analysis.BenchSetAtFull, analysis.SeatPressure,
                        analysis.ZeroRangedTravel, analysis.FullRangedTravel));
                }
            }
            catch (Exception ex)
            {
                _log.Error("SignatureTestOperation :: RunTest : " + ex.Message + Environment.NewLine + ex.StackTrace);
                // Any exception becomes an error shown to the user, and the result is not saved.
                warning = ex.Message;
                hasError = true;
                completed = false;
            }
            finally
            {
                // A run the detector ended is left alone; only stopped, failed or thrown runs in
                // command mode send Stop.
                if (isCommandMode && !completed)
                {
                    // Make sure the firmware is not left drawing.
                    try
                    {
                        SignatureCommand.Stop(_widgetController, _log);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("SignatureTestOperation :: RunTest : Failed to stop the signature. " + ex.Message);
                    }
                }

                // Cleared on every exit path, whatever the outcome.
                FirmwareTestCommands.IsRunning = false;

                if (driver != null)
                {
                    try
                    {
                        // Returns to 0 %, not to the 1 % low end; the result of MoveTo is not
                        // checked, and only an exception is logged.
                        driver.MoveTo(0);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("SignatureTestOperation :: RunTest : Failed to return to 0 %. " + ex.Message);
                    }
                }

                // Balances PauseForTest and runs on every path.
                TrendSettings.ResumeForTest();

                try
                {
                    // A failed save turns into an error warning but leaves completed true.
                    if (completed && result != null)
                    {
                        try
                        {
                            string directory = StepTestResult.GetDirectory(result.DeviceId, result.TestType);
                            savePath = result.Save(directory);
                            _log.Info("SignatureTestOperation :: RunTest : Saved " + savePath);
                        }
                        catch (Exception ex)
                        {
                            _log.Error("SignatureTestOperation :: RunTest : Failed to save the result. " + ex.Message);
                            warning = GetText("steptest_save_error_label", "The result could not be saved") + " : " + ex.Message;
                            hasError = true;
                        }
                    }
                    else if (warning == null)
                    {
                        // The "stopped" text appears only when nothing more specific was set, for
                        // example after a user stop.
                        warning = GetText("steptest_stopped_label", "The test was stopped. The result is not saved.");
                    }

                    _log.Info(string.Format("SignatureTestOperation :: RunTest : End, completed {0}, {1} readings",
                        completed, result == null ? 0 : result.Samples.Count));

                    // savePath is null whenever the result was not saved.
                    _chart.EndTest(result, savePath, warning, hasError);
                    ControlEnableOrDisable(true);
                }
                catch (Exception ex)
                {
                    _log.Error("SignatureTestOperation :: RunTest : End of the test failed. " + ex.Message + Environment.NewLine + ex.StackTrace);
                }
                finally
                {
                    // The innermost finally, so the session is released even if the chart or
                    // control updates throw, and a new test can begin.
                    _session.End();
                }
            }
        }

        /// <summary>
        /// Drives the valve with the fixed loop current, an increase (0..100), a decrease (100..0) 
        /// and a hold at the end of each stroke, and collects a reading at each part of it.
        /// </summary>
        /// <returns>1 completed, 0 stopped, -1 failed.</returns>
        private int RunWithFixedCurrent(StepTestResult result, Stopwatch stopwatch, double timeOffset,
            FixedCurrentDriver driver, double low, double high, double rate, double holdTime)
        {
            // Holds end as soon as PV is within tolerance; the timeout is only a limit: hold 10
            // gives 30 s, hold 45 gives 45 s.
            double timeout = Math.Max(MinHoldTimeout, holdTime);

            // Both counters are shared by Hold, Ramp and ReadSample and are reset for each run.
            _readFailures = 0;
            _holdTimeouts = 0;

            // The first hold has no previous position, hence NaN. Each later stage runs only after
            // a 1, so a 0 or -1 passes unchanged to RunTest.
            int configured = Hold(result, stopwatch, timeOffset, driver, double.NaN, low, timeout);

            // 0..100 %
            if (configured > 0) configured = Ramp(result, stopwatch, timeOffset, driver, low, high, rate);
            if (configured > 0) configured = Hold(result, stopwatch, timeOffset, driver, low, high, timeout);

            // 100..0 %
            if (configured > 0) configured = Ramp(result, stopwatch, timeOffset, driver, high, low, rate);
            if (configured > 0) configured = Hold(result, stopwatch, timeOffset, driver, high, low, timeout);

            return configured;
        }

        /// <summary>
        /// Holds the valve at a position until its PV comes within the tolerance of it, or until 
        /// the timeout has passed.
        /// </summary>
        /// <param name="from">Position at the start of the hold (NaN at the very beginning).</param>
        /// <returns>1 completed, 0 stopped, -1 failed.</returns>
        private int Hold(StepTestResult result, Stopwatch stopwatch, double timeOffset,
            FixedCurrentDriver driver, double from, double position, double timeout)
        {
            TimeSpan elapsed = stopwatch.Elapsed;
            double start = elapsed.TotalSeconds - timeOffset;

            // The step is recorded before the move, so it stays in the result even if MoveTo
            // fails.
            StepTestStep step = new StepTestStep { Time = start, From = from, To = position };
            result.Steps.Add(step);
            _chart.AddStep(step);

            // The valve is moved once; the loop below only reads until PV arrives.
            if (!driver.MoveTo(position))
            {
                return -1;
            }

            StepTestSample sample;
            do
            {
                if (IsStopRequested()) return 0;

                // A failed read (0) leaves sample null and the loop keeps reading until the
                // timeout; a -1 ends the hold.
                int read = ReadSample(result, stopwatch, timeOffset, position, out sample);
                if (read < 0) return -1;

                if (sample != null && Math.Abs(sample.Pv - position) <= HoldTolerance)
                {
                    _log.Info(string.Format(CultureInfo.InvariantCulture,
                        "SignatureTestOperation :: Hold : {0:0} % reached at {1:0.0} s (PV {2:0.00} %, {3:0.000} bar)",
                        position, sample.Time, sample.Pv, sample.Pressure));
                    break;
                }

                // Refreshed only after the tolerance check, so each pass reads at least once
                // before the timeout is tested.
                elapsed = stopwatch.Elapsed;
            }
            while (elapsed.TotalSeconds - timeOffset - start <= timeout);

            // Only the last sample counts: at 99 % a last PV of 98.3 is 0.7 away, and a failed
            // last read also counts. The hold still returns 1 so the stroke goes on.
            if (sample == null || Math.Abs(sample.Pv - position) > HoldTolerance)
            {
                _holdTimeouts++;
                _log.Warning(string.Format(CultureInfo.InvariantCulture,
                    "SignatureTestOperation :: Hold : {0:0} % not reached within {1:0} s (PV {2})",
                    position, timeout, sample == null ? "-" : sample.Pv.ToString("0.00", CultureInfo.InvariantCulture)));
            }

            return 1;
        }

        /// <summary>
        /// Ramps the loop current one step at a time so the point crosses the range continuously.
        /// </summary>
        /// <returns>1 completed, 0 stopped, -1 failed.</returns>
        private int Ramp(StepTestResult result, Stopwatch stopwatch, double timeOffset,
            FixedCurrentDriver driver, double from, double to, double rate)
        {
            TimeSpan elapsed = stopwatch.Elapsed;
            double start   = elapsed.TotalSeconds - timeOffset;

            // Direction lets one loop serve both the increase and the decrease.
            double direction = to > from ? 1 : -1;
            double previousCommand = from;

            while (true)
            {
                if (IsStopRequested()) return 0;

                elapsed       = stopwatch.Elapsed;
                double time   = elapsed.TotalSeconds - timeOffset;
                // The target grows linearly from the ramp's start: from 1 toward 99 at 0.5 %/s, 20
                // s in gives 11 %.
                double target = from + (direction * rate * (time - start));

                // The end point itself is never sent here; the following Hold moves the valve
                // there.
                if ((direction > 0 && target >= to) || (direction < 0 && target <= to))
                {
                    break;
                }

                // A new target is sent on every pass, so the number of steps depends on how long
                // each read takes, not on RampStepSeconds.
                if (!driver.MoveTo(target))
                {
                    return -1;
                }

                // Each step joins the previous command to the new one, so the chart draws the
                // actual staircase that was sent.
                StepTestStep step = new StepTestStep { Time = time, From = previousCommand, To = target, IsRamp = true };
                result.Steps.Add(step);
                _chart.AddStep(step);
                previousCommand = target;

                StepTestSample sample;
                // A failed read (0) is ignored and the ramp continues; only five consecutive
                // failures stop it.
                int read = ReadSample(result, stopwatch, timeOffset, target, out sample);
                if (read < 0) return -1;
            }

            return 1;
        }

        /// <summary>
        /// Reads PV and output pressure and adds the reading to the result and the chart.
        /// </summary>
        /// <returns>1 read, 0 not read but continue, -1 stop.</returns>
        private int ReadSample(StepTestResult result, Stopwatch stopwatch, double timeOffset, double sv, out StepTestSample sample)
        {
            sample = null;

            double pv;
            double pressure;
            // Uses the legacy read, whereas the command-mode loop uses Read.
            bool isRead = SignatureCommand.ReadLegacy(_widgetController, _log, out pv, out pressure);

            if (!isRead)
            {
                // The counter runs across Hold and Ramp and is reset only by a good read, so
                // failures spread over both still add up to the limit.
                if (++_readFailures >= MaxReadFailures)
                {
                    return -1;
                }
                return 0;
            }
            _readFailures = 0;

            sample = new StepTestSample
            {
                Time     = stopwatch.Elapsed.TotalSeconds - timeOffset,
                Target   = sv,
                Sv       = sv,
                Pv       = pv,
                Pressure = pressure
            };

            result.Samples.Add(sample);
            _chart.AddSample(sample);

            return 1;
        }

        /// <summary>
        /// Reads the selected index of an enum item.
        /// </summary>
        private int ReadEnumValue(string itemName, int defaultValue)
        {
            EnumDataItem item = _widgetController.GetItem(itemName) as EnumDataItem;
            int value;
            // The value comes from the selected entry's definition Value, not from its position in
            // the list.
            if (item == null || item.CurrentEnumDataValue == null || item.CurrentEnumDataValue.EnumItemDefinition == null
                || item.CurrentEnumDataValue.EnumItemDefinition.Value == null
                || !int.TryParse(item.CurrentEnumDataValue.EnumItemDefinition.Value.ToString(), out value))
            {
                return defaultValue;
            }

            // The range check is against IncreaseRates, so any other enum item gets the same
            // bounds.
            return value >= 0 && value < IncreaseRates.Length ? value : defaultValue;
        }

        /// <summary>
        /// Whether the user asked the test to stop, or the DTM was closed.
        /// </summary>
        private bool IsStopRequested()
        {
            // Closing the DTM counts as a stop, so the worker winds down and releases the session.
            return _session.StopRequested || !_widgetController.IsActive;
        }

        /// <summary>
        /// Shows a warning message box.
        /// </summary>
        private void ShowWarning(string key)
        {
            // Unlike GetText, this has no fallback text.
            _device.ShowMessageBox(_device.ResourceProvider.GetString(key),
                _device.ResourceProvider.GetString("res_Warning"), MessageButtons.OK);
        }

        /// <summary>
        /// Gets a device-specific string, falls back on the default.
        /// </summary>
        private string GetText(string key, string defaultText)
        {
            try
            {
                string text = _device == null || _device.ResourceProvider == null
                    ? null
                    : _device.ResourceProvider.GetString(key);
                // A provider that returns the key itself, or an empty string, is treated as having
                // no entry, and the default text is used.
                return string.IsNullOrEmpty(text) || text == key ? defaultText : text;
            }
            catch (Exception)
            {
                return defaultText;
            }
        }

        /// <summary>
        /// Locks the controls that change the test while the test is running.
        /// </summary>
        private void ControlEnableOrDisable(bool isEnabled)
        {
            try
            {
                // The Stop button is enabled exactly when the other inputs are disabled, so only
                // one of Start and Stop can act at a time.
                IControl stopButton     = _widgetController.GetControl("Stop_Signature_Window_Test");
                ButtonControl startButton = _widgetController.GetControl("Start_Signature_Window_Test") as ButtonControl;

                if (stopButton  != null) stopButton.Enabled = !isEnabled;
                if (startButton != null) startButton.SetButtonControlDisable(isEnabled);

                // These are the two inputs Execute reads before starting.
                string[] controlNames = { "Signature_Hold_Time", "Signature_Rate" };
                foreach (string controlName in controlNames)
                {
                    IDataItem item = _widgetController.GetItem(controlName);
                    if (item != null) item.Enabled = isEnabled;
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged at debug level and never stops the test or its
                // cleanup.
                _log.Debug("SignatureTestOperation :: ControlEnableOrDisable : " + ex.Message);
            }
        }

        /// <summary>
        /// Shut Off / Full Open (percent) read at the start of the test.
        /// </summary>
        private string ReadCutoffConditions()
        {
            // NaN marks "not read", because 0 % is a valid reading.
            double shutOff = double.NaN;
            double fullOpen = double.NaN;

            DpiList<ReadSpecifier> specifiers = new DpiList<ReadSpecifier>();
            specifiers.Add(new ReadSpecifier("privitec_shut"));
            specifiers.Add(new ReadSpecifier("privitec_fullopen"));

            // Blocks this worker thread until the asynchronous read calls back; the callback sets
            // the event in a finally block, so a parse error cannot leave the wait hanging.
            ManualResetEvent done = new ManualResetEvent(false);

            try
            {
                _widgetController.ReadAsync(new OperationContext { OperationMode = OperationMode.Debug }, specifiers,
                    delegate(DpiList<ReadResult> readResponse)
                    {
                        try
                        {
                            shutOff = GetTenths(readResponse, "privitec_shut");
                            fullOpen = GetTenths(readResponse, "privitec_fullopen");
                        }
                        finally
                        {
                            done.Set();
                        }
                    });
            }
            catch (Exception ex)
            {
                _log.Error("SignatureTestOperation :: ReadCutoffConditions : " + ex.Message);
                return null;
            }

            // If either value is missing or the wait runs out, null is returned and the conditions
            // text leaves out the cutoff part.
            if (!done.WaitOne(ReadTimeoutMilliseconds) || double.IsNaN(shutOff) || double.IsNaN(fullOpen))
            {
                _log.Warning("SignatureTestOperation :: ReadCutoffConditions : Shut Off / Full Open not read");
                return null;
            }

            // Raw readings of 25 and 985 tenths give "Shut off 2.5 %; Full open 98.5 %".
            string text = string.Format(CultureInfo.InvariantCulture, "{0} {1:0.0} %; {2} {3:0.0} %",
                "Shut off", shutOff, "Full open", fullOpen);
            _log.Info("SignatureTestOperation :: ReadCutoffConditions : " + text);
            return text;
        }

        /// <summary>
        /// Percent items are read as tenths and 0 is still a valid reading.
        /// </summary>
        private static double GetTenths(DpiList<ReadResult> readResponse, string name)
        {
            // Matches the item name exactly with a case-sensitive Equals.
            ReadResult result = readResponse == null ? null : readResponse.Find(delegate(ReadResult r) { return r.Name.Equals(name); });
            double tenths;
            if (result == null || result.IsStatusBad() || result.GetValue() == null
                || !double.TryParse(result.GetValue().ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out tenths))
            {
                return double.NaN;
            }
            // A raw 0 gives 0.0 %, which is still a reading, unlike NaN.
            return tenths / 10;
        }

        /// <summary>
        /// Reads the current Device Id string.
        /// </summary>
        private string ReadDeviceId()
        {
            // Same blocking pattern as ReadCutoffConditions; on a timeout or a bad status the id
            // stays null and is passed on to the result as null.
            DpiList<ReadSpecifier> specifiers = new DpiList<ReadSpecifier>();
            specifiers.Add(new ReadSpecifier("Device_Id"));

            string   deviceId = null;
            ManualResetEvent done = new ManualResetEvent(false);

            _widgetController.ReadAsync(new OperationContext { OperationMode = OperationMode.Debug }, specifiers,
                delegate(DpiList<ReadResult> readResponse)
                {
                    try
                    {
                        ReadResult result = readResponse == null
                            ? null
                            : readResponse.Find(delegate(ReadResult r) { return r.Name.Equals("Device_Id"); });

                        if (result != null && !result.IsStatusBad() && result.GetValue() != null)
                        {
                            deviceId = result.GetValue().ToString();
                        }
                    }
                    finally
                    {
                        done.Set();
                    }
                });

            done.WaitOne(ReadTimeoutMilliseconds);
            return deviceId;
        }

        /// <summary>
        /// Ideal course of the signature test, made of hold and ramp parts.
        /// </summary>
        private class SignaturePlan
        {
            /// <summary>
            /// Parts in time order; each one starts where the previous one ended.
            /// </summary>
            private readonly List<Part> _parts = new List<Part>();
            /// <summary>
            /// Position after the last hold; NaN before the first hold, which becomes that hold's
            /// From.
            /// </summary>
            private double _position = double.NaN;

            /// <summary>
            /// End of the test (seconds).
            /// </summary>
            public double End { get; private set; }

            /// <summary>
            /// Test plan of the firmware signature : 0 (hold) -> ramp -> 
            /// 100 (hold) -> ramp -> 0 (hold), with the Increase Rate.
            /// </summary>
            public static SignaturePlan CreateFirmware(double holdTime, double rate)
            {
                // Hold 10 s at 0.5 %/s gives: hold 0 [0,10), ramp to 100 [10,210), hold 100
                // [210,220), ramp to 0 [220,420), hold 0 [420,430).
                SignaturePlan plan = new SignaturePlan();
                plan.AddHold(0, holdTime);
                foreach (double target in new double[] { 100, 0 })
                {
                    plan.AddRamp(target, rate);
                    plan.AddHold(target, holdTime);
                }
                return plan;
            }

            private void AddHold(double position, double duration)
            {
                // A hold keeps its To for its whole duration; From only records where it came
                // from.
                _parts.Add(new Part { Start = End, From = _position, To = position, Duration = duration });
                _position = position;
                End += duration;
            }

            private void AddRamp(double to, double rate)
            {
                // The duration follows from the distance and the rate: 100 % at 0.5 %/s is 200 s.
                // _position is not moved here; the next AddHold sets it to the ramp's target.
                double duration = Math.Abs(to - _position) / rate;
                _parts.Add(new Part { Start = End, From = _position, To = to, Duration = duration, IsRamp = true });
                End += duration;
            }

            /// <summary>
            /// Ideal output position at a time.
            /// </summary>
            public double GetSv(double time)
            {
                // Returns the value of the first part that has not yet ended at this time; a
                // negative time falls in the first hold and yields its To.
                foreach (Part part in _parts)
                {
                    if (time < part.Start + part.Duration)
                    {
                        // In the ramp from 100 to 0 starting at 220 s with duration 200 s, t = 270
                        // gives 100 − 100 × 50 / 200 = 75 %.
                        return part.IsRamp ? part.From + ((part.To - part.From) * Math.Max(0, time - part.Start) / part.Duration) : part.To;
                    }
                }
                // After End, the plan stays at the last hold's position.
                return _position;
            }

            /// <summary>
            /// Ideal output as chart steps.
            /// A ramp becomes one step every 0.5 s, the graph shows a slant line.
            /// </summary>
            public List<StepTestStep> CreateIdealSteps()
            {
                List<StepTestStep> steps = new List<StepTestStep>();
                // The first hold has no previous position, so its step starts from NaN.
                double from = double.NaN;

                foreach (Part part in _parts)
                {
                    if (!part.IsRamp)
                    {
                        steps.Add(new StepTestStep { Time = part.Start, From = from, To = part.To });
                        from = part.To;
                        continue;
                    }

                    double command = part.From;
                    // The 1e-6 margin stops floating-point sums from adding a step at the very end
                    // of the ramp; 200 s at 0.5 s gives times 10, 10.5 … 209.5.
                    for (double time = part.Start; time < part.Start + part.Duration - 1e-6; time += RampStepSeconds)
                    {
                        // Each step goes to the ideal SV at its own start time, so a 0 to 100 ramp
                        // at 0.5 %/s steps 0 → about 0, then 0 → 0.25, and so on.
                        double next = GetSv(time + 1e-9);
                        steps.Add(new StepTestStep { Time = time, From = command, To = next, IsRamp = true });
                        command = next;
                    }
                }

                return steps;
            }

            /// <summary>
            /// Plain data: Start and Duration are in seconds, From and To in percent.
            /// </summary>
            private class Part
            {
                public double Start;
                public double From;
                public double To;
                public double Duration;
                public bool IsRamp;
            }
        }
    }
}
