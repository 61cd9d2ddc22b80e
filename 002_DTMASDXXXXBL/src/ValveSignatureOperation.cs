/*
 * Runs a valve signature test. It drives the loop current through a fixed profile of valve
 * positions, samples output pressure and position at each step, plots them, and derives friction,
 * spring range and seating values. For the stop operation, Execute only flags a running test to
 * stop. Otherwise it prepares the graph, result items, ramp step and hold count, disables the
 * controls and starts the profile on a thread-pool worker. The worker ramps from 1% up to 100% and
 * back down to 0%, converting each percent to 4–20 mA, and waits on each device call's wait
 * handle. On a full run, eleven selected pressure samples are stored, and the final 0% step turns
 * them into results.
 */
using DeviceASDXXXX.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using uDPI.Common;
using uDPI.Configuration;
using uDPI.Data;
using uDPI.DataTypes;
using uDPI.Delegates;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Operations;

namespace DTMASDXXXX.BL
{
    public class ValveSignatureOperation : OperationBase
    {
        #region Private Members
        private IWidgetController _widgetController = null;
        private MultiLineGraphControl _multiLineGraphControl = null;
        private ButtonControl _buttonControl = null;
        /// <summary>
        /// Percent step per ramp iteration after Execute maps the IncreaseRate code: 2 for Fast, 1
        /// for Medium, 0.5 for Normal, 0.25 for Slow. A value of exactly 2 is what the worker
        /// treats as Fast.
        /// </summary>
        private float _rampValue = 0;
        /// <summary>
        /// Current profile value. It holds a percent between steps but holds the converted mA value
        /// while a write is in progress, so its meaning depends on where it is read.
        /// </summary>
        private float _fixedValue = 0;
        /// <summary>
        /// Percent at which the current ramp segment started; each ramp target is this value plus
        /// or minus _iterationCount times _rampValue.
        /// </summary>
        private float _valvePositionValue = 0;
        /// <summary>
        /// Multiplier for the ramp step within one segment; it goes back to 1 after each segment.
        /// </summary>
        private int _iterationCount = 1;
        /// <summary>
        /// Set on the first successful write of a hold so that reads are counted in _valueStore;
        /// cleared once that hold's sample is stored.
        /// </summary>
        private bool _isHoldStepValueStore = false;
        /// <summary>
        /// Set when WriteReadValues writes 8, 12 or 16 mA (25, 50 or 75%), so that the following
        /// read stores its pressure.
        /// </summary>
        private bool _isMidValueStore = false;
        private bool _isTestCompleted = false;
        private bool _isTestStop = false;
        /// <summary>
        /// Reads counted during the current hold; the sample is stored when this count reaches
        /// _holdStep.
        /// </summary>
        private int _valueStore = 0;
        /// <summary>
        /// Counts writes at 0%. The second such write, at the end of the profile, marks the test
        /// complete.
        /// </summary>
        private int _testCount = 0;
        /// <summary>
        /// Number of write/read repetitions at each hold position, parsed from
        /// ValveSignature_Hold_Time. It stays 0 if the text is not an integer, and a hold then
        /// writes nothing.
        /// </summary>
        private int _holdStep = 0;
        /// <summary>
        /// Pressure samples in capture order: index 0 is the 1% opening hold, 1–3 are 25/50/75%
        /// opening, 4–6 are the holds at 99, 100 and 99%, 7–9 are 75/50/25% closing, and 10 is the
        /// 1% closing hold.
        /// </summary>
        private List<double> _outOnePressureValues = new List<double>();
        private WidgetDefinition _widgetDefinition;
        private ValveSignatureOperationDefinition _definition;
        #endregion

        public ValveSignatureOperation(ValveSignatureOperationDefinition definition, IWidgetController widgetController, ILogger logger) : base(definition, widgetController, logger)
        {
            _widgetController = widgetController;
            _definition = definition;
        }

