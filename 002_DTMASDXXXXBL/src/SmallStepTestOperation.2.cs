/*
 * Runs a stepped loop-current test on a pool thread: each setpoint in a 25-value list is written
 * to the loopCurrent point, then the SVvalveSValue and PVvalveValue points are read and plotted
 * once per tick for the hold time. Execute checks the widget, hold time and start position, clears
 * the chart and the 50 result items, disables the inputs and hands one of three setpoint lists to
 * the worker. The worker checks StopTestOperation before each step and each read; a stop request
 * is a separate Execute call that only raises StopButtonClick on the widget definition. Read
 * callbacks keep the last reading of each step as a row, and UpdateValues copies those rows into
 * the result items when the test completes or stops.
 */
namespace DTMASDXXXX.BL
{
    using DeviceASDXXXX;
    using DeviceASDXXXX.Controls;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using uDPI.Common;
    using uDPI.Configuration;
    using uDPI.Data;
    using uDPI.DataTypes;
    using uDPI.DataTypes.DataValues;
    using uDPI.Delegates;
    using uDPI.Device;
    using uDPI.Log;
    using uDPI.UI;
    using uDPI.UI.Operations;

    public class SmallStepTestOperation : OperationBase
    {
        private IWidgetController _widgetController;
        /// <summary>
        /// Number of read ticks per step, parsed from the hold-time item; Execute accepts only
        /// values above 0 and up to 60.
        /// </summary>
        private double _holdTime;
        /// <summary>
        /// X-axis offset of the current step; grows by _holdTime after each accepted step, so with
        /// a hold time of 5 the second step plots from x = 5 to x = 10.
        /// </summary>
        private double _readingCount;
        /// <summary>
        /// Counts read callbacks in the current step; reset to 0 each time a row is stored.
        /// </summary>
        private double _storedValues;
        private MultipleChartControl _multipleChartControl;
        /// <summary>
        /// Index of the chosen start position: 0, 1 and 2 pick the three setpoint lists, and any
        /// other value runs no steps.
        /// </summary>
        private int _startPositionValue;
        private List<float> _startPositionTwentyFive;
        private List<float> _startPositionFifty;
        private List<float> _startPositionSeventyFive;
        /// <summary>
        /// One SVvalveSValue reading per finished step, in step order, paired by index with
        /// _pvValueItems; UpdateValues empties both.
        /// </summary>
        private List<double> _svValueItems = new List<double>();
        private List<double> _pvValueItems = new List<double>();
        private ButtonControl _buttonControl;
        /// <summary>
        /// Set when the last setpoint is accepted while no stop is recorded and the widget is
        /// active; gates the final result update after the step loop.
        /// </summary>
        private bool _isTestCompleted;
        /// <summary>
        /// Set only by StopTest; once true, StopTestOperation ends every loop without calling
        /// StopTest again.
        /// </summary>
        private bool _isTestStop;
        /// <summary>
        /// Carries StopButtonClick, the stop request that a second Execute raises and the worker
        /// loop polls.
        /// </summary>
        private WidgetDefinition _widgetDefinition;
        private SmallStepTestOperationDefinition _definition;

        public SmallStepTestOperation(SmallStepTestOperationDefinition definition, IWidgetController widgetController, ILogger logger)
            : base(definition, widgetController, logger)
        {
            _widgetController = widgetController;
            _definition = definition;
        }

