// //-------------------------------------------------------------------------------------------------
// // File: NormalStepTestOperation.cs
// //
// // Purpose: Normal step test operation.
// //
// // Project: uDPI
// //
// //
// //-------------------------------------------------------------------------------------------------
#region "Libraries"

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DeviceASDXXXX.Controls;
using uDPI.Common;
using uDPI.Configuration;
using uDPI.Data;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.Delegates;
using uDPI.Device;
using uDPI.Log;
using uDPI.UI.Operations;
using uDPI.UI;
#endregion  //Libraries
namespace DTMASDXXXX.BL
{
    /// <summary>
    /// Runs a nine-step loop-current test on a device. Execute checks the widget, hold time and
    /// controls, clears the chart and the table, then hands off to a thread-pool worker that writes
    /// each step's current, reads the SV and PV values several times during the hold and plots
    /// every reading. UpdateFixedModeValues produces the steps 4, 8, 12, 16, 20, 16, 12, 8, 4 from
    /// _writeValue and _isWriteOnce. One reading per step is kept and copied to the nine table rows
    /// by UpdateValues. Executing with a definition named StopNormalStepTest only sets
    /// StopButtonClick on the widget definition, which the worker polls through StopTestOperation
    /// to end the run early.
    /// </summary>
    public class NormalStepTestOperation : OperationBase
	    {
        /// <summary>
        /// Loop current for the next step. It starts at 4, and UpdateFixedModeValues moves it after
        /// every write.
        /// </summary>
        private float _writeValue = 4f;
        private IWidgetController _widgetController;
        private MultipleChartControl _multipleChartControl;
        /// <summary>
        /// Parsed from NormalStep_Hold_Time. A step takes floor(_holdTime) + 1 readings, with a 100
        /// ms pause before each.
        /// </summary>
        private double _holdTime;
        /// <summary>
        /// X-axis offset of the current step, equal to the sum of the hold times of the steps
        /// already run.
        /// </summary>
        private double _readingCount;
        /// <summary>
        /// Number of read callbacks since the last reading kept for the table.
        /// </summary>
        private double _storedValues;
        /// <summary>
        /// SV readings kept, with the PV readings in the next list, one per step in step order.
        /// UpdateValues empties both lists.
        /// </summary>
        private List<double> _svValueItems = new List<double>();
        private List<double> _pvValueItems = new List<double>();
        /// <summary>
        /// Set once the current reaches 20, which turns the sequence downward.
        /// </summary>
        private bool _isWriteOnce = false;
        /// <summary>
        /// Set when the downward sequence returns to 4. Only then does the worker restore the
        /// controls and the table itself after its loop.
        /// </summary>
        private bool _isTestCompleted = false;
        /// <summary>
        /// Set by StopTest, so StopTestOperation reports a stop without running StopTest again.
        /// </summary>
        private bool _isTestStop = false;
        private ButtonControl _buttonControl;
        private WidgetDefinition _widgetDefinition;
        private NormalStepTestOperationDefinition _definition;


        public NormalStepTestOperation(NormalStepTestOperationDefinition definition, IWidgetController widgetController, ILogger logger)
            : base(definition, widgetController, logger)
        {
            _widgetController = widgetController;
            _definition = definition;
        }

