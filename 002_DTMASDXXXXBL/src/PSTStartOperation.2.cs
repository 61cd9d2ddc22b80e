/*
 * Runs a partial stroke test on the device from a worker thread. Execute reads the step size, ramp
 * rate, settle length and maximum pressure deviation from widget items. ReadAndWriteOperation then
 * records the start position, ramps the position set point toward start minus or plus the step,
 * holds, ramps back and holds again. Each set point is written as a loop current, and each sample
 * reads three device values that are plotted and checked against a pressure band. The phase
 * counter, reading counter and flags are fields shared by the worker loop and the read callbacks.
 * An instance named StopPST_Test halts a running test only by raising StopButtonClick on the
 * shared widget definition, which the worker polls before each write and read.
 */
using System;
using System.Globalization;
using System.Threading;
using uDPI.Data;
using uDPI.Delegates;
using uDPI.DataTypes;
using uDPI.UI;
using uDPI.UI.Operations;
using uDPI.DataTypes.DataValues;
using DeviceASDXXXX.Controls;

namespace DTMASDXXXX.BL
{

    /// <summary>
    /// This Class is used to perform PST Starting Operations 
    /// </summary>
    public class PSTStartOperation : OperationBase
    {
        #region Fields
        /// <summary>
        /// Every device read and write, item lookup and control lookup in this class goes through
        /// this controller.
        /// </summary>
        private uDPI.UI.IWidgetController _widgetController;

        /// <summary>
        /// Variable is used to store the PST operation definition.
        /// </summary>
        private readonly PSTOperationDefinition _definition;

        /// <summary>
        /// Variable is used to count the ramp steps of the PST test.
        /// </summary>
        private int _iterationCount = 1;

        /// <summary>
        /// Variable is used to store Graph plotting area
        /// </summary>
        private int _decidingGraphPlottingArea;

        /// <summary>
        /// Settle length of a hold phase after Execute maps response-time enum index 0–4 to 5, 10,
        /// 15, 20 or 25; each sample is preceded by a 100 ms sleep.
        /// </summary>
        private int _responseTime;
        /// <summary>
        /// Counts reads while a position capture is armed; when it reaches _responseTime the read
        /// callback stores the position and resets it to 0.
        /// </summary>
        private int _storedValues;
        /// <summary>
        /// PV valve reading captured in the first hold; its side of 50 picks the ramp direction,
        /// and exactly 50 skips both ramps.
        /// </summary>
        private double _startPosition;
        /// <summary>
        /// Step size in percent, accepted only within 0–100; a missing or unparsable item leaves 0.
        /// </summary>
        private double _commandSet;
        /// <summary>
        /// PV valve reading captured in the end-position hold; the return ramp starts from it and
        /// PSTResultValidation grades it.
        /// </summary>
        private double _commandSetLimit;
        /// <summary>
        /// Running x-axis offset so that each phase continues the plot where the previous one
        /// stopped.
        /// </summary>
        private double _readingCount;
        /// <summary>
        /// Allowed pressure deviation on either side of the baseline pressure.
        /// </summary>
        private double _maximumDeltaP;
        /// <summary>
        /// Latest out1 pressure; the first sample of phase 0 is also taken as the baseline.
        /// </summary>
        private double _outOnePressureValue;
        /// <summary>
        /// Upper band bound, baseline plus _maximumDeltaP rounded to two decimals.
        /// </summary>
        private double _positiveValueDifference;
        /// <summary>
        /// Lower band bound, baseline minus _maximumDeltaP rounded to two decimals.
        /// </summary>
        private double _negativeValueDifference;
        /// <summary>
        /// Set point in percent during ramp arithmetic; just before each write it is overwritten
        /// with the converted loop current, then recomputed from _iterationCount for the next step.
        /// </summary>
        private float _fixedValue;
        /// <summary>
        /// Step per ramp iteration in percent after mapping ramp enum index 0–4 to 0.06, 0.12,
        /// 0.25, 0.5 or 1; any other parsed value is used unchanged.
        /// </summary>
        private float _rampTime;

