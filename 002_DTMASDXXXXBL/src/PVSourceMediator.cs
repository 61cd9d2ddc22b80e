/*
 * Drives a stepping loop-current signal between 4 and 20 while the widget is active and the PV
 * graph flag is set. Initialize reads the diagnostic mode, duration, step and direction into
 * fields. Each later device read goes through OnPostReadAction into UpdateChangedValue, which
 * refreshes those fields and, once the graph is running, starts OnExecuteRefreshMethod. That
 * method writes the next loopCurrent and, in the write callback, arms a one-shot timer whose
 * OnGraphRefresh handler discards the timer and calls the method again, forming a chain.
 * _TimerLock guards _TimerRefresh between timer threads and write callbacks; deactivation writes a
 * loop current of zero.
 */
using System;
using System.Linq;
using System.Timers;
using uDPI;
using uDPI.Common;
using uDPI.Core;
using uDPI.Data;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.Delegates;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Mediators;
using DeviceASDXXXX.Controls;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// ViewModel - PVSourceMediator Class, inherits from WidgetMediatorBase.
    /// </summary>
    public class PVSourceMediator : WidgetMediatorBase
    {
        /// <summary>
        /// True between OnWidgetActivate and OnWidgetDeactivate; post-read handling and stepping do
        /// nothing outside that window.
        /// </summary>
        bool _IsWidgetActivated;
        /// <summary>
        /// Step period in seconds: it sets the timer interval (times 1000) and, outside modes 2 to
        /// 4, the step count (times 10).
        /// </summary>
        int _DiagDurationValue;
        byte _DiagModeSelect;
        /// <summary>
        /// Running position in the stepping sequence. It advances by the step count on each step
        /// and is reset to 0 when the hold flag returns to 0 or the step value changes.
        /// </summary>
        int _DiagLoopCount;
        /// <summary>
        /// Nonzero while stepping is held; OnExecuteRefreshMethod neither writes nor arms a timer
        /// while it is set.
        /// </summary>
        int _DiagHoldFlag;
        /// <summary>
        /// 1 means the current rises by the step value, 0 that it falls; it is forced to 0 at or
        /// above 20 and to 1 at or below 4.
        /// </summary>
        int _DiagUpFlag;
        /// <summary>
        /// Last loop current written by the stepping logic, or the diag_current_value adopted when
        /// the step value changes.
        /// </summary>
        float _DiagCurrentValue;
        float _DiagStepValue;
        float _PVvalveValue;
        float _SVvalveSValue;
        float _LoopCurrent;
        /// <summary>
        /// One-shot timer for the next step; null means no step is pending, and at most one
        /// instance is held at a time.
        /// </summary>
        Timer _TimerRefresh;
        /// <summary>
        /// Set once OnExecuteRefreshMethod has run since activation, so post-read handling starts
        /// the chain only once.
        /// </summary>
        bool _HasGraphRefreshStarted;
        private readonly object _TimerLock = new object();

        /// <summary>
        /// PVSourceMediator Constructor.
        /// </summary>
        /// <param name="name">Name of the Mediator.</param>
        /// <param name="deviceWidget">Object of the family IWidget Controller</param>
        /// <param name="logger">Logger property</param>
        public PVSourceMediator(string name, IWidgetController deviceWidget, ILogger logger)
                : base(name, deviceWidget, logger)
        {
            _IsWidgetActivated = false;
        }

        /// <summary>
        /// This method updates the values of Widget on activation
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            if (_WidgetController == null)
            {
                _Log.Error("PVSourceMediator :: OnExecuteRefreshMethod : Controller is Null");
                return;
            }

            // Only these four settings are read at start; diag_hold_flag and diag_current_value
            // keep their field values until a later read reports them.
            DpiList<ReadSpecifier> richReadItemCollection = new DpiList<ReadSpecifier>();
            richReadItemCollection.Add(new ReadSpecifier("diag_duration_value"));
            richReadItemCollection.Add(new ReadSpecifier("diag_mode_select"));
            richReadItemCollection.Add(new ReadSpecifier("diag_step_value"));
            richReadItemCollection.Add(new ReadSpecifier("diag_up_flag"));

            // The callback fills the fields directly; nothing here starts stepping, which waits
            // for OnPostReadAction.
            _WidgetController.ReadAsync(new OperationContext() { OperationMode = OperationMode.Blocking },
                    richReadItemCollection, delegate (DpiList<ReadResult> readResponse)
                    {
                        if (readResponse == null)
                        {
                            _Log.Error("PVSourceMediator :: OnExecuteRefreshMethod : readResponce is null");
                            return;
                        }

                        // A single bad status among the results discards all of them.
                        ReadResult readResponseStatus = readResponse.Find(delegate (ReadResult R) { return R.IsStatusBad(); });
                        if (readResponseStatus != null)
                        {
                            _Log.Error("PVSourceMediator :: OnExecuteRefreshMethod :Read Response is bad");
                            return;
                        }

                        ReadResult diagDurationValue = readResponse.Find(delegate (ReadResult R) { return R.Name.Equals("diag_duration_value"); });
                        ReadResult diagModeSelect = readResponse.Find(delegate (ReadResult R) { return R.Name.Equals("diag_mode_select"); });
                        ReadResult diagStepValue = readResponse.Find(delegate (ReadResult R) { return R.Name.Equals("diag_step_value"); });
                        ReadResult diagUpFlag = readResponse.Find(delegate (ReadResult R) { return R.Name.Equals("diag_up_flag"); });

                        if (diagDurationValue == null || diagDurationValue.GetValue() == null
                            || diagModeSelect == null || diagModeSelect.GetValue() == null
                            || diagStepValue == null || diagStepValue.GetValue() == null
                            || diagUpFlag == null || diagUpFlag.GetValue() == null)
                        {
                            _Log.Error("PVSourceMediator :: OnExecuteRefreshMethod :Read Response status code is null");
                            return;
                        }

                        // The parses short-circuit: the TryParse that fails sets its own field to
                        // 0, and the fields after it keep their earlier values. For example, a
                        // failed duration parse leaves _DiagDurationValue at 0 and the mode, step
                        // and direction unchanged.
                        if (!(int.TryParse(diagDurationValue.GetValue().ToString(), out _DiagDurationValue)
                            && byte.TryParse(diagModeSelect.GetValue().ToString(), out _DiagModeSelect)
                            && float.TryParse(diagStepValue.GetValue().ToString(), out _DiagStepValue)
                            && int.TryParse(diagUpFlag.GetValue().ToString(), out _DiagUpFlag)))
                        {
                            _Log.Error("PVSourceMediator :: OnExecuteRefreshMethod :Read Response is bad");
                            return;
                        }

                    });
        }

        /// <summary>
        /// Each completed read refreshes the cached settings. When the graph flag is set and the
        /// chain has not yet begun since activation, this also starts the chain.
        /// </summary>
        public override void OnPostReadAction(object source, ReadResultItemsEventArgs eventArgs)
        {
            base.OnPostReadAction(source, eventArgs);

            if (eventArgs == null || eventArgs.Response == null || eventArgs.Response.Count <= 0)
            {
                return;
            }

            if (_IsWidgetActivated)
            {
                //PV Source Scenario 
                UpdateChangedValue(eventArgs);

                // _HasGraphRefreshStarted stays true after the first start, so later reads restart
                // stepping only through UpdateChangedValue's change detection.
                if (PvGraphMethodHelper.IsPvGraphStarted && !_HasGraphRefreshStarted)
                {
                    OnExecuteRefreshMethod();
                }
            }
        }
        /// <summary>
        /// Clears the graph flag and the started marker, so a fresh activation begins a new chain
        /// once the graph flag is set again.
        /// </summary>
        public override void OnWidgetActivate()
        {
            _IsWidgetActivated = true;
            _HasGraphRefreshStarted = false;

            PvGraphMethodHelper.IsPvGraphStarted = false;
            base.OnWidgetActivate();
        }
        /// <summary>
        /// Flags are cleared first, so a timer that fires later returns from OnExecuteRefreshMethod
        /// without writing. Then the timer is unhooked and disposed, and finally loopCurrent is
        /// written as 0.
        /// </summary>
        public override void OnWidgetDeactivate()
        {

            _IsWidgetActivated = false;
            PvGraphMethodHelper.IsPvGraphStarted = false;
            _HasGraphRefreshStarted = false;

            if (_TimerRefresh != null)
            {
                _TimerRefresh.Stop();
                _TimerRefresh.Elapsed -= OnGraphRefresh;
                _TimerRefresh.Dispose();
                _TimerRefresh = null;
            }

            if (_WidgetController == null)
            {
                _Log.Error("PVSourceMediator :: OnWidgetDeactivate : Controller is Null");
                return;
            }


            DpiList<WriteSpecifier> richWriteItemCollection = new DpiList<WriteSpecifier>();
            richWriteItemCollection.Add(new WriteSpecifier("loopCurrent", new FloatValue(0)));

            // The callback only logs failures; the outcome of the write changes no state.
            WritePVLoopcurrent(richWriteItemCollection, delegate (DpiList<WriteResult> writeResponse)
            {
                if (writeResponse == null)
                {
                    _Log.Error("PVSourceMediator :: OnWidgetDeactivate : writeResponse is Null.");
                    return;
                }
                WriteResult writeResponseStatus = writeResponse.Find(delegate (WriteResult R) { return R.IsStatusBad(); });
                if (writeResponseStatus != null)
                {
                    _Log.Error("PVSourceMediator :: OnWidgetDeactivate : Write Response is bad");
                    return;
                }

                WriteResult loopCurrentLocal = writeResponse.Find(delegate (WriteResult R) { return R.Name.Equals("loopCurrent"); });
                if (loopCurrentLocal == null)
                {
                    _Log.Error("PVSourceMediator :: OnWidgetDeactivate : Write is status is null");
                    return;
                }

            });

        }

        /// <summary>
        /// Every loopCurrent write goes through here with high priority. If the controller or
        /// collection is null the callback is never invoked, so the caller's logging and timer
        /// arming are skipped too.
        /// </summary>
        private void WritePVLoopcurrent(DpiList<WriteSpecifier> itemCollection, DeviceWriteCallback writeResult)
        {
            if (_WidgetController == null || itemCollection == null)
            {
                _Log.Error("PVSourceMediator :: WritePVLoopcurrent : Controller or itemcollection is Null");
                return;
            }

            _WidgetController.WriteAsync(new OperationContext() { OperationMode = OperationMode.Blocking, Priority = Priorities.High }, itemCollection, delegate (DpiList<WriteResult> writeResponse)
            {
                writeResult(writeResponse);
            });
        }

        /// <summary>
        /// One step of the chain. _HasGraphRefreshStarted is set before the activation check, so
        /// even an early return counts as started.
        /// </summary>
        private void OnExecuteRefreshMethod()
        {
            _HasGraphRefreshStarted = true;

            if (!_IsWidgetActivated)
            {
                return;
            }
            if (_WidgetController == null)
            {
                _Log.Error("PVSourceMediator :: OnExecuteRefreshMethod : Controller is Null");
                return;
            }

            int DiagStepCount = 0;
            float newLoopCurrent = 0;

            // Modes 2, 3 and 4 use a fixed step count of 5; any other mode uses ten counts per
            // second of duration, so a duration of 3 gives 30.
            if ((_DiagModeSelect == 2) || (_DiagModeSelect == 3) || (_DiagModeSelect == 4))
            {
                DiagStepCount = 5;
            }
            else
            {
                DiagStepCount = _DiagDurationValue * 10;
            }
            // A zero step count would make the integer modulo below throw, so this returns
            // instead, and the chain stops until settings change.
            if (DiagStepCount == 0)
            {
                _Log.Error("PVSourceMediator :: OnExecuteRefreshMethod : DiagDurationValue is 0");
                return;
            }

            // Because _DiagLoopCount only advances by the step count, mod is nonzero only after
            // the step count changes. For example, with a loop count of 30, changing the duration
            // from 3 to 4 gives a step count of 40 and mod 30.
            float mod = _DiagLoopCount % DiagStepCount;

            if (mod == 0 && _DiagHoldFlag == 0)
            {
                // Update Loop Current value
                //The  Loop Current to be increased is calculated.
                newLoopCurrent = _DiagCurrentValue;
                // Direction flips at the limits: from 20 it turns down, from 4 it turns up, and
                // between them the last direction is kept. With current 18, step 3 and rising, the
                // result is 21, clamped to 20; the next step starts at 20, turns down and gives
                // 17.
                if (newLoopCurrent >= 20.0) _DiagUpFlag = 0;
                if (newLoopCurrent <= 4.0) _DiagUpFlag = 1;

                if (_DiagUpFlag == 1)
                {
                    // Current increasing
                    newLoopCurrent = _DiagCurrentValue + _DiagStepValue;
                    if (newLoopCurrent > 20) newLoopCurrent = 20;
                }
                else
                {
                    // Current decreasing
                    newLoopCurrent = _DiagCurrentValue - _DiagStepValue;
                    if (newLoopCurrent < 4) newLoopCurrent = 4;
                }

                // Advancing by the full step count keeps the loop count a multiple of it, so the
                // next call steps again.
                _DiagLoopCount += DiagStepCount;
                _DiagCurrentValue = newLoopCurrent;

                DpiList<WriteSpecifier> richWriteItemCollection = new DpiList<WriteSpecifier>();
                richWriteItemCollection.Add(new WriteSpecifier("loopCurrent", new FloatValue(newLoopCurrent)));

                WritePVLoopcurrent(richWriteItemCollection, delegate (DpiList<WriteResult> writeResponse)
                {
                    int timeInMillisec = _DiagDurationValue * 1000;
                    // The timer is armed before the response is checked, so the next step is
                    // scheduled even when the write fails or returns null. With a duration of zero
                    // or less no timer is armed, and the chain ends after this write.
                    lock (_TimerLock)
                    {
                        // A timer already armed by another step is kept, so only one stepping chain runs.
                        if (timeInMillisec > 0 && _TimerRefresh == null)
                        {
                            _TimerRefresh = new Timer(timeInMillisec);
                            _TimerRefresh.AutoReset = false;
                            _TimerRefresh.Elapsed += new ElapsedEventHandler(OnGraphRefresh);
                            _TimerRefresh.Enabled = true;
                        }
                    }

                    if (writeResponse == null)
                    {
                        _Log.Error("PVSourceMediator :: OnExecuteRefreshMethod : writeResponse is Null.");
                        return;
                    }

                    WriteResult writeResponseStatus = writeResponse.Find(delegate (WriteResult R) { return R.IsStatusBad(); });
                    if (writeResponseStatus != null)
                    {
                        _Log.Error("PVSourceMediator :: OnExecuteRefreshMethod : Write Response is bad");
                        return;
                    }

                    WriteResult loopCurrentLocal = writeResponse.Find(delegate (WriteResult R) { return R.Name.Equals("loopCurrent"); });
                    if (loopCurrentLocal == null)
                    {
                        _Log.Error("PVSourceMediator :: OnExecuteRefreshMethod : Write is status is null");
                        return;
                    }

                });

                return;
            }

            // Wait till one DiagStepValue period is over and then retry
            if (_DiagHoldFlag == 0)
            {
                // Rounds the loop count up to the next multiple of the step count, so the retried
                // call has mod 0 and steps at once: 30 plus 40 minus 30 gives 40. When the hold
                // flag is set neither branch runs and no timer is armed, so stepping waits for the
                // flag to clear.
                _DiagLoopCount += DiagStepCount - (int)Math.Ceiling(mod);
                // Retry
                OnExecuteRefreshMethod();
            }
        }


        /// <summary>
        /// Serves as both the timer callback and a forced restart. A non-null sender that is not
        /// the current timer belongs to a timer already replaced or torn down, so it is ignored. A
        /// null sender comes from UpdateChangedValue and always proceeds, discarding any pending
        /// timer so the step happens now rather than at its scheduled time.
        /// </summary>
        void OnGraphRefresh(object sender, ElapsedEventArgs e)
        {
            lock (_TimerLock)
            {
                if (sender != null && sender != _TimerRefresh)
                {
                    return;
                }
                if (_TimerRefresh != null)
                {
                    _TimerRefresh.AutoReset = false;
                    _TimerRefresh.Stop();
                    _TimerRefresh.Elapsed -= OnGraphRefresh;
                    _TimerRefresh.Dispose();
                    // Clearing the field lets the next write callback arm a fresh timer.
                    _TimerRefresh = null;
                }
            }



            // Runs outside the lock, so the lock is held only while the timer field changes.
            OnExecuteRefreshMethod();
        }
        /// <summary>
        /// This method handles the multiple changes when diag mode, duration, diag hold flag and step value is changed
        /// </summary>
        /// <param name="eventArgs"></param> 
        private void UpdateChangedValue(ReadResultItemsEventArgs eventArgs)
        {
            // Records whether any setting that affects the step sequence changed. The step is
            // forced once, after the whole response is processed, not once per item.
            bool shouldExecuteDiagMethod = false;
            foreach (ReadResult readCmd in eventArgs.Response)
            {
                if (readCmd.Value != null && readCmd.Name != null && readCmd.Value.Value != null)
                {
                    switch (readCmd.Name)
                    {
                        case "diag_duration_value":
                            int DiagDurationValue;
                            if (int.TryParse(readCmd.Value.Value.ToString(), out DiagDurationValue))
                            {
                                if (DiagDurationValue != _DiagDurationValue)
                                {
                                    shouldExecuteDiagMethod = true;
                                }
                                _DiagDurationValue = DiagDurationValue;

                            }
                            break;
                        case "diag_mode_select":
                            byte diagModeSelect;
                            if (byte.TryParse(readCmd.Value.Value.ToString(), out diagModeSelect))
                            {
                                if (diagModeSelect != _DiagModeSelect)
                                {
                                    shouldExecuteDiagMethod = true;
                                }
                                _DiagModeSelect = diagModeSelect;

                            }
                            break;
                        case "diag_hold_flag":
                            int diagHoldFlag;
                            if (int.TryParse(readCmd.Value.Value.ToString(), out diagHoldFlag))
                            {
                                // Only a change to 0, releasing the hold, requests a restart and
                                // resets the loop count. Setting the hold just records it, which
                                // stops further steps.
                                if (diagHoldFlag != _DiagHoldFlag && diagHoldFlag == 0)
                                {
                                    shouldExecuteDiagMethod = true;
                                    _DiagLoopCount = 0;
                                    //When Hold flag is Zero we need to refresh graph
                                }
                                _DiagHoldFlag = diagHoldFlag;

                            }
                            break;
                        case "diag_step_value":
                            float diagStepValue;
                            if (float.TryParse(readCmd.Value.Value.ToString(), out diagStepValue))
                            {
                                // A changed step value takes diag_current_value from the same
                                // response as the new starting current, clears the hold and resets
                                // the loop count. If that item is missing or unparsable, only the
                                // step value is updated and no restart is requested.
                                if (diagStepValue != _DiagStepValue)
                                {
                                    ReadResult diagCurrentValue = eventArgs.Response.Find(delegate (ReadResult lst) { return lst.Name == "diag_current_value"; });
                                    if (diagCurrentValue != null && diagCurrentValue.Value != null && diagCurrentValue.Value.Value != null)
                                    {
                                        float diagCurrValue;
                                        if (float.TryParse(diagCurrentValue.Value.Value.ToString(), out diagCurrValue))
                                        {
                                            // A restart is requested only if the adopted current
                                            // differs from the cached one.
                                            if (diagCurrValue != _DiagCurrentValue)
                                            {
                                                shouldExecuteDiagMethod = true;
                                            }
                                            _DiagCurrentValue = diagCurrValue;
                                            _DiagHoldFlag = 0;
                                            _DiagLoopCount = 0;
                                        }
                                    }
                                }
                                _DiagStepValue = diagStepValue;

                            }
                            break;
                        // These three values are cached without affecting the step sequence.
                        case "PVvalveValue":
                            float PVvalveValue;
                            if (float.TryParse(readCmd.Value.Value.ToString(), out PVvalveValue))
                            {

                                _PVvalveValue = PVvalveValue;
                            }
                            break;
                        case "SVvalveSValue":
                            float SVvalveSValue;
                            if (float.TryParse(readCmd.Value.Value.ToString(), out SVvalveSValue))
                            {

                                _SVvalveSValue = SVvalveSValue;
                            }
                            break;
                        case "loopCurrent":
                            float loopCurr;
                            if (float.TryParse(readCmd.Value.Value.ToString(), out loopCurr))
                            {
                                _LoopCurrent = loopCurr;
                            }
                            break;
                    }
                }
            }

            // Forces an immediate step through OnGraphRefresh with a null sender, which bypasses
            // the stale-timer check.
            if (shouldExecuteDiagMethod && PvGraphMethodHelper.IsPvGraphStarted)
            {
                OnGraphRefresh(null, null);
            }
        }

        /// <summary>
        /// A write that includes diag_mode_select or diag_duration_value first cancels any pending
        /// step, then blocks the calling thread for 2 seconds before passing on to the base
        /// handler. Other writes pass straight through.
        /// </summary>
        public override void OnPreWriteAction(object source, WriteItemsEventArgs eventArgs)
        {
            if (eventArgs == null || eventArgs.ItemsToWrite == null || eventArgs.ItemsToWrite.Count <= 0)
            {
                return;
            }

            //##Should stop the graph method execution (in the widget) and sleep for 2 seconds.
            //This logic will wait till the updating loop-current write operation is completed properly and then execute the diag-mode or duraion related write operation.

            WriteSpecifier diagMode = eventArgs.ItemsToWrite.Find(delegate (WriteSpecifier lst) { return lst.Name.Equals("diag_mode_select"); });
            WriteSpecifier diagDur = eventArgs.ItemsToWrite.Find(delegate (WriteSpecifier lst) { return lst.Name.Equals("diag_duration_value"); });

            if (diagMode != null || diagDur != null)
            {
                if (_TimerRefresh != null)
                {
                    _TimerRefresh.AutoReset = false;
                    _TimerRefresh.Stop();
                    _TimerRefresh.Elapsed -= OnGraphRefresh;
                    _TimerRefresh.Dispose();
                    _TimerRefresh = null;
                }
                System.Threading.Thread.Sleep(2000);
            }

            base.OnPreWriteAction(source, eventArgs);

        }

        /// <summary>
        /// When disposing, the pending timer is stopped and unhooked so it no longer calls back
        /// into this mediator.
        /// </summary>
        protected override void Dispose(bool disposable)
        {
            if (disposable && _TimerRefresh != null)
            {
                _TimerRefresh.Stop();
                _TimerRefresh.Elapsed -= OnGraphRefresh;
                _TimerRefresh.Dispose();
                _TimerRefresh = null;
            }

            base.Dispose(disposable);
        }
    }
}