        /// <summary>
        /// Returns true on every path, including the error paths, where failures are only logged or
        /// shown. The device work runs on a thread-pool thread, so this method returns before the
        /// test ends.
        /// </summary>
        public override bool Execute()
        {
            if (_widgetController == null)
            {
                _Log.Error("NormalStepTestOperation :: Execute : WidgetController is Null");
                return true;
            }

            _widgetDefinition = _widgetController.Widget.Definition as WidgetDefinition;

            if (_widgetDefinition == null)
            {
                _Log.Error("NormalStepTestOperation :: Execute : WidgetDefinition is Null");
                return true;
            }

            // A stop request sets the flag that the running worker polls in StopTestOperation and
            // does nothing else.
            if (_definition.Name == "StopNormalStepTest")
            {
                _widgetDefinition.StopButtonClick = true;
                return true;
            }

            // An absent item or text that does not parse leaves _holdTime at 0, which falls into
            // the warning branch below.
            double.TryParse(_widgetController.GetItem("NormalStep_Hold_Time")?.Value.ToString(), out _holdTime);

            if (_Device == null)
            {
                _Log.Error("NormalStepTestOperation :: Execute : Device is Null");
                return true;
            }

            // The hold time must be greater than 0 and at most 60, otherwise the test does not
            // start.
            if (_holdTime > 0 && _holdTime <= 60)
            {
                _multipleChartControl = _widgetController.GetControl("SVvalveSValue") as MultipleChartControl;

                if (_multipleChartControl == null)
                {
                    _Log.Error("NormalStepTestOperation :: Execute : MultipleChartControl is Null");
                    return true;
                }

                // Clears the chart and sets all 18 table items to 0.0 before the run, so rows that
                // no step reaches keep 0.0.
                _multipleChartControl.ClearDataSeries();

                UpdateDefaultValues(0);

                _buttonControl = _widgetController.GetControl("Start_Normal_Step_Test") as ButtonControl;

                if (_buttonControl == null)
                {
                    _Log.Error("NormalStepTestOperation :: Execute : ButtonControl is Null");
                    return true;
                }
                                
                // Enables the stop button and locks the hold time before the worker is queued.
                ControlEnableOrDisable(false);
                ReadAndWriteOperation();

            }
            else
            {
                _Device.ShowMessageBox(_Device.ResourceProvider.GetString("WarningMessage_Of_HoldTime"), _Device.ResourceProvider.GetString("res_Warning"), MessageButtons.OK);
                
            }


            return true;
        }

        private void ReadAndWriteOperation()
        {

            DpiList<ReadSpecifier> itemsToRead = new DpiList<ReadSpecifier>();
            itemsToRead.Add(new ReadSpecifier("SVvalveSValue"));
            itemsToRead.Add(new ReadSpecifier("PVvalveValue"));
                
            ThreadPool.QueueUserWorkItem(x =>
            {
                // Nine iterations give the steps 4, 8, 12, 16, 20, 16, 12, 8, 4.
                for (int i = 0; i < 9; i++)
                {

                    if (StopTestOperation())
                        break;

                    bool isWriteSuccess = WriteValuesToDevice(_writeValue);

                    // Advances the current for the next step whether or not this write succeeded.
                    UpdateFixedModeValues();

                    if (isWriteSuccess)
                    {
                        // j is unsigned and compared with the double hold time, so a step reads
                        // floor(_holdTime) + 1 times. For example, a hold time of 2.5 gives j = 0,
                        // 1, 2.
                        for (uint j = 0; j <= _holdTime; j++)
                        {
                            if (StopTestOperation())
                                break;
                            
                            // X values continue from earlier steps. With a hold time of 5 the
                            // first step plots 0 to 5 and the second 5 to 10, so each step's first
                            // point shares the x value of the previous step's last point.
                            double xAxisValues = j + _readingCount;
                                
                            Thread.Sleep(100);
                            ReadValuesFromDevice(itemsToRead, xAxisValues);
                        }
                    // Adds the raw hold time, not the reading count, so with a hold time of 2.5
                    // the second step starts at x = 2.5.
                    _readingCount += _holdTime;
                    }   
                    else
                    {
                        // A refused step ends the test as a stop does, with the rows taken so far.
                        StopTest();
                    }
                    
                    
                }
                // The sequence returns to 4 during the step before the last, so this also runs
                // when a stop came in the last step. In that case UpdateValues finds the reading
                // lists already emptied by StopTest.
                if (_isTestCompleted && _widgetController.GetItem("NormalStep_Hold_Time") != null)
                {
                    ControlEnableOrDisable(true);
                    UpdateValues();
                }
                    
                return;
            }, null);
        }