        /// <summary>
        /// Variable is used to control PST Operation data items.
        /// </summary>
        private ButtonControl _buttonControl;

        /// <summary>
        /// Variable is used to control PST Graph
        /// </summary>
        private MultipleChartControl _multipleChartControl;

        /// <summary>
        /// Variable is used to control flag variables.
        /// </summary>
        private bool _isTestCompleted;
        /// <summary>
        /// Makes sure the pressure baseline comes only from the first successful sample.
        /// </summary>
        private bool _isStoredOnce;
        /// <summary>
        /// Armed at the start of each hold and cleared once the position is captured, so ramp reads
        /// in between do not advance _storedValues.
        /// </summary>
        private bool _isSavePosition;
        /// <summary>
        /// Set only by StopTest; checked at the top of each ramp iteration and in
        /// StopTestOperation.
        /// </summary>
        private bool _isTestStop;
        /// <summary>
        /// Set when pressure reaches a band bound; it ends every loop, and the worker then writes
        /// 0.
        /// </summary>
        private bool _isOutOnePressureResult;

        /// <summary>
        /// Variable is used to store PST result data items.
        /// </summary>
        private IDataItem _pstResultDataItem;

        /// <summary>
        /// Variable is used to get the widget definition
        /// </summary>
        private WidgetDefinition _widgetDefinition;

        #endregion 
        #region Constructors

        /// <summary>
        /// DTM ASDXXXX PSTOperation Constructor
        /// </summary>
        /// <param name="definition"></param>
        /// <param name="widgetController"></param>
        /// <param name="logger"></param>
        public PSTStartOperation(PSTOperationDefinition definition, uDPI.UI.IWidgetController widgetController,
            uDPI.Log.ILogger logger)
                : base(definition, widgetController, logger)
        {
            _widgetController = widgetController;
            _definition = definition;
        }

        #endregion
        #region Methods