        #region Public Methods
        /// <summary>
        /// Always returns true, even when a needed item or control is missing; the test itself
        /// keeps running after the return.
        /// </summary>
        public override bool Execute()
        {
            if (_widgetController == null)
            {
                _Log.Error("ValveSignatureOperation :: Execute : WidgetController is Null");
                return true;
            }

            _widgetDefinition = _widgetController.Widget.Definition as WidgetDefinition;

            if (_widgetDefinition == null)
            {
                _Log.Error("ValveSignatureOperation :: Execute : WidgetDefinition is Null");
                return true;
            }

            // The stop operation only raises a flag on the shared widget definition; the running
            // worker picks it up in StopTestOperation.
            if (_definition.Name == "StopValveSignature")
            {
                _widgetDefinition.StopButtonClick = true;
                return true;
            }

            _multiLineGraphControl = _widgetController.GetControl("PressureDataValue") as MultiLineGraphControl;
            if (_multiLineGraphControl == null)
            {
                _Log.Error("ValveSignatureOperation :: Execute : MultiLineGraphControl is Null");
                return true;
            }
            _multiLineGraphControl.ClearDataSeries();
            // Resets all nine result items to 0.00 before a new run.
            UpdateDefaultValues(0);
            EnumDataItem rampRateValue = _widgetController.GetItem("IncreaseRate") as EnumDataItem;
            if (rampRateValue.CurrentEnumDataValue == null)
            {
                _Log.Error("ValveSignatureOperation :: Execute : DataPointsValue is Null");
                return true;
            }
            // The parsed value is a rate code that the switch below remaps. A failed parse leaves
            // 0, which the switch turns into Fast; a code outside 0–3 is used as the step
            // unchanged.
            float.TryParse(rampRateValue.CurrentEnumDataValue.EnumItemDefinition.Value?.ToString(), out _rampValue);

            switch (_rampValue)
            {
                case 0: _rampValue = 2; break; // Fast
                case 1: _rampValue = 1; break; // Medium
                case 2: _rampValue = 0.5f; break; // Normal
                case 3: _rampValue = 0.25f; break; // Slow
            }

            int.TryParse(_widgetController.GetItem("ValveSignature_Hold_Time").Value.ToString(), out _holdStep);

            _buttonControl = _widgetController.GetControl("Start_ValveSignature_Test") as ButtonControl;
            if (_buttonControl == null)
            {
                _Log.Error("ValveSignatureOperation :: Execute : ButtonControl is Null");
                return true;
            }
            // Disables the inputs and the start button and enables Stop while the test runs;
            // SaveImage is switched off separately.
            ControlEnableOrDisable(false);
            _widgetController.GetControl("SaveImage").Enabled = false;
            // this method will perform write and read values to device based on feature selection
            ReadAndWriteOperation();
            return true;
        }
        #endregion

        /// <summary>
        /// Each fixed position goes through WriteReadValues or WriteReadValuesUntilHoldStep, both
        /// of which leave _fixedValue as a percent. Between fixed positions, a ramp segment starts
        /// one step past that percent and runs up to the next fixed position.
        /// </summary>
        private void ReadAndWriteOperation()
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                DpiList<ReadSpecifier> readResults = new DpiList<ReadSpecifier>
                    {
                        new ReadSpecifier("out1_pressure"),
                        new ReadSpecifier("PVvalveValue")
                    };

                // With the Fast step of 2, writing 2% after the 1% hold makes the ramp land on
                // even percents; for example, the segment toward 25 writes 4, 6 … 24 and stops at
                // 26. The extra points at 26, 76, 98, 74 and 24 keep that alignment after each
                // fixed position.
                if (_rampValue == 2) // for fast selection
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
                // Example with Medium (step 1): after the 1% hold, _fixedValue is about 1, so the
                // segment starts at 2 and writes 2, 3 … 24.
                _valvePositionValue = _fixedValue;
                _fixedValue = _fixedValue + (_iterationCount * _rampValue);

