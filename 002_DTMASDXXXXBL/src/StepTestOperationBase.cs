/*
 * Runs a timed step or ramp response test on the device and records the valve's answer. Execute
 * checks the hold time, gets the segments from the derived operation, claims the device's
 * StepTestSession and hands the work to RunTest on a thread pool thread. RunTest disables the loop
 * current mode, then for each segment writes the loop current, or lets the device's firmware run
 * the sequence. It reads samples on a schedule that adapts to the measured read time and feeds
 * each one to the chart and the result. At the end it returns the current to the first target,
 * saves a completed result, ends the session and may ask to run the test again. Every device read
 * or write is an asynchronous call that is made blocking by waiting on a ManualResetEvent with a
 * timeout, and StepTestLoopMode.FixedCurrent caches the last current written so that repeated
 * writes are skipped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;
using DeviceASDXXXX.Controls;
using uDPI.Common;
using uDPI.Data;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.Delegates;
using uDPI.Device;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Operations;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// The common Operation logic of the step response / ramp response test.
    /// The derived operation only decides the test type, the key names, its
    /// unique parameter and the step segments.
    /// </summary>
    public abstract class StepTestOperationBase : OperationBase
    {
        /// <summary>
        /// One piece of the test: the target moves from FromPercent to ToPercent and is then held
        /// for Duration seconds. CreateHoldSegments gives the first segment a FromPercent of NaN
        /// because the state before the test is not known.
        /// </summary>
        protected class TestSegment
        {
            public double FromPercent { get; set; }
            public double ToPercent { get; set; }
            public double Duration { get; set; }
            /// <summary>
            /// True : the current changes gradually between the target values. False : the
            /// current changes instantly (step).
            /// </summary>
            public bool IsRamp { get; set; }
        }

        /// <summary>
        /// The 4 to 20 mA loop range, which ToPercent and ToCurrent map to 0 and 100 percent.
        /// </summary>
        protected const float LowCurrent = 4.0f;
        protected const float HighCurrent = 20.0f;
        /// <summary>
        /// Consecutive read failures before the test is stopped
        /// </summary>
        private const int MaxReadFailures = 5;
        /// <summary>
        /// Timeout of a device read/write
        /// </summary>
        private const int ReadTimeoutMilliseconds = 10000;
        /// <summary>
        /// Initial estimate of the duration of one read, in seconds
        /// </summary>
        private const double InitialReadSeconds = 0.6;
        /// <summary>
        /// The order matters: ReadSample reads index 0 as Supply, 1 as Pressure, 2 as Out2 and 3 as
        /// Ip.
        /// </summary>
        private readonly static List<string> PressureItems =
            new List<string> { "supply_pressure", "out1_pressure", "out2_pressure", "IP_pressure" };

        /// <summary>
        /// _device and _log are filled in Execute from the base class; _chart and _session are also
        /// set there and are then used by the worker thread.
        /// </summary>
        private IWidgetController _widgetController = null;
        private OperationDefinition _definition = null;
        private StepResponseChart _chart = null;
        private StepTestSession _session = null;
        private IClientDevice _device = null;
        private ILogger _log = null;

        /// <summary>
        /// TestType is stored with the result and selects its save directory. When the running
        /// definition's name equals StopOperationName, Execute only requests a stop.
        /// </summary>
        protected abstract String TestType { get; }
        protected abstract String StopOperationName { get; }
        protected abstract String HoldTimeItemName { get; }
        protected abstract String StartButtonName { get; }
        protected abstract String StopButtonName { get; }
        protected abstract String ChartName { get; }
        /// <summary>
        /// Called on the calling thread with a hold time that has already been checked; a null or
        /// empty list ends Execute without a message.
        /// </summary>
        protected abstract List<TestSegment> CreateSegments(double holdTime);

        /// <summary>
        /// Only the definition and the controller are kept here; the device and the logger are
        /// taken in Execute.
        /// </summary>
        protected StepTestOperationBase(OperationDefinition definition, IWidgetController widgetController, ILogger logger)
            : base(definition, widgetController, logger)
        {
            _widgetController = widgetController;
            _definition = definition;
        }

        /// <summary>
        /// Conditions of the test recorded with the result. Called before the test
        /// starts. Null when there are none.
        /// </summary>
        protected virtual string GetConditions()
        {
            return null;
        }

        /// <summary>
        /// Called on the worker thread after the loop current mode is disabled. A non-empty result
        /// is appended to the conditions with " / " as the separator.
        /// </summary>
        protected virtual string ReadDeviceConditions()
        {
            return null;
        }

        /// <summary>
        /// Called on the worker thread before the result exists, and may change the conditions. A
        /// null or empty list ends the test: if a message is given it is shown as an error; with no
        /// message, the test is reported as stopped.
        /// </summary>
        protected virtual List<TestSegment> PrepareSegments(List<TestSegment> segments, ref string conditions, out string message)
        {
            message = null;
            return segments;
        }

        /// <summary>
        /// Maximum value of the hold time item
        /// </summary>
        protected virtual double MaxHoldTime
        {
            get
            {
                return 60.0;
            }
        }

        /// <summary>
        /// True : the supply/out1/out2/IP pressures are recorded too.
        /// </summary>
        protected virtual bool ReadsPressures
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// True : SV and PV are recorded together.
        /// </summary>
        protected virtual bool ReadsSvPv
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// True : the position (PV) is read. False : only the pressures are read.
        /// </summary>
        protected virtual bool ReadsPv
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// When true, RunTest starts the sequence through StartFirmwareCommand and does not write
        /// the step currents. For ramps it only records the target. The current is still written in
        /// the final clean-up.
        /// </summary>
        protected virtual bool UsesFirmwareCommand()
        {
            return false;
        }

        protected virtual bool StartFirmwareCommand()
        {
            return false;
        }

        protected virtual string GetFirmwareInfo()
        {
            return null;
        }

        /// <summary>
        /// Common step list : every current value is a step. From the current state to the
        /// first one, and from one to the next.
        /// </summary>
        protected static List<TestSegment> CreateHoldSegments(float[] currents, double holdTime)
        {
            List<TestSegment> segments = new List<TestSegment>();
            double fromPercent = double.NaN;
            foreach (float current in currents)
            {
                double toPercent = ToPercent(current);
                segments.Add(new TestSegment
                { FromPercent = fromPercent, ToPercent = toPercent, Duration = holdTime });
                fromPercent = toPercent;
            }
            return segments;
        }

        /// <summary>
        /// For example, 12 mA gives (12 − 4) × 100 / 16 = 50 percent. The arithmetic is done in
        /// float and then widened to double.
        /// </summary>
        protected static double ToPercent(float current)
        {
            return (current - LowCurrent) * 100.0f / (HighCurrent - LowCurrent);
        }

        /// <summary>
        /// For example, 50 percent gives 4 + 50 × 16 / 100 = 12 mA. The value is rounded to three
        /// decimals, so ramp targets that round to the same current compare equal to
        /// StepTestLoopMode.FixedCurrent and are not written again.
        /// </summary>
        protected static float ToCurrent(double percent)
        {
            return (float)Math.Round(LowCurrent + (percent * (HighCurrent - LowCurrent) / 100.0), 3);
        }

        /// <summary>
        /// Needs _device, so it only works once Execute has set it.
        /// </summary>
        protected void ShowWarning(String key)
        {
            _device.ShowMessageBox(_device.ResourceProvider.GetString(key), _device.ResourceProvider.GetString("res_Warning"), MessageButtons.OK);
        }

        protected IWidgetController WidgetController
        {
            get
            {
                return _widgetController;
            }
        }

        /// <summary>
        /// Returns true on every path. All checks come before _session.TryBegin, so an early return
        /// never leaves the session claimed. Once the session is claimed, the test runs on a thread
        /// pool thread, and RunTest's finally block ends the session.
        /// </summary>
        public override Boolean Execute()
        {
            double holdTime;

            // These are copied into fields because the worker thread and the device callbacks use
            // them later.
            _device = _Device;
            _log = _Log;
            if (_widgetController == null || _device == null)
            {
                LogError("Execute : WidgetController or Device is Null");
                return true;
            }

            _session = StepTestSession.Get(_device);

            // The stop operation gets the session through the same device. This lets it reach a
            // test that another operation instance started.
            if (_definition.Name == StopOperationName)
            {
                _log.Info(GetType().Name + " :: Execute : Stop requested by the user");
                _session.RequestStop();
                return true;
            }

            // For example, "0.5" or "61" fails this check when the default MaxHoldTime is used,
            // and so does text that does not parse.
            IDataItem holdTimeItem = _widgetController.GetItem(HoldTimeItemName);
            if (holdTimeItem == null || holdTimeItem.Value == null ||
                !Double.TryParse(holdTimeItem.Value.ToString(), out holdTime) ||
                holdTime < 1 || holdTime > MaxHoldTime)
            {
                ShowWarning("WarningMessage_Of_HoldTime");
                return true;
            }

            List<TestSegment> segments = CreateSegments(holdTime);
            if (segments == null || segments.Count == 0)
                return true;

            // Called on the calling thread before the test starts. RunTest may add to the result.
            String conditions = GetConditions();

            _chart = _widgetController.GetControl(ChartName) as StepResponseChart;
            if (_chart == null)
            {
                LogError("Execute : StepResponseChart is Null");
                return true;
            }

            // Fails while another test holds the session. From here on, the session is released
            // only by RunTest.
            if (!_session.TryBegin())
            {
                _log.Warning(GetType().Name + " :: Execute : A test is already running");
                return true;
            }

            _chart.RegisterStartEvent(_definition.Name);
            // For the time of the test, the stop control is enabled and the hold time item is
            // disabled.
            ControlEnableOrDisable(false);
            // Exceptions that escape RunTest are logged here. A failure of the logging itself is
            // swallowed, so that nothing escapes the thread pool thread.
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                try
                {
                    RunTest(holdTime, segments, conditions);
                }
                catch (Exception ex)
                {
                    try
                    {
                        _log.Error(GetType().Name + " :: RunTest : " + ex.Message + Environment.NewLine + ex.StackTrace);
                    }
                    catch (Exception)
                    {
                    }
                }
            });
            return true;
        }

        /// <summary>
        /// isStarted is cleared on every path that stops or fails, and the finally block uses it to
        /// decide whether a firmware test needs a stop command. isCompleted is set only after every
        /// segment and the final wait have run, and only then is the result saved. Any return
        /// inside the try block still runs the whole clean-up.
        /// </summary>
        private void RunTest(double holdTime, List<TestSegment> segments, String conditions)
        {
            StepTestResult result = null;
            String savedPath = null;
            String errorMessage = null;
            bool isError = false;
            bool isCompleted = false;
            bool isStarted = false;
            bool usesFirmwareCommand = false;
            bool isFirmwareStarted = false;
            bool asksRetry = false;

            try
            {
                // The live trend display is paused during the test, resumed in the finally block.
                TrendSettings.PauseForTest();

                // The position has to be controlled manually during the test
                if (!DisableLoopCurrentMode())
                {
                    errorMessage = GetText("steptest_loop_mode_error_label", "The Loop Current Mode could not be disabled.");
                    isError = true;
                    // This return still runs the finally block, so the chart is ended with this
                    // error and the session is released.
                    return;
                }

                // The derived operation may change the segments or refuse the test
                String segmentMessage;
                List<TestSegment> preparedSegments = PrepareSegments(segments, ref conditions, out segmentMessage);
                if (preparedSegments == null || preparedSegments.Count == 0)
                {
                    errorMessage = segmentMessage;
                    isError = (segmentMessage != null);
                    isCompleted = false;
                    return;
                }
                segments = preparedSegments;

                // This is null on a timeout or a bad status. It is stored in the result and is
                // part of the save directory.
                String deviceId = ReadDeviceId();
                String deviceConditions = ReadDeviceConditions();
                if (!String.IsNullOrEmpty(deviceConditions))
                {
                    conditions = String.IsNullOrEmpty(conditions) ? deviceConditions :
                        conditions + " / " + deviceConditions;
                }

                result = new StepTestResult(TestType, DateTime.Now, holdTime, deviceId);
                result.Conditions = conditions;
                // For example, three segments of 10 s give a 30 s span for the chart.
                double totalTime = 0.0;
                foreach (TestSegment inItem in segments)
                    totalTime += inItem.Duration;
                _chart.BeginTest(result, totalTime);
                _log.Info(String.Format("{0} :: RunTest : Start, hold time {1} s, {2} segments, {3:0} s, {4}, device {5}",
                    GetType().Name, holdTime, segments.Count, totalTime, conditions ?? "-", deviceId));

                // stepTime is the stopwatch time that counts as time zero of the test; segment
                // times are offsets from it. readDuration is a running estimate of how long one
                // read takes.
                Stopwatch stopwatch = Stopwatch.StartNew();
                double stepTime = Double.NaN;
                double targetPercent = Double.NaN;
                double readDuration = InitialReadSeconds;
                int readFailureCount = 0;

                isStarted = true;
                usesFirmwareCommand = UsesFirmwareCommand();
                if (usesFirmwareCommand)
                {
                    // The test is run by the device, the DTM starts it and reads the values.
                    if (!StartFirmwareCommand())
                    {
                        errorMessage = GetText("trace_start_error_label", "The test could not be started (firmware command). The test was stopped.");
                        isError = true;
                        isStarted = false;
                        return;
                    }
                    isFirmwareStarted = true;
                    FirmwareTestCommands.IsRunning = true;

                    // Time zero is taken before the first read. The first sample's time is
                    // therefore its read delay, and its target is the first segment's ToPercent.
                    stepTime = stopwatch.Elapsed.TotalSeconds;
                    String firmwareInfo = GetFirmwareInfo();
                    if (firmwareInfo != null)
                    {
                        _chart.ShowMessage(firmwareInfo, false);
                    }

                    StepTestSample inFirstSample = ReadSample(stopwatch, stepTime, segments[0].ToPercent);
                    if (inFirstSample != null)
                    {
                        result.Samples.Add(inFirstSample);
                        _chart.AddSample(inFirstSample);
                    }
                }
                else
                {
                    /*
                        The time of the first sample is the start time of the
                        test, later times are measured from there.
                    */
                    StepTestSample inCurrentStateSample = ReadSample(stopwatch, 0.0, Double.NaN);
                    if (inCurrentStateSample != null)
                    {
                        // The read used an offset of 0, so its time is the raw stopwatch time when
                        // the response arrived. For example, a response at 0.45 s makes stepTime
                        // 0.45, and the sample is stored at time 0.
                        stepTime = inCurrentStateSample.Time;
                        inCurrentStateSample.Time = 0.0;
                        result.Samples.Add(inCurrentStateSample);
                        _chart.AddSample(inCurrentStateSample);
                    }
                    else
                    {
                        // With no first sample, time zero is the moment the read failed.
                        stepTime = stopwatch.Elapsed.TotalSeconds;
                    }
                }

                // segmentTime is the start offset of the current segment. WaitUntil holds the loop
                // until that offset is reached, so each segment starts on schedule even when reads
                // end early.
                double segmentTime = 0.0;
                foreach (TestSegment inItem in segments)
                {
                    double segmentEndTime = segmentTime + inItem.Duration;
                    WaitUntil(stopwatch, stepTime + segmentTime);
                    if (IsStopRequested())
                    {
                        isStarted = false;
                        break;
                    }

                    // A step is applied once, at the start of its segment, and the write is
                    // skipped when the cached current already matches. In firmware mode nothing is
                    // written, but the step is still recorded, and targetPercent carries it to the
                    // samples.
                    if (!inItem.IsRamp)
                    {
                        float current = ToCurrent(inItem.ToPercent);
                        if (!usesFirmwareCommand &&
                            StepTestLoopMode.FixedCurrent != current &&
                            !WriteLoopCurrent(current))
                        {
                            errorMessage = GetText("steptest_write_error_label", "The loop current could not be written. The test was stopped.");
                            isError = true;
                            isStarted = false;
                            break;
                        }

                        StepTestStep step = new StepTestStep();
                        step.Time = segmentTime;
                        step.From = inItem.FromPercent;
                        step.To = inItem.ToPercent;
                        result.Steps.Add(step);
                        _chart.AddStep(step);
                        targetPercent = inItem.ToPercent;
                    }

                    // Reads follow each other with no pause until the next read would end after
                    // the segment.
                    while (true)
                    {
                        if (IsStopRequested())
                        {
                            isStarted = false;
                            break;
                        }

                        double currentTime = stopwatch.Elapsed.TotalSeconds - stepTime;
                        // For example, with a segment end of 10 s, currentTime 9.6 and
                        // readDuration 0.6, the read would end at 10.2. The loop stops, and the
                        // next segment waits for its start time.
                        if (currentTime + readDuration > segmentEndTime)
                        {
                            // The next read would end after the segment
                            break;
                        }

                        double sampleTarget = targetPercent;
                        if (inItem.IsRamp)
                        {
                            // The target follows the ramp by the elapsed part of the segment
                            double position = Math.Max(0.0, Math.Min(1.0, (currentTime - segmentTime) / inItem.Duration));
                            sampleTarget = inItem.FromPercent + ((inItem.ToPercent - inItem.FromPercent) * position);
                            float rampCurrent = ToCurrent(sampleTarget);
                            if (usesFirmwareCommand)
                            {
                                // The device generates the ramp, only the target is recorded.
                                if (sampleTarget != targetPercent)
                                {
                                    StepTestStep rampStep = new StepTestStep();
                                    rampStep.Time = currentTime;
                                    rampStep.From = targetPercent;
                                    rampStep.To = sampleTarget;
                                    rampStep.IsRamp = true;
                                    result.Steps.Add(rampStep);
                                    _chart.AddStep(rampStep);
                                    targetPercent = sampleTarget;
                                }
                            }
                            else if (StepTestLoopMode.FixedCurrent != rampCurrent)
                            {
                                if (!WriteLoopCurrent(rampCurrent))
                                {
                                    errorMessage = GetText("steptest_write_error_label", "The loop current could not be written. The test was stopped.");
                                    isError = true;
                                    isStarted = false;
                                    // This break leaves only the read loop; the isStarted check
                                    // after the loop then leaves the segment loop.
                                    break;
                                }

                                StepTestStep rampStep = new StepTestStep();
                                rampStep.Time = currentTime;
                                rampStep.From = targetPercent;
                                rampStep.To = sampleTarget;
                                rampStep.IsRamp = true;
                                result.Steps.Add(rampStep);
                                _chart.AddStep(rampStep);
                                targetPercent = sampleTarget;
                            }
                        }

                        double readStartTime = stopwatch.Elapsed.TotalSeconds;
                        StepTestSample sample = ReadSample(stopwatch, stepTime, sampleTarget);
                        if (sample != null)
                            readDuration = (readDuration * 0.7) + ((stopwatch.Elapsed.TotalSeconds - readStartTime) * 0.3);

                        if (sample == null)
                        {
                            // A failed read is retried at once. The count only resets on a good
                            // read, so the fifth failure in a row stops the test; each failure may
                            // have taken up to the 10 s timeout.
                            readFailureCount++;
                            if (readFailureCount < MaxReadFailures)
                                continue;

                            errorMessage = GetText("steptest_read_error_label", "The position could not be read. The test was stopped.");
                            isError = true;
                            isStarted = false;
                            break;
                        }
                        readFailureCount = 0;

                        result.Samples.Add(sample);
                        _chart.AddSample(sample);

                        // CheckSample sees the result with this sample already added; any non-null
                        // text stops the test as an error.
                        String checkMessage = CheckSample(result, inItem, sample);
                        if (checkMessage != null)
                        {
                            _log.Warning(GetType().Name + " :: RunTest : Stopped by the check : " + checkMessage);
                            errorMessage = checkMessage;
                            isError = true;
                            isStarted = false;

                            // The retry question is asked after the end of this test
                            // when the derived operation names an event to run again.
                            asksRetry = (RetryEventName != null);
                            break;
                        }
                    }

                    // isStarted was cleared by a stop request, an error or a check inside the read
                    // loop.
                    if (!isStarted)
                        break;

                    segmentTime = segmentEndTime;
                }

                if (isStarted)
                {
                    // The last step is recorded for the whole hold time
                    WaitUntil(stopwatch, stepTime + segmentTime);
                    isCompleted = true;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are turned into the message shown at the end and stop the test, so
                // the clean-up below still runs.
                LogError("RunTest : " + ex.Message + Environment.NewLine + ex.StackTrace);
                errorMessage = ex.Message;
                isError = true;
                isStarted = false;
            }
            finally
            {
                // When the test was stopped, the firmware test may still be running, send the stop command.
                if (isFirmwareStarted && !isStarted)
                {
                    try
                    {
                        FirmwareTestCommands.Stop(_widgetController, _log);
                    }
                    catch (Exception ex)
                    {
                        LogError("RunTest : Failed to stop the firmware test. " + ex.Message);
                    }
                }
                // Cleared on every exit, including when the firmware test was never started.
                FirmwareTestCommands.IsRunning = false;

                // The loop current is returned to the first target of the test
                try
                {
                    // These are the segments after PrepareSegments. For example, a first target of
                    // 0 percent returns the current to 4 mA, and the write is skipped if that
                    // current is already set.
                    float endCurrent = (segments.Count > 0) ? ToCurrent(segments[0].ToPercent) : LowCurrent;
                    if (StepTestLoopMode.FixedCurrent != endCurrent)
                        WriteLoopCurrent(endCurrent);
                }
                catch (Exception ex)
                {
                    LogError("RunTest : Failed to return to the start position. " + ex.Message);
                }

                // The live trend display is updated again
                TrendSettings.ResumeForTest();
                // The inner finally block releases the session even when the save, the chart or
                // the controls throw.
                try
                {
                    // The result is saved only after a complete run, in the directory given by its
                    // device id and test type.
                    if (isCompleted && result != null)
                    {
                        try
                        {
                            savedPath = result.Save(StepTestResult.GetDirectory(result.DeviceId, result.TestType));
                            _log.Info(GetType().Name + " :: RunTest : Saved " + savedPath);
                        }
                        catch (Exception ex)
                        {
                            LogError("RunTest : Failed to save the result. " + ex.Message);
                            errorMessage = GetText("steptest_save_error_label", "The result could not be saved") +
                                " : " + ex.Message;
                            isError = true;
                        }
                    }
                    else if (errorMessage == null)
                    {
                        errorMessage = GetText("steptest_stopped_label", "The test was stopped. The result is not saved.");
                    }

                    _log.Info(String.Format("{0} :: RunTest : End, completed {1}, {2} readings",
                        GetType().Name, isCompleted, (result == null) ? 0 : result.Samples.Count));
                    _chart.EndTest(result, savedPath, errorMessage, isError);
                    ControlEnableOrDisable(true);
                }
                catch (Exception ex)
                {
                    LogError("RunTest : End of the test failed. " + ex.Message + Environment.NewLine + ex.StackTrace);
                }
                finally
                {
                    _session.End();
                }

                // The retry question is asked last, after the test has ended
                if (asksRetry)
                {
                    AskRetry(errorMessage);
                }
            }
        }

        /// <summary>
        /// Called after each sample is stored. Returning text stops the test with that text as the
        /// error.
        /// </summary>
        protected virtual String CheckSample(StepTestResult result, TestSegment segment, StepTestSample sample)
        {
            return null;
        }

        /// <summary>
        /// When this is not null, a stop by CheckSample asks whether to run the test again.
        /// </summary>
        protected virtual String RetryEventName
        {
            get { return null; }
        }

        /// <summary>
        /// Called on the worker thread. The fields are copied into locals, and the dialog is posted
        /// to the chart's dispatcher at Background priority, so it is shown on the UI thread after
        /// the end of the test has been processed. The "&lt;br/&gt;" marker is replaced with two
        /// line breaks for the confirm window. Nothing is asked if the controller is no longer
        /// active.
        /// </summary>
        private void AskRetry(String reason)
        {
            try
            {
                if (_chart == null)
                    return;

                String eventName = RetryEventName;
                IWidgetController controller = _widgetController;
                IClientDevice device = _device;
                ILogger log = _log;
                String question = reason + "<br/>" +
                    GetText("steptest_retry_question", "The test has to be run again. Do you want to run it again?");

                _chart.Dispatcher.BeginInvoke(new Action(delegate()
                {
                    try
                    {
                        String title = (device != null && device.ResourceProvider != null) ?
                            device.ResourceProvider.GetString("res_Warning") : "Warning";
                        if (!controller.IsActive || !ConfirmWindow.Show(question.Replace("<br/>", Environment.NewLine + Environment.NewLine), title))
                        {
                            log.Info(GetType().Name + " :: AskRetry : Not run again");
                            return;
                        }

                        log.Info(GetType().Name + " :: AskRetry : Run again (" + eventName + ")");
                        controller.ExecuteEvent(eventName);
                    }
                    catch (Exception ex)
                    {
                        log.Error(GetType().Name + " :: AskRetry : " + ex.Message);
                    }
                }), DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                LogError("AskRetry : " + ex.Message);
            }
        }

        /// <summary>
        /// Returns defaultText when there is no resource provider, when the lookup throws, or when
        /// the lookup gives an empty string or the key itself.
        /// </summary>
        protected String GetText(String key, String defaultText)
        {
            try
            {
                String text = (_device != null && _device.ResourceProvider != null) ? _device.ResourceProvider.GetString(key) : null;
                return String.IsNullOrEmpty(text) || text == key ? defaultText : text;
            }
            catch (Exception)
            {
                return defaultText;
            }
        }

        /// <summary>
        /// Sleeps in chunks of at most 20 ms so that a stop request is noticed quickly. For
        /// example, 0.0031 s remaining gives a 4 ms sleep. The method returns early when a stop is
        /// requested, before the time is reached.
        /// </summary>
        private void WaitUntil(Stopwatch stopwatch, double time)
        {
            while (!IsStopRequested())
            {
                double remaining = time - stopwatch.Elapsed.TotalSeconds;
                if (remaining <= 0.0)
                    return;

                Thread.Sleep((int)Math.Min(20.0, Math.Ceiling(remaining * 1000.0)));
            }
        }

        /// <summary>
        /// The test also counts as stopped once the widget controller is no longer active.
        /// </summary>
        protected Boolean IsStopRequested()
        {
            return _session.StopRequested || !_widgetController.IsActive;
        }

        protected ILogger TestLog
        {
            get
            {
                return _log;
            }
        }

        /// <summary>
        /// Commands the current of a percent value and returns whether it was written
        /// successfully. Nothing is written when the current is already set.
        /// </summary>
        protected Boolean MoveTo(double percent)
        {
            float current = ToCurrent(percent);
            return (StepTestLoopMode.FixedCurrent == current) || WriteLoopCurrent(current);
        }

        /// <summary>
        /// Keeps waiting for the given time. Returns False when the test is stopped.
        /// </summary>
        protected Boolean Wait(double seconds)
        {
            WaitUntil(Stopwatch.StartNew(), seconds);
            return !IsStopRequested();
        }

        /// <summary>
        /// Reads the current state once, the time is measured from now
        /// </summary>
        protected StepTestSample ReadSampleNow()
        {
            return ReadSample(Stopwatch.StartNew(), 0.0, Double.NaN);
        }

        /// <summary>
        /// Does nothing before Execute has found the chart.
        /// </summary>
        protected void ShowStatus(String text)
        {
            if (_chart != null)
            {
                _chart.ShowMessage(text, false);
            }
        }

        /// <summary>
        /// Called with false when the test starts and with true when it ends. The stop control gets
        /// the opposite state, and the start button receives the same flag through
        /// SetButtonControlDisable. Errors are only logged at debug level.
        /// </summary>
        private void ControlEnableOrDisable(Boolean isEnabled)
        {
            try
            {
                IControl stopControl = _widgetController.GetControl(StopButtonName);
                ButtonControl startButton = _widgetController.GetControl(StartButtonName) as ButtonControl;
                IDataItem holdTimeItem = _widgetController.GetItem(HoldTimeItemName);

                if (stopControl != null)
                {
                    stopControl.Enabled = !isEnabled;
                }
                if (startButton != null)
                {
                    startButton.SetButtonControlDisable(isEnabled);
                }
                if (holdTimeItem != null)
                {
                    holdTimeItem.Enabled = isEnabled;
                }
            }
            catch (Exception ex)
            {
                _log.Debug(GetType().Name + " :: ControlEnableOrDisable : " + ex.Message);
            }
        }

        /// <summary>
        /// Waits up to 30 s for the callback. On a timeout the result stays false and the test is
        /// refused.
        /// </summary>
        private Boolean DisableLoopCurrentMode()
        {
            // Already disabled, kept across the Operation instances
            if (StepTestLoopMode.IsDisabled)
                return true;

            bool isDisabled = false;
            ManualResetEvent done = new ManualResetEvent(false);
            StepTestLoopMode.Disable(_widgetController, _log,
                delegate(bool result) { isDisabled = result; done.Set(); });
            done.WaitOne(30000);
            return isDisabled;
        }

        /// <summary>
        /// Returns null when there is no response within the timeout, when the item is missing, or
        /// when it has a bad status or no value.
        /// </summary>
        private String ReadDeviceId()
        {
            DpiList<ReadSpecifier> requestedParameters = new DpiList<ReadSpecifier>();
            requestedParameters.Add(new ReadSpecifier("Device_Id"));

            String deviceId = null;
            ManualResetEvent done = new ManualResetEvent(false);
            DeviceReadCallback callback = delegate(DpiList<ReadResult> readResponse)
            {
                try
                {
                    ReadResult readResult = (readResponse == null) ? null :
                        readResponse.Find(delegate(ReadResult R) { return R.Name.Equals("Device_Id"); });
                    if (readResult != null && !readResult.IsStatusBad() && readResult.GetValue() != null)
                    {
                        deviceId = readResult.GetValue().ToString();
                    }
                }
                finally
                {
                    done.Set();
                }
            };

            OperationContext context = new OperationContext();
            context.OperationMode = OperationMode.StartUp;
            _widgetController.ReadAsync(context, requestedParameters, callback);
            done.WaitOne(ReadTimeoutMilliseconds);
            return deviceId;
        }

        /// <summary>
        /// Returns NaN when the item is missing, has a bad status or does not parse. Otherwise the
        /// value is converted to bar using the unit items that ReadSample added to the same
        /// request.
        /// </summary>
        private static double GetReadValue(DpiList<ReadResult> readResponse, String name)
        {
            ReadResult readResult = (readResponse == null) ? null :
                readResponse.Find(delegate(ReadResult R) { return R.Name.Equals(name); });
            double valueOut;
            if (readResult == null || readResult.IsStatusBad() || readResult.GetValue() == null ||
                !Double.TryParse(readResult.GetValue().ToString(), out valueOut))
            {
                return double.NaN;
            }
            // The pressure items report in the user-selected unit; record bar.
            return PressureUnitCode.ToBar(readResponse, name, valueOut);
        }

        /// <summary>
        /// The callback takes the time when the response arrives, minus timeOffset, so a sample's
        /// time marks the end of its read. Returns null on a timeout or when the needed value is
        /// bad.
        /// </summary>
        private StepTestSample ReadSample(Stopwatch stopwatch, double timeOffset, double target)
        {
            bool readsPv = ReadsPv;
            bool readsSvPv = readsPv && ReadsSvPv;
            string pvName = readsSvPv ? "PVvalveValue" : "PVvalveValueCmd1";
            DpiList<ReadSpecifier> requestedParameters = new DpiList<ReadSpecifier>();
            if (readsPv)
            {
                requestedParameters.Add(new ReadSpecifier(pvName));
            }
            if (readsSvPv)
            {
                requestedParameters.Add(new ReadSpecifier("SVvalveSValue"));
            }
            // Pressures are read whenever the position is not, so a pressure-only test always has
            // data.
            bool readsPressures = ReadsPressures || !readsPv;
            if (readsPressures)
            {
                foreach (string inItem in PressureItems)
                    requestedParameters.Add(new ReadSpecifier(inItem));
                PressureUnitCode.AddUnitItems(requestedParameters);
            }

            StepTestSample sample = null;
            ManualResetEvent done = new ManualResetEvent(false);
            DeviceReadCallback callback = delegate(DpiList<ReadResult> readResponse)
            {
                try
                {
                    double time = stopwatch.Elapsed.TotalSeconds - timeOffset;

                    // In pressure-only mode, the IP pressure is required, and Sv is set to the
                    // target because no SV is read.
                    if (!readsPv)
                    {
                        double Ip = GetReadValue(readResponse, PressureItems[3]);
                        if (double.IsNaN(Ip))
                        {
                            _log.Warning(GetType().Name + " :: ReadSample : Command 185 read failed");
                            return;
                        }
                        sample = new StepTestSample();
                        sample.Time = time;
                        sample.Target = target;
                        sample.Sv = target;
                        sample.Pv = double.NaN;
                        sample.Ip = Ip;
                        sample.Supply = GetReadValue(readResponse, PressureItems[0]);
                        sample.Pressure = GetReadValue(readResponse, PressureItems[1]);
                        sample.Out2 = GetReadValue(readResponse, PressureItems[2]);
                        return;
                    }

                    ReadResult pvResult = (readResponse == null) ? null :
                        readResponse.Find(delegate(ReadResult R) { return R.Name.Equals(pvName); });
                    double pv;
                    if (pvResult == null || pvResult.IsStatusBad() || pvResult.GetValue() == null ||
                        !Double.TryParse(pvResult.GetValue().ToString(), out pv))
                    {
                        _log.Warning(GetType().Name + " :: ReadSample : Command " + (readsSvPv ? "3" : "1") + " read failed");
                        return;
                    }
                    // When no SV is read, Sv is set to the target.
                    double sv = target;
                    if (readsSvPv)
                    {
                        ReadResult svResult = readResponse.Find(delegate(ReadResult R) { return R.Name.Equals("SVvalveSValue"); });
                        if (svResult == null || svResult.IsStatusBad() || svResult.GetValue() == null ||
                            !Double.TryParse(svResult.GetValue().ToString(), out sv))
                        {
                            sv = double.NaN;
                        }
                    }
                    sample = new StepTestSample();
                    sample.Time = time;
                    sample.Target = target;
                    sample.Sv = sv;
                    sample.Pv = pv;
                    if (readsPressures)
                    {
                        sample.Supply = GetReadValue(readResponse, PressureItems[0]);
                        sample.Pressure = GetReadValue(readResponse, PressureItems[1]);
                        sample.Out2 = GetReadValue(readResponse, PressureItems[2]);
                        sample.Ip = GetReadValue(readResponse, PressureItems[3]);
                    }
                }
                finally
                {
                    done.Set();
                }
            };

            OperationContext context = new OperationContext();
            context.OperationMode = OperationMode.StartUp;
            _widgetController.ReadAsync(context, requestedParameters, callback);
            // On a timeout null is returned, even if the callback later fills in the sample.
            if (!done.WaitOne(ReadTimeoutMilliseconds))
            {
                _log.Warning(GetType().Name + " :: ReadSample : No response");
                return null;
            }
            return sample;
        }

        /// <summary>
        /// A success caches the current in StepTestLoopMode.FixedCurrent. A failure or timeout sets
        /// it to NaN, and since NaN never equals any current, the next request always writes again.
        /// </summary>
        private Boolean WriteLoopCurrent(float current)
        {
            DpiList<WriteSpecifier> writeParameters = new DpiList<WriteSpecifier>();
            writeParameters.Add(new WriteSpecifier("loopCurrent", new FloatValue(current)));

            bool isSuccess = false;
            ManualResetEvent done = new ManualResetEvent(false);
            DeviceWriteCallback callback = delegate(DpiList<WriteResult> writeResponse)
            {
                try
                {
                    WriteResult writeResult = (writeResponse == null) ? null :
                        writeResponse.Find(delegate(WriteResult W) { return W.Name.Equals("loopCurrent"); });
                    isSuccess = (writeResult != null && !writeResult.IsStatusBad());
                }
                finally
                {
                    done.Set();
                }
            };

            OperationContext context = new OperationContext();
            context.OperationMode = OperationMode.StartUp;
            _widgetController.WriteAsync(context, writeParameters, callback);
            if (!done.WaitOne(ReadTimeoutMilliseconds))
            {
                LogError(String.Format("WriteLoopCurrent : No response for {0} mA", current));
                StepTestLoopMode.FixedCurrent = float.NaN;
                return false;
            }

            _log.Info(String.Format("{0} :: WriteLoopCurrent : {1} mA {2}", GetType().Name, current, isSuccess ? "OK" : "failed"));
            StepTestLoopMode.FixedCurrent = isSuccess ? current : float.NaN;
            return isSuccess;
        }

        /// <summary>
        /// Uses _log, so it may only be called once Execute has set it.
        /// </summary>
        private void LogError(String message)
        {
            _log.Error(GetType().Name + " :: " + message);
        }
    }
}