        /// <summary>
        /// PST Operation Execute method
        /// </summary>
        /// <returns></returns>
        public override bool Execute()
        {
            // Every exit, including the error paths, returns true, so the return value never
            // reports a failure; failures are only logged.
            if (_widgetController == null)
            {
                _Log.Error("PSTStartOperation :: Execute : WidgetController is Null", uDPI.Log.LogType.Internal);
                return true;
            }

            _widgetDefinition = _widgetController.Widget.Definition as WidgetDefinition;
            if (_widgetDefinition == null)
            {
                _Log.Error("PSTStartOperation :: Execute : WidgetDefinition is Null", uDPI.Log.LogType.Internal);
                return true;
            }

            // An operation with this name only raises StopButtonClick on the widget definition
            // shared with a running test, whose StopTestOperation polls it; no device value is
            // touched.
            if (_definition.Name == "StopPST_Test")
            {
                _widgetDefinition.StopButtonClick = true;
                return true;
            }

            // A missing item or unparsable text leaves _commandSet at 0, which passes the range
            // check below.
            double.TryParse(_widgetController.GetItem("privitec_pst_cmd")?.Value.ToString(), out _commandSet);

            _pstResultDataItem = _widgetController.GetItem("PST_Test_Result");
            if (_pstResultDataItem == null)
            {
                _Log.Error("PSTStartOperation :: Execute : DataItem is Null", uDPI.Log.LogType.Internal);
                return true;
            }
            // Clears any earlier verdict; the item stays empty if validation later matches neither
            // branch.
            _pstResultDataItem.SetValue(string.Empty);

            var enumValue = _widgetController.GetItem("privitec_pst_ramp") as EnumDataItem;
            if (enumValue.CurrentEnumDataValue.EnumItemDefinition == null)
            {
                _Log.Error("PSTStartOperation :: Execute : DataPointsValue.CurrentEnumDataValue.EnumItemDefinition is Null", uDPI.Log.LogType.Internal);
                return true;
            }

            // The enum value is an index; a parse failure leaves 0, which maps to 0.06.
            float.TryParse(enumValue.CurrentEnumDataValue.EnumItemDefinition.Value?.ToString(), out _rampTime);

            // Example: index 3 gives 0.5, so from start 60 the outbound set points are 59.5, 59,
            // 58.5 and so on.
            switch (_rampTime)
            {
                case 0:
                    _rampTime = 0.06f;
                    break;
                case 1:
                    _rampTime = 0.12f;
                    break;
                case 2:
                    _rampTime = 0.25f;
                    break;
                case 3:
                    _rampTime = 0.5f;
                    break;
                case 4:
                    _rampTime = 1f;
                    break;
            }

            var dataPointsValue = _widgetController.GetItem("privitec_pst_response_time") as EnumDataItem;
            if (dataPointsValue.CurrentEnumDataValue.EnumItemDefinition == null)
            {
                _Log.Error("PSTStartOperation :: Execute : DataPointsValue.CurrentEnumDataValue.EnumItemDefinition is Null", uDPI.Log.LogType.Internal);
                return true;
            }

            // A parse failure leaves 0, which maps to 5 settle samples.
            int.TryParse(dataPointsValue.CurrentEnumDataValue.EnumItemDefinition.Value?.ToString(), out _responseTime);

            // Example: index 2 gives 15, so each hold reads 16 samples, about 1.6 s of sleeps plus
            // read time.
            switch (_responseTime)
            {
                case 0:
                    _responseTime = 5;
                    break;
                case 1:
                    _responseTime = 10;
                    break;
                case 2:
                    _responseTime = 15;
                    break;
                case 3:
                    _responseTime = 20;
                    break;
                case 4:
                    _responseTime = 25;
                    break;
            }

            // A missing item leaves 0, which collapses the band onto the baseline, so the very
            // first sample already reaches a bound and stops the test.
            double.TryParse(_widgetController.GetItem("MaximumDeltaP")?.Value.ToString(), out _maximumDeltaP);
            // An out-of-range step only warns; nothing is written and the controls stay enabled.
            if (_commandSet < 0 || _commandSet > 100)
                _Device.ShowMessageBox(_Device.ResourceProvider.GetString("WarningMessage_Of_CommandSet"),
                    _Device.ResourceProvider.GetString("res_Warning"), uDPI.Common.MessageButtons.OK,
                    uDPI.Common.MessageType.Warning);
            else
            {
                _multipleChartControl = _widgetController.GetControl("PST_Graph") as MultipleChartControl;
                if (_multipleChartControl == null)
                {
                    _Log.Error("PSTStartOperation :: Execute : MultipleChartControl is Null", uDPI.Log.LogType.Internal);
                    return true;
                }
                // Removes series from an earlier run before new samples are plotted.
                _multipleChartControl.ClearDataSeries();

                _buttonControl = _widgetController.GetControl("Start_PST_Test") as ButtonControl;
                if (_buttonControl == null)
                {
                    _Log.Error("PSTStartOperation :: Execute : ButtonControl is Null", uDPI.Log.LogType.Internal);
                    return true;
                }

                // Locks the inputs while the worker runs; ControlEnableOrDisable(true) undoes this
                // on completion, stop, trip or deactivation.
                ControlEnableOrDisable(false);

                // Returns at once; the test continues on a thread-pool thread after Execute has
                // returned true.
                ReadAndWriteOperation();
            }
            return true;
        }

