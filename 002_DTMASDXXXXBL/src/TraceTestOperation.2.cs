/*
 * Runs a valve trace test. It reads a hold time, start and end positions in percent and a
 * ramp-rate choice from widget items, checks them, then uses a thread-pool worker to drive loop
 * current from start up to end and back while charting the two read values. An operation named
 * StopTraceTest only raises the widget definition's StopButtonClick flag, and any other name
 * starts a run. The worker holds at start, ramps up, holds at end, ramps down and holds at start
 * again, scaling each percent to 4–20 mA. Stopping is cooperative: the worker polls that flag and
 * controller activity between steps.
 */
using DeviceASDXXXX.Controls;
using System;
using System.Text;
using System.Threading;
using uDPI;
using uDPI.Common;
using uDPI.Configuration;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.Log;
using uDPI.UI;

namespace DTMASDXXXX.BL
{
    public class TraceTestOperation : uDPI.UI.Operations.OperationBase
    {
        /// <summary>
        /// Step index within a ramp. It starts at 1 and is reset to 1 after each ramp, so step n
        /// targets the ramp origin plus n times the ramp rate.
        /// </summary>
        private int _iterationCount = 1;
        private IWidgetController _widgetController;
        /// <summary>
        /// Phase counter raised by each hold: 1 is the first hold at start, 2 the hold at end and 3
        /// the final hold at start, after which a completed run sets it back to 0.
        /// </summary>
        int _decidingGraphPlottingArea;
        private int _holdTime;
        /// <summary>
        /// Running x-axis position for plotted samples; every hold and ramp step advances it, so
        /// the chart stays continuous across phases.
        /// </summary>
        private int _readingCount;
        private float _startPositionValue;
        private float _endPositionValue;
        /// <summary>
        /// Current target. It holds a percent when computed but is overwritten in place with the
        /// scaled mA value just before each hold write.
        /// </summary>
        private float _fixedValue;
        private float _rampRate;
        private ButtonControl _buttonControl;
        private MultipleChartControl _multipleChartControl;
        bool _isTestCompleted;
        bool _isTestStop;
        WidgetDefinition _widgetDefinition;
        private TraceTestOperationDefinition _definition;

        public TraceTestOperation(TraceTestOperationDefinition definition, IWidgetController widgetController, ILogger logger) : base(definition, widgetController, logger)
        {
            _widgetController = widgetController;
            _definition = definition;
        }