        /// <summary>
        /// Returns true on every path, errors included; the test itself runs on a pool thread, so
        /// true does not mean it has finished.
        /// </summary>
        public override bool Execute()
        {
            if(_widgetController == null)
            {
                _Log.Error("SmallStepTestOperation :: Execute : WidgetController is Null");
                return true;
            }

            _widgetDefinition = _widgetController.Widget.Definition as WidgetDefinition;
            if(_widgetDefinition == null)
            {
                _Log.Error("SmallStepTestOperation :: Execute : WidgetDefinition is Null");
                return true;
            }

            // A stop request only raises the flag; the running worker sees it at its next
            // StopTestOperation check and calls StopTest.
            if(_definition.Name == "StopSmallStepTest")
            {
                _widgetDefinition.StopButtonClick = true;
                return true;
            }

            IDataItem _dataitem = _widgetController.GetItem(DataPoints.SmallStep_Hold_Time.ToString());
            // A missing item or unparseable text leaves _holdTime at 0, which the range check
            // below refuses.
            double.TryParse(_dataitem?.Value?.ToString(), out _holdTime);

            if(_Device == null)
            {
                _Log.Error("SmallStepTestOperation :: Execute : Device is Null");
                return true;
            }

            // An out-of-range hold time only shows a warning; no control is disabled, the chart is
            // not cleared and nothing is written to the device.
            if((_holdTime <= 0) || (_holdTime > 60))
            {
                _Device.ShowMessageBox(_Device.ResourceProvider.GetString("WarningMessage_Of_HoldTime"), _Device.ResourceProvider.GetString("res_Warning"), MessageButtons.OK);
            }
            else
            {
                _multipleChartControl = _widgetController.GetControl(DataPoints.SVvalveSValue.ToString()) as MultipleChartControl;
                if(_multipleChartControl == null)
                {
                    _Log.Error("SmallStepTestOperation :: Execute : MultipleChartControl is Null");
                    return true;
                }

                // Clearing the chart and setting all 50 result items to "0.0" before the run means
                // a stopped run shows zeros after its last stored row.
                _multipleChartControl.ClearDataSeries();
                UpdateDefaultValues(0);

                _buttonControl = _widgetController.GetControl(DataPoints.Start_Small_Step_Test.ToString()) as ButtonControl;
                if(_buttonControl == null)
                {
                    _Log.Error("SmallStepTestOperation :: Execute : ButtonControl is Null");
                    return true;
                }

                // Enters the running state: Stop is enabled and the hold-time and start-position
                // inputs are disabled until StopTest or the completed path re-enables them.
                ControlEnableOrDisable(false);

                // Each list holds 25 setpoints around one base value, returning to the base
                // between excursions that alternate above and below it with growing offsets: 8.08
                // and 7.92, then 8.16 and 7.84, up to 9.6 and 6.4.
                _startPositionTwentyFive = new List<float>()
            {
                8.0F, 8.08F, 8.0F, 7.92F, 8.0F, 8.16F, 8.0F, 7.84F, 8.0F, 8.32F, 8.0F, 7.68F, 8.0F,
                8.64F, 8.0F, 7.36F, 8.0F, 9.28F, 8.0F, 6.72F, 8.0F, 9.6F, 8.0F, 6.4F, 8.0F
            };

                // Same shape as the first list, around 12.0; all three are rebuilt on every start,
                // so the RemoveAt calls in the worker never shorten a later run.
                _startPositionFifty = new List<float>()
            {
                12.0F, 12.08F, 12.0F, 11.92F, 12.0F, 12.16F, 12.0F, 11.84F, 12.0F, 12.32F, 12.0F, 11.68F, 12.0F,
                12.64F, 12.0F, 11.36F, 12.0F, 13.28F, 12.0F, 10.72F, 12.0F, 13.6F, 12.0F, 10.4F, 12.0F
            };

                // Same shape again, around 16.0.
                _startPositionSeventyFive = new List<float>()
            {
                16.0F, 16.08F, 16.0F, 15.92F, 16.0F, 16.16F, 16.0F, 15.84F, 16.0F, 16.32F, 16.0F, 15.68F, 16.0F,
                16.64F, 16.0F, 15.36F, 16.0F, 17.28F, 16.0F, 14.72F, 16.0F, 17.6F, 16.0F, 14.4F, 16.0F
            };

                EnumDataItem _dataPointsValue = _widgetController.GetItem(DataPoints.SST_StartPosition.ToString()) as EnumDataItem;
                if(_dataPointsValue.CurrentEnumDataValue.EnumItemDefinition == null)
                {
                    _Log.Error("SmallStepTestOperation :: Execute : DataPointsValue.CurrentEnumDataValue.EnumItemDefinition is Null");
                    return true;
                }

                // The enum item's Value becomes the list index; text that does not parse gives 0,
                // which selects the first list.
                int.TryParse(_dataPointsValue.CurrentEnumDataValue.EnumItemDefinition.Value?.ToString(), out _startPositionValue);
                // Returns at once; the steps, reads and final updates all run on the pool thread.
                ReadAndWriteOperation();
            }

            return true;
        }

        private void ReadAndWriteOperation()
        {
            // Queued so Execute returns without waiting for 25 steps of writes, sleeps and reads.
            ThreadPool.QueueUserWorkItem(delegate
            {
                if(_startPositionValue == 0)
                {
                    PlottingStartPositions(_startPositionTwentyFive);
                }
                else if(_startPositionValue == 1)
                {
                    PlottingStartPositions(_startPositionFifty);
                }
                else if(_startPositionValue == 2)
                {
                    PlottingStartPositions(_startPositionSeventyFive);
                }

            });
        }