        /// <summary>
        /// this method is used to write and read the respective values to the device
        /// for PST test operations
        /// </summary>
        private void ReadAndWriteOperation()
        {
            // The whole sequence runs on one pool thread; each write and read waits on its handle,
            // so the steps happen in order and the UI thread is not held.
            ThreadPool.QueueUserWorkItem(state =>
            {
                // The same three items are read on every sample: SV and PV valve values for the
                // plot and out1 pressure for the band check.
                var readValues = new DpiList<ReadSpecifier>
                {
                    new ReadSpecifier("SVvalveSValue"),
                    new ReadSpecifier("PVvalveValue"),
                    new ReadSpecifier("out1_pressure")
                };

                //Step 1 - Start/Mid Position
                ReadingValuesContinuously(readValues);

                // Example with start 60, step 10 and ramp 0.5: target 50, first set point 59.5,
                // then the ramp descends 0.5 per step until it reaches 50.
                if (_startPosition > 50)
                {
                    var limitValue = _startPosition - _commandSet;
                    var increasing = _startPosition - _iterationCount * _rampTime;
                    float.TryParse(increasing.ToString(CultureInfo.CurrentCulture), out _fixedValue);
                    SetDecreasingEndPosition(readValues, limitValue);
                }
                else if (_startPosition < 50)
                {
                    // Below 50 the ramp rises: start 30, step 10 gives target 40 and a first set
                    // point one ramp step above 30.
                    var limitValue = _startPosition + _commandSet;
                    var increasing = _startPosition + _iterationCount * _rampTime;
                    float.TryParse(increasing.ToString(CultureInfo.CurrentCulture), out _fixedValue);
                    SetIncreasingStartPosition(readValues, limitValue);
                }
                else if (Math.Abs(_startPosition - 50) < double.Epsilon)
                {
                    // The settle reads hold the start position.
                    float.TryParse(_startPosition.ToString(CultureInfo.CurrentCulture), out _fixedValue);
                    // At exactly 50 both ramps are skipped and the holds just write the start
                    // position; PSTResultValidation grades neither side, so no verdict is written.
                    _isTestCompleted = true;
                }

                //Step 2 - End Position
                ReadingValuesContinuously(readValues);

                if (_startPosition > 50)
                {
                    // Return ramp for a start above 50 begins one step above the captured end
                    // position, e.g. 50.2 with ramp 0.5 gives 50.7, and rises to the start.
                    var increasing = _commandSetLimit + _iterationCount * _rampTime;
                    float.TryParse(increasing.ToString(CultureInfo.CurrentCulture), out _fixedValue);
                    SetIncreasingStartPosition(readValues, _startPosition);
                }
                else if (_startPosition < 50)
                {
                    // Mirror case for a start below 50: steps down from the end position back to
                    // the start.
                    float.TryParse((_commandSetLimit - _iterationCount * _rampTime).ToString(CultureInfo.CurrentCulture),
                        out _fixedValue);
                    SetDecreasingEndPosition(readValues, _startPosition);
                }
                else if (Math.Abs(_startPosition - 50) < double.Epsilon)
                    float.TryParse(_startPosition.ToString(CultureInfo.CurrentCulture), out _fixedValue);

                //Step 3 - Start/Mid Position -again
                ReadingValuesContinuously(readValues);

                // After a pressure trip the completion block in ReadingValuesContinuously is
                // skipped, so the set point is driven to 0 here.
                if (_isOutOnePressureResult)
                    WriteValuesToDevice(0);

            });
        }