        /// <summary>
        /// Returns true on every path. Errors are logged and invalid inputs are shown as warning
        /// boxes rather than signalled through the return value.
        /// </summary>
        public override bool Execute()
        {
            if(_widgetController == null)
            {
                _Log.Error("TraceTestOperation :: Execute : WidgetController is Null", LogType.FileOnly, null);
                return true;
            }
            _widgetDefinition = ((IControl)_widgetController.Widget).Definition as WidgetDefinition;
            if (_widgetDefinition == null)
            {
                _Log.Error("TraceTestOperation :: Execute : WidgetDefinition is Null", LogType.FileOnly, null);
                return true;
            }
            // The stop request only sets a shared flag; the worker started by an earlier Execute
            // sees it at its next stop check and calls StopTest.
            if (_definition.Name == "StopTraceTest")
            {
                _widgetDefinition.StopButtonClick = true;
            }
            else
            {
                // A missing or unparsable item leaves the field at 0, so an absent hold time falls
                // into the 1–60 warning below and an absent end position fails the end-above-start
                // check.
                int.TryParse(_widgetController.GetItem("Trace_Hold_Time")?.Value.ToString(), out _holdTime);
                float.TryParse(_widgetController.GetItem("Start_Position")?.Value.ToString(), out _startPositionValue);
                float.TryParse(_widgetController.GetItem("End_Position")?.Value.ToString(), out _endPositionValue);
                var rampratefetch = _widgetController.GetItem("Ramp_Rate") as EnumDataItem;
                if (rampratefetch.CurrentEnumDataValue.EnumItemDefinition == null)
                {
                    _Log.Error("TraceTestOperation :: Execute : DataPointsValue.CurrentEnumDataValue.EnumItemDefinition is Null", LogType.FileOnly, null);
                    return true;
                }
                var ratevalue = rampratefetch.CurrentEnumDataValue.EnumItemDefinition.Value;
                float.TryParse(ratevalue?.ToString(), out _rampRate);
                // The ramp-rate value is an index mapped to a percent step per write: 0→0.1,
                // 1→0.2, 2→0.5, 3→1. A value outside 0–3 is kept as parsed, and an unparsable one
                // becomes 0 and thus 0.1.
                switch (_rampRate)
                {
                    case 0:
                        _rampRate = 0.1f;
                        break;
                    case 1:
                        _rampRate = 0.2f;
                        break;
                    case 2:
                        _rampRate = 0.5f;
                        break;
                    case 3:
                        _rampRate = 1f;
                        break;
                }

                if (_Device == null)
                {
                    _Log.Error("TraceTestOperation :: Execute : Device is Null", LogType.FileOnly, null);
                    return true;
                }
                else if (_holdTime <= 0 || _holdTime > 60)
                {
                    _Device.ShowMessageBox(_Device.ResourceProvider.GetString("WarningMessage_Of_HoldTime"), _Device.ResourceProvider.GetString("res_Warning"), MessageButtons.Ok, MessageType.Warning, null);
                    return true;
                }
                else if (_startPositionValue < 0 || _startPositionValue > 100)
                {
                    _Device.ShowMessageBox(_Device.ResourceProvider.GetString("WarningMessage_Of_StartPosition"), _Device.ResourceProvider.GetString("res_Warning"), MessageButtons.Ok, MessageType.Warning, null);
                    return true;
                }
                else if (_endPositionValue < 0 || _endPositionValue > 100)
                {
                    _Device.ShowMessageBox(_Device.ResourceProvider.GetString("WarningMessage_Of_EndPosition"), _Device.ResourceProvider.GetString("res_Warning"), MessageButtons.Ok, MessageType.Warning, null);
                    return true;
                }
                else if (_endPositionValue <= _startPositionValue)
                {
                    _Device.ShowMessageBox(_Device.ResourceProvider.GetString("WarningMessage_Of_EndPosition_Value_Less_Than"), _Device.ResourceProvider.GetString("res_Warning"), MessageButtons.Ok, MessageType.Warning, null);
                    return true;
                }
                else
                {
                    _multipleChartControl = _widgetController.GetControl("SVvalveSValue") as MultipleChartControl;
                    if (_multipleChartControl == null)
                    {
                        _Log.Error("TraceTestOperation :: Execute : MultipleChartControl is Null", LogType.FileOnly, null);
                        return true;
                    }
                    else
                        _multipleChartControl.ClearDataSeries();
                    _buttonControl = _widgetController.GetControl("Start_Trace_Test") as ButtonControl;
                    if (_buttonControl == null)
                    {
                        _Log.Error("TraceTestOperation :: Execute : ButtonControl is Null", LogType.FileOnly, null);
                        return true;
                    }
                    else
                    {
                        // Inputs are locked before the worker starts, and the stop flag and phase
                        // counter are reset so a previous stopped run does not end this one at
                        // once.
                        ControlEnableOrDisable(false);
                        _fixedValue = _startPositionValue;
                        _isTestStop = false;
                        _decidingGraphPlottingArea = 0;
                        // Returns right after queuing; the test itself runs on the thread pool
                        // while Execute reports success.
                        ReadAndWriteOperation();
                    }
                }
            }          
            return true;
        }

        private void ReadAndWriteOperation()
        {
            System.Threading.ThreadPool.QueueUserWorkItem((state) =>
            {
                DpiList<ReadSpecifier> readValuesList = new DpiList<ReadSpecifier>();
                readValuesList.Add(new ReadSpecifier("SVvalveSValue"));
                readValuesList.Add(new ReadSpecifier("PVvalveValue"));
                // The ramp runs only while the phase counter is 0. Execute resets it before
                // each start, so a stopped run does not block the next one.
                if (_decidingGraphPlottingArea == 0)
                {
                    ReadingValuesContinuously(readValuesList);
                    // Ramp up begins one step above start; e.g. start 20, end 22, rate 0.5 gives
                    // 20.5 here, SetEndPosition then writes 20.5, 21 and 21.5, and the end hold
                    // writes 22.
                    double result = _startPositionValue + _iterationCount * _rampRate;
                    float.TryParse(result.ToString(), out _fixedValue);
                    SetEndPosition(readValuesList, _endPositionValue);
                    ReadingValuesContinuously(readValuesList);
                    // Ramp down begins one step below end, mirroring the upward ramp with the step
                    // index that SetEndPosition has reset to 1.
                    double res = (_endPositionValue - _iterationCount * _rampRate);
                    float.TryParse(res.ToString(), out _fixedValue);
                    SetStartPosition(readValuesList, _startPositionValue);
                    ReadingValuesContinuously(readValuesList);
                }
            }, null);
        }

