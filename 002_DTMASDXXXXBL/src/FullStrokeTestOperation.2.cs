/*
 * Runs a full-stroke test on a background thread. It writes the device's loopCurrent item as 4.0,
 * then 20.0, then 4.0, holds each value while reading SVvalveSValue and PVvalveValue about every
 * 100 ms, plots every reading, and keeps the last reading of each hold as a result row. Execute
 * checks the widget, device, chart, button and hold time, resets the six result items and locks
 * the inputs before queuing the worker. A separate Execute whose definition is named
 * StopFullStrokeTest only sets StopButtonClick on the shared WidgetDefinition, and the worker
 * checks that flag before every write and read. A finished or stopped run re-enables the inputs
 * and copies the stored rows into the Initial, Flowing and Finish items.
 */
using DeviceASDXXXX.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using uDPI.Common;
using uDPI.Configuration;
using uDPI.Data;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.Device;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Operations;

namespace DTMASDXXXX.BL
{
    public class FullStrokeTestOperation : OperationBase
    {
        #region Variables
        private IWidgetController _widgetController;
        private FullStrokeTestOperationDefinition _definition;
        private WidgetDefinition _widgetDefinition;
        /// <summary>
        /// Parsed from FullStroke_Hold_Time. Execute accepts it only in the range (0, 60], and each
        /// hold makes Math.Floor(_holdTime) + 1 reads.
        /// </summary>
        private double _holdTime = 0.0;
        /// <summary>
        /// X-axis offset of the current hold. It grows by _holdTime after each accepted write, so
        /// successive holds plot end to end.
        /// </summary>
        private double _readingCount = 0.0;
        /// <summary>
        /// Counts read callbacks within a hold. When it reaches Math.Floor(_holdTime) + 1, that
        /// reading is kept as a result row and the count restarts at 0.
        /// </summary>
        private double _storedValues = 0.0;
        /// <summary>
        /// Next loopCurrent value to write. UpdateFixedModeValues moves it from 4.0 to 20.0 and
        /// back to 4.0 across the three passes.
        /// </summary>
        private float _fixedModeValue = 4.0f;
        /// <summary>
        /// Set once 20.0 has been written, so that the next 4.0 counts as the final pass rather
        /// than the first.
        /// </summary>
        private bool _isWriteOnce = false;
        /// <summary>
        /// Result rows, one SV value and one PV value per completed hold. UpdateValues consumes
        /// them in order.
        /// </summary>
        private List<double> _svValueItems = new List<double>();
        private List<double> _pvValueItems = new List<double>();
        /// <summary>
        /// Set after the third write. It lets the worker fill in the results itself when the run
        /// ends without a stop.
        /// </summary>
        private bool _isTestCompleted = false;
        /// <summary>
        /// Set by StopTest. Once it is true, StopTestOperation ends every remaining loop without
        /// calling StopTest again.
        /// </summary>
        private bool _isTestStop = false;
        private MultipleChartControl _multipleChartControl;
        private ButtonControl _buttonControl;
        #endregion

        #region Constructor
        public FullStrokeTestOperation(FullStrokeTestOperationDefinition definition, IWidgetController widgetController, ILogger logger)
            : base(definition, widgetController, logger)
        {
            _widgetController = widgetController;
            _definition = definition;
        }
        #endregion