        /// <summary>
        /// this method is used for setting decreasing endposition
        /// </summary>
        /// <param name="itemsToRead"></param>
        /// <param name="commandSetLimit"></param>
        private void SetDecreasingEndPosition(DpiList<ReadSpecifier> itemsToRead, double commandSetLimit)
        {
            // Target as float for comparison; the loop ends once the set point is at or below it.
            float.TryParse(commandSetLimit.ToString(CultureInfo.CurrentCulture), out var commandMinimumValue);
            while (_fixedValue > commandMinimumValue)
            {
                // These checks cover every condition that makes StopTestOperation break the block
                // below, so a stop inside it ends the ramp on the next iteration.
                if (_isTestStop || _isOutOnePressureResult)
                    break;

                if (!_widgetController.IsActive)
                {
                    ControlEnableOrDisable(true);
                    break;
                }

                // Single-pass block; a break skips this step's write and sample.
                for (var i = 0; i < 1; i++)
                {
                    if (StopTestOperation())
                        break;

                    // Percent to loop current: 0 gives 4, 100 gives 20, 59.5 gives 13.52.
                    _fixedValue = ((_fixedValue * 16) / 100) + 4;
                    var parameter = WriteValuesToDevice(_fixedValue);
                    // WriteValuesToDevice always returns true, so one sample follows every write.
                    if (parameter)
                    {
                        for (var j = 1; j <= 1; j++)
                        {
                            if (StopTestOperation())
                                break;

                            // One sample per ramp step, plotted at the next x position.
                            var xAxisValue = j + _readingCount;
                            Thread.Sleep(100);
                            ReadValuesFromDevice(itemsToRead, xAxisValue);
                        }
                        _readingCount++;
                    }
                }
                // The next set point is rebuilt from the step count, because _fixedValue now holds
                // the current value just written.
                _iterationCount += 1;
                // Outbound base is the start position when the start is above 50; the return base
                // is the end position when the start is below 50.
                if (_startPosition > 50)
                {
                    var increasing = _startPosition - _iterationCount * _rampTime;
                    float.TryParse(increasing.ToString(CultureInfo.CurrentCulture), out _fixedValue);
                }
                else if (_startPosition < 50)
                {
                    float.TryParse((_commandSetLimit - _iterationCount * _rampTime).ToString(CultureInfo.CurrentCulture),
                        out _fixedValue);
                }
            }

            // Resets the step count so the next ramp starts with one step.
            if (_iterationCount > 1)
                _iterationCount = 1;
            // Even after an early stop the set point becomes the target, so the following hold
            // writes that target.
            _fixedValue = commandMinimumValue;
        }

        /// <summary>
        /// this method is used for setting increasing start position
        /// </summary>
        /// <param name="itemsToRead"></param>
        /// <param name="commandSetLimit"></param>
        private void SetIncreasingStartPosition(DpiList<ReadSpecifier> itemsToRead, double commandSetLimit)
        {
            // Target as float; the loop runs while the set point is below it.
            float.TryParse(commandSetLimit.ToString(CultureInfo.CurrentCulture), out var commandSetValue);

            while (_fixedValue < commandSetValue)
            {
                if (_isTestStop || _isOutOnePressureResult)
                    break;

                if (!_widgetController.IsActive)
                {
                    ControlEnableOrDisable(true);
                    break;
                }

                for (var i = 0; i < 1; i++)
                {
                    if (StopTestOperation())
                        break;

                    // Same percent to loop current conversion as the descending ramp.
                    _fixedValue = ((_fixedValue * 16) / 100) + 4;
                    var parameter = WriteValuesToDevice(_fixedValue);
                    if (parameter)
                    {
                        for (var j = 1; j <= 1; j++)
                        {
                            if (StopTestOperation())
                                break;

                            var xAxisValue = j + _readingCount;
                            Thread.Sleep(100);
                            ReadValuesFromDevice(itemsToRead, xAxisValue);
                        }
                        _readingCount++;
                    }
                }
                _iterationCount += 1;
                if (_startPosition > 50)
                {
                    // For a start above 50 this is the return ramp from the end position; for a
                    // start below 50 it is the outbound ramp from the start.
                    var increasing = _commandSetLimit + _iterationCount * _rampTime;
                    float.TryParse(increasing.ToString(CultureInfo.CurrentCulture), out _fixedValue);
                }
                else if (_startPosition < 50)
                {
                    float.TryParse((_startPosition + _iterationCount * _rampTime).ToString(CultureInfo.CurrentCulture),
                        out _fixedValue);
                }
            }
            if (_iterationCount > 1)
                _iterationCount = 1;

            // Leaves the exact target for the following hold to write.
            _fixedValue = commandSetValue;
        }

