/*
 * Runs a partial stroke test on a worker thread. Execute reads the command set, ramp step,
 * response-time count and maximum pressure deviation from widget items, clears the chart, locks
 * the inputs and queues ReadAndWriteOperation. The worker calls ReadingValuesContinuously three
 * times with a ramp between calls. The first call captures the start position from the PV reading,
 * the outward ramp moves the setpoint by the command set, the second call captures the reached
 * position, the return ramp goes back, and the third call grades the result. Writes and reads wait
 * on their async results, and progress is kept in fields shared with the read callbacks.
 */
using DeviceASDXXXX.Controls;
using System;
using System.Threading;
using uDPI.Common;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.Device;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Operations;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// PST Start Operation for EDDL UI.
    /// </summary>
    public class PSTStartOperation : OperationBase
    {
        #region Initialization

        private IWidgetController _widgetController;
        /// <summary>
        /// Step number inside the current ramp. Each setpoint is the ramp origin plus or minus this
        /// number times _rampTime, and each ramp resets it to 1 when it ends.
        /// </summary>
        private int _iterationCount = 1;					// To count the number of iterations
        /// <summary>
        /// Phase counter, raised at the end of every ReadingValuesContinuously call: 0 for the
        /// first settle, 1 after the outward ramp, 2 after the return ramp. It is set back to 0
        /// when phase 2 completes.
        /// </summary>
        private int _decidingGraphPlottingArea;
        /// <summary>
        /// Holds the enum index from the response-time item until Execute replaces it with the
        /// mapped value. It sets how many reads each settle phase takes and the read count at which
        /// a position is captured.
        /// </summary>
        private int _responseTime;
        /// <summary>
        /// Counts reads in phases 0 and 1 while _isSavePosition is set. When it reaches
        /// _responseTime (or passes it after a failed read) the position is captured and the count
        /// goes back to 0.
        /// </summary>
        private int _storedValues;
        /// <summary>
        /// Set from the PV reading in phase 0. Above 50 the test strokes downward, below 50 upward,
        /// and at exactly 50 neither ramp method is called.
        /// </summary>
        private double _startPosition;                      //To store the first reading value
        /// <summary>
        /// Stroke size read from privitec_pst_cmd; Execute rejects values below 0 or above 100.
        /// </summary>
        private double _commandSet;
        /// <summary>
        /// PV reading captured in phase 1, the position actually reached after the outward ramp.
        /// The return ramp starts from it and PSTResultValidation grades it.
        /// </summary>
        private double _commandSetLimit;
        /// <summary>
        /// Running x-axis position for the chart, advanced after every read batch so consecutive
        /// phases plot side by side.
        /// </summary>
        private double _readingCount;
        /// <summary>
        /// Allowed deviation of out1_pressure in either direction from the first pressure reading.
        /// </summary>
        private double _maximumDeltaP;
        private double _outOnePressureValue;
        /// <summary>
        /// Inclusive upper and lower pressure limits, rounded to two decimals and set from the
        /// first phase-0 read. Reaching either limit stops the test.
        /// </summary>
        private double _positiveValueDifference;
        private double _negativeValueDifference;
        /// <summary>
        /// Current setpoint in percent of stroke. Just before each write it is overwritten with the
        /// converted loop current and then recomputed, and after each ramp it is set to that ramp's
        /// exact target.
        /// </summary>
        private float _fixedValue;                          // To store the input value which will reach to output using step change
        /// <summary>
        /// Amount added or removed per ramp step, after Execute maps the ramp enum.
        /// </summary>
        private float _rampTime;
        private ButtonControl _buttonControl;
        private MultipleChartControl _multipleChartControl;
        /// <summary>
        /// Set when phase 2 finishes, or early when the start position is exactly 50. Together with
        /// a phase counter of 0 it triggers grading.
        /// </summary>
        private bool _isTestCompleted;
        /// <summary>
        /// Makes the pressure band be captured only on the first phase-0 read of this instance.
        /// </summary>
        private bool _isStoredOnce;
        /// <summary>
        /// Raised at the start of each ReadingValuesContinuously call so that reads are counted,
        /// and cleared once a position is captured.
        /// </summary>
        private bool _isSavePosition;
        /// <summary>
        /// Set by StopTest; every loop and StopTestOperation check ends when they see it.
        /// </summary>
        private bool _isTestStop;
        /// <summary>
        /// Set when out1_pressure reaches a band limit. It ends the loops, skips grading and makes
        /// the worker write a loop current of 0 at the end.
        /// </summary>
        private bool _isOutOnePressureResult;
        private uDPI.Data.IDataItem _pstResultDataItem;
        private WidgetDefinition _widgetDefinition;
        private PSTOperationDefinition _definition;

        public PSTStartOperation(PSTOperationDefinition definition, IWidgetController widgetController, ILogger logger)
            : base(definition, widgetController, logger)
        {
            _widgetController = widgetController;
            _definition = definition;
        }

        #endregion

        #region Functions

        /// <summary>
        /// Invoked during function call
        /// </summary>
        /// <returns>The status</returns>
        public override bool Execute()
        {
            #region Initialization

            // Each null check here logs an error and returns true without starting a test.
            if (_widgetController == null)
            {
                _Log.Error("PSTStartOperation :: Execute : WidgetController is Null", uDPI.Log.LogType.None);
                return true;
            }

            _widgetDefinition = _widgetController.Widget.Definition as WidgetDefinition;

            if (_widgetDefinition == null)
            {
                _Log.Error("PSTStartOperation :: Execute : WidgetDefinition is Null", uDPI.Log.LogType.None);
                return true;
            }

            // One class serves both buttons. The stop instance only raises StopButtonClick on the
            // shared widget definition, and the running worker picks that up through
            // StopTestOperation at its next check.
            if (_definition.Name == "StopPST_Test")
            {
                _widgetDefinition.StopButtonClick = true;
                return true;
            }

            // A missing item gives null text through the null-conditional. That, or unparsable
            // text, leaves the command set at 0.
            _commandSet = double.TryParse(_widgetController.GetItem("privitec_pst_cmd")?.Value.ToString(), out _commandSet) ? _commandSet : 0;
            _pstResultDataItem = _widgetController.GetItem("PST_Test_Result");

            if (_pstResultDataItem == null)
            {
                _Log.Error("PSTStartOperation :: Execute : DataItem is Null", uDPI.Log.LogType.None);
                return true;
            }

            // Clears the previous verdict before the new run.
            _pstResultDataItem.SetValue(string.Empty);

            //READ_011

            var ramp = _widgetController.GetItem("privitec_pst_ramp") as EnumDataItem;

            if (ramp.CurrentEnumDataValue.EnumItemDefinition == null)
            {
                _Log.Error("PSTStartOperation :: Execute : DataPointsValue.CurrentEnumDataValue.EnumItemDefinition is Null", uDPI.Log.LogType.None);
                return true;
            }

            // A failed parse leaves 0, which selects the first mapping. Indexes 0 to 4 become step
            // sizes 0.06, 0.12, 0.25, 0.5 and 1.0, and any other value stays as parsed. With index
            // 2, a start of 80 gives setpoints 79.75, 79.5 and so on.
            float.TryParse(ramp.CurrentEnumDataValue.EnumItemDefinition.Value?.ToString(), out _rampTime);

            if (_rampTime == 0.0f)
            {
                _rampTime = 0.06f; // 6%
            }
            else if (_rampTime == 1.0f)
            {
                _rampTime = 0.12f; // 12%
            }
            else if (_rampTime == 2.0f)
            {
                _rampTime = 0.25f; // 25%
            }
            else if (_rampTime == 3.0f)
            {
                _rampTime = 0.5f; // 50%
            }
            else if (_rampTime == 4.0f)
            {
                _rampTime = 1.0f; // 100%
            }

            //READ_012

            var responseTime = _widgetController.GetItem("privitec_pst_response_time") as EnumDataItem;

            if (responseTime.CurrentEnumDataValue.EnumItemDefinition == null)
            {
                _Log.Error("PSTStartOperation :: Execute : DataPointsValue.CurrentEnumDataValue.EnumItemDefinition is Null", uDPI.Log.LogType.None);
                return true;
            }

            // A failed parse leaves 0, which maps to 5. Indexes 0 to 4 become 5, 10, 15, 20 and
            // 25, and any other value stays as parsed.
            int.TryParse(responseTime.CurrentEnumDataValue.EnumItemDefinition.Value?.ToString(), out _responseTime);

            switch (_responseTime)
            {
                case 0:
                    _responseTime = 5;//5 SEC
                    break;
                case 1:
                    _responseTime = 10;//10 SEC
                    break;
                case 2:
                    _responseTime = 15;//15 SEC
                    break;
                case 3:
                    _responseTime = 20; //20 SEC
                    break;
                case 4:
                    _responseTime = 25; //25 SEC
                    break;
            }

            // A missing item or unparsable text gives 0. Then both band limits equal the first
            // pressure, and because the limits are inclusive, that first read already stops the
            // test.
            _maximumDeltaP  = double.TryParse(_widgetController.GetItem("MaximumDeltaP")?.Value.ToString(), out _maximumDeltaP) ? _maximumDeltaP : 0;// READ_014

            #endregion

            #region Process
            //REQ140
            if (_commandSet < 0 || _commandSet > 100)
            {
                // For an out-of-range command set, this warns and returns before the chart is
                // cleared or any control is locked.
                _Device.ShowMessageBox(_Device.ResourceProvider.GetString("WarningMessage_Of_CommandSet"), _Device.ResourceProvider.GetString("res_Warning"),
                    MessageButtons.OK, MessageType.Information);

                return true;
            }

            _multipleChartControl = _widgetController.GetControl("PST_Graph") as MultipleChartControl;

            if (_multipleChartControl == null)
            {
                _Log.Error("PSTStartOperation :: Execute : MultipleChartControl is Null", uDPI.Log.LogType.None);
                return true;
            }

            // Removes the previous run's curves before any read plots new ones.
            _multipleChartControl.ClearDataSeries();
            _buttonControl = _widgetController.GetControl("Start_PST_Test") as ButtonControl;

            if (_buttonControl == null)
            {
                _Log.Error("PSTStartOperation :: Execute : ButtonControl is Null", uDPI.Log.LogType.None);
                return true;
            }

            // Locks the inputs and enables Stop before the worker starts. The worker unlocks them
            // on completion, on a stop, on a pressure trip or when the widget goes inactive.
            ControlEnableOrDisable(false);
            _widgetController.GetControl("SaveImage").Enabled = false;//REQ173

            // Queues the test and returns at once, so Execute returns true while the test is still
            // running.
            ReadAndWriteOperation();

            #endregion

            return true;
        }
        #endregion

        #region Process

        private void ReadAndWriteOperation()
        {
            // Runs the whole test on a pool thread. Each of the three ReadingValuesContinuously
            // calls raises the phase counter, and that counter decides what the next call does.
            ThreadPool.QueueUserWorkItem((state) =>
            {
                //READ_015
                DpiList<ReadSpecifier> readValues = new DpiList<ReadSpecifier>  {
                    new ReadSpecifier("SVvalveSValue"),
                    new ReadSpecifier("PVvalveValue") ,
                    new ReadSpecifier("out1_pressure"),
                };

                // Phase 0 only reads, and it captures _startPosition from PV once _responseTime
                // reads have been counted.
                ReadingValuesContinuously(readValues);

                // Above 50 the outward ramp goes down. Example: start 80, command set 10 and step
                // 0.25 give a target of 70 and a first setpoint of 79.75.
                if (_startPosition > 50)
                {
                    double decreasingEndPosition = _startPosition - _commandSet;
                    double decreasingGraphPosition = _startPosition - (_iterationCount * _rampTime);
                    float.TryParse(decreasingGraphPosition.ToString(), out _fixedValue);
                    SetDecreasingEndPosition(readValues, decreasingEndPosition);
                }
                else if (_startPosition < 50)
                {
                    // Below 50 it goes up. Example: start 20, command set 10 and step 0.25 give a
                    // target of 30 and a first setpoint of 20.25.
                    double increasingEndPosition = _startPosition + _commandSet;
                    double increasingGraphPosition = _startPosition + (_iterationCount * _rampTime);
                    float.TryParse(increasingGraphPosition.ToString(), out _fixedValue);
                    SetIncreasingStartPosition(readValues, increasingEndPosition);
                }
                else if (_startPosition == 50)
                {
                    // At exactly 50 neither ramp runs, and the settle reads hold the start position.
                    float.TryParse(_startPosition.ToString(), out _fixedValue);
                    _isTestCompleted = true;
                }

                // Phase 1 writes the ramp target left in _fixedValue, reads, and captures
                // _commandSetLimit from PV.
                ReadingValuesContinuously(readValues);
                //READ_017
                if (_startPosition > 50)
                {
                    // The return ramp starts from the reached position, not the target. Example: a
                    // captured 70.3 with step 0.25 gives a first setpoint of 70.55, climbing back
                    // toward _startPosition.
                    double increasingStartposition = _commandSetLimit + (_iterationCount * _rampTime);
                    float.TryParse(increasingStartposition.ToString(), out _fixedValue);
                    SetIncreasingStartPosition(readValues, _startPosition);
                }
                else if (_startPosition < 50)
                {
                    // In the upward case the return ramp steps down from the reached position
                    // toward the start.
                    float.TryParse((_commandSetLimit - (_iterationCount * _rampTime)).ToString(), out _fixedValue);
                    SetDecreasingEndPosition(readValues, _startPosition);
                }
                else if (_startPosition == 50)
                {
                    float.TryParse(_startPosition.ToString(), out _fixedValue);
                }

                // Phase 2 writes the start position, reads, marks completion and grades the
                // result.
                ReadingValuesContinuously(readValues);

                // After a pressure trip the loops ended early and phase 2 did not grade, so only
                // the loop current of 0 is written here.
                if (_isOutOnePressureResult)
                {
                    WriteValuesToDevice(0);
                }
            });
        }
        //READ_018
        private void SetDecreasingEndPosition(DpiList<ReadSpecifier> itemsToRead, double commandSetLimit)
        {
            // Steps the setpoint down while it is above the limit. Each pass converts the setpoint
            // to mA, writes it, waits 100 ms, reads once and advances the chart by one. The next
            // setpoint counts from _startPosition when the start is above 50 (outward ramp), or
            // from _commandSetLimit when it is below 50 (return ramp). Example: going from 80 down
            // to 70 in 0.25 steps writes the 39 setpoints 79.75 through 70.25.
            float commandSetLimitValue;
            float.TryParse(commandSetLimit.ToString(), out commandSetLimitValue);
            while (_fixedValue > commandSetLimitValue)
            {
                if (_isTestStop || _isOutOnePressureResult)
                {
                    break;
                }
                if (!_widgetController.IsActive)
                {
                    ControlEnableOrDisable(true);
                    break;
                }
                // Single-pass loop, so a break after StopTestOperation skips this step's write and
                // read.
                for (int i = 0; i < 1; i++)
                {
                    if (StopTestOperation())
                    {
                        break;
                    }
                    //READ_1041
                    _fixedValue = (_fixedValue * 16 / 100) + 4;

                    //READ_1052
                    bool writeResponse = WriteValuesToDevice(_fixedValue);

                    if (writeResponse)
                    {
                        for (int i1 = 1; i1 <= 1; i1++)
                        {
                            if (StopTestOperation())
                            {
                                break;
                            }
                            // The x coordinate is one past the running count, so each ramp step
                            // plots one unit further right.
                            double readCount = i1 + _readingCount;
                            Thread.Sleep(100);
                            ReadValuesFromDevice(itemsToRead, readCount);
                        }
                        _readingCount++; //READ_019
                    }
                }

                _iterationCount++;
                if (_startPosition > 50)
                {
                    float.TryParse((_startPosition - (_iterationCount * _rampTime)).ToString(), out _fixedValue);
                }
                else if (_startPosition < 50)
                {
                    float.TryParse((_commandSetLimit - (_iterationCount * _rampTime)).ToString(), out _fixedValue);
                }
            }
            //READ_021
            if (_iterationCount > 1)
            {
                // Resets the step number for the next ramp.
                _iterationCount = 1;
            }
            // Leaves the exact target in _fixedValue so the next ReadingValuesContinuously call
            // writes it, including when the loop ended early.
            _fixedValue = commandSetLimitValue;
        }
        //READ_024
        private void SetIncreasingStartPosition(DpiList<ReadSpecifier> itemsToRead, double commandSetLimit)
        {
            // Mirror of SetDecreasingEndPosition that steps the setpoint up while it is below the
            // limit. The next setpoint counts from _commandSetLimit when the start is above 50
            // (return ramp), or from _startPosition when it is below 50 (outward ramp). Example:
            // going from 20 up to 30 in 0.25 steps writes 20.25 through 29.75.
            float commandSetLimitValue;
            float.TryParse(commandSetLimit.ToString(), out commandSetLimitValue);
            while (_fixedValue < commandSetLimitValue)
            {
                if (_isTestStop || _isOutOnePressureResult)
                {
                    break;
                }
                if (!_widgetController.IsActive)
                {
                    ControlEnableOrDisable(true);
                    break;
                }
                for (int i = 0; i < 1; i++)
                {
                    if (StopTestOperation())
                    {
                        break;
                    }
                    //READ_025
                    _fixedValue = (_fixedValue * 16 / 100) + 4;

                    //READ_026
                    bool writeResponse = WriteValuesToDevice(_fixedValue);

                    if (writeResponse)
                    {
                        for (int i1 = 1; i1 <= 1; i1++)
                        {
                            if (StopTestOperation())
                            {
                                break;
                            }
                            double readCount = i1 + _readingCount;
                            Thread.Sleep(100);
                            ReadValuesFromDevice(itemsToRead, readCount);
                        }
                        _readingCount++; //READ_027
                    }
                }

                _iterationCount++;
                if (_startPosition > 50)
                {
                    float.TryParse((_commandSetLimit + (_iterationCount * _rampTime)).ToString(), out _fixedValue);
                }
                else if (_startPosition < 50)
                {
                    float.TryParse((_startPosition + (_iterationCount * _rampTime)).ToString(), out _fixedValue);
                }
            }
            //READ_029
            if (_iterationCount > 1)
            {
                _iterationCount = 1;
            }
            // Leaves the exact target for the following settle phase to write.
            _fixedValue = commandSetLimitValue;
        }

        /// <summary>
        /// Settle phase between ramps. When the phase counter is above 0, it writes _fixedValue
        /// once as mA and then takes _responseTime + 1 reads at 100 ms intervals. At phase 0 it
        /// only reads, also _responseTime + 1 times. ReadValuesFromDevice turns these reads into
        /// chart points, pressure checks and position captures.
        /// </summary>
        private void ReadingValuesContinuously(DpiList<ReadSpecifier> readValues)
        {
            // Enables read counting so that ReadValuesFromDevice captures a position in phase 0 or
            // 1.
            _isSavePosition = true;
            if (_decidingGraphPlottingArea > 0)
            {
                for (int i = 0; i < 1; i++)//READ_030
                {
                    if (StopTestOperation())
                    {
                        break;
                    }
                    //READ_1041
                    _fixedValue = (_fixedValue * 16 / 100) + 4;

                    //READ_1062
                    bool writeResponse = WriteValuesToDevice(_fixedValue);

                    if (writeResponse)
                    {
                        for (int j = 1; j <= (_responseTime + 1); j++)
                        {
                            if (StopTestOperation())
                            {
                                break;
                            }
                            double readCount = j + _readingCount;
                            Thread.Sleep(100);
                            ReadValuesFromDevice(readValues, readCount);
                        }
                        // Advances by the batch size so x runs on without a gap. With
                        // _readingCount 10 and _responseTime 5, this batch plots 11 to 16 and the
                        // next step plots at 17.
                        _readingCount = _readingCount + (_responseTime + 1);//READ_019
                    }
                }

                // Completion is marked only in phase 2, and only if no pressure trip, inactive
                // widget or stop has occurred.
                if (!(_isOutOnePressureResult || !_widgetController.IsActive || _isTestStop))
                {
                    if (_decidingGraphPlottingArea == 2)
                    {
                        _isTestCompleted = true;
                        _decidingGraphPlottingArea = 0;
                    }
                }

            }
            else
            {
                // Phase 0 reads without writing. Here m runs from 0 to _responseTime, so x spans
                // _readingCount to _readingCount + _responseTime, and the count then advances by
                // _responseTime.
                for (int m = 0; m <= _responseTime; m++)
                {
                    if (StopTestOperation())
                    {
                        break;
                    }
                    double readCount = m + _readingCount;
                    Thread.Sleep(100);
                    ReadValuesFromDevice(readValues, readCount);

                }
                _readingCount = _readingCount + _responseTime; //READ_031;
            }

            // Grading runs after phase 2 has set the counter back to 0. The item check matches the
            // guard in ControlEnableOrDisable.
            if (_isTestCompleted && _decidingGraphPlottingArea == 0 && _widgetController.GetItem("privitec_pst_response_time") != null)
            {
                ControlEnableOrDisable(true);
                PSTResultValidation();//REQ013
                // Ends the run with a loop current of 0.
                WriteValuesToDevice(0);
            }

            _decidingGraphPlottingArea++;
        }

        /// <summary>
        /// To enable or disable the controls based on PST resut
        /// </summary>
        /// <param name="isEnabled"></param>
        private void ControlEnableOrDisable(bool isEnabled)
        {
            //REQ137
            if (_widgetController.GetItem("privitec_pst_response_time") != null)
            {
                // The Stop button is set to the opposite of the inputs, so Stop is usable exactly
                // while the inputs are locked.
                _widgetController.GetControl("Stop_PST_Test").Enabled = !isEnabled;
                _buttonControl.SetButtonControlDisable(isEnabled);
                _widgetController.GetControl("SaveImage").Enabled = isEnabled;
                _widgetController.GetItem("privitec_pst_cmd").Enabled = isEnabled;
                _widgetController.GetItem("privitec_pst_ramp").Enabled = isEnabled;
                _widgetController.GetItem("privitec_pst_response_time").Enabled = isEnabled;
                _widgetController.GetItem("MaximumDeltaP").Enabled = isEnabled;
            }
        }

        /// <summary>
        /// To cancel the test also to set the output current to 4mA
        /// </summary>
        private void StopTest()
        {
            // Set first, so that every loop and check that runs afterwards sees the stop.
            _isTestStop = true;
            _pstResultDataItem.SetValue("PST cancelled by user");
            WriteValuesToDevice(0.0f);
            ControlEnableOrDisable(true);
            // Clears the shared flag so the next run does not stop at its first check.
            _widgetDefinition.StopButtonClick = false;
        }

        /// <summary>
        /// Returns true whenever a loop must end. After a stop, a pressure trip or an inactive
        /// widget, it re-enables the controls, and does so again on each call. On a pending stop
        /// click it runs StopTest once; after that, the stop flag takes the first branch.
        /// </summary>
        private bool StopTestOperation()
        {
            if (_isTestStop || _isOutOnePressureResult || !_widgetController.IsActive)
            {
                ControlEnableOrDisable(true);
                return true;
            }
            if (_widgetDefinition.StopButtonClick)
            {
                StopTest();
                _widgetController.GetControl("SaveImage").Enabled = true;//REQ173
                return true;

            }
            return false;
        }

        /// <summary>
        /// To validate PST result
        /// </summary>
        private void PSTResultValidation()
        {
            // Grades the reached position against a window one percent either side of the expected
            // end. Example: start 80 and command set 10 give a window of 69 to 71, so a reached
            // 70.4 is Good and 71.5 is Bad. A value exactly on 69 or 71 matches neither branch and
            // the result keeps its earlier value, and a start of exactly 50 writes no verdict.
            if (_startPosition > 50)
            {
                double initialUpperValue = _startPosition - _commandSet - 1;
                double initialLowerValue = _startPosition - _commandSet + 1;

                if (_commandSetLimit > initialUpperValue && _commandSetLimit < initialLowerValue)
                {
                    _pstResultDataItem.SetValue("Good");
                }
                else if (_commandSetLimit > initialLowerValue || _commandSetLimit < initialUpperValue)
                {
                    _pstResultDataItem.SetValue("Bad");
                }
            }
            else if (_startPosition < 50)
            {
                // Upward case: start 20 and command set 10 give a window of 29 to 31.
                double initialLowerValue = _startPosition + _commandSet - 1;
                double initialUpperValue = _startPosition + _commandSet + 1;

                if (_commandSetLimit > initialLowerValue && _commandSetLimit < initialUpperValue)
                {
                    _pstResultDataItem.SetValue("Good");
                }
                else if (_commandSetLimit > initialUpperValue || _commandSetLimit < initialLowerValue)
                {
                    _pstResultDataItem.SetValue("Bad");
                }
            }
        }
        //REQ143
        private void PSTOutOnePressureResult(double pressureValue, string result)
        {
            // The limits are inclusive. A first pressure of 3.2 with deviation 0.5 gives limits
            // 3.7 and 2.7, and a reading of exactly 3.7 stops the test. This is called on each
            // successful read, so after a trip it can run again and rewrite the same text.
            if (pressureValue >= _positiveValueDifference || pressureValue <= _negativeValueDifference)
            {
                _isOutOnePressureResult = true;
                _pstResultDataItem.SetValue(result);
                ControlEnableOrDisable(true);
            }
        }

        #endregion

        #region WriteValue
        /// <summary>
        /// To Write values to the device after changing the EnumSpecifier.
        /// </summary>
        private bool WriteValuesToDevice(float loopCurrent)
        {
            // Writes one loopCurrent value in background mode and blocks the worker until the
            // async write completes. The callback only checks for a null response, and the method
            // returns true after the wait whatever the write reported.
            DpiList<WriteSpecifier> writeValues = new DpiList<WriteSpecifier>
            {
                new WriteSpecifier("loopCurrent",new FloatValue(loopCurrent)),
            };

            var context = new OperationContext()
            {
                OperationMode = OperationMode.Background //REQ144
            };

            IAsyncResult asyncResult = _widgetController.WriteAsync(context, writeValues, (writeResponse) =>
            {
                if (writeResponse == null)
                {
                    _Log.Error("PSTStartOperation :: WriteValuesToDevice : WriteResponse is Null", uDPI.Log.LogType.None);
                    return;
                }

                WriteResult response = writeResponse.Find(x => x.Name.Equals("loopCurrent"));
            });

            asyncResult?.AsyncWaitHandle.WaitOne();
            return true;
        }
        #endregion

        #region ReadValue
        /// <summary>
        /// To Read the Positioner value.
        /// </summary>
        private void ReadValuesFromDevice(DpiList<ReadSpecifier> readResults, double xAxisValues)
        {
            // Reads SV, PV and out1_pressure in background mode and blocks the worker until the
            // async read completes.
            var context = new OperationContext()
            {
                OperationMode = OperationMode.Background   //REQ144
            };

            IAsyncResult asyncResult = _widgetController.ReadAsync(context, readResults, (readResponse) =>
            {
                // Counted before the null check, so a failed read in phase 0 or 1 still moves
                // toward the capture count.
                if (_decidingGraphPlottingArea == 0 || _decidingGraphPlottingArea == 1)
                {
                    if (_isSavePosition)
                    {
                        _storedValues++;
                    }
                }

                if (readResponse == null)
                {
                    _Log.Error("PSTStartOperation :: ReadValuesFromDevice : ReadResponse is Null", uDPI.Log.LogType.None);
                    return;
                }

                double.TryParse(readResponse.Find(R => R.Name.Equals("SVvalveSValue")).Value.Value.ToString(), out double sVvalveSValue);
                double.TryParse(readResponse.Find(R => R.Name.Equals("PVvalveValue")).Value.Value.ToString(), out double pVvalveValue);
                double.TryParse(readResponse.Find(R => R.Name.Equals("out1_pressure")).Value.Value.ToString(), out double out1_pressure);
                
                // Plots PV, SV and pressure at the given x coordinate.
                _multipleChartControl.GetDataToPlotPSTGraph(pVvalveValue, sVvalveSValue, xAxisValues, out1_pressure);

                // The pressure band comes from the first successful read of phase 0 only; later
                // reads just update the current pressure.
                if (_decidingGraphPlottingArea == 0 && !_isStoredOnce)//READ_016
                {
                    _outOnePressureValue = out1_pressure;
                    _positiveValueDifference = Math.Round((_outOnePressureValue + _maximumDeltaP), 2);
                    _negativeValueDifference = Math.Round((_outOnePressureValue - _maximumDeltaP), 2);

                    _isStoredOnce = true;
                }
                else
                {
                    _outOnePressureValue = out1_pressure;
                }

                // The position captured here is the PV reading, not the setpoint. A failed read at
                // the count leaves it past _responseTime, so the next read captures it.
                if (_storedValues >= _responseTime && _decidingGraphPlottingArea == 0)
                {
                    _startPosition = pVvalveValue;
                    _storedValues = 0;
                    _isSavePosition = false;
                }
                else if (_storedValues >= _responseTime && _decidingGraphPlottingArea == 1)
                {
                    _commandSetLimit = pVvalveValue;
                    _storedValues = 0;
                    _isSavePosition = false;
                }

                // Each successful read, in every phase, checks the pressure band.
                PSTOutOnePressureResult(_outOnePressureValue, "Stop test due to over Maximum DeltaP");//REQ143
            });

            asyncResult?.AsyncWaitHandle.WaitOne();
        }
        #endregion

    }
}