        /// <summary>
        /// Writes the current target once and then samples for the hold time; the phase counter
        /// sets the sample range and whether this hold finishes the run.
        /// </summary>
        private void ReadingValuesContinuously(DpiList<ReadSpecifier> readValues)
        {
            // Incremented before the stop check, so a stopped run still advances the phase count.
            _decidingGraphPlottingArea++;
            for (int I = 0; I < 1; I++)
            {
                if (StopTestOperation())
                {
                    break;
                }
                // Maps percent to loop current as 4 + p×16/100, e.g. 0→4, 50→12, 100→20 mA.
                _fixedValue = (_fixedValue * (20 - 4) / 100) + 4;
                bool status = WriteValuesToDevice(_fixedValue);
                if (status)
                {
                    // Both branches take hold+1 samples. The first hold starts at offset 0 and
                    // advances the counter by hold, while later ones start at offset 1 and advance
                    // it by hold+1. With hold 5, the first hold plots x 0–5 and the next ramp step
                    // plots x 6.
                    if (_decidingGraphPlottingArea > 1)
                    {
                        for (int i = 1; i <= _holdTime + 1; i++)
                        {
                            if (StopTestOperation())
                            {
                                break;
                            }
                            var timeStamp = i + _readingCount;
                            // The sleep paces samples, so a hold of 10 spends at least 1.1 s
                            // sampling.
                            Thread.Sleep(100);
                            ReadValuesFromDevice(readValues, timeStamp);
                        }
                        _readingCount = _readingCount + _holdTime + 1;
                        // Only the third hold of an uninterrupted run, with the widget still
                        // active, marks completion and resets the phase counter for the next
                        // start.
                        if (!_isTestStop && _widgetController.IsActive && _decidingGraphPlottingArea == 3)
                        {
                            _isTestCompleted = true;
                            _decidingGraphPlottingArea = 0;
                        }
                    }
                    else
                    {
                        for (int i = 0; i <= _holdTime; i++)
                        {
                            if (StopTestOperation())
                            {
                                break;
                            }
                            var timeStamp = i + _readingCount;
                            Thread.Sleep(100);
                            ReadValuesFromDevice(readValues, timeStamp);
                        }
                        _readingCount = _readingCount + _holdTime;
                    }
                }
            }
            // Controls are re-enabled here only after a completed run; a stopped run gets them
            // back through StopTest instead.
            if (_isTestCompleted && _decidingGraphPlottingArea == 0 && _widgetController.GetItem("Trace_Hold_Time") != null)
            {
                ControlEnableOrDisable(true);
            }
        }

        /// <summary>
        /// Passing false locks the four inputs and enables the stop control, and true does the
        /// reverse. The start button receives the same flag, and nothing changes when the hold-time
        /// item is absent.
        /// </summary>
        private void ControlEnableOrDisable(bool isEnabled)
        {
            if (_widgetController.GetItem("Trace_Hold_Time") != null)
            {
                _widgetController.GetControl("Stop_Trace_Test").Enabled = !isEnabled;
                _buttonControl.SetButtonControlDisable(isEnabled);
                _widgetController.GetItem("Trace_Hold_Time").Enabled = isEnabled;
                _widgetController.GetItem("Ramp_Rate").Enabled = isEnabled;
                _widgetController.GetItem("End_Position").Enabled = isEnabled;
                _widgetController.GetItem("Start_Position").Enabled = isEnabled;
            }

        }

        /// <summary>
        /// Writes 0 straight to the loop current without the percent scaling, unlocks the inputs
        /// and clears the flag so a later stop request is seen again.
        /// </summary>
        private void StopTest()
        {
            // Set first so every later stop check, including those in the ramp loops, returns true
            // without calling StopTest again.
            _isTestStop = true;
            WriteValuesToDevice(0);
            ControlEnableOrDisable(true);
            _widgetDefinition.StopButtonClick = false;
        }