        /// <summary>
        /// this method is common for reading the value continuously
        /// </summary>
        /// <param name="readValues"></param>
        private void ReadingValuesContinuously(DpiList<ReadSpecifier> readValues)
        {
            // Arms position capture: the read callback stores the start position in phase 0 and
            // the end position in phase 1.
            _isSavePosition = true;

            // _decidingGraphPlottingArea counts holds: 0 is the first hold with nothing written, 1
            // the end hold, 2 the final hold back at the start.
            if (_decidingGraphPlottingArea > 0) //from second time
            {
                for (var i = 0; i < 1; i++)
                {
                    if (StopTestOperation())
                        break;

                    // Writes the ramp's target as a steady set point before settling.
                    _fixedValue = ((_fixedValue * 16) / 100) + 4;
                    var parameter = WriteValuesToDevice(_fixedValue);
                    if (parameter)
                    {
                        // _responseTime+1 samples; with 5 and _readingCount 40 they plot at x
                        // 41–46 and leave _readingCount at 46.
                        for (var j = 1; j <= _responseTime + 1; j++)
                        {
                            if (StopTestOperation())
                                break;

                            var xAxisValue = j + _readingCount;
                            Thread.Sleep(100);
                            ReadValuesFromDevice(readValues, xAxisValue);
                        }
                        _readingCount += _responseTime + 1;
                    }
                }
                // Completion needs the third hold to finish with no trip, stop or deactivation;
                // resetting the phase to 0 lets the block below run.
                if (_isOutOnePressureResult == false && _widgetController.IsActive && !_isTestStop &&
                    _decidingGraphPlottingArea == 2)
                {
                    _isTestCompleted = true;
                    _decidingGraphPlottingArea = 0;
                }
            }
            else //for 1st time only
            {
                // Measures the valve where it already is; with _responseTime 5, x runs 0–5 and
                // _readingCount ends at 5, so the first ramp sample plots at 6.
                for (var i = 0; i <= _responseTime; i++)
                {
                    if (StopTestOperation())
                        break;

                    var xAxisValue = i + _readingCount;
                    Thread.Sleep(100);
                    ReadValuesFromDevice(readValues, xAxisValue);
                }
                _readingCount += _responseTime;
            }
            // Runs once per completed test: restores controls, grades the end position and writes
            // 0.
            if (_isTestCompleted && _decidingGraphPlottingArea == 0 &&
                _widgetController.GetItem("privitec_pst_response_time") != null)
            {
                ControlEnableOrDisable(true);
                PSTResultValidation();
                WriteValuesToDevice(0);
            }
            // Advances the phase after every hold; after completion it moves from 0 to 1.
            _decidingGraphPlottingArea++;
        }

        /// <summary>
        /// This method is used to change widget control's values to enabled/disabled
        /// </summary>
        /// <param name="isEnabled"></param>
        private void ControlEnableOrDisable(bool isEnabled)
        {
            // All changes are skipped when the response-time item is missing.
            if (_widgetController.GetItem("privitec_pst_response_time") != null)
            {
                // The Stop button always takes the opposite state of the inputs.
                _widgetController.GetControl("Stop_PST_Test").Enabled = !isEnabled;
                _buttonControl.SetButtonControlDisable(isEnabled);
                _widgetController.GetItem("privitec_pst_cmd").Enabled = isEnabled;
                _widgetController.GetItem("privitec_pst_ramp").Enabled = isEnabled;
                _widgetController.GetItem("privitec_pst_response_time").Enabled = isEnabled;
                _widgetController.GetItem("MaximumDeltaP").Enabled = isEnabled;
            }
        }

        /// <summary>
        /// this method is used for stopping the loop and to set pressure value to 0
        /// </summary>
        private void StopTest()
        {
            // Runs on the worker thread when a stop request is seen: marks the test stopped,
            // writes 0 and restores the controls.
            _isTestStop = true;
            _pstResultDataItem.SetValue("PST cancelled by user");
            WriteValuesToDevice(0);
            ControlEnableOrDisable(true);
            // Clears the shared flag so that a later run is not stopped at once.
            _widgetDefinition.StopButtonClick = false;
        }

