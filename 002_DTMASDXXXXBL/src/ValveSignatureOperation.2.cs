/*
 * Runs a valve signature test: Execute reads the step size and hold count from the widget, locks
 * its inputs and starts a thread-pool sequence that drives the loop current from 0 % up to 100 %
 * and back to 0 %, reading out1_pressure and PVvalveValue after each write and plotting them.
 * Percent positions are written as a 4–20 mA current (p*16/100+4). Pressures captured at fixed
 * points feed the friction, seating pressure and spring range items once the second 0 % step ends.
 * Executing the definition named StopValveSignature only raises the widget's stop flag, which the
 * worker polls before every write and read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceASDXXXX.Controls;
using uDPI.Log;
using uDPI.Data;
using uDPI.Configuration;
using uDPI.Device;
using uDPI.UI;
using uDPI.UI.Operations;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.Common;
using System.Threading;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// All sequence state lives in instance fields written by the pool thread, while the UI side
    /// only touches the shared stop flag on the widget definition.
    /// </summary>
    public class ValveSignatureOperation : OperationBase
    {
        /// <summary>
        /// Step counter inside a sweep: the nth written point is start + n*_rampValue, and it is
        /// put back to 1 when a sweep ends.
        /// </summary>
        private int _iterationCount = 1;
        private readonly IWidgetController _widgetController = null;
        private MultiLineGraphControl _multiLineGraphControl;
        private ButtonControl _buttonControl;
        /// <summary>
        /// Distance between sweep points in percent.
        /// </summary>
        private float _rampValue;
        /// <summary>
        /// Holds a percent position or its loop current in mA depending on the moment: steps
        /// convert it to mA before writing and back to percent afterwards, and sweeps read it as
        /// percent.
        /// </summary>
        private float _fixedValue;
        /// <summary>
        /// Percent at which the current sweep started; sweep points are measured from it.
        /// </summary>
        private float _valvePositionValue;
        /// <summary>
        /// Set by the first write of a hold so ReadFromDevice counts reads in _valueStore and keeps
        /// the pressure of the _holdStep-th read.
        /// </summary>
        private bool _isHoldStepValueStore = false;
        /// <summary>
        /// Set when a single write lands on 8, 12 or 16 mA (25, 50 or 75 %) so the following read's
        /// pressure is kept.
        /// </summary>
        private bool _isMidValueStore = false;
        private bool _isTestCompleted = false;
        private bool _isTestStop = false;
        private int _valueStore;
        /// <summary>
        /// Counts 0 % steps; the sequence has two, and the second marks completion.
        /// </summary>
        private int _testCount;
        /// <summary>
        /// Number of write/read repetitions at each hold point, from ValveSignature_Hold_Time; 0 if
        /// that text does not parse.
        /// </summary>
        private int _holdStep;
        private WidgetDefinition _widgetDefinition;
        /// <summary>
        /// Pressures in capture order when every step runs with a hold count above 0: index 0 at
        /// the 1 % hold rising, 1–3 at 25/50/75 % rising, 4–6 at the 99, 100 and 99 % holds, 7–9 at
        /// 75/50/25 % falling, 10 at the 1 % hold falling.
        /// </summary>
        private List<double> _outOnePressureValues = new List<double>();
        private ValveSignatureOperationDefinition _definition;
        public ValveSignatureOperation(ValveSignatureOperationDefinition definition, IWidgetController widgetController, ILogger logger)
            : base(definition as OperationDefinition, widgetController, logger)
        {
            _widgetController = widgetController;
            _definition = definition;
        }

        /// <summary>
        /// Returns true on every path; the sequence runs on a pool thread, so this returns before
        /// the test finishes.
        /// </summary>
        public override bool Execute()
        {
            if (_widgetController is null)
            {
                _Log.Error("ValveSignatureOperation :: Execute : WidgetController is Null", LogType.FileAndDeviceLog);
                return true;
            }
            _widgetDefinition = _widgetController.Widget.Definition as WidgetDefinition;
            if (_widgetDefinition is null)
            {
                _Log.Error("ValveSignatureOperation :: Execute : WidgetDefinition is Null", LogType.FileAndDeviceLog);
                return true;
            }
            // The stop definition only sets the flag that the running worker's StopTestOperation
            // picks up, then returns.
            if (_definition.Name == "StopValveSignature")
            {
                _widgetDefinition.StopButtonClick = true;
                return true;
            }
            _multiLineGraphControl = _widgetController.GetControl("PressureDataValue") as MultiLineGraphControl;
            if (_multiLineGraphControl is null)
            {
                _Log.Error("ValveSignatureOperation :: Execute : MultiLineGraphControl is Null", LogType.FileAndDeviceLog);
                return true;
            }
            // Clears the plot and resets the nine result items to 0.00 before a new run.
            _multiLineGraphControl.ClearDataSeries();
            UpdateDefaultValues(0);
            var ramp = _widgetController.GetItem("IncreaseRate") as EnumDataItem;
            if (ramp.CurrentEnumDataValue is null)
            {
                _Log.Error("ValveSignatureOperation :: Execute : DataPointsValue is Null", LogType.FileAndDeviceLog);
                return true;
            }
            // Text that does not parse leaves 0, which the switch treats as index 0, giving a 2 %
            // step; values outside 0–3 stay as parsed and are used as the step directly.
            float.TryParse(ramp.CurrentEnumDataValue.EnumItemDefinition.Value?.ToString(), out _rampValue);
            switch (_rampValue)
            {
                case 0:
                    _rampValue = 2.0f;
                    break;
                case 1:
                    _rampValue = 1.0f;
                    break;
                case 2:
                    _rampValue = 0.5f;
                    break;
                case 3:
                    _rampValue = 0.25f;
                    break;
            }
            int.TryParse(_widgetController.GetItem("ValveSignature_Hold_Time").Value.ToString(), out _holdStep);
            _buttonControl = _widgetController.GetControl("Start_ValveSignature_Test") as ButtonControl;
            if (_buttonControl is null)
            {
                _Log.Error("ValveSignatureOperation :: Execute : ButtonControl is Null", LogType.FileAndDeviceLog);
                return true;
            }
            // The inputs are locked here, so the step and hold values read above stay in force for
            // the whole sequence.
            ControlEnableOrDisable(false);
            ReadAndWriteOperation();
            return true;
        }
        private void ReadAndWriteOperation()
        {
            // The sequence runs on a pool thread because each write and read blocks on its wait
            // handle.
            ThreadPool.QueueUserWorkItem(state =>
            {
                var readResults = new DpiList<ReadSpecifier>
                {
                        new ReadSpecifier("out1_pressure"),
                        new ReadSpecifier("PVvalveValue"),
                };
                // For a 2 % step the extra write at 2 % becomes the opening sweep's start, so it
                // visits 4, 6, …, 24; otherwise the 1 % hold is the start and a 1 % step visits 2,
                // 3, …, 24.
                if (_rampValue == 2)
                {
                    WriteReadValues(0, readResults);
                    WriteReadValuesUntilHoldStep(1, readResults);
                    WriteReadValues(2, readResults);
                }
                else
                {
                    WriteReadValues(0, readResults);
                    WriteReadValuesUntilHoldStep(1, readResults);
                }
                // Each sweep starts from the percent the previous step left in _fixedValue, and
                // its first point is one step above that start.
                _valvePositionValue = _fixedValue;
                _fixedValue = _fixedValue + (_iterationCount * _rampValue);
                // The sweep stops below 25, then the exact 25 % write captures the rising pressure
                // at 8 mA.
                OpenDirectionContinuousGraphPlot(25, readResults);
                WriteReadValues(25, readResults);
                if (_rampValue == 2)
                {
                    // 26 % with ceiling rounding becomes the next sweep's start, keeping a 2 %
                    // sweep on even points (28, 30, …, 48).
                    WriteReadValues(26, readResults);
                }
                _valvePositionValue = _fixedValue;
                _fixedValue = _fixedValue + (_iterationCount * _rampValue);
                OpenDirectionContinuousGraphPlot(50, readResults);
                WriteReadValues(50, readResults);
                _valvePositionValue = _fixedValue;
                _fixedValue = _fixedValue + (_iterationCount * _rampValue);
                OpenDirectionContinuousGraphPlot(75, readResults);
                WriteReadValues(75, readResults);
                if (_rampValue == 2)
                {
                    WriteReadValues(76, readResults);
                }
                _valvePositionValue = _fixedValue;
                _fixedValue = _fixedValue + (_iterationCount * _rampValue);
                OpenDirectionContinuousGraphPlot(99, readResults);
                // The holds at 99, 100 and 99 % each keep one pressure, at indexes 4, 5 and 6.
                WriteReadValuesUntilHoldStep(99, readResults);
                WriteReadValuesUntilHoldStep(100, readResults);
                WriteReadValuesUntilHoldStep(99, readResults);
                if (_rampValue == 2)
                {
                    WriteReadValues(98, readResults);
                }
                _valvePositionValue = _fixedValue;
                // Closing sweeps subtract the step, so the first point is one step below the
                // start.
                _fixedValue = _fixedValue - (_iterationCount * _rampValue);
                CloseDirectionContinuousGraphPlot(75, readResults);
                WriteReadValues(75, readResults);
                if (_rampValue == 2)
                {
                    WriteReadValues(74, readResults);
                }
                _valvePositionValue = _fixedValue;
                _fixedValue = _fixedValue - (_iterationCount * _rampValue);
                CloseDirectionContinuousGraphPlot(50, readResults);
                WriteReadValues(50, readResults);
                _valvePositionValue = _fixedValue;
                _fixedValue = _fixedValue - (_iterationCount * _rampValue);
                CloseDirectionContinuousGraphPlot(25, readResults);
                WriteReadValues(25, readResults);
                if (_rampValue == 2)
                {
                    WriteReadValues(24, readResults);
                }
                _valvePositionValue = _fixedValue;
                _fixedValue = _fixedValue - (_iterationCount * _rampValue);
                CloseDirectionContinuousGraphPlot(1, readResults);
                WriteReadValuesUntilHoldStep(1, readResults);
                // This final 0 % step is the second one counted in _testCount and triggers the
                // result calculation.
                WriteReadValues(0, readResults);
            });
        }
        /// <summary>
        /// Writes start + n*_rampValue percent for n = 1, 2, … while below stopPosition, reading
        /// and plotting after each write; e.g. start 26 with a 2 % step writes 28 through 48 for a
        /// stop of 50. Sweep points are plotted but never stored as results.
        /// </summary>
        private void OpenDirectionContinuousGraphPlot(float stopPosition, DpiList<ReadSpecifier> readResults)
        {
            while (_fixedValue < stopPosition)
            {
                if (_isTestStop)
                {
                    break;
                }
                if (!_widgetController.IsActive)
                {
                    ControlEnableOrDisable(true);
                    break;
                }
                // The single-pass loops let break skip the write or read when a stop is seen.
                for (int i = 0; i < 1; i++)
                {
                    if (StopTestOperation())
                    {
                        break;
                    }
                    // _fixedValue holds mA from here until the end of the pass, where it is
                    // overwritten with the next percent.
                    _fixedValue = ((_fixedValue * 16) / 100) + 4;
                    bool isValid = WriteValuesToDevice(_fixedValue);
                    if (isValid)
                    {
                        for (int j = 0; j < 1; j++)
                        {
                            if (StopTestOperation())
                            {
                                break;
                            }
                            ReadValuesFromDevice(readResults);
                        }
                    }
                }
                _iterationCount = _iterationCount + 1;
                _fixedValue = _valvePositionValue + (_iterationCount * _rampValue);
            }
            // Resetting to 1 lets the next sweep begin one step from its own start.
            if (_iterationCount > 1)
            {
                _iterationCount = 1;
            }
        }
        /// <summary>
        /// Mirror of the opening sweep, writing start − n*_rampValue while above stopPosition; e.g.
        /// start 98 with a 2 % step writes 96 through 76 for a stop of 75.
        /// </summary>
        private void CloseDirectionContinuousGraphPlot(float stopPosition, DpiList<ReadSpecifier> readResults)
        {
            while (_fixedValue > stopPosition)
            {
                if (_isTestStop)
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
                    _fixedValue = ((_fixedValue * 16) / 100) + 4;
                    bool isValid = WriteValuesToDevice(_fixedValue);
                    if (isValid)
                    {
                        for (int j = 0; j < 1; j++)
                        {
                            if (StopTestOperation())
                            {
                                break;
                            }
                            ReadValuesFromDevice(readResults);
                        }
                    }
                }
                _iterationCount = _iterationCount + 1;
                _fixedValue = _valvePositionValue - (_iterationCount * _rampValue);
            }
            if (_iterationCount > 1)
            {
                _iterationCount = 1;
            }
        }
        /// <summary>
        /// Writes the same current _holdStep times with a read after each, and the hold flag makes
        /// ReadFromDevice keep only the pressure of the last read. With a hold count of 0 nothing
        /// is written and nothing is stored.
        /// </summary>
        private void WriteReadValuesUntilHoldStep(float currentValue, DpiList<ReadSpecifier> readResults)
        {
            _fixedValue = ((currentValue * 16) / 100) + 4;
            for (int i = 0; i < _holdStep; i++)
            {
                if (StopTestOperation())
                {
                    break;
                }
                _fixedValue = ((currentValue * 16) / 100) + 4;
                bool isValid = WriteValuesToDevice(_fixedValue);
                if (isValid)
                {
                    if (!_isHoldStepValueStore)
                    {
                        _isHoldStepValueStore = true;
                    }
                    for (int j = 0; j < 1; j++)
                    {
                        if (StopTestOperation())
                        {
                            break;
                        }
                        ReadValuesFromDevice(readResults);
                    }
                }
            }
            // Converts the mA value back to percent; the 1 % hold is rounded up to a whole percent
            // because it can be the start of the opening sweep.
            if (currentValue == 1)
            {
                double roundOff = ((_fixedValue - 4) / 16d) * 100d;
                _fixedValue = (float)Math.Ceiling(roundOff);
            }
            else
            {
                _fixedValue = ((_fixedValue - 4) / 16) * 100;
            }
        }
        /// <summary>
        /// Writes one point and reads once; 0 % steps are counted, and the 25/50/75 % points flag
        /// their read for storage.
        /// </summary>
        private void WriteReadValues(float currentValue, DpiList<ReadSpecifier> readResults)
        {
            if (currentValue == 0)
            {
                _testCount++;
            }
            for (int i = 0; i < 1; i++)
            {
                if (StopTestOperation())
                {
                    break;
                }
                _fixedValue = ((currentValue * 16) / 100) + 4;
                bool isValid = WriteValuesToDevice(_fixedValue);
                if (isValid)
                {
                    // Exact float comparison works because 25, 50 and 75 convert to exactly 8, 12
                    // and 16 mA.
                    if (_fixedValue == 8 || _fixedValue == 12 || _fixedValue == 16)
                    {
                        _isMidValueStore = true;
                    }
                    for (int j = 0; j < 1; j++)
                    {
                        if (StopTestOperation())
                        {
                            break;
                        }
                        ReadValuesFromDevice(readResults);
                    }
                }
            }
            // Completion needs the second 0 % step with no stop and an active widget.
            if (!_isTestStop && _widgetController.IsActive && _testCount == 2)
            {
                _isTestCompleted = true;
            }
            // Converts back to percent; the off-grid points 2, 24, 74, 98 (floor) and 26, 76
            // (ceiling) are snapped to whole percents because they become sweep starts.
            if (currentValue != 2 && currentValue != 24 && currentValue != 26 && currentValue != 74 && currentValue != 76 && currentValue != 98)
            {
                _fixedValue = ((_fixedValue - 4) / 16) * 100;
            }
            else if (currentValue == 2 || currentValue == 98 || currentValue == 74 || currentValue == 24)
            {
                double roundOff = ((_fixedValue - 4) / 16d) * 100d;
                _fixedValue = (float)Math.Floor(roundOff);
            }
            else
            {
                double roundOff = ((_fixedValue - 4) / 16d) * 100d;
                _fixedValue = (float)Math.Ceiling(roundOff);
            }
            // On completion, fills the results, writes a loop current of 0 and unlocks the inputs.
            if (_isTestCompleted && _widgetController.GetItem("ValveSignature_Hold_Time") != null)
            {
                CalculationForGraphPlotted();
                WriteValuesToDevice(0);
                ControlEnableOrDisable(true);
            }
        }
        private void CalculationForGraphPlotted()
        {
            // All 11 captured pressures are needed; with fewer, the result items keep the 0.00
            // written when the run started.
            if (_outOnePressureValues.Count < 11)
            {
                return;
            }
            // Index 10 is the 1 % hold on the closing side.
            IDataItem seatingPressure = _widgetController.GetItem("Seating_Pressure");
            seatingPressure.SetValue($"{Math.Round(_outOnePressureValues[10], 2):0.00}");
            FrictionCalculation();
            SpringRangeCalculation();
        }
        private void FrictionCalculation()
        {
            IDataItem twetyFivePercent = _widgetController.GetItem("TwentyFivePercent");
            IDataItem fiftyPercent = _widgetController.GetItem("FiftyPercent");
            IDataItem sevetyFivePercent = _widgetController.GetItem("SeventyFivePercent");
            IDataItem averagePercent = _widgetController.GetItem("Average");
            IDataItem maxPercent = _widgetController.GetItem("Max");
            IDataItem minPercent = _widgetController.GetItem("Min");
            // Each difference is rising minus falling pressure at one position: 25 % (indexes 1
            // and 9), 50 % (2 and 8), 75 % (3 and 7); e.g. 2.40 and 2.10 give 0.30.
            double v1 = _outOnePressureValues[1] - _outOnePressureValues[9];
            double v2 = _outOnePressureValues[2] - _outOnePressureValues[8];
            double v3 = _outOnePressureValues[3] - _outOnePressureValues[7];
            double[] percentageValues = new double[] { v1, v2, v3 };
            twetyFivePercent.SetValue($"{Math.Round(v1, 2):0.00}");
            fiftyPercent.SetValue($"{Math.Round(v2, 2):0.00}");
            sevetyFivePercent.SetValue($"{Math.Round(v3, 2):0.00}");
            // Average, maximum and minimum are taken over the three unrounded differences, then
            // rounded to two places.
            averagePercent.SetValue($"{Math.Round(percentageValues.Average(), 2):0.00}");
            maxPercent.SetValue($"{Math.Round(percentageValues.Max(), 2):0.00}");
            minPercent.SetValue($"{Math.Round(percentageValues.Min(), 2):0.00}");
        }
        private void SpringRangeCalculation()
        {
            IDataItem springRange = _widgetController.GetItem("Spring_Range");
            IDataItem rangeToValue = _widgetController.GetItem("Range_To_Value");
            // Index 0 is the 1 % hold and index 4 the first 99 % hold, both on the rising side.
            springRange.SetValue($"{Math.Round(_outOnePressureValues[0], 2):0.00}");
            rangeToValue.SetValue($"{Math.Round(_outOnePressureValues[4], 2):0.00}");
        }
        private void UpdateDefaultValues(int value)
        {
            List<IDataItem> dataValues = new List<IDataItem>
            {
                _widgetController.GetItem("Seating_Pressure"),
                _widgetController.GetItem("Average"),
                _widgetController.GetItem("Max"),
                _widgetController.GetItem("Min"),
                _widgetController.GetItem("Spring_Range"),
                _widgetController.GetItem("Range_To_Value"),
                _widgetController.GetItem("TwentyFivePercent"),
                _widgetController.GetItem("FiftyPercent"),
                _widgetController.GetItem("SeventyFivePercent"),
            };
            int arrayCount = dataValues.Count;
            // With value 0 each pass sets the head item and removes it, so the nine passes reset
            // all nine items to 0.00.
            for (int i = value; i < arrayCount; i++)
            {
                dataValues.FirstOrDefault().SetValue($"{Math.Round((double)value, 2):0.00}");
                dataValues.RemoveAt(value);
            }
        }
        private void ControlEnableOrDisable(bool isEnabled)
        {
            // Nothing changes when the hold-time item is absent, the same check that guards the
            // result step in WriteReadValues.
            if (_widgetController.GetItem("ValveSignature_Hold_Time") != null)
            {
                // The stop control's state is the opposite of the hold-time and rate inputs: off
                // while they are editable, on during a run.
                _widgetController.GetControl("Stop_ValveSignature_Test").Enabled = !isEnabled;
                _buttonControl.SetButtonControlDisable(isEnabled);
                _widgetController.GetItem("ValveSignature_Hold_Time").Enabled = isEnabled;
                _widgetController.GetItem("IncreaseRate").Enabled = isEnabled;
            }
        }
        /// <summary>
        /// Marks the run stopped, writes a loop current of 0, unlocks the inputs and clears the
        /// widget's stop flag.
        /// </summary>
        private void StopTest()
        {
            _isTestStop = true;
            WriteValuesToDevice(0);
            ControlEnableOrDisable(true);
            _widgetDefinition.StopButtonClick = false;
        }
        /// <summary>
        /// Polled before every write and read: returns true if the run is already stopped or the
        /// widget is inactive, or turns a pending stop request into a stop. Afterwards every step
        /// takes the break path, so the rest of the sequence runs without device traffic.
        /// </summary>
        private bool StopTestOperation()
        {
            if (_isTestStop || !_widgetController.IsActive)
            {
                ControlEnableOrDisable(true);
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
        /// Writes loopCurrent and blocks the worker until the asynchronous write signals, so each
        /// write finishes before the next read starts; the result is true in every case.
        /// </summary>
        private bool WriteValuesToDevice(float loopCurrent)
        {
            var writeValues = new DpiList<WriteSpecifier>
                {
                        new WriteSpecifier("loopCurrent",new FloatValue(loopCurrent)),
                };
            var asyncResult = _widgetController.WriteAsync(new OperationContext { OperationMode = OperationMode.WidgetOperationProgressBarDisable },writeValues, WriteToDevice);
            if (asyncResult != null)
            {
                asyncResult.AsyncWaitHandle.WaitOne();
            }
            return true;
        }
        private void WriteToDevice(DpiList<WriteResult> writeResponse)
        {
            if (writeResponse is null)
            {
                _Log.Error("ValveSignatureOperation :: WriteToDevice : WriteResponse is Null", LogType.FileAndDeviceLog);
                return;
            }
            WriteResult WriteRes = writeResponse.Find(x => x.Name.Equals("loopCurrent"));
        }
        /// <summary>
        /// Blocks the worker until the asynchronous read signals; ReadFromDevice handles the
        /// values.
        /// </summary>
        private void ReadValuesFromDevice(DpiList<ReadSpecifier> readValues)
        {
            var asyncResult = _widgetController.ReadAsync(new OperationContext { OperationMode = OperationMode.WidgetOperationProgressBarDisable }, readValues, ReadFromDevice);
            if (asyncResult != null)
            {
                asyncResult.AsyncWaitHandle.WaitOne();
            }
        }
        private void ReadFromDevice(DpiList<ReadResult> readResponse)
        {
            // The count rises before the null check, so a read with no response still counts
            // toward the hold.
            if (_isHoldStepValueStore)
            {
                _valueStore = _valueStore + 1;
            }
            if (readResponse is null)
            {
                _Log.Error("ValveSignatureOperation :: ReadFromDevice : ReadResponse is Null", LogType.FileAndDeviceLog);
                return;
            }
            // A missing or unparsable value gives 0 for that quantity.
            double.TryParse(readResponse.Find(R => R.Name.Equals("out1_pressure"))?.Value.Value.ToString(), out double outOnePressure);
            double.TryParse(readResponse.Find(R => R.Name.Equals("PVvalveValue"))?.Value.Value.ToString(), out double valvePosition);
            // Every read is plotted as position and pressure, whether or not it is stored.
            _multiLineGraphControl.GetDataToPlotGraph(valvePosition, outOnePressure);
            // Stores on the last read of a hold or on the read after a 25/50/75 % write, then
            // clears the flag that caused it.
            if ((_isHoldStepValueStore && _valueStore == _holdStep) || _isMidValueStore)
            {
                _outOnePressureValues.Add(outOnePressure);
                if (_isHoldStepValueStore)
                {
                    _valueStore = 0;
                    _isHoldStepValueStore = false;
                }
                if (_isMidValueStore)
                {
                    _isMidValueStore = false;
                }
            }
        }
    }
}
