/*
 * Runs a large-step test on a background thread. It writes a list of fifteen loopCurrent values,
 * holds each value while reading SVvalveSValue and PVvalveValue about every 100 ms, plots every
 * reading, and keeps the last reading of each hold as a result row. Execute checks the widget,
 * device, chart, button, hold time and selected start position, resets the thirty result items,
 * locks the inputs, builds both step lists and queues the worker with one of them. A separate
 * Execute named StopLargeStepTest only sets StopButtonClick on the shared WidgetDefinition, and
 * the worker checks that flag before every write and read. A stop or a refused write goes through
 * StopTest, which writes 0.0 and shows the rows collected so far, while a full run fills all
 * fifteen result pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using uDPI.DataTypes.DataValues;
using uDPI.DataTypes;
using uDPI.Data;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Operations;
using uDPI.Common;
using DeviceASDXXXX.Controls;
using System.Threading;
using uDPI.Configuration;

namespace DTMASDXXXX.BL
{
    public class LargeStepTestOperation : OperationBase
    {
        #region Variables
        private IWidgetController _widgetController;
        private MultipleChartControl _multipleChartControl;
        private LargeStepTestOperationDefinition _definition;
        private WidgetDefinition _widgetDefinition;
        /// <summary>
        /// Parsed from LargeStep_Hold_Time. Execute accepts it only in the range (0, 60], and each
        /// hold makes Math.Floor(_holdTime) + 1 reads.
        /// </summary>
        private double _holdTime = 0.0;
        /// <summary>
        /// X-axis offset of the current hold. It grows by _holdTime after each accepted step, so
        /// successive holds plot end to end.
        /// </summary>
        private double _readingCount = 0.0;
        /// <summary>
        /// Counts read callbacks within a hold. When it reaches Math.Floor(_holdTime) + 1, that
        /// reading is kept as a result row and the count restarts at 0.
        /// </summary>
        private double _storedValues = 0.0;
        /// <summary>
        /// Result rows, one SV value and one PV value per completed hold. UpdateValues consumes
        /// them in order.
        /// </summary>
        private List<double> _svValueItems = new List<double>();
        private List<double> _pvValueItems = new List<double>();
        private ButtonControl _buttonControl;
        /// <summary>
        /// Set when the last value in the list is accepted. It lets the worker fill in the results
        /// itself at the end of a full run.
        /// </summary>
        private bool _isTestCompleted = false;
        /// <summary>
        /// Set by StopTest. Once it is true, StopTestOperation ends every remaining loop, including
        /// the outer step loop after a refused write.
        /// </summary>
        private bool _isTestStop = false;
        /// <summary>
        /// Parsed from the selected LST_StartPosition entry. A value of 0 picks _startPositionZero
        /// and a value of 1 picks _startPositionTen.
        /// </summary>
        private int _startPositionValue = 0;
        /// <summary>
        /// Step list rebuilt on each Execute and emptied as PlottingStartPositions writes it, so
        /// each run starts from a full list.
        /// </summary>
        private List<float> _startPositionZero;
        private List<float> _startPositionTen;
        #endregion

        #region Constructors
        public LargeStepTestOperation(LargeStepTestOperationDefinition definition, IWidgetController widgetController, ILogger logger)
            : base(definition, widgetController, logger)
        {
            _widgetController = widgetController;
            _definition = definition;
        }
        #endregion

        #region Public Member Functions
        /// <summary>
        /// Every path returns true, including the error and warning exits. Failures show up only in
        /// the log or in a message box.
        /// </summary>
        public override bool Execute()
        {
            if (_widgetController == null)
            {
                _Log.Error("LargeStepTestOperation :: Execute : WidgetController is Null");
                return true;
            }

            _widgetDefinition = _widgetController.Widget.Definition as WidgetDefinition;
            if (_widgetDefinition == null)
            {
                _Log.Error("LargeStepTestOperation :: Execute : WidgetDefinition is Null");
                return true;
            }

            // A stop request runs as its own operation. It only flags the shared WidgetDefinition,
            // and the running worker acts on the flag at its next check.
            if (_definition.Name == "StopLargeStepTest")
            {
                _widgetDefinition.StopButtonClick = true;
                return true;
            }

            // A missing item or text that does not parse leaves _holdTime at 0, and the range
            // check below then shows the warning.
            Double.TryParse(_widgetController.GetItem("LargeStep_Hold_Time")?.Value.ToString(), out _holdTime);
            if (_Device == null)
            {
                _Log.Error("LargeStepTestOperation :: Execute : Device is Null");
                return true;
            }

            // Example: 0 and 61 are refused, while 0.5 and 60 are accepted.
            if (_holdTime <= 0.0 || _holdTime > 60.0)
            {
                _Device.ShowMessageBox(_Device.ResourceProvider.GetString("WarningMessage_Of_HoldTime"),
                                       _Device.ResourceProvider.GetString("res_Warning"),
                                       MessageButtons.OK);
                return true;
            }

            // The chart control is looked up under the SVvalveSValue name, and its previous plot
            // is cleared below.
            _multipleChartControl = _widgetController.GetControl("SVvalveSValue") as MultipleChartControl;
            if (_multipleChartControl == null)
            {
                _Log.Error("LargeStepTestOperation :: Execute : MultipleChartControl is Null");
                return true;
            }

            _multipleChartControl.ClearDataSeries();
            // Shows 0.0 in all thirty result items before the run starts.
            UpdateDefaultValues(0);

            _buttonControl = _widgetController.GetControl("Start_Large_Step_Test") as ButtonControl;
            if (_buttonControl == null)
            {
                _Log.Error("LargeStepTestOperation :: Execute : ButtonControl is Null");
                return true;
            }

            // Locks the hold-time and start-position inputs and enables the stop control before
            // the worker starts. Either the worker or StopTest unlocks them again.
            ControlEnableOrDisable(false);

            // Fifteen values that alternate a base of 4.0 with a step that rises by 1.6 each time,
            // from 5.6 to 15.2, and end on the base. Fifteen accepted writes give fifteen result
            // rows.
            _startPositionZero = new List<float>() { 4.0f, 5.6f, 4.0f, 7.2f, 4.0f, 8.8f, 4.0f, 10.4f, 
                                                     4.0f, 12.0f, 4.0f, 13.6f, 4.0f, 15.2f, 4.0f };
            // Same shape on a base of 5.6, with steps rising from 7.2 to 16.8.
            _startPositionTen = new List<float>() { 5.6f, 7.2f, 5.6f, 8.8f, 5.6f, 10.4f, 5.6f, 12.0f,
                                                    5.6f, 13.6f, 5.6f, 15.2f, 5.6f, 16.8f, 5.6f };

            EnumDataItem startPositions = _widgetController.GetItem("LST_StartPosition") as EnumDataItem;
            // Without a selected entry there is no start position to read, so the worker is not
            // queued.
            if (startPositions.CurrentEnumDataValue.EnumItemDefinition == null)
            {
                _Log.Error("LargeStepTestOperation :: Execute : DataPointsValue.CurrentEnumDataValue.EnumItemDefinition is Null");
                return true;
            }

            string dataPoints = startPositions.CurrentEnumDataValue.EnumItemDefinition.Value;
            // Text that does not parse leaves _startPositionValue at 0, which selects the first
            // list.
            Int32.TryParse(dataPoints?.ToString(), out _startPositionValue);
            // Returns at once, because the steps run on the thread pool.
            ReadAndWriteOperation();

            return true;
        }
        #endregion

        #region Private Member Functions
        /// <summary>
        /// This function is used to reading and writing values from the devices
        /// </summary>
        private void ReadAndWriteOperation()
        {
            // Runs on a pool thread, so the blocking writes, reads and sleeps don't hold up
            // Execute. Any start position other than 0 or 1 queues a worker that writes nothing.
            ThreadPool.QueueUserWorkItem((state) => 
            {
                if (_startPositionValue == 0)
                {
                    PlottingStartPositions(_startPositionZero);
                }
                else if (_startPositionValue == 1)
                {
                    PlottingStartPositions(_startPositionTen);
                }
            }, null);
        }

        /// <summary>
        /// Writes the head of the list and removes it once the device accepts it, then holds on
        /// that value and samples. The list passed in is emptied as the steps are accepted.
        /// </summary>
        private void PlottingStartPositions(List<float> loopCurrentValues)
        {
            DpiList<ReadSpecifier> itemsToRead = new DpiList<ReadSpecifier>
            {
                new ReadSpecifier("SVvalveSValue"),
                new ReadSpecifier("PVvalveValue")
            };

            // The count is taken before the list starts shrinking, so a full list gives fifteen
            // passes of the loop.
            int valueItems = loopCurrentValues.Count;
            for (int writeValues = 0; writeValues < valueItems; writeValues++)
            {
                if (StopTestOperation())
                {
                    break;
                }
                // Always writes the current head. A refused value is not removed from the list.
                bool canMoveFurther = WriteValuesToDevice(loopCurrentValues.FirstOrDefault());
                if (canMoveFurther)
                {
                    // Only accepted values are removed, so the remaining length is the number of
                    // steps still to write.
                    if (loopCurrentValues.Count > 0)
                    {
                        loopCurrentValues.RemoveAt(0);
                    }
                    // Completion is marked when the last value is accepted, before its hold, and
                    // only if no stop has been seen and the widget is still active.
                    if (!_isTestStop && _widgetController.IsActive && loopCurrentValues.Count == 0)
                    {
                        _isTestCompleted = true;
                    }
                    // The bound is inclusive. A hold time of 3 gives increments 0 to 3, which is
                    // four reads about 100 ms apart.
                    for (int increment = 0; increment <= _holdTime; increment++)
                    {
                        if (StopTestOperation())
                        {
                            break;
                        }
                        // Example with a hold time of 3: step one plots x = 0 to 3, step two x = 3
                        // to 6, and step three x = 6 to 9.
                        double xAxisValues = increment + _readingCount;
                        Thread.Sleep(100);
                        ReadValuesFromDevice(itemsToRead, xAxisValues);
                    }
                    // Only accepted steps move the offset. A refused step goes to StopTest
                    // instead.
                    _readingCount += _holdTime;
                }
                else
                {
                    // A refused step ends the test as a stop does, with the rows taken so far.
                    StopTest();
                }
            }

            // Finishes a full run here. A stopped or refused run has already been finished by
            // StopTest.
            if (_isTestCompleted && _widgetController.GetItem("LargeStep_Hold_Time") != null)
            {
                ControlEnableOrDisable(true);
                UpdateValues();
            }
        }

        /// <summary>
        /// This function is used to Enable or Disable the controls
        /// </summary>
        private void ControlEnableOrDisable(bool isEnabled)
        {
            // The hold-time item acts as the guard. When it can't be found, no control is toggled.
            if (_widgetController.GetItem("LargeStep_Hold_Time") != null)
            {
                // The stop control is set to the opposite of the inputs, so it is enabled while a
                // test runs.
                _widgetController.GetControl("Stop_Large_Step_Test").Enabled = !isEnabled;
                _buttonControl.SetButtonControlDisable(isEnabled);
                _widgetController.GetItem("LargeStep_Hold_Time").Enabled = isEnabled;
                // The start-position choice is locked and unlocked together with the hold time.
                _widgetController.GetItem("LST_StartPosition").Enabled = isEnabled;
            }
        }

        /// <summary>
        /// This function is used to stop the test which was in middle
        /// </summary>
        private void StopTest()
        {
            // Set first, so that every later check by the worker returns true without calling
            // StopTest again.
            _isTestStop = true;
            // Writes 0.0 to loopCurrent to end the test. The result of this write is not checked.
            WriteValuesToDevice(0.0f);
            ControlEnableOrDisable(true);
            // Shows the rows from the holds that finished before the stop.
            UpdateValues();
            // Clears the request, so the next Execute doesn't stop at its first check.
            _widgetDefinition.StopButtonClick = false;
        }

        /// <summary>
        /// This function is used to stop the operation based on the stop and disable conditions
        /// </summary>
        private bool StopTestOperation()
        {
            // An inactive widget ends the loops without calling StopTest. In that case no 0.0 is
            // written and the controls are left as they are.
            if (_isTestStop || !_widgetController.IsActive) 
            {
                return true;
            }
            else if(_widgetDefinition.StopButtonClick)
            {
                StopTest();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// This function is used to update the corresponding values
        /// </summary>
        private void UpdateValues()
        {
            // Fifteen display slots in write order. The first row lands in Initial, rows two to
            // fourteen in Flowing One to Thirteen, and the fifteenth in Finish.
            List<IDataItem> svValues = new List<IDataItem>
            {
                 _widgetController.GetItem("LST_InitialParameter"),
                 _widgetController.GetItem("LST_FlowingParameterOne"),
                 _widgetController.GetItem("LST_FlowingParameterTwo"),
                 _widgetController.GetItem("LST_FlowingParameterThree"),
                 _widgetController.GetItem("LST_FlowingParameterFour"),
                 _widgetController.GetItem("LST_FlowingParameterFive"),
                 _widgetController.GetItem("LST_FlowingParameterSix"),
                 _widgetController.GetItem("LST_FlowingParameterSeven"),
                 _widgetController.GetItem("LST_FlowingParameterEight"),
                 _widgetController.GetItem("LST_FlowingParameterNine"),
                 _widgetController.GetItem("LST_FlowingParameterTen"),
                 _widgetController.GetItem("LST_FlowingParameterEleven"),
                 _widgetController.GetItem("LST_FlowingParameterTwelve"),
                 _widgetController.GetItem("LST_FlowingParameterThirteen"),
                 _widgetController.GetItem("LST_FinishParameter"),
            };

            List<IDataItem> pvValues = new List<IDataItem>
            {
                 _widgetController.GetItem("LST_InitialParameterValue"),
                 _widgetController.GetItem("LST_FlowingParameterOneValue"),
                 _widgetController.GetItem("LST_FlowingParameterTwoValue"),
                 _widgetController.GetItem("LST_FlowingParameterThreeValue"),
                 _widgetController.GetItem("LST_FlowingParameterFourValue"),
                 _widgetController.GetItem("LST_FlowingParameterFiveValue"),
                 _widgetController.GetItem("LST_FlowingParameterSixValue"),
                 _widgetController.GetItem("LST_FlowingParameterSevenValue"),
                 _widgetController.GetItem("LST_FlowingParameterEightValue"),
                 _widgetController.GetItem("LST_FlowingParameterNineValue"),
                 _widgetController.GetItem("LST_FlowingParameterTenValue"),
                 _widgetController.GetItem("LST_FlowingParameterElevenValue"),
                 _widgetController.GetItem("LST_FlowingParameterTwelveValue"),
                 _widgetController.GetItem("LST_FlowingParameterThirteenValue"),
                 _widgetController.GetItem("LST_FinishParamaterValue"),
            };
            // Only as many slots are filled as there are stored rows. Example: a stop during step
            // four, after three finished holds, fills Initial, One and Two, and the rest keep 0.0.
            int count = _svValueItems.Count;
            for (int index = 0; index < count; index++)
            {
                // Writes and removes the head of each list, so the stored rows are used up.
                // Example: 7.249 is rounded and shown as "7.2".
                svValues.FirstOrDefault().SetValue(string.Format("{0:0.0}", Math.Round(_svValueItems.FirstOrDefault(), 1)));
                pvValues.FirstOrDefault().SetValue(string.Format("{0:0.0}", Math.Round(_pvValueItems.FirstOrDefault(), 1)));
                _svValueItems.RemoveAt(0);
                _pvValueItems.RemoveAt(0);
                svValues.RemoveAt(0);
                pvValues.RemoveAt(0);
            }
        }

        /// <summary>
        /// This function is used to update the corresponding default values
        /// </summary>
        private void UpdateDefaultValues(int value)
        {
            // Thirty entries, with item and value alternating for each of the fifteen rows.
            List<IDataItem> defaultItems = new List<IDataItem>
            {
                _widgetController.GetItem("LST_InitialParameter"),
                _widgetController.GetItem("LST_InitialParameterValue"),
                _widgetController.GetItem("LST_FlowingParameterOne"),
                _widgetController.GetItem("LST_FlowingParameterOneValue"),
                _widgetController.GetItem("LST_FlowingParameterTwo"),
                _widgetController.GetItem("LST_FlowingParameterTwoValue"),
                _widgetController.GetItem("LST_FlowingParameterThree"),
                _widgetController.GetItem("LST_FlowingParameterThreeValue"),
                _widgetController.GetItem("LST_FlowingParameterFour"),
                _widgetController.GetItem("LST_FlowingParameterFourValue"),
                _widgetController.GetItem("LST_FlowingParameterFive"),
                _widgetController.GetItem("LST_FlowingParameterFiveValue"),
                _widgetController.GetItem("LST_FlowingParameterSix"),
                _widgetController.GetItem("LST_FlowingParameterSixValue"),
                _widgetController.GetItem("LST_FlowingParameterSeven"),
                _widgetController.GetItem("LST_FlowingParameterSevenValue"),
                _widgetController.GetItem("LST_FlowingParameterEight"),
                _widgetController.GetItem("LST_FlowingParameterEightValue"),
                _widgetController.GetItem("LST_FlowingParameterNine"),
                _widgetController.GetItem("LST_FlowingParameterNineValue"),
                _widgetController.GetItem("LST_FlowingParameterTen"),
                _widgetController.GetItem("LST_FlowingParameterTenValue"),
                _widgetController.GetItem("LST_FlowingParameterEleven"),
                _widgetController.GetItem("LST_FlowingParameterElevenValue"),
                _widgetController.GetItem("LST_FlowingParameterTwelve"),
                _widgetController.GetItem("LST_FlowingParameterTwelveValue"),
                _widgetController.GetItem("LST_FlowingParameterThirteen"),
                _widgetController.GetItem("LST_FlowingParameterThirteenValue"),
                _widgetController.GetItem("LST_FinishParameter"),
                _widgetController.GetItem("LST_FinishParamaterValue"),
            };
            int count = defaultItems.Count;
            // Called with 0, so each step sets the head item to "0.0" and removes it, until all
            // thirty items are reset.
            for (int index = value; index < count; index++)
            {
                defaultItems.FirstOrDefault().SetValue(string.Format("{0:0.0}", Math.Round((double)value, 1)));
                defaultItems.RemoveAt(value);
            }
        }

        /// <summary>
        /// This function is used to write the values to the Device
        /// </summary>
        private bool WriteValuesToDevice(float fixedValue)
        {
            bool isWriteSuccess = false;
            DpiList<WriteSpecifier> writeList = new DpiList<WriteSpecifier>
            {
                new WriteSpecifier("loopCurrent", new FloatValue(fixedValue)),
            };
            // The callback sets isWriteSuccess, and the wait below holds the return until the
            // write completes whenever WriteAsync returns a handle.
            IAsyncResult setResult = _widgetController.WriteAsync(new OperationContext() { OperationMode = OperationMode.Online }, writeList,
            (writeResponse) =>
                {
                    if (writeResponse == null)
                    {
                        _Log.Error("LargeStepTestOperation :: WriteValuesToDevice : WriteResponse is Null");
                        return;
                    }
                    WriteResult loopCurrent = writeResponse.Find(x => x.Name.Equals("loopCurrent"));
                    // A missing loopCurrent result or a bad status counts as a refused write, and
                    // a null response also leaves the value false.
                    isWriteSuccess = (loopCurrent != null) && !loopCurrent.IsStatusBad();
                });

            if (setResult != null)
                setResult.AsyncWaitHandle.WaitOne();

            // True only when the device accepted the loop current.
            return isWriteSuccess;
        }

        /// <summary>
        /// This function is used to read the values from the device
        /// </summary>
        private void ReadValuesFromDevice(DpiList<ReadSpecifier> readResults, double xAxisValues)
        {
            IAsyncResult getItemResult = _widgetController.ReadAsync(new OperationContext() { OperationMode = OperationMode.Online }, readResults,
            (readResponse) => 
            {
                // The callback runs for every read, including a null response, so _storedValues
                // counts that step as well.
                _storedValues++;
                if (readResponse == null)
                {
                    _Log.Error("LargeStepTestOperation :: ReadValuesFromDevice : ReadResponse is Null");
                    return;       
                }
                // Each series is looked up by name in the response, and text that does not parse
                // gives 0.0.
                Double.TryParse(readResponse.Find((R) => R.Name.Equals("SVvalveSValue")).Value.Value.ToString(), out Double svValue);
                Double.TryParse(readResponse.Find((R) => R.Name.Equals("PVvalveValue")).Value.Value.ToString(), out Double pvValue);
                // Every reading is plotted, but only the last one of each hold is kept as a
                // result.
                _multipleChartControl.GetDataToPlotGraph(pvValue, svValue, xAxisValues);
                // Example: with a hold time of 3, the fourth callback is kept, which is the read
                // at increment 3.
                if (_storedValues == Math.Floor(_holdTime) + 1)
                {
                    _svValueItems.Add(svValue);
                    _pvValueItems.Add(pvValue);
                    _storedValues = 0.0;
                }
            });

            // Blocks the worker until the read completes, so reads run one at a time, spaced by
            // the 100 ms sleep. A null result is not waited on.
            if (getItemResult != null)
                getItemResult.AsyncWaitHandle.WaitOne();
        }
        #endregion
    }
}