        /// <summary>
        /// Drives one setpoint list: for each step it writes the head value, then takes
        /// floor(_holdTime)+1 readings 100 ms apart. Trace with a hold time of 2.5: ticks 0, 1 and
        /// 2 run, giving three reads per step, and the third read is the one stored as that step's
        /// row.
        /// </summary>
        private void PlottingStartPositions(List<float> loopCurrentValues)
        {
            // Both points go in one request so each plotted pair comes from the same response.
            DpiList<ReadSpecifier> _items = new DpiList<ReadSpecifier>() { new ReadSpecifier(DataPoints.SVvalveSValue.ToString()), new ReadSpecifier(DataPoints.PVvalveValue.ToString()) };
            // _count is fixed at entry (25 for a full list); the list shrinks only on accepted
            // writes, so the counter, not the list, bounds the number of steps.
            for(int _itrCount = 0, _count = loopCurrentValues.Count; _itrCount < _count; _itrCount++)
            {
                if(StopTestOperation())
                {
                    break;
                }

                // The head of the list is always the current step. The list is consumed with
                // RemoveAt(0) while the counter runs to the count fixed at loop entry; a write
                // the device refuses stops the test.
                bool _isSuccessfullyFixedValue = WriteValuesToDevice(loopCurrentValues.FirstOrDefault());
                if(_isSuccessfullyFixedValue)
                {
                    if(loopCurrentValues.Count > 0)
                    {
                        loopCurrentValues.RemoveAt(0);
                    }

                    // Completion is flagged as the last setpoint is accepted, before that step's
                    // hold readings are taken.
                    if((_isTestStop != true) && (_widgetController.IsActive == true) && (loopCurrentValues.Count == 0))
                    {
                        _isTestCompleted = true;
                    }

                    // Inclusive bound: a hold time of 5 gives ticks 0 to 5, six reads. This tick
                    // count, floor(_holdTime)+1, matches the count ReadValuesFromDevice waits for
                    // before storing a row.
                    for(int _waitHoldTime = 0; _waitHoldTime <= _holdTime; _waitHoldTime++)
                    {
                        if(StopTestOperation())
                        {
                            break;
                        }

                        // With a hold time of 5, step one reads at x = 0..5 and step two at x =
                        // 5..10, so each step's first point shares the x of the previous step's
                        // last point.
                        double _xAxis = _waitHoldTime + _readingCount;
                        Thread.Sleep(100);
                        ReadValuesFromDevice(_items, _xAxis);
                    }

                    // Advances by the raw hold time, fraction included, so with 2.5 the next step
                    // starts at x = 2.5 while its ticks stay whole numbers.
                    _readingCount = _readingCount + _holdTime;
                }
                else
                {
                    // A refused step ends the test as a stop does, with the rows taken so far.
                    StopTest();
                }

            }

            // Only a completed run updates here; on a stop, StopTest has already re-enabled the
            // inputs and filled the results. The hold-time item check matches the guard in
            // ControlEnableOrDisable.
            if(_isTestCompleted && (_widgetController.GetItem(DataPoints.SmallStep_Hold_Time.ToString()) != null))
            {
                ControlEnableOrDisable(true);
                UpdateValues();
            }
        }

        /// <summary>
        /// Switches between running (false) and idle (true): Stop always gets the opposite state of
        /// the hold-time and start-position inputs. Nothing changes when the hold-time item is
        /// absent.
        /// </summary>
        private void ControlEnableOrDisable(bool isEnabled)
        {
            if(_widgetController.GetItem(DataPoints.SmallStep_Hold_Time.ToString()) != null)
            {
                _widgetController.GetControl(DataPoints.Stop_Small_Step_Test.ToString()).Enabled = !isEnabled;
                _buttonControl.SetButtonControlDisable(isEnabled);
                _widgetController.GetItem(DataPoints.SmallStep_Hold_Time.ToString()).Enabled = isEnabled;
                _widgetController.GetItem(DataPoints.SST_StartPosition.ToString()).Enabled = isEnabled;
            }
        }