        #region Public Member Function
        /// <summary>
        /// Every path returns true, including the error and warning exits. Failures show up only in
        /// the log or in a message box.
        /// </summary>
        public override bool Execute()
        {
            if (_widgetController == null)
            {
                _Log.Error("FullStrokeTestOperation :: Execute : WidgetController is Null");
                return true;
            }

            _widgetDefinition = _widgetController.Widget.Definition as WidgetDefinition;
            if (_widgetDefinition == null)
            {
                _Log.Error("FullStrokeTestOperation :: Execute : WidgetDefinition is Null");
                return true;
            }

            // A stop request runs as its own operation. It only flags the shared WidgetDefinition,
            // and the worker of the running test acts on the flag at its next check.
            if (_definition.Name == "StopFullStrokeTest")
            {
                _widgetDefinition.StopButtonClick = true;
                return true;
            }

            // A missing item or text that does not parse leaves _holdTime at 0, and the range
            // check below then shows the warning.
            Double.TryParse(_widgetController.GetItem("FullStroke_Hold_Time")?.Value.ToString(), out _holdTime);
            if (_Device == null)
            {
                _Log.Error("FullStrokeTestOperation :: Execute : Device is Null");
                return true;
            }

            // Example: 0, -3 and 61 are refused, while 0.5 and 60 are accepted.
            if (_holdTime <= 0.0 || _holdTime > 60.0)
            {
                _Device.ShowMessageBox(_Device.ResourceProvider.GetString("WarningMessage_Of_HoldTime"), 
                                       _Device.ResourceProvider.GetString("res_Warning"), 
                                       MessageButtons.OK);
                return true;
            }

            _multipleChartControl = _widgetController.GetControl("PVvalveValue") as MultipleChartControl;
            if (_multipleChartControl == null)
            {
                _Log.Error("FullStrokeTestOperation :: Execute : MultipleChartControl is Null");
                return true;
            }

            // Clears the previous plot and shows 0.0 in all six result items before new data
            // arrives.
            _multipleChartControl.ClearDataSeries();
            UpdateDefaultValues(0);

            _buttonControl = _widgetController.GetControl("Start_FullStroke_Test") as ButtonControl;
            if (_buttonControl == null)
            {
                _Log.Error("FullStrokeTestOperation :: Execute : ButtonControl is Null");
                return true;
            }
            // Locks the hold-time item and enables the stop control before the worker starts.
            // Either the worker or StopTest unlocks them again.
            ControlEnableOrDisable(false);
            // Returns at once, because the test itself runs on the thread pool.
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
            DpiList<ReadSpecifier> itemsToRead = new DpiList<ReadSpecifier>
            {
                new ReadSpecifier("SVvalveSValue"),
                new ReadSpecifier("PVvalveValue")
            };
            // Runs on a pool thread, so the blocking writes, reads and 100 ms sleeps don't hold up
            // Execute.
            ThreadPool.QueueUserWorkItem((state) =>
            {
                for (int writeValues = 0; writeValues < 3; writeValues++)
                {
                    if (StopTestOperation())
                    {
                        break;
                    }
                    bool canMoveFurther = WriteToDevice(_fixedModeValue);
                    // The value advances whether or not the write succeeded. Only the hold and its
                    // reads depend on canMoveFurther.
                    UpdateFixedModeValues();
                    if (canMoveFurther)
                    {
                        // The bound is inclusive. A hold time of 5 gives increments 0 to 5, which
                        // is six reads; a hold time of 2.5 gives increments 0, 1 and 2.
                        for (int increment = 0; increment <= _holdTime; increment++)
                        {
                            if (StopTestOperation())
                            {
                                break;
                            }
                            // Example with a hold time of 5 and every write accepted: the first
                            // hold plots x = 0 to 5, the second x = 5 to 10, and the third x = 10
                            // to 15.
                            double xAxisValues = increment + _readingCount;
                            Thread.Sleep(100);
                            ReadFromDevice(itemsToRead, xAxisValues);
                        }
                        // Only holds after an accepted write move the offset, so a refused step
                        // leaves no gap on the x axis.
                        _readingCount += _holdTime;
                    }
                }

                // _isTestCompleted is set only when the third pass is reached, and a stopped run
                // has already been finished by StopTest. The item check skips the UI update when
                // GetItem finds no hold-time item.
                if (_isTestCompleted && _widgetController.GetItem("FullStroke_Hold_Time") != null)
                {
                    ControlEnableOrDisable(true);
                    UpdateValues();
                }
            }, null);
        }

        /// <summary>
        /// This function is used to Enable or Disable the controls
        /// </summary>
        private void ControlEnableOrDisable(bool isEnabled)
        {
            // The hold-time item acts as the guard. When it can't be found, no control is toggled.
            if (_widgetController.GetItem("FullStroke_Hold_Time") != null)
            {
                // The stop control is set to the opposite of the hold-time item, so it is enabled
                // while a test runs.
                _widgetController.GetControl("Stop_FullStroke_Test").Enabled = !isEnabled;
                _buttonControl.SetButtonControlDisable(isEnabled);
                _widgetController.GetItem("FullStroke_Hold_Time").Enabled = isEnabled;
            }
        }