                OpenDirectionContinuousGraphPlot(25, readResults);
                WriteReadValues(25, readResults);
                if (_rampValue == 2)// for fast selection
                {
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
                if (_rampValue == 2)// for fast selection
                {
                    WriteReadValues(76, readResults);
                }
                _valvePositionValue = _fixedValue;
                _fixedValue = _fixedValue + (_iterationCount * _rampValue);

                OpenDirectionContinuousGraphPlot(99, readResults);

                // The top of the stroke is held at 99%, then 100%, then 99% again; each of these
                // holds stores one sample.
                WriteReadValuesUntilHoldStep(99, readResults);
                WriteReadValuesUntilHoldStep(100, readResults);
                WriteReadValuesUntilHoldStep(99, readResults);
                if (_rampValue == 2)// for fast selection
                {
                    WriteReadValues(98, readResults);
                }

                // From here on the step is subtracted, so each segment ramps down toward the next
                // lower fixed position.
                _valvePositionValue = _fixedValue;
                _fixedValue = _fixedValue - (_iterationCount * _rampValue);
                CloseDirectionContinuousGraphPlot(75, readResults);
                WriteReadValues(75, readResults);
                if (_rampValue == 2)// for fast selection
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
                if (_rampValue == 2)// for fast selection
                {
                    WriteReadValues(24, readResults);
                }
                _valvePositionValue = _fixedValue;
                _fixedValue = _fixedValue - (_iterationCount * _rampValue);

                // Ends with the 1% closing hold and a final 0% write. That is the second 0% write,
                // so it completes the test.
                CloseDirectionContinuousGraphPlot(1, readResults);
                WriteReadValuesUntilHoldStep(1, readResults);
                WriteReadValues(0, readResults);
            });
        }

        /// <summary>
        /// Open direction continuous grab plot.
        /// </summary>
        /// <param name="stopPosition">StopPosition.</param>
        /// <param name="readResults">ReadResults.</param>
        private void OpenDirectionContinuousGraphPlot(float stopPosition, DpiList<ReadSpecifier> readResults)
        {
            // Writes one ramp point per pass while the target percent is below stopPosition. A
            // stop found inside the inner loop only breaks that loop; the next pass of the while
            // then ends on _isTestStop or IsActive.
            while (_fixedValue < stopPosition)
            {
                //  StopTestOperation will return true only if results are stopped or widget control is non active
                if (_isTestStop)
                {
                    break;
                }

                if (!_widgetController.IsActive)
                {
                    ControlEnableOrDisable(true);
                    break;
                }

                for (int loopCount = 0; loopCount < 1; loopCount++)
                {
                    //  StopTestOperation will return true only if results are stopped or widget control is non active
                    if (StopTestOperation())
                    {
                        break;
                    }
                    // Converts percent to loop current; for example, 10% becomes 10*16/100+4 = 5.6
                    // mA.
                    _fixedValue = ((_fixedValue * 16) / 100) + 4;

                    bool isWriteSuccess = WriteValuesToDevice(_fixedValue);
                    if (isWriteSuccess)
                    {
                        for (int readLoopCount = 0; readLoopCount < 1; readLoopCount++)
                        {
                            //  StopTestOperation will return true only if results are stopped or widget control is non active
                            if (StopTestOperation())
                            {
                                break;
                            }
                            ReadValuesFromDevice(readResults);
                        }
                    }
                }
                _iterationCount++;

                // Recomputed from the segment start rather than added to _fixedValue, which now
                // holds mA; for example, start 1, step 0.5 and iteration 3 give 2.5%.
                _fixedValue = _valvePositionValue + (_iterationCount * _rampValue);
            }
            if (_iterationCount > 1)
            {
                _iterationCount = 1;
            }
        }

        /// <summary>
        /// Close direction continuous grab plot.
        /// </summary>
        /// <param name="stopPosition">StopPosition.</param>
        /// <param name="readResults">ReadResults.</param>
        private void CloseDirectionContinuousGraphPlot(float stopPosition, DpiList<ReadSpecifier> readResults)
        {
            // Mirrors OpenDirectionContinuousGraphPlot: runs while the target is above
            // stopPosition and subtracts the step from the segment start.
            while (_fixedValue > stopPosition)
            {
                //  StopTestOperation will return true only if results are stopped or widget control is non active
                if (_isTestStop)
                {
                    break;
                }

                if (!_widgetController.IsActive)
                {
                    ControlEnableOrDisable(true);
                    break;
                }

                for (int loopCount = 0; loopCount < 1; loopCount++)
                {
                    //  StopTestOperation will return true only if results are stopped or widget control is non active
                    if (StopTestOperation())
                    {
                        break;
                    }

                    _fixedValue = ((_fixedValue * 16) / 100) + 4;

                    bool isWriteSuccess = WriteValuesToDevice(_fixedValue);
                    if (isWriteSuccess)
                    {
                        for (int readLoopCount = 0; readLoopCount < 1; readLoopCount++)
                        {
                            //  StopTestOperation will return true only if results are stopped or widget control is non active
                            if (StopTestOperation())
                            {
                                break;
                            }
                            ReadValuesFromDevice(readResults);
                        }
                    }
                }
                _iterationCount++;

                _fixedValue = _valvePositionValue - (_iterationCount * _rampValue);
            }
            if (_iterationCount > 1)
            {
                _iterationCount = 1;
            }
        }
        #region WriteReadValuesMethodsAndUpdatingUI
        /// <summary>
        /// This method can write and read to device for the configured hold steps.
        /// </summary>
        /// <param name="currentValue"> CurrentValue</param>
        /// <param name="readResults">ReadResults.</param>
        private void WriteReadValuesUntilHoldStep(float currentValue, DpiList<ReadSpecifier> readResults)
        {
            // Set before the loop as well, so the conversion back to percent below still works
            // when _holdStep is 0 or a stop ends the loop early. Only the read that brings
            // _valueStore up to _holdStep keeps its pressure sample.
            _fixedValue = ((currentValue * 16) / 100) + 4;
            for (int loopCount = 0; loopCount < _holdStep; loopCount++)
            {
                //  StopTestOperation will return true only if results are stopped or widget control is non active
                if (StopTestOperation())
                {
                    break;
                }
                _fixedValue = ((currentValue * 16) / 100) + 4;
                bool isWriteSuccess = WriteValuesToDevice(_fixedValue);
                if (isWriteSuccess)
                {
                    if (!_isHoldStepValueStore)
                    {
                        _isHoldStepValueStore = true;
                    }
                    for (int readLoopCount = 0; readLoopCount < 1; readLoopCount++)
                    {
                        //  StopTestOperation will return true only if results are stopped or widget control is non active
                        if (StopTestOperation())
                        {
                            break;
                        }
                        ReadValuesFromDevice(readResults);
                    }
                }
            }
            // Converting mA back to percent gives a float near currentValue; at 1% it is rounded
            // up to a whole percent before the next ramp starts from it.
            if (currentValue == 1)
            {
                double count = ((_fixedValue - 4) / 16) * 100;
                _fixedValue = (float)Math.Ceiling(count);
            }
            else
            {
                _fixedValue = ((_fixedValue - 4) / 16) * 100;
            }
        }

        /// <summary>
        /// This method can write and read to device for one time.
        /// </summary>
        /// <param name="currentValue"> CurrentValue</param>
        /// <param name="readResults">ReadResults.</param>
        private void WriteReadValues(float currentValue, DpiList<ReadSpecifier> readResults)
        {
            // Counts 0% writes: the first starts the test and the second ends it.
            if (currentValue == 0)
            {
                _testCount++;
            }

            for (int loopCount = 0; loopCount < 1; loopCount++)
            {
                //  StopTestOperation will return true only if results are stopped or widget control is non active
                if (StopTestOperation())
                {
                    break;
                }
                _fixedValue = ((currentValue * 16) / 100) + 4;

                bool isWriteSuccess = WriteValuesToDevice(_fixedValue);
                if (isWriteSuccess)
                {
                    // 8, 12 and 16 mA correspond to 25, 50 and 75%, the positions whose pressure
                    // feeds the friction values.
                    if (_fixedValue == 8 || _fixedValue == 12 || _fixedValue == 16)
                    {
                        _isMidValueStore = true;
                    }
                    for (int readLoopCount = 0; readLoopCount < 1; readLoopCount++)
                    {
                        //  StopTestOperation will return true only if results are stopped or widget control is non active
                        if (StopTestOperation())
                        {
                            break;
                        }
                        ReadValuesFromDevice(readResults);
                    }
                }
            }

            // True only on the final 0% step of a run that was neither stopped nor left inactive;
            // it then triggers the block at the end of this method.
            if (!_isTestStop && _widgetController.IsActive && _testCount == 2)
            {
                _isTestCompleted = true;
            }

            // Positions 2, 24, 26, 74, 76 and 98 are used only in Fast mode and are turned back
            // into whole percents. All other positions keep the float result of the conversion.
            if (currentValue == 2 || currentValue == 24 || currentValue == 26 || currentValue == 74 ||
                currentValue == 76 || currentValue == 98)
            {
                if (currentValue == 2 || currentValue == 98 || currentValue == 74 || currentValue == 24)
                {
                    //If ramp rate is fast, direction for 24,74 and 98 is close. So it should be rounded down
                    double count = ((_fixedValue - 4) / 16) * 100;
                    _fixedValue = (float)Math.Floor(count);
                }
                else
                {
                    //If ramp rate is fast, direction for 26 and 76 is open. So it should be rounded up
                    double count = ((_fixedValue - 4) / 16) * 100;
                    _fixedValue = (float)Math.Ceiling(count);
                }
            }
            else
            {
                _fixedValue = ((_fixedValue - 4) / 16) * 100;
            }

            // Fills the result items, returns the loop current to 0 and re-enables the controls.
            if (_isTestCompleted && _widgetController.GetItem("ValveSignature_Hold_Time") != null)
            {
                CalculationForGraphPlotted();
                // after completion of test set the loop current to 0
                WriteValuesToDevice(0);
                ControlEnableOrDisable(true);
            }
        }

        /// <summary>
        /// Calculation for graph plotted.
        /// </summary>
        private void CalculationForGraphPlotted()
        {
            // Needs at least eleven stored samples; with fewer, nothing is calculated. Index 10 is
            // the closing hold at 1%.
            if (_outOnePressureValues.Count < 11)
            {
                return;
            }
            // set value for seating pressure
            IDataItem seatingPressure = _widgetController.GetItem("Seating_Pressure");
            // Every result is rounded to two decimals and written as text; for example, 3.456
            // becomes "3.46".
            seatingPressure.SetValue(string.Format("{0:0.00}", Math.Round(_outOnePressureValues[10], 2)));
            FrictionCalculation();
            SpringRangeCalculation();
        }

        /// <summary>
        /// Friction equation calculation.
        /// </summary>
        private void FrictionCalculation()
        {
            IDataItem twentyFivePercent = _widgetController.GetItem("TwentyFivePercent");
            IDataItem fiftyPercent = _widgetController.GetItem("FiftyPercent");
            IDataItem seventyFivePercent = _widgetController.GetItem("SeventyFivePercent");
            IDataItem average = _widgetController.GetItem("Average");
            IDataItem max = _widgetController.GetItem("Max");
            IDataItem min = _widgetController.GetItem("Min");

            // Friction at each level is the opening sample minus the closing sample at the same
            // position: [1]−[9] at 25%, [2]−[8] at 50% and [3]−[7] at 75%. Average, max and min
            // are taken over these three differences.
            double firstToLastValueMinus = _outOnePressureValues[1] - _outOnePressureValues[9];
            double secondToLastValue = _outOnePressureValues[2] - _outOnePressureValues[8];
            double thirdToLastValue = _outOnePressureValues[3] - _outOnePressureValues[7];

            double[] frictionPercentages = new double[] { firstToLastValueMinus, secondToLastValue, thirdToLastValue };

            twentyFivePercent.SetValue(string.Format("{0:0.00}", Math.Round(firstToLastValueMinus, 2)));
            fiftyPercent.SetValue(string.Format("{0:0.00}", Math.Round(secondToLastValue, 2)));
            seventyFivePercent.SetValue(string.Format("{0:0.00}", Math.Round(thirdToLastValue, 2)));

            average.SetValue(string.Format("{0:0.00}", Math.Round(frictionPercentages.Average(), 2)));
            max.SetValue(string.Format("{0:0.00}", Math.Round(frictionPercentages.Max(), 2)));
            min.SetValue(string.Format("{0:0.00}", Math.Round(frictionPercentages.Min(), 2)));
        }

        /// <summary>
        /// Spring range calculation.
        /// </summary>
        private void SpringRangeCalculation()
        {
            IDataItem springRange = _widgetController.GetItem("Spring_Range");
            IDataItem rangeToValue = _widgetController.GetItem("Range_To_Value");

            // Spring range uses the 1% opening hold sample, and range-to uses the first 99% hold
            // sample.
            springRange.SetValue(string.Format("{0:0.00}", Math.Round(_outOnePressureValues[0], 2)));
            rangeToValue.SetValue(string.Format("{0:0.00}", Math.Round(_outOnePressureValues[4], 2)));
        }

        /// <summary>
        /// This method is used to Update the default value for UI.
        /// </summary>
        /// <param name="value">Value.</param>
        private void UpdateDefaultValues(int value)
        {
            IDataItem seatingPressure = _widgetController.GetItem("Seating_Pressure");
            IDataItem average = _widgetController.GetItem("Average");
            IDataItem max = _widgetController.GetItem("Max");
            IDataItem min = _widgetController.GetItem("Min");
            IDataItem springRange = _widgetController.GetItem("Spring_Range");
            IDataItem rangeToValue = _widgetController.GetItem("Range_To_Value");
            IDataItem firstToLastValue = _widgetController.GetItem("TwentyFivePercent");
            IDataItem secondToLastValue = _widgetController.GetItem("FiftyPercent");
            IDataItem thirdToLastValue = _widgetController.GetItem("SeventyFivePercent");

            List<IDataItem> itemsList = new List<IDataItem>()
                {
                    seatingPressure, average, max, min,  springRange, rangeToValue, firstToLastValue, secondToLastValue, thirdToLastValue
                };
            int totalCount = itemsList.Count;
            // Called with 0: each pass sets the first remaining item to 0.00 and removes it, so
            // all nine items are reset.
            for (int count = value; count < totalCount; count++)
            {
                itemsList.FirstOrDefault().SetValue(string.Format("{0:0.00}", Math.Round((double)value, 2)));
                itemsList.RemoveAt(value);
            }
        }
        #endregion

        /// <summary>
        /// Does nothing when the hold-time item is missing. Passing true enables the inputs and
        /// SaveImage and disables Stop; passing false does the reverse.
        /// </summary>
        private void ControlEnableOrDisable(bool isEnabled)
        {
            if (_widgetController.GetItem("ValveSignature_Hold_Time") == null)
            {
                return;
            }
            _widgetController.GetControl("Stop_ValveSignature_Test").Enabled = !isEnabled;
            _widgetController.GetControl("SaveImage").Enabled = isEnabled;
            _buttonControl.SetButtonControlDisable(isEnabled);
            _widgetController.GetItem("ValveSignature_Hold_Time").Enabled = isEnabled;
            _widgetController.GetItem("IncreaseRate").Enabled = isEnabled;
        }

        /// <summary>
        /// Sets the stop flag first so that every later check ends the test, then writes 0 mA. It
        /// clears the button flag so the next run is not stopped at once.
        /// </summary>
        private void StopTest()
        {
            _isTestStop = true;
            WriteValuesToDevice(0);
            ControlEnableOrDisable(true);
            _widgetDefinition.StopButtonClick = false;
        }

        /// <summary>
        /// Polled before every write and read. An earlier stop or an inactive widget only
        /// re-enables the controls, while a new stop request also writes 0 mA through StopTest.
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
                _widgetController.GetControl("SaveImage").Enabled = true;
                return true;
            }
            return false;
        }

        #region WriteToAndNReadFromDevice
        /// <summary>
        /// Write values to the device in output mode.
        /// Take a Loop current value and write it to device.
        /// </summary>
        /// <returns>True/false.</returns>
        private bool WriteValuesToDevice(float loopCurrent)
        {
            // Writes loopCurrent in mA as a float; the worker then waits on the wait handle until
            // the write finishes. The method returns true whenever it returns, whatever the
            // response.
            DpiList<WriteSpecifier> writeSpecifiers = new DpiList<WriteSpecifier>
                    {
                        new WriteSpecifier("loopCurrent", new uDPI.DataTypes.DataValues.FloatValue(loopCurrent))
                    };
            IAsyncResult asyncResult = _widgetController.WriteAsync(new OperationContext() { OperationMode = OperationMode.Output }, writeSpecifiers,
            writeResponse =>
            {
                if (writeResponse == null)
                {
                    _Log.Error("ValveSignatureOperation :: WriteToDevice : WriteResponse is Null");
                    return;
                }
                WriteResult writeResult = writeResponse.Find(x => x.Name.Equals("loopCurrent"));
            });

            // Ensure the function is executed asynchronously and not in a single context. Otherwise UI will be frozen for a particular minute
            if (asyncResult != null)
            {
                asyncResult.AsyncWaitHandle.WaitOne();
            }
            return true;
        }

        /// <summary>
        /// Read values from the device.
        /// Controller read async triggred for reading host commands
        /// </summary>
        /// <returns>True/false.</returns>
        private void ReadValuesFromDevice(DpiList<ReadSpecifier> readValues)
        {
            // read the values from device
            IAsyncResult asyncResult = _widgetController.ReadAsync(new OperationContext() { OperationMode = OperationMode.Output },
                readValues, readResponse =>
                {
                    // Counts every response during a hold, including a null one, so a hold still
                    // ends after _holdStep reads.
                    if (_isHoldStepValueStore)
                    {
                        _valueStore = _valueStore + 1;
                    }
                    if (readResponse == null)
                    {
                        _Log.Error("ValveSignatureOperation :: ReadFromDevice : ReadResponse is Null");
                        return;
                    }

                    ReadResult out1Pressure = readResponse.Find(R => R.Name.Equals("out1_pressure"));
                    // A missing or unparsable value becomes 0, and that 0 is still plotted and can
                    // be stored.
                    double.TryParse(out1Pressure?.GetValue().ToString(), out double out1PressureValue);

                    ReadResult postitionerPressure = readResponse.Find(R => R.Name.Equals("PVvalveValue"));
                    double.TryParse(postitionerPressure?.GetValue().ToString(), out double postitionerPressureValue);
                    // plot the graph
                    _multiLineGraphControl.GetDataToPlotGraph(postitionerPressureValue, out1PressureValue);
                    // Stores at most one sample per read: either the last read of a hold or the
                    // read right after a 25/50/75% write. Both flags are then cleared.
                    if ((_isHoldStepValueStore && _valueStore == _holdStep) || _isMidValueStore)
                    {
                        _outOnePressureValues.Add(out1PressureValue);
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
                });
            // Ensure the function is executed asynchronously and not in a single context. Otherwise UI will be frozen for a particular minute
            if (asyncResult != null)
            {
                asyncResult.AsyncWaitHandle.WaitOne();
            }
        }
        #endregion
    }
}