        /// <summary>
        /// This method is used to check whether the test has to be stopped
        /// </summary>
        /// <returns></returns>
        private bool StopTestOperation()
        {
            // An already stopped, tripped or inactive test returns true with no further device
            // write; controls are re-enabled each time this is reached.
            if (_isTestStop || _isOutOnePressureResult || !_widgetController.IsActive)
            {
                ControlEnableOrDisable(true);
                return true;
            }

            // A fresh request runs StopTest once; StopTest sets _isTestStop, so later calls take
            // the first branch.
            if (_widgetDefinition.StopButtonClick)
            {
                StopTest();
                return true;
            }
            return false;
        }

        /// <summary>
        /// This method is used to show the result whether test is passed or failed
        /// </summary>
        private void PSTResultValidation()
        {
            // Open window of ±1 around start minus step: start 60, step 10 gives (49, 51); 50.4 is
            // Good and 52 is Bad, while exactly 49 or 51 matches neither branch and leaves the
            // item empty.
            if (_startPosition > 50)
            {
                var limitValueMinus = (_startPosition - _commandSet) - 1;
                var limitValuePlus = (_startPosition - _commandSet) + 1;
                if (_commandSetLimit > limitValueMinus && _commandSetLimit < limitValuePlus)
                    _pstResultDataItem.SetValue("Good");
                else if (_commandSetLimit > limitValuePlus || _commandSetLimit < limitValueMinus)
                    _pstResultDataItem.SetValue("Bad");
            }
            else if (_startPosition < 50)
            {
                // Start 30, step 10 gives the window (39, 41) around the upward target.
                var limitValueMinus = (_startPosition + _commandSet) - 1;
                var limitValuePlus = (_startPosition + _commandSet) + 1;
                if (_commandSetLimit > limitValueMinus && _commandSetLimit < limitValuePlus)
                    _pstResultDataItem.SetValue("Good");
                else if (_commandSetLimit > limitValuePlus || _commandSetLimit < limitValueMinus)
                    _pstResultDataItem.SetValue("Bad");
            }
        }

        /// <summary>
        /// This method is used to stop PST test whether out1 pressure reaches maximum delta P
        /// </summary>
        /// <param name="pressureValue"></param>
        /// <param name="result"></param>
        private void PSTOutOnePressureResult(double pressureValue, string result)
        {
            // Bounds are inclusive: with baseline 2.0 and delta 0.5, readings of 1.5 or below and
            // 2.5 or above trip the test.
            if (pressureValue >= _positiveValueDifference || pressureValue <= _negativeValueDifference)
            {
                // The flag makes the loops exit; the 0 write after a trip happens in
                // ReadAndWriteOperation.
                _isOutOnePressureResult = true;
                _pstResultDataItem.SetValue(result);
                ControlEnableOrDisable(true);
            }
        }

        /// <summary>
        /// This method is to write the values to device
        /// </summary>
        /// <param name="loopCurrent"></param>
        /// <returns></returns>
        private bool WriteValuesToDevice(float loopCurrent)
        {
            // Writes only "loopCurrent"; callers pass a converted current or 0.
            var writeValues = new DpiList<WriteSpecifier>
            {
                new WriteSpecifier("loopCurrent",
                    new FloatValue(loopCurrent))
            };

            var result = _widgetController.WriteAsync(
                    new uDPI.Common.OperationContext()
                    {
                        OperationMode = uDPI.Common.OperationMode.Implicit,
                    },
                    writeValues,
                    new DeviceWriteCallback(writeResponse =>
                    {
                        // A null response is only logged; the return value does not change.
                        if (writeResponse == null)
                        {
                            _Log.Error("PSTStartOperation :: WriteValuesToDevice : WriteResponse is Null",
                                uDPI.Log.LogType.Internal);
                            return;
                        }
                        var loopCurrentResult = writeResponse.Find(x => x.Name.Equals("loopCurrent"));
                    }));
            // Blocks the worker until the write's wait handle signals; a null result skips the
            // wait.
            result?.AsyncWaitHandle.WaitOne();
            // True regardless of the write's outcome.
            return true;
        }

