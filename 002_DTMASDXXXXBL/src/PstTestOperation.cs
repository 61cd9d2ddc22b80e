/*
 * Runs a partial stroke test on a background thread. Execute checks the command set, picks the
 * ramp rate and response time by index, claims the device's StepTestSession and queues RunTest.
 * RunTest reads a first position and builds a PstPlan timeline: ramp to the target, hold, ramp
 * back, hold. On older firmware the DTM then drives the valve itself with a fixed loop current;
 * otherwise it sends the positioner's own PST command when PstCommand is available, or only reads.
 * Readings are timed against a stopwatch, charted and stored, and a run that reaches the planned
 * end is judged against ±2 % and saved, while an Execute named StopPstWindowTest only sets the
 * session's stop flag, which the reading loop polls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using DeviceASDXXXX.Controls;
using uDPI.Common;
using uDPI.Data;
using uDPI.DataTypes;
using uDPI.Delegates;
using uDPI.Device;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Operations;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// Partial stroke test: the valve is moved from its start position by the command set
    /// and back again, while the position is read, charted and judged against a tolerance.
    /// </summary>
    public class PstTestOperation : OperationBase
    {
        /// <summary>
        /// Test type stored in the result and used with the device id to choose the save directory.
        /// </summary>
        private const string TestType = "PST";
        /// <summary>
        /// Band in percent around the target that a reading must reach for a Good verdict.
        /// </summary>
        private const double Tolerance = 2d;
        /// <summary>
        /// Consecutive failed readings allowed; the fifth failure in a row stops the test.
        /// </summary>
        private const int MaxReadFailures = 5;
        /// <summary>
        /// Wait for each asynchronous read; a read that takes longer counts as failed.
        /// </summary>
        private const int ReadTimeoutMilliseconds = 10000;
        /// <summary>
        /// Time spacing in seconds of the ideal steps drawn along each ramp.
        /// </summary>
        private const double RampStepSeconds = 0.5;

        public PstTestOperation(PstTestOperationDefinition definition, IWidgetController widgetController, ILogger logger)
            : base(definition, widgetController, logger)
        {
            _widgetController = widgetController;
            _definition = definition;
        }

        private readonly IWidgetController _widgetController;
        /// <summary>
        /// Only its Name is read, to tell a stop request from a start request.
        /// </summary>
        private readonly OperationDefinition _definition;

        private StepResponseChart _chart;
        /// <summary>
        /// Fetched per device through StepTestSession.Get, so the stop request of a second
        /// operation reaches the running test.
        /// </summary>
        private StepTestSession _session;
        private IClientDevice _device;
        private ILogger _log;

        public override bool Execute()
        {
            // Copied into fields that RunTest and the helpers read later on the worker thread.
            _device = _Device;
            _log = _Log;

            // Every exit of Execute returns true, also on errors; problems are reported through
            // the log or a message box.
            if (_widgetController == null || _device == null)
            {
                _log.Error("PstTestOperation :: Execute : WidgetController or Device is Null", LogType.UI);
                return true;
            }

            // The session must be fetched before the stop branch, since a stop request is only a
            // flag set on it.
            _session = StepTestSession.Get(_device);

            if (_definition.Name == "StopPstWindowTest")
            {
                _log.Info("PstTestOperation :: Execute : Stop requested by the user", LogType.UI);
                _session.RequestStop();
                return true;
            }

            // The command set must parse, with the current culture, to a value above 0 and at most
            // 100; 0, -5 or 150 show the warning and start nothing.
            IDataItem commandSet = _widgetController.GetItem("PST_Test_Cmd");
            double changeAmount;
            if (commandSet == null || commandSet.Value == null
                || !double.TryParse(commandSet.Value.ToString(), out changeAmount)
                || changeAmount <= 0d || changeAmount > 100d)
            {
                ShowWarning("WarningMessage_Of_CommandSet");
                return true;
            }

            // An unreadable or out-of-range selection falls back to the last ramp rate (1 %/s) and
            // to the second response time (10 s).
            int rampIndex = ReadEnumValue("PST_Test_Ramp", RampRates.Length - 1);
            int responseIndex = ReadEnumValue("PST_Test_ResponseTime", 1);

            _chart = _widgetController.GetControl("PSTChart") as StepResponseChart;
            if (_chart == null)
            {
                _log.Error("PstTestOperation :: Execute : StepResponseChart is Null", LogType.UI);
                return true;
            }

            // TryBegin keeps two tests from running at once; once it succeeds, RunTest's finally
            // must call End to free the session.
            if (!_session.TryBegin())
            { _log.Warning("PstTestOperation :: Execute : A test is already running", LogType.UI); return true; }

            // Inputs are locked before the worker is queued and unlocked at the end of RunTest.
            ControlEnableOrDisable(false);

            // Execute returns at once; the test runs on a pool thread, and any exception that
            // escapes RunTest is only logged, because an unhandled exception on a pool thread
            // would end the process.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { RunTest(changeAmount, rampIndex, responseIndex); }
                catch (Exception ex)
                {
                    try { _log.Error("PstTestOperation :: RunTest : " + ex.Message + Environment.NewLine + ex.StackTrace, LogType.UI); }
                    catch (Exception) { }
                }
            });

            return true;
        }

        #region Test

        private void RunTest(double commandSet, int rampIndex, int responseIndex)
        {
            StepTestResult result = null;
            string savedPath = null;
            string endMessage = null;
            bool error = false;
            bool completed = false;
            bool pstStarted = false;            // The positioner starts and stops itself
            FixedCurrentDriver driver = null;   // Loop current mode : the DTM moves the valve

            try
            {
                // Paused here and resumed in finally, which also runs on the early returns below.
                TrendSettings.PauseForTest();

                double rampRate = RampRates[rampIndex];
                double responseTime = ResponseTimes[responseIndex];
                string deviceId = ReadDeviceId();
                int softwareRevision = DeviceFirmware.ReadSoftwareRevision(_widgetController, _log);
                // The revision decides the mode: without the new commands the DTM drives the valve
                // through the fixed loop current; with them the positioner runs the PST itself
                // when PstCommand is available, or the test only reads. With the new commands the
                // set is rounded below, e.g. 2.4 becomes 2 and 0.3 becomes 1.
                bool hasNewCommands = DeviceFirmware.HasNewCommands(softwareRevision);

                // The positioner accepts the command set whole percents only
                if (hasNewCommands) commandSet = Math.Max(1d, Math.Round(commandSet));

                Stopwatch stopwatch = Stopwatch.StartNew();
                double timeOffset = 0d;

                // The first reading sets the time origin: its own time becomes the offset, so it
                // sits at 0 s and every later time is relative to it. It is read without a plan,
                // so its target is NaN until set below.
                StepTestSample start = ReadSample(stopwatch, 0d, null);
                if (start == null)
                { endMessage = GetText("steptest_read_error_label", "The position could not be read. The test was stopped."); error = true; return; }
                timeOffset = start.Time;
                start.Time = 0d;

                PstPlan plan = new PstPlan();
                plan.Start = start.Pv;
                plan.ResponseTime = responseTime;
                // The direction keeps the stroke inside 0..100 %: from 70 % with a command set of
                // 10 the target is 60 %, from 30 % it is 40 %; a large set is clamped, e.g. 50 %
                // with 80 goes to 0 %.
                plan.Target = plan.Start >= 50d
                    ? Math.Max(0d, plan.Start - commandSet)
                    : Math.Min(100d, plan.Start + commandSet);
                // Ramp time is the stroke divided by the rate, at least 0.5 s: 10 % at 0.5 %/s
                // takes 20 s.
                plan.RampDuration = Math.Max(0.5, Math.Abs(plan.Target - plan.Start) / rampRate);

                string conditions = string.Format(CultureInfo.InvariantCulture,
                    "Command set {0:0.#} %; Ramp {1} %/s; Response time {2:0} s; Start {3:0.0} %; Target {4:0.0} % (±{5:0} %)",
                    commandSet, rampRate, responseTime, plan.Start, plan.Target, Tolerance);

                // From here on the result exists, so a later failure still hands it to the chart
                // in finally, unsaved.
                result = new StepTestResult(TestType, DateTime.Now, responseTime, deviceId);
                result.Conditions = conditions;

                // Fixed current mode: the driver is enabled and the valve is first held at the
                // start position, before the ramp start time is taken.
                if (!hasNewCommands)
                {
                    driver = new FixedCurrentDriver(_widgetController, _log);
                    if (!driver.Enable())
                    { endMessage = GetText("steptest_loop_mode_error_label", "The Loop Current Mode could not be disabled."); error = true; return; }
                    if (!driver.MoveTo(plan.Start))
                    { endMessage = GetText("steptest_write_error_label", "The loop current could not be written. The test was stopped."); error = true; return; }
                }
                else if (PstCommand.IsAvailable)
                {
                    // pstStarted is set only after a successful start, so finally sends a stop
                    // only to a PST that is running.
                    if (!PstCommand.Start(_widgetController, _log, commandSet, rampIndex, responseIndex))
                    { endMessage = GetText("pst_start_error_label", "The PST could not be started. The test was stopped."); error = true; return; }
                    pstStarted = true;
                }

                // The ramp starts after the mode setup and is measured on the same offset clock as
                // the samples, so setup delay does not count as ramp time. Example: RampStart 1.2
                // s, ramp 20 s and response 10 s give target reached at 21.2 s, the return from
                // 31.2 s to 51.2 s and the end at 61.2 s.
                plan.RampStart = stopwatch.Elapsed.TotalSeconds - timeOffset;
                result.PlannedDuration = plan.End;

                // The first reading gets the plan's start as its target, so the chart and the
                // judge see a defined value.
                start.Target = plan.Start;
                start.Sv = plan.Start;
                List<StepTestStep> idealSteps = CreateIdealSteps(plan);
                result.Steps.AddRange(idealSteps);

                // The chart is set up with the whole planned length before any sample is added.
                _chart.BeginTest(result, plan.End);
                _chart.AddSteps(idealSteps);
                result.Samples.Add(start);
                _chart.AddSample(start);

                _log.Info(string.Format(
                    "PstTestOperation :: RunTest : Start, {0}, ideal end {1:0.0} s, software revision {2}, {3}, device {4}",
                    conditions, plan.End, softwareRevision,
                    !hasNewCommands ? "DTM fixed current" : PstCommand.IsAvailable ? "PST command sent" : "PST command not available (reading only)", deviceId), LogType.UI);
                if (!hasNewCommands)
                    _chart.ShowMessage(string.Format(GetText("pst_fixed_current_label", "Firmware SW {0} : the DTM moves the valve with the fixed loop current."),
                        softwareRevision < 0 ? "?" : softwareRevision.ToString(CultureInfo.InvariantCulture)), false);
                else if (!PstCommand.IsAvailable)
                    _chart.ShowMessage(GetText("pst_no_command_label", "The PST start command of the positioner is not available yet : the position is read and judged only."), true);

                // completed starts true, and a stop, write failure or read failure in the loop
                // clears it; reaching plan.End leaves it true.
                completed = true;
                int readFailures = 0;
                // There is no sleep: the pace is set by the read round trip, up to the read
                // timeout per reading.
                while (stopwatch.Elapsed.TotalSeconds - timeOffset < plan.End)
                {
                    // Polled on each pass; it is set by the stop operation or when the widget is
                    // no longer active.
                    if (IsStopRequested()) { completed = false; break; }

                    // In fixed current mode the valve is moved to the ideal SV of the current time
                    // before each reading, so the ramp is traced in steps at the reading rate.
                    if (driver != null && !driver.MoveTo(plan.GetSv(stopwatch.Elapsed.TotalSeconds - timeOffset)))
                    { endMessage = GetText("steptest_write_error_label", "The loop current could not be written. The test was stopped."); error = true; completed = false; break; }

                    StepTestSample sample = ReadSample(stopwatch, timeOffset, plan);
                    if (sample == null)
                    {
                        // Failed readings are skipped until five come in a row; with the 10 s
                        // timeout this can hold the loop for up to about 50 s.
                        if (++readFailures < MaxReadFailures) continue;
                        endMessage = GetText("steptest_read_error_label", "The position could not be read. The test was stopped."); error = true; completed = false; break;
                    }

                    readFailures = 0;
                    result.Samples.Add(sample);
                    _chart.AddSample(sample);
                }

                // Only a test that reached the end is judged and saved
                if (completed)
                {
                    // Only the outward ramp and the hold at the target are judged; readings taken
                    // during the return are stored and charted only.
                    Judge(result, plan);
                    _log.Info(string.Format(
                        "PstTestOperation :: RunTest : {0} ({1})", result.Verdict, result.VerdictDetail), LogType.UI);
                }
            }
            catch (Exception ex)
            {
                _log.Error("PstTestOperation :: RunTest : " + ex.Message + Environment.NewLine + ex.StackTrace, LogType.UI);
                endMessage = ex.Message;
                error = true;
                completed = false;
            }
            finally
            {
                // A PST that ran to the end stops itself; only a run that ended early gets an
                // explicit stop.
                if (pstStarted && !completed)
                {
                    try { PstCommand.Stop(_widgetController, _log); }
                    catch (Exception ex) { _log.Error("PstTestOperation :: RunTest : Failed to stop the PST. " + ex.Message, LogType.UI); }
                }

                // Cleared on every exit, whichever mode ran.
                FirmwareTestCommands.IsRunning = false;

                // Releases the fixed loop current
                if (driver != null)
                {
                    // Each cleanup step has its own try, so a failure here does not skip the trend
                    // resume or the session end.
                    try { driver.Release(); }
                    catch (Exception ex) { _log.Error("PstTestOperation :: RunTest : Failed to release the fixed current. " + ex.Message, LogType.UI); }
                }

                TrendSettings.ResumeForTest();

                // The session is ended in the inner finally, so a failure in the chart or the
                // controls still frees it for the next test.
                try
                {
                    // Only a completed run is saved; a save failure turns the end into an error
                    // but keeps the verdict in the result. When the run did not complete, a
                    // message set earlier wins over the generic stopped text.
                    if (completed && result != null)
                    {
                        try
                        {
                            savedPath = result.Save(StepTestResult.GetDirectory(result.DeviceId, result.TestType));
                            _log.Info("PstTestOperation :: RunTest : Saved " + savedPath, LogType.UI);
                        }
                        catch (Exception ex)
                        {
                            _log.Error("PstTestOperation :: RunTest : Failed to save the result. " + ex.Message, LogType.UI);
                            endMessage = GetText("steptest_save_error_label", "The result could not be saved") + " : " + ex.Message;
                            error = true;
                        }
                    }
                    else if (endMessage == null)
                        endMessage = GetText("steptest_stopped_label", "The test was stopped. The result is not saved.");

                    _log.Info(string.Format(
                        "PstTestOperation :: RunTest : End, completed {0}, {1} readings",
                        completed, result == null ? 0 : result.Samples.Count), LogType.UI);

                    // result is null here when the test ended before it was created.
                    _chart.EndTest(result, savedPath, endMessage, error);
                    ControlEnableOrDisable(true);
                }
                catch (Exception ex)
                { _log.Error("PstTestOperation :: RunTest : End of the test failed. " + ex.Message + Environment.NewLine + ex.StackTrace, LogType.UI); }
                finally { _session.End(); }
            }
        }

        /// <summary>
        /// The ideal steps: the start position, the ramp to the target, the step at the
        /// target, the ramp back and the step at the start position.
        /// </summary>
        private static List<StepTestStep> CreateIdealSteps(PstPlan plan)
        {
            List<StepTestStep> steps = new List<StepTestStep>();
            // The first step has no From value (NaN), since nothing precedes the start position.
            steps.Add(new StepTestStep { Time = 0d, From = double.NaN, To = plan.Start });

            AddRampSteps(steps, plan, plan.RampStart, plan.TargetReached);

            // The target step sits at TargetReached, after the interpolated steps of the ramp.
            steps.Add(new StepTestStep { Time = plan.TargetReached, From = plan.Start, To = plan.Target });

            AddRampSteps(steps, plan, plan.ReturnStart, plan.ReturnReached);

            steps.Add(new StepTestStep { Time = plan.ReturnReached, From = plan.Target, To = plan.Start });

            return steps;
        }

        /// <summary>
        /// Adds one ramp step per 0.5 s from start up to end, each going from the previous step's
        /// SV to the ideal SV just after its own time. The 1e-9 nudge moves a time lying exactly on
        /// a boundary past GetSv's flat branch, and the 1e-6 margin keeps float drift from adding a
        /// step at the end; a 20 s ramp gives 40 steps.
        /// </summary>
        private static void AddRampSteps(List<StepTestStep> steps, PstPlan plan, double start, double end)
        {
            double from = plan.GetSv(start);
            for (double t = start; t < end - 1e-6; t += RampStepSeconds)
            {
                double to = plan.GetSv(t + 1e-9);
                steps.Add(new StepTestStep { Time = t, From = from, To = to, IsRamp = true });
                from = to;
            }
        }

        /// <summary>
        /// A Good verdict needs any valid reading, from the ramp start up to the target time plus
        /// the response time, within ±2 % of the target. The closest reading is reported either
        /// way, and the earliest one is kept on a tie. Example: with target 40 % and limit 31.2 s,
        /// a reading of 38.5 % at 22 s is 1.5 % off, so Good. With no valid reading in the window
        /// the verdict is Bad.
        /// </summary>
        private static void Judge(StepTestResult result, PstPlan plan)
        {
            double limit = plan.TargetReached + plan.ResponseTime;

            StepTestSample closest = null;
            StepTestSample first = null;
            foreach (StepTestSample sample in result.Samples)
            {
                // NaN readings and readings outside the window are skipped.
                if (sample.Time < plan.RampStart || sample.Time > limit || double.IsNaN(sample.Pv)) continue;

                double error = Math.Abs(sample.Pv - plan.Target);
                if (first == null && error <= Tolerance) first = sample;
                if (closest == null || error < Math.Abs(closest.Pv - plan.Target)) closest = sample;
            }

            if (closest == null)
            {
                result.Verdict = "Bad";
                result.VerdictDetail = string.Format(CultureInfo.InvariantCulture,
                    "no reading until {0:0.0} s", limit);
                return;
            }

            if (first != null)
            {
                result.Verdict = "Good";
                result.VerdictDetail = string.Format(CultureInfo.InvariantCulture,
                    "closest PV {0:0.0} % at {1:0.0} s; first within ±{2:0} % at {3:0.0} s ({4:0.0} %); limit {5:0.0} s",
                    closest.Pv, closest.Time, Tolerance, first.Time, first.Pv, limit);
            }
            else
            {
                result.Verdict = "Bad";
                result.VerdictDetail = string.Format(CultureInfo.InvariantCulture,
                    "PV not within {0:0.0} ±{1:0} % until {2:0.0} s; closest {3:0.0} % at {4:0.0} s",
                    plan.Target, Tolerance, limit, closest.Pv, closest.Time);
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Ramp rates in %/s, by the index of the Ramp item.
        /// </summary>
        private static readonly double[] RampRates = { 0.06d, 0.12d, 0.25d, 0.5d, 1d };
        /// <summary>
        /// Response times in s, by the index of the Response Time item.
        /// </summary>
        private static readonly double[] ResponseTimes = { 5d, 10d, 15d, 20d, 30d };

        /// <summary>
        /// Timeline of one test, in seconds on the clock of the first reading, with positions in
        /// percent. RampStart is set after the mode setup, and the derived times chain from it:
        /// TargetReached, ReturnStart, ReturnReached and End.
        /// </summary>
        private class PstPlan
        {
            public double Start;
            public double Target;
            public double RampStart;
            public double RampDuration;
            public double ResponseTime;

            public double TargetReached { get { return RampStart + RampDuration; } }
            public double ReturnStart { get { return TargetReached + ResponseTime; } }
            public double ReturnReached { get { return ReturnStart + RampDuration; } }
            public double End { get { return ReturnReached + ResponseTime; } }

            /// <summary>
            /// Ideal SV at a time of this test : flat at the start, a ramp down to the target,
            /// a flat response time, a ramp back and a flat response time again.
            /// </summary>
            public double GetSv(double time)
            {
                // Interpolates linearly along each ramp: Start 30, Target 40, RampStart 1.2 and
                // RampDuration 20 give 35 at 11.2 s. RampDuration is at least 0.5 s, so the
                // division is never by zero.
                if (time <= RampStart) return Start;
                if (time < TargetReached) return Start + (Target - Start) * (time - RampStart) / RampDuration;
                if (time <= ReturnStart) return Target;
                if (time < ReturnReached) return Target + (Start - Target) * (time - ReturnStart) / RampDuration;
                return Start;
            }
        }

        private int ReadEnumValue(string itemName, int defaultValue)
        {
            // Any missing link in the chain, a non-integer value or a value outside 0..4 gives the
            // default, which keeps the index inside the five-entry rate and response tables.
            EnumDataItem item = _widgetController.GetItem(itemName) as EnumDataItem;
            int value;
            if (item == null || item.CurrentEnumDataValue == null
                || item.CurrentEnumDataValue.EnumItemDefinition == null
                || item.CurrentEnumDataValue.EnumItemDefinition.Value == null
                || !int.TryParse(item.CurrentEnumDataValue.EnumItemDefinition.Value.ToString(), out value))
                return defaultValue;
            return value >= 0 && value < 5 ? value : defaultValue;
        }

        private bool IsStopRequested()
        {
            // Also true when the widget is no longer active, so an inactive widget ends the test
            // like a stop.
            return _session.StopRequested || !_widgetController.IsActive;
        }

        private void ShowWarning(string key)
        {
            _device.ShowMessageBox(_device.ResourceProvider.GetString(key),
                _device.ResourceProvider.GetString("res_Warning"), MessageButtons.Ok);
        }

        private string GetText(string key, string defaultText)
        {
            try
            {
                string text = _device == null || _device.ResourceProvider == null ? null : _device.ResourceProvider.GetString(key);
                // Falls back to the default text when there is no provider, when it returns null,
                // empty text or the key itself, or when it throws.
                return string.IsNullOrEmpty(text) || text == key ? defaultText : text;
            }
            catch (Exception) { return defaultText; }
        }

        private void ControlEnableOrDisable(bool isEnabled)
        {
            try
            {
                // The stop control is enabled while the inputs are locked, and the other way
                // round; the start button gets the flag unchanged through SetButtonControlDisable.
                IControl stop = _widgetController.GetControl("Stop_PST_Window_Test");
                if (stop != null) stop.Enabled = !isEnabled;

                ButtonControl start = _widgetController.GetControl("Start_PST_Window_Test") as ButtonControl;
                if (start != null) start.SetButtonControlDisable(isEnabled);

                foreach (string name in new string[] { "PST_Test_Cmd", "PST_Test_Ramp", "PST_Test_ResponseTime" })
                {
                    IDataItem item = _widgetController.GetItem(name);
                    if (item != null) item.Enabled = isEnabled;
                }
            }
            catch (Exception ex)
            { _log.Debug("PstTestOperation :: ControlEnableOrDisable : " + ex.Message, LogType.UI); }
        }

        private string ReadDeviceId()
        {
            DpiList<ReadSpecifier> itemsToRead = new DpiList<ReadSpecifier>();
            itemsToRead.Add(new ReadSpecifier("Device_Id"));

            string deviceId = null;
            ManualResetEvent done = new ManualResetEvent(false);
            // Offline read waited on for up to 10 s; a timeout, a missing item or a bad status all
            // return null.
            _widgetController.ReadAsync(new OperationContext { OperationMode = OperationMode.OFF_LINE }, itemsToRead,
                (DpiList<ReadResult> readResponse) =>
                {
                    try
                    {
                        ReadResult result = readResponse == null ? null : readResponse.Find(R => R.Name.Equals("Device_Id"));
                        if (result != null && !result.IsStatusBad() && result.GetValue() != null)
                            deviceId = result.GetValue().ToString();
                    }
                    finally { done.Set(); }
                });
            done.WaitOne(ReadTimeoutMilliseconds);
            return deviceId;
        }

        private StepTestSample ReadSample(Stopwatch stopwatch, double timeOffset, PstPlan plan)
        {
            DpiList<ReadSpecifier> itemsToRead = new DpiList<ReadSpecifier>();
            itemsToRead.Add(new ReadSpecifier("PVvalveValueCmd1"));

            StepTestSample sample = null;
            ManualResetEvent done = new ManualResetEvent(false);
            _widgetController.ReadAsync(new OperationContext { OperationMode = OperationMode.OFF_LINE }, itemsToRead,
                (DpiList<ReadResult> readResponse) =>
                {
                    try
                    {
                        // The time is taken in the callback, when the response arrives, not when
                        // the read is sent.
                        double time = stopwatch.Elapsed.TotalSeconds - timeOffset;

                        ReadResult pv = readResponse == null ? null : readResponse.Find(R => R.Name.Equals("PVvalveValueCmd1"));
                        double value;
                        if (pv == null || pv.IsStatusBad() || pv.GetValue() == null
                            || !double.TryParse(pv.GetValue().ToString(), out value))
                        {
                            _log.Warning("PstTestOperation :: ReadSample : Command 1 read failed", LogType.UI);
                            return;
                        }

                        // Without a plan, as for the first reading, the target and SV are NaN.
                        double target = plan == null ? double.NaN : plan.GetSv(time);
                        sample = new StepTestSample { Time = time, Target = target, Sv = target, Pv = value };
                    }
                    finally { done.Set(); }
                });

            // A timeout and a failed read both return null, which the caller counts as a read
            // failure.
            if (!done.WaitOne(ReadTimeoutMilliseconds))
            { _log.Warning("PstTestOperation :: ReadSample : No response", LogType.UI); return null; }

            return sample;
        }

        #endregion
    }
}
