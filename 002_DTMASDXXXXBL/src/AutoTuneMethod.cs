/*
 * Runs an auto-tune sequence on a device as one wizard page. OnNext checks the valve, actuator and
 * calibration choice and writes them. It then starts a polling loop: ReadPrivitecTuneStatus reads
 * privitec_tune_status, and OnReadTuneStatus shows a percentage and asks for the next read.
 * System.Timers one-shot timers carry control onward, with a 1-second gap between polls and
 * 3-second pauses before OnAutoTuneCompleted or OnAutoTuneStopCompleted add the next page and
 * invoke the callback stored by OnNext. OnCancel sets a flag that every pending continuation
 * checks, so once a stop is under way the old polling chain exits quietly and the stop path moves
 * the wizard on.
 */
using System;
using System.Globalization;
using System.Timers;
using System.Windows;

using uDPI;
using uDPI.UI;
using uDPI.Common;
using uDPI.Delegates;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.Log;

using DeviceASDXXXX.Controls;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// Wizard page that writes the valve, actuator and calibration type, then polls
    /// privitec_tune_status until it reports 10. Cancel writes a stop code and ends on the complete
    /// page after a 3-second pause.
    /// </summary>
    class AutoTuneMethod : MethodPage
    {
        /// <summary>
        /// Delays the next poll by one second. It is created after each good read whose status is
        /// not 0 and is torn down when it fires.
        /// </summary>
        private Timer _TimerStatus;
        /// <summary>
        /// Gives the 3-second pause after status 10, before OnAutoTuneCompleted runs.
        /// </summary>
        private Timer _TimerAutoTuneCompleted;
        /// <summary>
        /// Gives the 3-second pause after the stop write succeeds, before OnAutoTuneStopCompleted
        /// runs.
        /// </summary>
        private Timer _TimerAutoTuneStopCompleted;
        /// <summary>
        /// Holds the last parsed tune status. ReadPrivitecTuneStatus writes it and the timer
        /// handlers read it later, so it carries the value across the asynchronous hop.
        /// </summary>
        private byte _PrivitecTuneStatus;
        /// <summary>
        /// Keeps the OnNext callback, because success is reported later from timer handlers rather
        /// than from OnNext itself. Both the normal completion and the stop completion invoke it,
        /// not the callback passed to OnCancel.
        /// </summary>
        private LoadNextCallback _CallBack;
        /// <summary>
        /// OnCancel sets this and OnNext clears it. Every asynchronous continuation checks it and
        /// returns without touching the wizard when it is set.
        /// </summary>
        private bool _IsAutoTuneCancelled;
        /// <summary>
        /// Makes the first status update change the button states; nothing in this class clears it
        /// again.
        /// </summary>
        private bool _IsStatusDisplayed;
        /// <summary>
        /// Stays true from Enter until OnNext accepts a selection. While it is true, OnCancel goes
        /// straight to the cancelled page, because nothing has been written to the device yet.
        /// </summary>
        private bool _IsAutoTuneCancelledInitial;
        public AutoTuneMethod(ILogger logger) : base(logger) { }

        public override void Enter()
        {
            // Marks the tune as not started, so a cancel from now on skips the stop write.
            _IsAutoTuneCancelledInitial = true;
            base.Enter();

            if (Controller != null)
            {
                // Seeds the local selection item from the stored CalType. TryGetAutoCalSelection
                // later reads the item back and stores the validated value into CalType again.
                Controller.SetValue("privitec_autocal_mode_local", AutoCalSelection.CalType.ToString());
            }

            AutoCalSelection.EnablePage(Wizard);
        }

        /// <summary>
        /// Unlike Enter, this leaves the cancel flags and the local item as they are and only
        /// re-enables the page.
        /// </summary>
        public override void ReEnter()
        {
            base.ReEnter();
            AutoCalSelection.EnablePage(Wizard);
        }

        /// <summary>
        /// Starts the tune in order: guard checks, selection check, then a single write of three
        /// bytes, and only a good write starts polling. The callback is invoked here only on
        /// failure paths; success is handed on later through _CallBack.
        /// </summary>
        public override void OnNext(LoadNextCallback callback)
        {
            // With no controller or wizard, this returns after logging and the callback is never
            // invoked.
            if (Controller == null || Wizard == null)
            {
                _Log.Error("AutoTuneMethod :: OnNext : Controller is Null", LogType.File);
                return;
            }

            byte valveType;
            byte actuatorType;
            byte calType;
            // An invalid choice shows a message box and re-enables the page. The flags are left
            // untouched, so a cancel still counts as early and needs no stop write.
            if (!TryGetAutoCalSelection(out valveType, out actuatorType, out calType))
            {
                // Falls back to a fixed English text when there is no resource provider or the
                // resource string is empty.
                string invalidSelection = Controller.ResourceProvider == null
                    ? null
                    : Controller.ResourceProvider.GetString("AutoCal_selection_invalid");
                MessageBox.Show(
                    string.IsNullOrEmpty(invalidSelection) ? "Make a selection, then click Next." : invalidSelection);
                AutoCalSelection.EnablePage(Wizard);
                return;
            }

            // These are set only after validation passes. From here a cancel goes through the stop
            // write, and the timer handlers have a callback to call.
            _IsAutoTuneCancelled = false;
            _IsAutoTuneCancelledInitial = false;
            _CallBack = callback;
            // Locks the calibration choice while the tune runs.
            SetSelectionEnabled(false);
            Wizard.SetActionButtonState(MethodPageButtonState.LAST);
            Wizard.SetActionButtonState(MethodPageButtonState.CANCEL);

            // Each early return below happens before any write. The buttons have already been
            // changed, and the callback is not invoked.
            IControl _TuneControl = Controller.GetControl("Click_Next_to_perform_the_auto_tuning");
            if (_TuneControl == null)
            {
                _Log.Error("AutoTuneMethod :: OnNext : textBoxControl is Null.", LogType.File);
                return;
            }

            StaticTextBlock sTextBox = _TuneControl as StaticTextBlock;
            if ((sTextBox == null) || (Controller?.ResourceProvider == null))
            {
                _Log.Error("AutoTuneMethod :: OnNext : StaticTextBlock or ResourceProvider is Null.", LogType.File);
                return;
            }

            string labelString = Controller.ResourceProvider.GetString("please_wait_label");
            if (string.IsNullOrEmpty(labelString))
            {
                _Log.Error("AutoTuneMethod :: OnNext : labelString is Null.", LogType.File);
                return;
            }

            sTextBox.SetLabelText(labelString);
            _Log.Info(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "AutoTuneMethod :: OnNext : Auto calibration start, valve type {0}, actuator type {1}, CAL {2}",
                    valveType,
                    actuatorType,
                    calType),
                LogType.File);

            // The three values go out in one write. A valve type of 0 is always paired with
            // actuator 0, as TryGetAutoCalSelection forces.
            DpiList<WriteSpecifier> writeCollection = new DpiList<WriteSpecifier>();
            writeCollection.Add(new WriteSpecifier("privitec_autocal_vtype", new ByteValue(valveType)));
            writeCollection.Add(new WriteSpecifier("privitec_autocal_atype", new ByteValue(actuatorType)));
            writeCollection.Add(new WriteSpecifier("privitec_autocal_ctype", new ByteValue(calType)));

            Controller.WriteAsync(new OperationContext() { OperationMode = OperationMode.Normal }, writeCollection, delegate (DpiList<WriteResult> writeResponse)
            {
                // A null response ends on the cancelled page unless Cancel has already taken over.
                if (writeResponse == null)
                {
                    _Log.Error("AutoTuneMethod :: OnNext : writeResponse is Null.", LogType.File);
                    if (_IsAutoTuneCancelled)
                    {
                        return;
                    }
                    Wizard.AddMethodPage("MethodCancelledPage");
                    callback.Invoke();
                    return;
                }

                // Any single bad item fails the whole start, even if the cal type item itself
                // succeeded.
                WriteResult writeErrorWR = writeResponse.Find((WriteResult R) => R.IsStatusBad());

                if (writeErrorWR != null)
                {
                    if (_IsAutoTuneCancelled)
                    {
                        return;
                    }
                    Wizard.SetActionButtonState(MethodPageButtonState.CANCEL);
                    _Log.Error("AutoTuneMethod :: OnNext : Write Response is bad", LogType.File);
                    Wizard.LoadAbortOrErrorPageAfterWriteFail(writeResponse, string.Empty, string.Empty, "ErrorPage", callback);
                    return;
                }

                // Only the cal type entry is checked for presence; if it is missing, the write is
                // treated as bad.
                WriteResult ws = writeResponse.Find((WriteResult R) => R.Name.Equals("privitec_autocal_ctype"));
                if (ws == null)
                {
                    if (_IsAutoTuneCancelled)
                    {
                        return;
                    }
                    Wizard.SetActionButtonState(MethodPageButtonState.CANCEL);
                    _Log.Error("AutoTuneMethod :: OnNext : Write is status is null", LogType.File);
                    Wizard.LoadAbortOrErrorPageAfterWriteFail(writeResponse, string.Empty, string.Empty, "ErrorPage", callback);
                    return;
                }

                // The first read of privitec_tune_status starts the loop. From here control moves
                // back and forth between ReadPrivitecTuneStatus and OnReadTuneStatus.
                DpiList<ReadSpecifier> readCollection = new DpiList<ReadSpecifier>();
                readCollection.Add(new ReadSpecifier("privitec_tune_status"));
                // ReadPrivitecTuneStatus calls this delegate only when a read fails. A good read
                // schedules the next poll inside ReadPrivitecTuneStatus, so this delegate only
                // handles errors.
                ReadPrivitecTuneStatus(readCollection, delegate (DpiList<ReadResult> readResponse)
                {
                    if (readResponse == null)
                    {
                        if (_IsAutoTuneCancelled)
                        {
                            return;
                        }
                        _Log.Error("AutoTuneMethod :: OnNext : readResponse is Null.", LogType.File);
                        Wizard.AddMethodPage("MethodCancelledPage");
                        callback.Invoke();
                        return;
                    }

                    ReadResult readErrorRR = readResponse.Find((ReadResult R) => R.IsStatusBad());

                    if (readErrorRR != null)
                    {
                        if (_IsAutoTuneCancelled)
                        {
                            return;
                        }
                        Wizard.SetActionButtonState(MethodPageButtonState.CANCEL);
                        _Log.Error("AutoTuneMethod :: OnNext : Read Response is bad", LogType.File);
                        Wizard.LoadAbortOrErrorPageAfterReadFail(readResponse, string.Empty, string.Empty, "ErrorPage", callback);
                        return;
                    }

                    ReadResult rr = readResponse.Find((ReadResult R) => R.Name.Equals("privitec_tune_status"));
                    // A missing item or a null value goes to the error page the same way as a bad
                    // status.
                    if (rr == null || rr.GetValue() == null)
                    {
                        if (_IsAutoTuneCancelled)
                        {
                            return;
                        }
                        Wizard.SetActionButtonState(MethodPageButtonState.CANCEL);
                        _Log.Error("AutoTuneMethod :: OnNext : Read Response status code is null", LogType.File);
                        Wizard.LoadAbortOrErrorPageAfterReadFail(readResponse, string.Empty, string.Empty, "ErrorPage", callback);
                        return;
                    }
                });
            });
        }

        /// <summary>
        /// Collects the values to write. Valve and actuator come straight from AutoCalSelection
        /// with no range check; only the cal type is validated. Example: valve 0 with actuator 3
        /// gives actuator 0. A selected cal type of 3, or an item that can't be read as a byte,
        /// returns false with calType left at 0.
        /// </summary>
        private bool TryGetAutoCalSelection(out byte valveType, out byte actuatorType, out byte calType)
        {
            valveType = AutoCalSelection.ValveType;
            actuatorType = valveType == 0 ? (byte)0 : AutoCalSelection.ActuatorType;
            calType = 0;

            byte selectedCalType;
            if (!AutoCalSelection.TryGetItemByte(Controller, "privitec_autocal_mode_local", out selectedCalType)
                || (selectedCalType != 1 && selectedCalType != 2))
            {
                return false;
            }

            // Stores the accepted value back, so the next Enter seeds the local item with it.
            AutoCalSelection.CalType = selectedCalType;
            calType = selectedCalType;
            return true;
        }

        /// <summary>
        /// Toggles only the cal-type control; a missing controller or control is skipped without
        /// logging.
        /// </summary>
        private void SetSelectionEnabled(bool isEnabled)
        {
            IControl typeControl = Controller == null ? null : Controller.GetControl("privitec_autocal_mode_local");
            if (typeControl != null)
            {
                typeControl.Enabled = isEnabled;
            }
        }

        /// <summary>
        /// Reads the status once and picks the next step itself. A null response, a bad status or a
        /// missing item or value goes to readResult. A parse failure bypasses readResult and ends
        /// on the cancelled page through _CallBack. A good value is stored in _PrivitecTuneStatus
        /// and OnReadTuneStatus is scheduled.
        /// </summary>
        private void ReadPrivitecTuneStatus(DpiList<ReadSpecifier> itemCollection, DeviceReadCallback readResult)
        {
            // With no controller or no items, no read is made and readResult is not called, so the
            // loop stops here without a page change.
            if (Controller == null || itemCollection == null)
            {
                _Log.Error("AutoTuneMethod :: ReadPrivitecTuneStatus : Controller or itemcollection is Null", LogType.File);
                return;
            }

            Controller.ReadAsync(new OperationContext() { OperationMode = OperationMode.Normal }, itemCollection, delegate (DpiList<ReadResult> readResponse)
            {
                if (readResponse == null)
                {
                    _Log.Error("AutoTuneMethod :: ReadPrivitecTuneStatus : readResponse is Null.", LogType.File);
                    readResult.Invoke(readResponse);
                    return;
                }
                
                ReadResult readErrorRR = readResponse.Find((ReadResult R) => R.IsStatusBad());

                if (readErrorRR != null)
                {
                    _Log.Error("AutoTuneMethod :: ReadPrivitecTuneStatus :Read Response status code is null Or Response is bad", LogType.File);
                    readResult.Invoke(readResponse);
                    return;
                }

                ReadResult rr = readResponse.Find((ReadResult R) => R.Name.Equals("privitec_tune_status"));
                if (rr == null || rr.GetValue() == null)
                {
                    _Log.Error("AutoTuneMethod :: ReadPrivitecTuneStatus :Read Response status code is null Or Response is bad", LogType.File);
                    readResult.Invoke(readResponse);
                    return;
                }

                // The value is parsed from its string form, so it must read as a whole number from
                // 0 to 255. Anything else ends on the cancelled page.
                if (!byte.TryParse(rr.GetValue().ToString(), out _PrivitecTuneStatus))
                {
                    _Log.Error("AutoTuneMethod :: ReadPrivitecTuneStatus : Failed to TryParse the object ReadPrivitecTuneStatus", LogType.File);
                    Wizard.AddMethodPage("MethodCancelledPage");
                    _CallBack.Invoke();
                    return;
                }

                // Status 0 skips the timer and calls OnReadTuneStatus at once, so the next read
                // follows with no one-second gap. Every other value, 10 included, waits one second
                // first.
                if (_PrivitecTuneStatus == 0)
                {
                    OnReadTuneStatus(null, null);
                    return;
                }
                // System.Timers.Timer raises Elapsed on a thread-pool thread and repeats by
                // default. OnReadTuneStatus stops and disposes it on its first tick, which makes
                // it one-shot.
                _TimerStatus = new Timer(1000);
                _TimerStatus.Elapsed += new ElapsedEventHandler(OnReadTuneStatus);
                _TimerStatus.Enabled = true;
            });
        }

        /// <summary>
        /// Handles one status value. It shows the matching percentage, then either starts the
        /// completion pause for 10 or issues the next read, which continues the loop through
        /// ReadPrivitecTuneStatus.
        /// </summary>
        void OnReadTuneStatus(object source, ElapsedEventArgs e)
        {
            // When called directly for status 0 there is no timer, so this block is skipped.
            if (_TimerStatus != null)
            {
                _TimerStatus.Stop();
                _TimerStatus.Elapsed -= OnReadTuneStatus;
                _TimerStatus.Dispose();
                _TimerStatus = null;
            }

            // Teardown comes before the cancel check, so a cancelled loop still releases its
            // timer.
            if (_IsAutoTuneCancelled)
            {
                return;
            }

            // Values 5 down to 0 map to rising percentages, and 10 maps to 100. Example: 3 shows
            // 25, 0 shows 90. A value outside the table, such as 7, keeps the default 0 and
            // polling goes on.
            int percentage = 0;
            switch (_PrivitecTuneStatus)
            {
                case 5:
                    percentage = 0;
                    break;
                case 4:
                    percentage = 12;
                    break;
                case 3:
                    percentage = 25;
                    break;
                case 2:
                    percentage = 50;
                    break;
                case 1:
                    percentage = 75;
                    break;
                case 0:
                    percentage = 90;
                    break;
                case 10:
                    percentage = 100;
                    break;
            }

            // Runs only for the first status shown by this page instance, because the flag is not
            // reset elsewhere in this class.
            if (!_IsStatusDisplayed)
            {
                Wizard.SetActionButtonState(MethodPageButtonState.PREVIOUS);
                Wizard.SetActionButtonState(MethodPageButtonState.LAST);
                _IsStatusDisplayed = true;
            }

            // An early return below also ends the loop, because the next read or the completion
            // timer starts only after the label is set.
            IControl _TuneControl = Controller.GetControl("Click_Next_to_perform_the_auto_tuning");
            if (_TuneControl == null)
            {
                _Log.Error("AutoTuneMethod :: OnReadTuneStatus : textBoxControl is Null.", LogType.File);
                return;
            }

            StaticTextBlock tuneLabel = _TuneControl as StaticTextBlock;
            if (tuneLabel == null || Controller?.ResourceProvider == null)
            {
                _Log.Error("AutoTuneMethod :: OnReadTuneStatus : StaticTextBlock or ResourceProvider is Null.", LogType.File);
                return;
            }

            // The percentage fills placeholder {0} of the resource text; for example, status 2
            // puts 50 there.
            string labelString = String.Format(Controller.ResourceProvider.GetString("Tune_Status_is_label"), percentage);
            if (string.IsNullOrEmpty(labelString))
            {
                _Log.Error("AutoTuneMethod :: OnReadTuneStatus : labelString is Null.", LogType.File);
                return;
            }

            tuneLabel.SetLabelText(labelString);

            // The final 100 label stays visible for 3 seconds before OnAutoTuneCompleted moves on.
            if (_PrivitecTuneStatus == 10)
            {
                _TimerAutoTuneCompleted = new Timer(3000);
                _TimerAutoTuneCompleted.Elapsed += new ElapsedEventHandler(OnAutoTuneCompleted);
                _TimerAutoTuneCompleted.Enabled = true;
            }
            else
            {
                // Each round builds a new read list. A good read comes back here through
                // ReadPrivitecTuneStatus, so the loop runs until status 10, a failure or a cancel.
                DpiList<ReadSpecifier> readCollection = new DpiList<ReadSpecifier>();
                readCollection.Add(new ReadSpecifier("privitec_tune_status"));
                // As in OnNext, this delegate sees only failed reads. A good read schedules the
                // next step inside ReadPrivitecTuneStatus.
                ReadPrivitecTuneStatus(readCollection, delegate (DpiList<ReadResult> readResponse)
                {
                    if (readResponse == null)
                    {
                        if (_IsAutoTuneCancelled)
                        {
                            return;
                        }
                        _Log.Error("AutoTuneMethod :: OnReadTuneStatus : readResponse is Null.", LogType.File);
                        Wizard.AddMethodPage("MethodCancelledPage");
                        _CallBack.Invoke();
                        return;
                    }

                    ReadResult readErrorRR = readResponse.Find((ReadResult R) => R.IsStatusBad());

                    if (readErrorRR != null)
                    {
                        if (_IsAutoTuneCancelled)
                        {
                            return;
                        }
                        Wizard.SetActionButtonState(MethodPageButtonState.CANCEL);
                        _Log.Error("AutoTuneMethod :: OnReadTuneStatus : Read Response status code is null Or Response is bad", LogType.File);
                        Wizard.LoadAbortOrErrorPageAfterReadFail(readResponse, string.Empty, string.Empty, "ErrorPage", _CallBack);
                        return;
                    }

                    ReadResult rr = readResponse.Find((ReadResult R) => R.Name.Equals("privitec_tune_status"));
                    if (rr == null || rr.GetValue() == null)
                    {
                        if (_IsAutoTuneCancelled)
                        {
                            return;
                        }
                        Wizard.SetActionButtonState(MethodPageButtonState.CANCEL);
                        _Log.Error("AutoTuneMethod :: OnReadTuneStatus : Read Response status code is null Or Response is bad", LogType.File);
                        Wizard.LoadAbortOrErrorPageAfterReadFail(readResponse, string.Empty, string.Empty, "ErrorPage", _CallBack);
                        return;
                    }
                });
            }
        }

        /// <summary>
        /// Ends a tune that reached status 10. It sets the CANCEL and NEXT button states, shows the
        /// completion text and moves to the complete page through the OnNext callback.
        /// </summary>
        void OnAutoTuneCompleted(object sender, ElapsedEventArgs e)
        {
            if (_TimerAutoTuneCompleted != null)
            {
                _TimerAutoTuneCompleted.Stop();
                _TimerAutoTuneCompleted.Elapsed -= OnAutoTuneCompleted;
                _TimerAutoTuneCompleted.Dispose();
                _TimerAutoTuneCompleted = null;
            }

            // A cancel that arrives during the 3-second pause wins, and the stop path finishes the
            // page instead.
            if (_IsAutoTuneCancelled)
            {
                return;
            }

            Wizard.SetActionButtonState(MethodPageButtonState.CANCEL);
            Wizard.SetActionButtonState(MethodPageButtonState.NEXT);

            IControl _TuneControl = Controller.GetControl("Click_Next_to_perform_the_auto_tuning");
            if (_TuneControl == null)
            {
                _Log.Error("AutoTuneStopMethod :: OnAutoTuneCompleted : Controller is Null", LogType.File);
                return;
            }

            StaticTextBlock sTextBox = _TuneControl as StaticTextBlock;
            if (sTextBox == null || Controller?.ResourceProvider == null)
            {
                _Log.Error("AutoTuneStopMethod :: OnAutoTuneCompleted : StaticTextBlock or ResourceProvider is Null", LogType.File);
                return;
            }

            // Only status 10 starts this timer, so {0} in the completion text always receives 10.
            string labelString = String.Format(Controller.ResourceProvider.GetString("Auto_Tune_was_completed_label"), _PrivitecTuneStatus);
            if (string.IsNullOrEmpty(labelString))
            {
                _Log.Error("AutoTuneStopMethod :: OnAutoTuneCompleted :labelString is Null", LogType.File);
                return;
            }

            sTextBox.SetLabelText(labelString);

            Wizard.AddMethodPage("MethodCompletePage");
            _CallBack.Invoke();
        }

        /// <summary>
        /// Handles two cases. Before any write, it leaves at once for the cancelled page. After the
        /// tune has started, it writes the stop code and finishes through OnAutoTuneStopCompleted.
        /// The flag is set first, so pending tune continuations return.
        /// </summary>
        public override void OnCancel(LoadCancelCallback callback)
        {
            _IsAutoTuneCancelled = true;
            // This is the early case: nothing was sent to the device, so no stop write is needed.
            if (_IsAutoTuneCancelledInitial)
            {
                Wizard.AddMethodPage("MethodCancelledPage");
                callback.Invoke();
                return;
            }

            // Without a controller the stop can't be written, so the base class handles the cancel
            // with the given callback.
            if (Controller == null)
            {
                _Log.Error("AutoTuneStopMethod :: OnNext : Controller is Null", LogType.File);
                base.OnCancel(callback);
                return;
            }

            Wizard.SetActionButtonState(MethodPageButtonState.LAST);
            Wizard.SetActionButtonState(MethodPageButtonState.CANCEL);

            IControl _TuneControl = Controller.GetControl("Click_Next_to_perform_the_auto_tuning");
            if (_TuneControl == null)
            {
                _Log.Error("AutoTuneStopMethod :: OnNext : textBoxControl is Null", LogType.File);
                return;
            }

            StaticTextBlock sTextBox = _TuneControl as StaticTextBlock;
            if(sTextBox == null || Controller?.ResourceProvider == null)
            {
                _Log.Error("AutoTuneStopMethod :: OnNext : StaticTextBlock or ResourceProvider is Null", LogType.File);
                return;
            }

            // The wait text covers the time until the stop write answers and the 3-second pause
            // ends.
            string labelString = Controller.ResourceProvider.GetString("please_wait_label");
            if (string.IsNullOrEmpty(labelString))
            {
                _Log.Error("AutoTuneStopMethod :: OnNext : labelString is Null", LogType.File);
                return;
            }
            sTextBox.SetLabelText(labelString);

            DpiList<WriteSpecifier> itemCollection = new DpiList<WriteSpecifier>();
            // Writes 2 to privitec_tune_control_code as the stop command.
            itemCollection.Add(new WriteSpecifier("privitec_tune_control_code", new ByteValue((byte)2)));

            Controller.WriteAsync(new OperationContext() { OperationMode = OperationMode.Normal }, itemCollection, delegate (DpiList<WriteResult> writeResponse)
            {
                Wizard.SetActionButtonState(MethodPageButtonState.LAST);
                Wizard.SetActionButtonState(MethodPageButtonState.CANCEL);
                // A null response falls back to the base cancel, using the callback passed to
                // OnCancel.
                if (writeResponse == null)
                {
                    _Log.Error("AutoTuneStopMethod :: OnNext : writeResponse is Null.", LogType.File);
                    base.OnCancel(callback);
                    return;
                }

                WriteResult writeErrorWR = writeResponse.Find((WriteResult R) => R.IsStatusBad());

                // A bad write shows the diagnostic text of the first result, or a resource text if
                // it is empty, and then uses the base cancel. If the label, a result or the
                // resource provider is missing, it falls through to the check below instead.
                if (writeErrorWR != null)
                {
                    _Log.Error("AutoTuneStopMethod :: OnNext : Write Response is bad", LogType.File);
                    if (sTextBox != null && writeResponse.Count > 0)
                    {
                        if (Controller?.ResourceProvider != null)
                        {
                            string commandErrorText = writeResponse[0]?.DiagnosticInfo?.ErrorText?.Text;
                            if (!string.IsNullOrEmpty(commandErrorText))
                            {
                                sTextBox.SetLabelText(commandErrorText);
                            }
                            else
                            {
                                sTextBox.SetLabelText(Controller.ResourceProvider.GetString("Method_Cancelled_Due_to_Bad_response_label"));
                            }
                            base.OnCancel(callback);
                            return;
                        }
                    }
                }

                // When the stop item's entry is missing, the same diagnostic-or-fallback text is
                // shown before the base cancel.
                WriteResult ws = writeResponse.Find((WriteResult R) => R.Name.Equals("privitec_tune_control_code"));
                if (ws == null)
                {
                    _Log.Error("AutoTuneStopMethod :: OnNext : Write is status is null", LogType.File);
                    if (sTextBox != null && writeResponse.Count > 0)
                    {
                        if (Controller?.ResourceProvider != null)
                        {
                            string commandErrorText = writeResponse[0]?.DiagnosticInfo?.ErrorText?.Text;
                            if (!string.IsNullOrEmpty(commandErrorText))
                            {
                                sTextBox.SetLabelText(commandErrorText);
                            }
                            else
                            {
                                sTextBox.SetLabelText(Controller.ResourceProvider.GetString("Method_Cancelled_Due_to_Bad_response_label"));
                            }
                            base.OnCancel(callback);
                            return;
                        }
                    }
                }
                
                // A good stop write leads, 3 seconds later, to OnAutoTuneStopCompleted, which ends
                // on the complete page rather than the cancelled page.
                _TimerAutoTuneStopCompleted = new Timer(3000);
                _TimerAutoTuneStopCompleted.Elapsed += new ElapsedEventHandler(OnAutoTuneStopCompleted);
                _TimerAutoTuneStopCompleted.Enabled = true;
            });
        }

        /// <summary>
        /// Finishes a stop by setting the NEXT state and showing the stopped text when the control,
        /// provider and string are all available. It then adds the complete page and invokes
        /// _CallBack whether or not the label was set. _CallBack is set, because a stop only runs
        /// after OnNext stored it.
        /// </summary>
        void OnAutoTuneStopCompleted(object sender, ElapsedEventArgs e)
        {
            if (_TimerAutoTuneStopCompleted != null)
            {
                _TimerAutoTuneStopCompleted.Stop();
                _TimerAutoTuneStopCompleted.Elapsed -= OnAutoTuneStopCompleted;
                _TimerAutoTuneStopCompleted.Dispose();
                _TimerAutoTuneStopCompleted = null;
            }
            Wizard.SetActionButtonState(MethodPageButtonState.NEXT);

            IControl _TuneControl = Controller.GetControl("Click_Next_to_perform_the_auto_tuning");
            if (_TuneControl != null)
            {
                StaticTextBlock sTextBox = _TuneControl as StaticTextBlock;
                if (sTextBox != null)
                {
                    if (Controller?.ResourceProvider != null)
                    {
                        string labelString = Controller.ResourceProvider.GetString("Auto_tune_stoped_label");
                        if (!string.IsNullOrEmpty(labelString))
                        {
                            sTextBox.SetLabelText(labelString);
                        }
                    }
                }
            }

            Wizard.AddMethodPage("MethodCompletePage");
            _CallBack.Invoke();
        }

        /// <summary>
        /// For explicit disposal, stops, unhooks and disposes all three timers the same way their
        /// handlers do, and drops the stored callback. base.Dispose runs in both cases.
        /// </summary>
        protected override void Dispose(bool disposable)
        {
            if (disposable)
            {
                if (_TimerStatus != null)
                {
                    _TimerStatus.Stop();
                    _TimerStatus.Elapsed -= OnReadTuneStatus;
                    _TimerStatus.Dispose();
                    _TimerStatus = null;
                }

                if (_TimerAutoTuneCompleted != null)
                {
                    _TimerAutoTuneCompleted.Stop();
                    _TimerAutoTuneCompleted.Elapsed -= OnAutoTuneCompleted;
                    _TimerAutoTuneCompleted.Dispose();
                    _TimerAutoTuneCompleted = null;
                }

                if (_TimerAutoTuneStopCompleted != null)
                {
                    _TimerAutoTuneStopCompleted.Stop();
                    _TimerAutoTuneStopCompleted.Elapsed -= OnAutoTuneStopCompleted;
                    _TimerAutoTuneStopCompleted.Dispose();
                    _TimerAutoTuneStopCompleted = null;
                }
                _CallBack = null;
            }
            base.Dispose(disposable);
        }
    }
}