        /// <summary>
        /// False puts the widget in the running state, with the stop button on and the hold time
        /// locked, and true reverses it. Nothing changes when the hold time item is missing.
        /// </summary>
        private void ControlEnableOrDisable(bool isEnabled)
        {
            if(_widgetController.GetItem("NormalStep_Hold_Time") != null)
            {
                _widgetController.GetControl("Stop_Normal_Step_Test").Enabled = !isEnabled;
                _buttonControl.SetButtonControlDisable(isEnabled);
                _widgetController.GetItem("NormalStep_Hold_Time").Enabled = isEnabled;
            }
        }
        /// <summary>
        /// Ends the run. It sets the stop flag, writes 0 to the loop current, restores the controls
        /// and fills the table with the readings kept so far. It then clears the stop request so
        /// that the next run is not stopped at once.
        /// </summary>
        private void StopTest()
        {
            _isTestStop = true;
            WriteValuesToDevice(0f);
            ControlEnableOrDisable(true);
            UpdateValues();
            _widgetDefinition.StopButtonClick = false;
        }
        /// <summary>
        /// Called before each step and each reading. An inactive widget ends the loop without
        /// StopTest, so no zero current is written and the table is not filled.
        /// </summary>
        private bool StopTestOperation()
        {
            if (_isTestStop || _widgetController.IsActive == false)
                return true;

            if (_widgetDefinition.StopButtonClick)
            {
                StopTest();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Traced from 4 with _isWriteOnce false, the second branch adds 4 until the value reaches
        /// 20, which sets _isWriteOnce. The first branch then subtracts 4 until 4, which clears the
        /// flag and marks the test completed. After the ninth write the value moves from 4 to 8
        /// again.
        /// </summary>
        private void UpdateFixedModeValues()
        {

            if (_writeValue <= 20 && _isWriteOnce)
            {
                _writeValue -= 4f;
                if (_writeValue == 4)
                {
                    _isWriteOnce = false;
                    _isTestCompleted = true;
                }

            }
            else if (_writeValue < 20 && _writeValue == 4 || _writeValue > 4)
            {
                _writeValue += 4f;
                if (_writeValue == 20)
                {
                    _isWriteOnce = true;
                }
            }
        }

        /// <summary>
        /// Copies the kept readings into the nine row pairs in order, rounded and formatted to one
        /// decimal, so 12.34 becomes "12.3". Each pass writes to the head of all four lists and
        /// then removes those heads, so the reading lists end empty and rows without a reading keep
        /// their value.
        /// </summary>
        private void UpdateValues()
        {
            List<IDataItem> svList = new List<IDataItem>()
            {
                _widgetController.GetItem("NST_InitialParameter"),
                _widgetController.GetItem("NST_FlowingParameterOne"),
                _widgetController.GetItem("NST_FlowingParameterTwo"),
                _widgetController.GetItem("NST_FlowingParameterThree"),
                _widgetController.GetItem("NST_FlowingParameterFour"),
                _widgetController.GetItem("NST_FlowingParameterFive"),
                _widgetController.GetItem("NST_FlowingParameterSix"),
                _widgetController.GetItem("NST_FlowingParameterSeven"),
                _widgetController.GetItem("NST_FinishParameter")
            };

            List<IDataItem> pvList = new List<IDataItem>()
            {
                _widgetController.GetItem("NST_InitialParameterValue"),
                _widgetController.GetItem("NST_FlowingParameterOneValue"),
                _widgetController.GetItem("NST_FlowingParameterTwoValue"),
                _widgetController.GetItem("NST_FlowingParameterThreeValue"),
                _widgetController.GetItem("NST_FlowingParameterFourValue"),
                _widgetController.GetItem("NST_FlowingParameterFiveValue"),
                _widgetController.GetItem("NST_FlowingParameterSixValue"),
                _widgetController.GetItem("NST_FlowingParameterSevenValue"),
                _widgetController.GetItem("NST_FinishParameterValue")
            };

            int svListCount = _svValueItems.Count;
            for (int i = 0; i < svListCount; i++)
            {
                svList.FirstOrDefault().SetValue(string.Format("{0:0.0}", Math.Round(_svValueItems.FirstOrDefault(), 1)));
                pvList.FirstOrDefault().SetValue(string.Format("{0:0.0}", Math.Round(_pvValueItems.FirstOrDefault(), 1)));
                _svValueItems.RemoveAt(0);
                _pvValueItems.RemoveAt(0);
                svList.RemoveAt(0);
                pvList.RemoveAt(0);
            }
        }
        /// <summary>
        /// Only called with 0. Each pass writes "0.0" to the head of the list and removes index 0,
        /// so all 18 items are set.
        /// </summary>
        private void UpdateDefaultValues(int value)
        {
            List<IDataItem> parameters = new List<IDataItem>()
            {
                _widgetController.GetItem("NST_InitialParameter"),
                _widgetController.GetItem("NST_InitialParameterValue"),
                _widgetController.GetItem("NST_FlowingParameterOne"),
                _widgetController.GetItem("NST_FlowingParameterOneValue"),
                _widgetController.GetItem("NST_FlowingParameterTwo"),
                _widgetController.GetItem("NST_FlowingParameterTwoValue"),
                _widgetController.GetItem("NST_FlowingParameterThree"),
                _widgetController.GetItem("NST_FlowingParameterThreeValue"),
                _widgetController.GetItem("NST_FlowingParameterFour"),
                _widgetController.GetItem("NST_FlowingParameterFourValue"),
                _widgetController.GetItem("NST_FlowingParameterFive"),
                _widgetController.GetItem("NST_FlowingParameterFiveValue"),
                _widgetController.GetItem("NST_FlowingParameterSix"),
                _widgetController.GetItem("NST_FlowingParameterSixValue"),
                _widgetController.GetItem("NST_FlowingParameterSeven"),
                _widgetController.GetItem("NST_FlowingParameterSevenValue"),
                _widgetController.GetItem("NST_FinishParameter"),
                _widgetController.GetItem("NST_FinishParameterValue")
            };

            int svListCount = parameters.Count;
            for (int i = value; i < svListCount; i++)
            {
                parameters.FirstOrDefault().SetValue(string.Format("{0:0.0}", Math.Round((double)value, 1)));
                parameters.RemoveAt(value);
            }
        }

        /// <summary>
        /// Writes one float to loopCurrent and reports whether the device's response for that item
        /// exists and is not bad. A null response leaves the result false.
        /// </summary>
        private bool WriteValuesToDevice(float fixedModeValue)
        {
            bool isWriteSuccess = false;

            DpiList<WriteSpecifier> itemsToWrite = new DpiList<WriteSpecifier>();
            itemsToWrite.Add(new WriteSpecifier("loopCurrent", new FloatValue(fixedModeValue)));

            IAsyncResult result = _widgetController.WriteAsync(new OperationContext()
            {
                OperationMode = OperationMode.Fast,
            }, itemsToWrite, (writeResponse) =>
            {
                if (writeResponse == null)
                {
                    _Log.Error("NormalStepTestOperation :: WriteValuesToDevice : WriteResponse is Null");
                    return;
                }
                var response = writeResponse.Find(x => x.Name.Equals("loopCurrent"));
                isWriteSuccess = (response != null) && !response.IsStatusBad();

            });

            // Blocks until the write finishes so that the hold readings follow the new current.
            // The method reports success only when the device accepted the loop current.
            if (result != null)
                result.AsyncWaitHandle.WaitOne();

            return isWriteSuccess;

        }

        /// <summary>
        /// Reads SV and PV once, plots the pair against xAxisValues, passing PV before SV, and
        /// blocks on the returned wait handle as WriteValuesToDevice does.
        /// </summary>
        private void ReadValuesFromDevice(DpiList<ReadSpecifier> readResults,double xAxisValues)
        {
            IAsyncResult result = _widgetController?.ReadAsync(new OperationContext() {OperationMode = OperationMode.Fast},
                readResults, (readResponse) => {
                    // Counted before the null check, so every response, empty or not, moves the
                    // count toward the kept reading.
                    _storedValues = _storedValues + 1;
                    if (readResponse == null)
                    {
                        _Log.Error("NormalStepTestOperation :: ReadValuesFromDevice : ReadResponse is Null");
                        return;
                    }

                    // A value that does not parse is plotted and stored as 0.
                    double.TryParse(readResponse.Find(R => R.Name.Equals("SVvalveSValue")).Value.Value.ToString(), out double svValue);
                    double.TryParse(readResponse.Find(R => R.Name.Equals("PVvalveValue")).Value.Value.ToString(), out double pvValue);

                    _multipleChartControl.GetDataToPlotGraph(pvValue, svValue, xAxisValues);

                    // _storedValues counts every callback, including null responses. Only the
                    // reading that brings the count to the whole part of holdTime + 1 is kept for
                    // the table, which is normally the last reading of a step.
                    if(_storedValues == Math.Floor(_holdTime) + 1)
                    {
                        _svValueItems.Add(svValue);
                        _pvValueItems.Add(pvValue);
                        _storedValues = 0;
                    }
                });

            if (result != null)
                result.AsyncWaitHandle.WaitOne();

        }
       
    
        
    }
}