        /// <summary>
        /// Ends the test in a fixed order: the flag first, so every loop that checks
        /// StopTestOperation exits; then loop current is written back to 0.0 with its result
        /// ignored; then inputs are re-enabled and the rows taken so far are shown.
        /// </summary>
        private void StopTest()
        {
            _isTestStop = true;
            WriteValuesToDevice(0.0f);
            ControlEnableOrDisable(true);
            UpdateValues();
            // Clearing the request last keeps a later start from being treated as already stopped.
            _widgetDefinition.StopButtonClick = false;
        }

        /// <summary>
        /// Returns true to end the caller's loop. A recorded stop or an inactive widget ends it
        /// without StopTest, so leaving the widget writes no 0.0; only a raised StopButtonClick
        /// runs StopTest, and only once, because StopTest sets _isTestStop.
        /// </summary>
        private bool StopTestOperation()
        {
            if(_isTestStop == true || !_widgetController.IsActive)
            {
                return true;

            }

            if(_widgetDefinition.StopButtonClick)
            {
                StopTest();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes the formatted value into all 50 result items. Trace for value 0, as Execute calls
        /// it: the loop runs 50 times, each time setting the head item to "0.0" and removing it, so
        /// every item is set once in list order.
        /// </summary>
        private void UpdateDefaultValues(int value)
        {
            // Label and value items alternate here, 25 pairs in the same order that UpdateValues
            // pairs them.
            List<IDataItem> _items = new List<IDataItem>()
        {
        _widgetController.GetItem(DataPoints.SST_InitialParameter.ToString()),
        _widgetController.GetItem(DataPoints.SST_InitialParameterValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterOne.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterOneValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTwo.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTwoValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterThree.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterThreeValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterFour.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterFourValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterFive.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterFiveValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterSix.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterSixValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterSeven.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterSevenValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterEight.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterEightValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterNine.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterNineValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTen.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTenValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterEleven.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterElevenValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTwelve.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTwelveValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterThirteen.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterThirteenValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterFourteen.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterFourteenValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterFifteen.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterFifteenValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterSixteen.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterSixteenValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterSeventeen.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterSeventeenValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterEighteen.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterEighteenValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterNineteen.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterNineteenValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTwenty.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTwentyValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTwentyOne.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTwentyOneValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTwentyTwo.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTwentyTwoValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTwentyThree.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTwentyThreeValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FinishParameter.ToString()),
        _widgetController.GetItem(DataPoints.SST_FinishParamaterValue.ToString()),
        };

            for(int _itrCount = value, _count = _items.Count; _itrCount < _count; _itrCount++)
            {
                // Rounded to one decimal and formatted with one fractional digit, so 0 becomes
                // "0.0".
                _items.FirstOrDefault().SetValue(String.Format("{0:0.0}", Math.Round((double)value, 1)));
                _items.RemoveAt(value);
            }
        }

        /// <summary>
        /// Copies stored rows into the result items: row n's SVvalveSValue reading goes to the nth
        /// label item and its PVvalveValue reading to the nth value item, each shown to one
        /// decimal. A full run stores 25 rows for the 25 pairs; a stopped run fills fewer and the
        /// rest keep "0.0".
        /// </summary>
        private void UpdateValues()
        {
            List<IDataItem> _labels = new List<IDataItem>()
        {
        _widgetController.GetItem(DataPoints.SST_InitialParameter.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterOne.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTwo.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterThree.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterFour.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterFive.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterSix.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterSeven.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterEight.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterNine.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTen.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterEleven.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTwelve.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterThirteen.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterFourteen.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterFifteen.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterSixteen.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterSeventeen.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterEighteen.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterNineteen.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTwenty.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTwentyOne.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTwentyTwo.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTwentyThree.ToString()),
        _widgetController.GetItem(DataPoints.SST_FinishParameter.ToString())
        };

            List<IDataItem> _values = new List<IDataItem>()
        {
        _widgetController.GetItem(DataPoints.SST_InitialParameterValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterOneValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTwoValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterThreeValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterFourValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterFiveValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterSixValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterSevenValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterEightValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterNineValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTenValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterElevenValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTwelveValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterThirteenValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterFourteenValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterFifteenValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterSixteenValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterSeventeenValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterEighteenValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterNineteenValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTwentyValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTwentyOneValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTwentyTwoValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FlowingParameterTwentyThreeValue.ToString()),
        _widgetController.GetItem(DataPoints.SST_FinishParamaterValue.ToString())
        };

            // The rows are consumed, so a second call straight after finds none and changes
            // nothing.
            for(int _itrCount = 0, _count = _svValueItems.Count; _itrCount < _count; _itrCount++)
            {
                // Math.Round rounds half to even by default, so a reading of 12.25 becomes 12.2
                // and is shown as "12.2".
                _labels.FirstOrDefault().SetValue(String.Format("{0:0.0}", Math.Round(_svValueItems.FirstOrDefault(), 1)));
                _values.FirstOrDefault().SetValue(String.Format("{0:0.0}", Math.Round(_pvValueItems.FirstOrDefault(), 1)));
                _svValueItems.RemoveAt(0);
                _pvValueItems.RemoveAt(0);
                _labels.RemoveAt(0);
                _values.RemoveAt(0);
            }
        }

        /// <summary>
        /// Reads both points once, plots them at xAxisValues, and on every floor(_holdTime)+1-th
        /// callback keeps the pair as a row. With a hold time of 5, the sixth read of a step, its
        /// last tick, is stored.
        /// </summary>
        private void ReadValuesFromDevice(DpiList<ReadSpecifier> itemsToRead, double xAxisValues)
        {
            IAsyncResult _asyncResult = _widgetController.ReadAsync(new OperationContext() { OperationMode = OperationMode.Run }, itemsToRead, delegate (DpiList<ReadResult> readResponse)
            {
                // Counted before the null check, so a null response still uses up one tick of the
                // step's count and that step may store no row.
                _storedValues = _storedValues + 1;
                if(readResponse == null)
                {
                    _Log.Error("SmallStepTestOperation :: ReadFromDevice : ReadResponse is Null");
                    return;
                }

                // Value text that does not parse leaves 0, which is then plotted and may be stored
                // as the step's row.
                double.TryParse(readResponse.Find(delegate (ReadResult R)
                {
                    return R.Name.Equals(DataPoints.SVvalveSValue.ToString());
                }).Value.Value.ToString(), out double _svValueVeriable);
                double.TryParse(readResponse.Find(delegate (ReadResult R)
                {
                    return R.Name.Equals(DataPoints.PVvalveValue.ToString());
                }).Value.Value.ToString(), out double _pvValueVeriable);

                // Arguments go PV first, then SV, then the x value.
                _multipleChartControl.GetDataToPlotGraph(_pvValueVeriable, _svValueVeriable, xAxisValues);

                // Both sides are whole numbers, so the equality holds exactly on the last tick of
                // a step.
                if(_storedValues == Math.Floor(_holdTime) + 1)
                {
                    _svValueItems.Add(_svValueVeriable);
                    _pvValueItems.Add(_pvValueVeriable);
                    _storedValues = 0;
                }
            });

            // Waits on the returned handle before the caller's next tick; with no handle the
            // method returns without waiting.
            if(_asyncResult != null)
            {
                _asyncResult.AsyncWaitHandle.WaitOne();
            }
        }

        /// <summary>
        /// Writes one float to the loopCurrent point and reports whether its write result came back
        /// without a bad status.
        /// </summary>
        private bool WriteValuesToDevice(float fixedValue)
        {
            // Stays false unless the callback sets it, so a null response or a missing loopCurrent
            // result counts as refused.
            bool _isWriteSuccess = false;
            DpiList<WriteSpecifier> _items = new DpiList<WriteSpecifier>() { new WriteSpecifier(DataPoints.loopCurrent.ToString(), new FloatValue(fixedValue)) };
            IAsyncResult _asyncResult = _widgetController.WriteAsync(new OperationContext() { OperationMode = OperationMode.Run }, _items, delegate (DpiList<WriteResult> writeResponse)
            {
                if(writeResponse == null)
                {
                    _Log.Error("SmallStepTestOperation :: WriteToDevice : WriteResponse is Null");
                    return;
                }

                WriteResult _writeResultItem = writeResponse.Find(delegate (WriteResult x)
                {
                    return x.Name.Equals(DataPoints.loopCurrent.ToString());
                });
                // Success needs both a result named loopCurrent and a status that IsStatusBad does
                // not flag.
                _isWriteSuccess = (_writeResultItem != null) && !_writeResultItem.IsStatusBad();
            });

            if(_asyncResult != null)
            {
                // The flag is read only after this wait; when no handle is returned there is no
                // wait and the flag is returned as it stands at that moment.
                _asyncResult.AsyncWaitHandle.WaitOne();
            }

            // The result is true only when the device accepted the loop current.
            return _isWriteSuccess;
        }
    }
}