        /// <summary>
        /// This method is used to read the values from device
        /// and to show the graph values for plotting
        /// </summary>
        /// <param name="readResults"></param>
        /// <param name="xAxisValues"></param>
        private void ReadValuesFromDevice(DpiList<ReadSpecifier> readResults, double xAxisValues)
        {
            var result = _widgetController.ReadAsync(
                    new uDPI.Common.OperationContext()
                    {
                        OperationMode = uDPI.Common.OperationMode.Implicit,
                    },
                    readResults,
                    new DeviceReadCallback(readResponse =>
                    {
                        // Only phases 0 and 1 count reads, and only while capture is armed.
                        if (_decidingGraphPlottingArea == 0 || _decidingGraphPlottingArea == 1)
                        {
                            if (_isSavePosition)
                                _storedValues++;
                        }

                        if (readResponse == null)
                        {
                            _Log.Error("PSTStartOperation :: ReadValuesFromDevice : ReadResponse is Null",
                                uDPI.Log.LogType.Internal);
                            return;
                        }
                        // Each value is parsed as double; a parse failure leaves 0.
                        double.TryParse(
                            readResponse.Find(R => R.Name.Equals("SVvalveSValue")).Value.Value.ToString(),
                            out var loopCurrentSOutput);
                        double.TryParse(
                            readResponse.Find(R => R.Name.Equals("PVvalveValue")).Value.Value.ToString(),
                            out var loopCurrentPOutput);
                        double.TryParse(readResponse.Find(R => R.Name.Equals("out1_pressure")).Value.Value.ToString(),
                            out var outOnePressure);

                        //plotting graph
                        _multipleChartControl.GetDataToPlotPSTGraph(loopCurrentPOutput, loopCurrentSOutput,
                            xAxisValues, outOnePressure);

                        //for determining the maximum delta P
                        if (_decidingGraphPlottingArea == 0 && _isStoredOnce == false)
                        {
                            // The first sample of phase 0 fixes the baseline and band; later
                            // samples only refresh the latest pressure.
                            _outOnePressureValue = outOnePressure;
                            _positiveValueDifference = Math.Round((_outOnePressureValue + _maximumDeltaP), 2);
                            _negativeValueDifference = Math.Round((_outOnePressureValue - _maximumDeltaP), 2);
                            _isStoredOnce = true;
                        }
                        else
                            _outOnePressureValue = outOnePressure;

                        //for storing the start and end positions (a failed read at the count
                        //leaves it past _responseTime, so the next read stores it)
                        if (_storedValues >= _responseTime && _decidingGraphPlottingArea == 0)
                        {
                            // With _responseTime 5, the fifth counted read of the first hold
                            // supplies the start position.
                            _startPosition = loopCurrentPOutput;
                            _storedValues = 0;
                            _isSavePosition = false;
                        }
                        else if (_storedValues >= _responseTime && _decidingGraphPlottingArea == 1)
                        {
                            // Same count in the end-position hold supplies the reached end
                            // position.
                            _commandSetLimit = loopCurrentPOutput;
                            _storedValues = 0;
                            _isSavePosition = false;
                        }
                        // Checked after every sample, including ramp samples.
                        PSTOutOnePressureResult(_outOnePressureValue, "Stop test due to over Maximum DeltaP");
                    }));
            // Blocks the worker until the read completes, so samples follow their 100 ms sleeps in
            // order.
            result?.AsyncWaitHandle.WaitOne();
        }

        #endregion
    }
}