        /// <summary>
        /// This function is used to stop the test which was in middle
        /// </summary>
        private void StopTest()
        {
            // Set first, so that any later check by the worker returns true at once.
            _isTestStop = true;
            // Writes 0.0 to loopCurrent to end the stroke. The result of this write is not
            // checked.
            WriteToDevice(0.0f);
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
            else if (_widgetDefinition.StopButtonClick) 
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
        /// This function is used to update the fixed mode values
        /// </summary>
        private void UpdateFixedModeValues()
        {
            // Called once after each of the three writes. Pass one moves 4.0 to 20.0. Pass two
            // moves 20.0 back to 4.0 and sets _isWriteOnce. Pass three clears _isWriteOnce and
            // sets _isTestCompleted, which leaves the value back at 4.0.
            if (_fixedModeValue == 4.0f && !_isWriteOnce)
            {
                _fixedModeValue = 20.0f;
            }
            else if (_fixedModeValue == 20.0f && !_isWriteOnce)
            {
                _fixedModeValue = 4.0f;
                _isWriteOnce = true;
            }
            else if(_isWriteOnce)
            {
                _isWriteOnce = false;
                _isTestCompleted = true;
            }
        }

        /// <summary>
        /// This function is used to update the corresponding values
        /// </summary>
        private void UpdateValues()
        {
            // Both lists are in display order. The first stored row goes to Initial, the second to
            // Flowing and the third to Finish.
            List<IDataItem> svValues = new List<IDataItem>
            {
                 _widgetController.GetItem("FST_InitialParameter"),
                 _widgetController.GetItem("FST_FlowingParameter"),
                 _widgetController.GetItem("FST_FinishParameter"),
            };

            List<IDataItem> pvValues = new List<IDataItem>
            {
                 _widgetController.GetItem("FST_InitialParameterValue"),
                 _widgetController.GetItem("FST_FlowingParameterValue"),
                 _widgetController.GetItem("FST_FinishParameterValue"),
            };
            // Each step writes the head of each list and then removes it, so the loop drains the
            // stored rows. Example: 12.36 is rounded and shown as "12.4".
            int count = _svValueItems.Count;
            for (int index = 0; index < count; index++)
            {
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
            // Item and value entries alternate for each of the three rows.
            List<IDataItem> defaultItems = new List<IDataItem>
            {
                _widgetController.GetItem("FST_InitialParameter"),
                _widgetController.GetItem("FST_InitialParameterValue"),
                _widgetController.GetItem("FST_FlowingParameter"),
                _widgetController.GetItem("FST_FlowingParameterValue"),
                _widgetController.GetItem("FST_FinishParameter"),
                _widgetController.GetItem("FST_FinishParameterValue"),
            };
            int count = defaultItems.Count;
            // Called with 0, so each step sets the head item to "0.0" and removes it, until all
            // six items are reset.
            for (int index = value; index < count; index++)
            {
                defaultItems.FirstOrDefault().SetValue(string.Format("{0:0.0}", Math.Round((double)value, 1)));
                defaultItems.RemoveAt(value);
            }
        }

        /// <summary>
        /// This function is used to read the values from the device 
        /// </summary>
        private void ReadFromDevice(DpiList<ReadSpecifier> itemsToRead, double xAxisValues)
        {
            // The callback runs for every read, including a null response, so _storedValues counts
            // that step as well.
            IAsyncResult getItemResult = _widgetController.ReadAsync(new OperationContext() { OperationMode = OperationMode.Online }, itemsToRead,
            (readResponse) =>
                {
                    _storedValues++;
                    if (readResponse == null)
                    {
                        _Log.Error("FullStrokeTestOperation :: ReadFromDevice : ReadResponse is Null");
                        return;
                    }
                    // A missing entry, or text that does not parse, gives 0.0 for that series.
                    Double.TryParse(readResponse.Find((R) => R.Name.Equals("SVvalveSValue"))?.Value?.Value?.ToString(), out Double svValue);
                    Double.TryParse(readResponse.Find((R) => R.Name.Equals("PVvalveValue"))?.Value?.Value?.ToString(), out Double pvValue);
                    // Every reading is plotted, but only the last one of each hold is kept as a
                    // result.
                    _multipleChartControl.GetDataToPlotGraph(pvValue, svValue, xAxisValues);
                    // Example: with a hold time of 5, the sixth callback is kept, which is the
                    // read at increment 5.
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

        /// <summary>
        /// This function is used to write the values to the Device
        /// </summary>
        private bool WriteToDevice(float fixedModeValue)
        {
            DpiList<WriteSpecifier> writeList = new DpiList<WriteSpecifier>
            {
                new WriteSpecifier("loopCurrent", new FloatValue(fixedModeValue)),
            };
            bool isWritten = false;
            // The callback sets isWritten, and the wait below holds the return until the write
            // completes whenever WriteAsync returns a handle.
            IAsyncResult setResult = _widgetController.WriteAsync(new OperationContext() { OperationMode = OperationMode.Online }, writeList,
            (writeResponse) =>
                {
                    if (writeResponse == null)
                    {
                        _Log.Error("FullStrokeTestOperation :: WriteToDevice : WriteResponse is Null");
                        return;
                    }
                    WriteResult loopCurrent = writeResponse.Find(x => x.Name.Equals("loopCurrent"));
                    // A missing loopCurrent result or a bad status counts as not written, and a
                    // null response also leaves the value false.
                    isWritten = loopCurrent != null && !loopCurrent.IsStatusBad();

                });

            if (setResult != null)
                setResult.AsyncWaitHandle.WaitOne();

            // A false result skips the hold for that step in ReadAndWriteOperation. StopTest
            // ignores the result.
            return isWritten;
        }
        #endregion
    }
}