        /// <summary>
        /// Returns true when the run is already stopped or the widget is inactive; otherwise it
        /// consumes a pending stop request by calling StopTest.
        /// </summary>
        private bool StopTestOperation()
        {
            if (_isTestStop || !_widgetController.IsActive)
            {
                return true;
            }
            if (_widgetDefinition.StopButtonClick)
            {
                StopTest();
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Steps the target upward by the ramp rate, writing and sampling once per step, until it
        /// reaches endPosition. It leaves the step index at 1 and the target at endPosition for the
        /// end hold.
        /// </summary>
        private void SetEndPosition(DpiList<ReadSpecifier> itemsToRead, float endPosition)
        {
            while (_fixedValue < endPosition)
            {
                if (_isTestStop || !_widgetController.IsActive)
                {
                    break;
                }

                // The single-pass loop lets a stop check skip the write with break; the outer
                // while then exits at its stop-flag check.
                for (int I = 0; I < 1; I++)
                {
                    if (StopTestOperation())
                    {
                        break;
                    }
                    _fixedValue = (_fixedValue * (20 - 4) / 100) + 4;
                    bool status = WriteValuesToDevice(_fixedValue);
                    if (status)
                    {
                        for (int i = 1; i <= 1; i++)
                        {
                            if (StopTestOperation())
                            {
                                break;
                            }
                            var timeStamp = i + _readingCount;
                            Thread.Sleep(100);
                            ReadValuesFromDevice(itemsToRead, timeStamp);
                        }
                        _readingCount++;
                    }
                }
                _iterationCount++;
                // Recomputed from the start position rather than from the overwritten mA value, so
                // the loop condition compares percents.
                _fixedValue = _startPositionValue + (_iterationCount * _rampRate);                
            }
            if (_iterationCount > 1)
            {
                _iterationCount = 1;
            }
            _fixedValue = endPosition;
        }

        /// <summary>
        /// Mirror of SetEndPosition, stepping down from the end position. The while compares
        /// percents because the target is recomputed from _endPositionValue after each write.
        /// </summary>
        private void SetStartPosition(DpiList<ReadSpecifier> itemsToRead, float startPosition)
        {
            while (_fixedValue > startPosition)
            {
                if (_isTestStop || !_widgetController.IsActive)
                {                   
                    break;
                }

                for (int I = 0; I < 1; I++)
                {
                    if (StopTestOperation())
                    {
                       break;
                    }
                    _fixedValue = (_fixedValue * (20 - 4) / 100) + 4;
                    bool status = WriteValuesToDevice(_fixedValue);
                    if (status)
                    { 
                        for (int i = 1; i <= 1; i++)
                        {
                            if (StopTestOperation())
                            {
                               break;
                            }
                            var timeStamp = i + _readingCount;
                            Thread.Sleep(100);
                            ReadValuesFromDevice(itemsToRead, timeStamp);
                        }
                        _readingCount++;
                    }
                }
                _iterationCount++;
                _fixedValue = _endPositionValue - (_iterationCount * _rampRate);
            }
            if (_iterationCount > 1)
            {
                _iterationCount = 1;
            }
            _fixedValue = startPosition;
        }

        /// <summary>
        /// Sends one loopCurrent write and blocks the worker on the async handle until it finishes.
        /// The callback only logs a null response, and the method reports true afterwards.
        /// </summary>
        private bool WriteValuesToDevice(float fixedValue)
        {
            DpiList<WriteSpecifier> specifier = new DpiList<WriteSpecifier>();
            specifier.Add(new WriteSpecifier("loopCurrent", new FloatValue(fixedValue)));
            var result = _widgetController.WriteAsync(new OperationContext() { OperationMode = OperationMode.OnlineDevice }, specifier, (writeResponse) =>
            {

                if (writeResponse == null)
                {
                    _Log.Error("TraceTestOperation :: WriteValuesToDevice : WriteResponse is Null", LogType.FileOnly, null);
                    return;
                }
                WriteResult writtenvalue = writeResponse.Find(x => x.Name.Equals("loopCurrent"));
            });
            if (result != null)
            {
                result.AsyncWaitHandle.WaitOne();
            }
            return true;
        }
        
        /// <summary>
        /// Blocks until the read completes. Its callback parses both values and plots them at
        /// xAxisValues, passing the PVvalveValue reading before the SVvalveSValue reading.
        /// </summary>
        private void ReadValuesFromDevice(DpiList<ReadSpecifier> readResults, double xAxisValues)
        {
            var result = _widgetController.ReadAsync(new OperationContext() { OperationMode = OperationMode.OnlineDevice }, readResults, (readResponse) =>
            {
                if (readResponse == null)
                {
                    _Log.Error("TraceTestOperation :: ReadValuesFromDevice : ReadResponse is Null", LogType.FileOnly, null);
                    return;
                }
                double.TryParse(readResponse.Find(R => R.Name.Equals("SVvalveSValue")).Value.Value.ToString(), out double valveSValue);
                double.TryParse(readResponse.Find(R => R.Name.Equals("PVvalveValue")).Value.Value.ToString(), out double valveValue);
                _multipleChartControl.GetDataToPlotGraph(valveValue, valveSValue, xAxisValues);
            });
            if (result != null)
            {
                result.AsyncWaitHandle.WaitOne();
            }
        }
    }
}
