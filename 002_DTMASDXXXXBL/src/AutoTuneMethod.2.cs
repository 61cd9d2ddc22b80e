/*
 * Runs the device auto-tune as a wizard page over HART. Next writes control code 1 to
 * privitec_tune_control_code, then ReadPrivitecTuneStatus and OnReadTuneStatus take turns: each
 * read stores privitec_tune_status, the status is shown as a percentage, and the status is read
 * again. This continues until status 10 arms a three-second timer whose handler,
 * OnAutoTuneCompleted, adds the complete page and calls the stored Next callback. Cancel writes
 * code 2 and, after three seconds, OnAutoTuneStopCompleted finishes the same way; a Cancel before
 * Next goes straight to the cancelled page. Once _IsAutoTuneCancelled is set, the Next path's
 * timer handlers and its read and write failure branches return early. Each timer is created for
 * one step and is torn down in its own handler or in Dispose.
 */
using System;
using System.Timers;
using DeviceASDXXXX.Controls;
using uDPI.Common;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.Delegates;
using uDPI.Log;
using uDPI.UI;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// A Next run and a Cancel run share the fields below, and both end through the Next callback
    /// held in _CallBack when they succeed.
    /// </summary>
    internal class AutoTuneMethod : MethodPage
    {
        #region Private Variables

        /// <summary>
        /// Variable used to store timer status
        /// </summary>
        private Timer _TimerStatus;

        /// <summary>
        /// Variable used to store timer is autotune completed
        /// </summary>
        private Timer _TimerAutoTuneCompleted;

        /// <summary>
        /// Variable used to store timer is auto tunne stop completed
        /// </summary>
        private Timer _TimerAutoTuneStopCompleted;

        /// <summary>
        /// Variable used to store PrivitecTuneStatus
        /// </summary>
        private byte _PrivitecTuneStatus;

        /// <summary>
        /// Variable used to store loadnextcallback
        /// </summary>
        private LoadNextCallback _CallBack;

        /// <summary>
        /// Variable used to store if Auto Tune process cancelled
        /// </summary>
        private bool _IsAutoTuneCancelled;

        /// <summary>
        /// Variable used to store if AutoTune status written to UI.
        /// </summary>
        private bool _IsStatusDisplayed;

        /// <summary>
        /// Variable used to store if _IsAutoTuneCancelled invoken immediately after hitting the Auto-Tune.
        /// </summary>
        private bool _IsAutoTuneCancelledInitial;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger">reference of the logger</param>
        public AutoTuneMethod(ILogger logger)
            : base(logger)
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Method to handle behaviour when the page is entered.
        /// </summary>
        public override void Enter()
        {
            // Until OnNext clears this flag, OnCancel treats a cancel as coming before anything
            // was sent to the device and skips the stop write.
            _IsAutoTuneCancelledInitial = true;
            base.Enter();
        }

        /// <summary>
        /// Method to handle behaviour when Next button is invoked.
        /// </summary>
        /// <param name="callback">reference of the LoadNextCallback</param>
        public override void OnNext(LoadNextCallback callback)
        {
            // Both flags are reset so this run is not seen as cancelled, and so a later Cancel
            // goes through the device stop write instead of the immediate cancelled page.
            _IsAutoTuneCancelled = false;
            _IsAutoTuneCancelledInitial = false;
            // Stored before any check so the timer handlers, which have no access to this
            // parameter, can finish the wizard step; OnAutoTuneStopCompleted also finishes through
            // it.
            _CallBack = callback;
            // On a missing Controller or Wizard the method returns without calling callback, so
            // the page stays where it is.
            if (Controller == null || Wizard == null)
            {
                _Log.Error("AutoTuneMethod :: OnNext : Controller is Null", LogType.Out);
                return;
            }

            Wizard.SetActionButtonState(MethodPageButtonState.Busy);
            Wizard.SetActionButtonState(MethodPageButtonState.Back);
            // The control that holds the instruction text is reused as the status line for the
            // whole run: it shows the please-wait text now and the percentage later.
            IControl control = Controller.GetControl("Click_Next_to_perform_the_auto_tuning");
            if (control == null)
            {
                _Log.Error("AutoTuneMethod :: OnNext : textBoxControl is Null.", LogType.Out);
                return;
            }

            StaticTextBlock staticTextBox = control as StaticTextBlock;
            if (staticTextBox == null || Controller?.ResourceProvider == null)
            {
                _Log.Error("AutoTuneMethod :: OnNext : StaticTextBlock or ResourceProvider is Null.", LogType.Out);
                return;
            }
            string headerString = Controller.ResourceProvider.GetString("please_wait_label");
            if (string.IsNullOrEmpty(headerString))
            {
                _Log.Error("AutoTuneMethod :: OnNext : labelString is Null.", LogType.Out);
                return;
            }

            staticTextBox.SetLabelText(headerString);

            DpiList<WriteSpecifier> itemCollection = new DpiList<WriteSpecifier>();
            // Code 1 is the value written to begin the run; OnCancel writes 2 to the same
            // variable.
            itemCollection.Add(new WriteSpecifier("privitec_tune_control_code", new ByteValue(1)));
            Controller.WriteAsync(new OperationContext { OperationMode = OperationMode.Hart },
                itemCollection,
                delegate(DpiList<WriteResult> writeResponse)
                {
                    // A null response goes to the cancelled page, unlike the bad-status cases,
                    // which go to the error page. Each failure branch returns silently if Cancel
                    // was already pressed, so the cancel flow alone drives the wizard from then
                    // on.
                    if (writeResponse == null)
                    {
                        _Log.Error("AutoTuneMethod :: OnNext : writeResponse is Null.", LogType.Out);
                        if (_IsAutoTuneCancelled)
                            return;
                        Wizard.AddMethodPage("MethodCancelledPage");
                        callback();
                        return;
                    }
                    // Any item with a bad status fails the whole write, although only one item was
                    // sent.
                    WriteResult badResult = writeResponse.Find(delegate (WriteResult r) { return r.IsStatusBad(); });
                    if (badResult != null)
                    {
                        if (_IsAutoTuneCancelled)
                            return;
                        Wizard.SetActionButtonState(MethodPageButtonState.Back);
                        _Log.Error("AutoTuneMethod :: OnNext : Write Response is bad", LogType.Out);
                        Wizard.LoadAbortOrErrorPageAfterWriteFail(writeResponse, string.Empty, string.Empty, "ErrorPage", callback);
                        return;
                    }

                    // A response with no bad item that still lacks the written name is also
                    // treated as a write failure.
                    var writeResult = writeResponse.Find(delegate (WriteResult r) { return r.Name.Equals("privitec_tune_control_code"); });
                    if (writeResult == null)
                    {
                        if (_IsAutoTuneCancelled)
                            return;
                        Wizard.SetActionButtonState(MethodPageButtonState.Back);
                        _Log.Error("AutoTuneMethod :: OnNext : Write is status is null", LogType.Out);
                        Wizard.LoadAbortOrErrorPageAfterWriteFail(writeResponse, string.Empty, string.Empty, "ErrorPage", callback);
                        return;
                    }

                    DpiList<ReadSpecifier> readItemcollection = new DpiList<ReadSpecifier>();
                    readItemcollection.Add(new ReadSpecifier("privitec_tune_status"));
                    // The polling loop itself is started inside ReadPrivitecTuneStatus; this
                    // callback only sees the failure cases, because a good read never calls it.
                    ReadPrivitecTuneStatus(readItemcollection, delegate(DpiList<ReadResult> readResponse)
                    {
                        // These three checks repeat the ones in ReadPrivitecTuneStatus, which
                        // passes the response here only after one of them has already failed.
                        if (readResponse == null)
                        {
                            if (_IsAutoTuneCancelled)
                                return;
                            _Log.Error("AutoTuneMethod :: OnNext : readResponse is Null.", LogType.Out);
                            Wizard.AddMethodPage("MethodCancelledPage");
                            callback();
                            return;
                        }
                        var badReadResult = readResponse.Find(delegate (ReadResult r) { return r.IsStatusBad(); });
                        if (badReadResult != null)
                        {
                            if (_IsAutoTuneCancelled)
                                return;
                            Wizard.SetActionButtonState(MethodPageButtonState.Back);
                            _Log.Error("AutoTuneMethod :: OnNext : Read Response is bad", LogType.Out);
                            Wizard.LoadAbortOrErrorPageAfterReadFail(readResponse, string.Empty, string.Empty, "ErrorPage", callback);
                            return;
                        }

                        var readResult = readResponse.Find(delegate (ReadResult r) { return r.Name.Equals("privitec_tune_status"); });
                        if (readResult == null || readResult.GetValue() == null)
                        {
                            if (_IsAutoTuneCancelled)
                                return;
                            Wizard.SetActionButtonState(MethodPageButtonState.Back);
                            _Log.Error("AutoTuneMethod :: OnNext : Read Response status code is null", LogType.Out);
                            Wizard.LoadAbortOrErrorPageAfterReadFail(readResponse, string.Empty, string.Empty, "ErrorPage", callback);
                            return;
                        }
                    });
                });
        }

        /// <summary>
        /// Reads the tune status and keeps polling. Only failed reads go back to readResult; a good
        /// read stores the value in _PrivitecTuneStatus and either shows it at once (status 0) or
        /// arms a one-second timer that shows it and reads again.
        /// </summary>
        private void ReadPrivitecTuneStatus(DpiList<ReadSpecifier> itemCollection, DeviceReadCallback readResult)
        {
            // Returns without calling readResult, so a missing Controller ends polling with no
            // page change.
            if (Controller == null || itemCollection == null)
            {
                _Log.Error("AutoTuneMethod :: ReadPrivitecTuneStatus : Controller or itemcollection is Null", LogType.Out);
                return;
            }

            // The outcome of this read decides whether polling stops with a failure or goes on.
            Controller.ReadAsync(new OperationContext { OperationMode = OperationMode.Hart },
                itemCollection,
                delegate(DpiList<ReadResult> readResponse)
                {
                    // Each failure forwards the raw response to readResult, so the caller chooses
                    // between the cancelled page and the error page.
                    if (readResponse == null)
                    {
                        _Log.Error("AutoTuneMethod :: ReadPrivitecTuneStatus : readResponse is Null.", LogType.Out);
                        readResult(readResponse);
                        return;
                    }
                    var badReadResult = readResponse.Find(delegate(ReadResult r) { return r.IsStatusBad(); });
                    if (badReadResult != null)
                    {
                        _Log.Error("AutoTuneMethod :: ReadPrivitecTuneStatus :Read Response status code is null Or Response is bad", LogType.Out);
                        readResult(readResponse);
                        return;
                    }

                    var readResponseResult = readResponse.Find(delegate(ReadResult r) { return r.Name.Equals("privitec_tune_status"); });
                    if (readResponseResult == null || readResponseResult.GetValue() == null)
                    {
                        _Log.Error("AutoTuneMethod :: ReadPrivitecTuneStatus :Read Response status code is null Or Response is bad", LogType.Out);
                        readResult(readResponse);
                        return;
                    }

                    // The value is parsed from its string form, so 3 becomes byte 3, while
                    // non-numeric text or a number outside 0 to 255 fails. A failure sends the
                    // wizard to the cancelled page through the stored Next callback. On failure,
                    // TryParse leaves the field at 0.
                    if (!byte.TryParse(readResponseResult.GetValue().ToString(), out _PrivitecTuneStatus))
                    {
                        _Log.Error("AutoTuneMethod :: ReadPrivitecTuneStatus : Failed to TryParse the object ReadPrivitecTuneStatus", LogType.Out);
                        Wizard.AddMethodPage("MethodCancelledPage");
                        _CallBack();
                        return;
                    }
                    // Status 0 is shown at once with no timer. OnReadTuneStatus then reads again
                    // straight away, so while the device reports 0, reads follow each other with
                    // no one-second pause. The null arguments are never used by that handler.
                    if (_PrivitecTuneStatus == 0)
                    {
                        OnReadTuneStatus(null, null);
                        return;
                    }
                    // Any other status waits one second before it is shown. AutoReset is true by
                    // default, so OnReadTuneStatus stops and disposes this timer first to get a
                    // single tick.
                    _TimerStatus = new Timer(1000);
                    _TimerStatus.Elapsed += OnReadTuneStatus;
                    _TimerStatus.Enabled = true;
                });
        }

        /// <summary>
        /// OnReadTuneStatus to update control enable or disable based on Privitec Tune status
        /// </summary>
        /// <param name="source">object pointer</param>
        /// <param name="e">reference of ElapsedEventArgs</param>
        private void OnReadTuneStatus(object source, ElapsedEventArgs e)
        {
            // Tears down the timer that raised this call so it cannot tick again; on the direct
            // call for status 0 the field may already be null.
            if (_TimerStatus != null)
            {
                _TimerStatus.Stop();
                _TimerStatus.Elapsed -= OnReadTuneStatus;
                _TimerStatus.Dispose();
                _TimerStatus = null;
            }

            // After Cancel, polling ends here with no label update and no further read.
            if (_IsAutoTuneCancelled)
                return;

            // Maps the device status to the percentage shown, rising as the status counts down
            // from 5 to 0. For example, status 3 gives 25 and status 10 gives 100. An unlisted
            // value such as 7 keeps the default 0, the same as status 5.
            int tuneStatus = 0;
            switch (_PrivitecTuneStatus)
            {
                case 5:
                    tuneStatus = 0;
                    break;
                case 4:
                    tuneStatus = 12;
                    break;
                case 3:
                    tuneStatus = 25;
                    break;
                case 2:
                    tuneStatus = 50;
                    break;
                case 1:
                    tuneStatus = 75;
                    break;
                case 0:
                    tuneStatus = 90;
                    break;
                case 10:
                    tuneStatus = 100;
                    break;
            }

            // Runs on the first status display only; nothing in this class clears the flag.
            if (!_IsStatusDisplayed)
            {
                Wizard.SetActionButtonState(MethodPageButtonState.Cancel);
                Wizard.SetActionButtonState(MethodPageButtonState.Busy);
                _IsStatusDisplayed = true;
            }

            IControl control = Controller.GetControl("Click_Next_to_perform_the_auto_tuning");
            if (control == null)
            {
                _Log.Error("AutoTuneMethod :: OnReadTuneStatus : textBoxControl is Null.", LogType.Out);
                return;
            }

            StaticTextBlock staticTextBox = control as StaticTextBlock;
            if (staticTextBox == null || Controller?.ResourceProvider == null)
            {
                _Log.Error("AutoTuneMethod :: OnReadTuneStatus : StaticTextBlock or ResourceProvider is Null.", LogType.Out);
                return;
            }
            // The percentage is passed as the format argument, so status 2 puts 50 into the
            // resource text.
            string labelString = string.Format(Controller.ResourceProvider.GetString("Tune_Status_is_label"), tuneStatus);
            if (string.IsNullOrEmpty(labelString))
            {
                _Log.Error("AutoTuneMethod :: OnReadTuneStatus : labelString is Null.", LogType.Out);
                return;
            }
            staticTextBox.SetLabelText(labelString);

            // Status 10 ends polling: no read follows, and after three seconds OnAutoTuneCompleted
            // finishes the page.
            if (_PrivitecTuneStatus == 10)
            {
                _TimerAutoTuneCompleted = new Timer(3000);
                _TimerAutoTuneCompleted.Elapsed += OnAutoTuneCompleted;
                _TimerAutoTuneCompleted.Enabled = true;
                return;
            }

            DpiList<ReadSpecifier> itemCollection = new DpiList<ReadSpecifier>();
            itemCollection.Add(new ReadSpecifier("privitec_tune_status"));
            // Only failed reads come back here; a good read re-arms the poll inside
            // ReadPrivitecTuneStatus.
            ReadPrivitecTuneStatus(itemCollection, delegate(DpiList<ReadResult> readResponse)
            {
                // Same failure handling as the read callback in OnNext, but it goes through the
                // stored _CallBack because this handler has no callback parameter.
                if (readResponse == null)
                {
                    if (_IsAutoTuneCancelled)
                        return;
                    _Log.Error("AutoTuneMethod :: OnReadTuneStatus : readResponse is Null.", LogType.Out);
                    Wizard.AddMethodPage("MethodCancelledPage");
                    _CallBack();
                    return;
                }
                var badReadResult = readResponse.Find(delegate (ReadResult r) { return r.IsStatusBad(); });
                if (badReadResult != null)
                {
                    if (_IsAutoTuneCancelled)
                        return;
                    Wizard.SetActionButtonState(MethodPageButtonState.Back);
                    _Log.Error("AutoTuneMethod :: OnReadTuneStatus : Read Response status code is null Or Response is bad", LogType.Out);
                    Wizard.LoadAbortOrErrorPageAfterReadFail(readResponse, string.Empty, string.Empty, "ErrorPage", _CallBack);
                    return;
                }

                var readResult = readResponse.Find(delegate (ReadResult r) { return r.Name.Equals("privitec_tune_status"); });
                if (readResult == null || readResult.GetValue() == null)
                {
                    if (_IsAutoTuneCancelled)
                        return;
                    Wizard.SetActionButtonState(MethodPageButtonState.Back);
                    _Log.Error("AutoTuneMethod :: OnReadTuneStatus : Read Response status code is null Or Response is bad", LogType.Out);
                    Wizard.LoadAbortOrErrorPageAfterReadFail(readResponse, string.Empty, string.Empty, "ErrorPage", _CallBack);
                    return;
                }
            });
        }

        /// <summary>
        /// OnAutoTuneCompleted to update control enable or disable based on Privitec Tune status
        /// </summary>
        /// <param name="sender">object pointer</param>
        /// <param name="e">reference of ElapsedEventArgs</param>
        private void OnAutoTuneCompleted(object sender, ElapsedEventArgs e)
        {
            // Single-shot teardown, as in OnReadTuneStatus, so the three-second timer fires once.
            if (_TimerAutoTuneCompleted != null)
            {
                _TimerAutoTuneCompleted.Stop();
                _TimerAutoTuneCompleted.Elapsed -= OnAutoTuneCompleted;
                _TimerAutoTuneCompleted.Dispose();
                _TimerAutoTuneCompleted = null;
            }

            // A Cancel during the three-second wait stops completion here and leaves the stop flow
            // to finish the page.
            if (_IsAutoTuneCancelled)
                return;

            Wizard.SetActionButtonState(MethodPageButtonState.Back);
            Wizard.SetActionButtonState(MethodPageButtonState.Next);

            // If the control, the provider or the text is missing, the method returns before
            // adding the complete page, so _CallBack is not called.
            IControl control = Controller.GetControl("Click_Next_to_perform_the_auto_tuning");
            if (control == null)
            {
                _Log.Error("AutoTuneStopMethod :: OnAutoTuneCompleted : Controller is Null", LogType.Out);
                return;
            }

            StaticTextBlock staticTextBox = control as StaticTextBlock;
            if (staticTextBox == null || Controller?.ResourceProvider == null)
            {
                _Log.Error("AutoTuneStopMethod :: OnAutoTuneCompleted : StaticTextBlock or ResourceProvider is Null", LogType.Out);
                return;
            }
            // This handler is reached only when the status is 10, so the message is formatted with
            // the raw status 10, not with the percentage.
            string labelString = string.Format(Controller.ResourceProvider.GetString("Auto_Tune_was_completed_label"), _PrivitecTuneStatus);
            if (string.IsNullOrEmpty(labelString))
            {
                _Log.Error("AutoTuneStopMethod :: OnAutoTuneCompleted :labelString is Null", LogType.Out);
                return;
            }
            staticTextBox.SetLabelText(labelString);
            // Queues the completion page and hands control back to the wizard through the Next
            // callback.
            Wizard.AddMethodPage("MethodCompletePage");
            _CallBack();
        }

        /// <summary>
        /// Method to handle behaviour when Cancel button is invoked.
        /// </summary>
        /// <param name="callback">reference of the LoadCancelCallback</param>
        public override void OnCancel(LoadCancelCallback callback)
        {
            // Set first so the Next path's checks see the cancel before this method starts its own
            // flow.
            _IsAutoTuneCancelled = true;
            // Cancel before Next means nothing was written to the device, so the page closes with
            // the cancelled page and no stop write is sent.
            if (_IsAutoTuneCancelledInitial)
            {
                Wizard.AddMethodPage("MethodCancelledPage");
                callback();
                return;
            }

            // Without a controller, the base cancel behaviour runs with this callback.
            if (Controller == null)
            {
                _Log.Error("AutoTuneStopMethod :: OnNext : Controller is Null", LogType.Out);
                base.OnCancel(callback);
                return;
            }

            Wizard.SetActionButtonState(MethodPageButtonState.Busy);
            Wizard.SetActionButtonState(MethodPageButtonState.Back);
            // As in OnNext, a missing control, provider or text returns without sending the stop
            // write and without calling callback.
            IControl control = Controller.GetControl("Click_Next_to_perform_the_auto_tuning");
            if (control == null)
            {
                _Log.Error("AutoTuneStopMethod :: OnNext : textBoxControl is Null", LogType.Out);
                return;
            }

            StaticTextBlock sTextBox = control as StaticTextBlock;
            if (sTextBox == null || Controller?.ResourceProvider == null)
            {
                _Log.Error("AutoTuneStopMethod :: OnNext : StaticTextBlock or ResourceProvider is Null", LogType.Out);
                return;
            }
            string labelString = Controller.ResourceProvider.GetString("please_wait_label");
            if (string.IsNullOrEmpty(labelString))
            {
                _Log.Error("AutoTuneStopMethod :: OnNext : labelString is Null", LogType.Out);
                return;
            }

            sTextBox.SetLabelText(labelString);

            DpiList<WriteSpecifier> itemCollection = new DpiList<WriteSpecifier>();
            // Code 2 is written to the same variable that received code 1 in OnNext.
            itemCollection.Add(new WriteSpecifier("privitec_tune_control_code", new ByteValue(2)));
            Controller.WriteAsync(new OperationContext { OperationMode = OperationMode.Hart },
                itemCollection,
                delegate(DpiList<WriteResult> writeResponse)
                {
                    Wizard.SetActionButtonState(MethodPageButtonState.Busy);
                    Wizard.SetActionButtonState(MethodPageButtonState.Back);
                    // A null response falls back to base.OnCancel with the cancel callback.
                    if (writeResponse == null)
                    {
                        _Log.Error("AutoTuneStopMethod :: OnNext : writeResponse is Null.", LogType.Out);
                        base.OnCancel(callback);
                        return;
                    }
                    WriteResult badResult = writeResponse.Find(delegate (WriteResult r) { return r.IsStatusBad(); });
                    if (badResult != null)
                    {
                        _Log.Error("AutoTuneStopMethod :: OnNext : Write Response is bad", LogType.Out);
                        // The message shown is the first result's diagnostic error text, or a
                        // generic label when that text is empty. The branch returns only when the
                        // response has at least one item.
                        if (sTextBox != null && writeResponse.Count > 0 && Controller?.ResourceProvider != null)
                        {
                            string errorstring = writeResponse[0]?.DiagnosticInfo?.ErrorText?.Text;
                            if (!string.IsNullOrEmpty(errorstring))
                                sTextBox.SetLabelText(errorstring);
                            else
                                sTextBox.SetLabelText(Controller.ResourceProvider.GetString("Method_Cancelled_Due_to_Bad_response_label"));
                            base.OnCancel(callback);
                            return;
                        }
                    }

                    // This check is reached when no item is bad or when the branch above did not
                    // return. For an empty response, no name matches and Count is 0, so execution
                    // falls through and still arms the stop timer.
                    var writeResult = writeResponse.Find(delegate (WriteResult r) { return r.Name.Equals("privitec_tune_control_code"); });
                    if (writeResult == null)
                    {
                        _Log.Error("AutoTuneStopMethod :: OnNext : Write is status is null", LogType.Out);
                        if (sTextBox != null && writeResponse.Count > 0 && Controller?.ResourceProvider != null)
                        {
                            string errorstring = writeResponse[0]?.DiagnosticInfo?.ErrorText?.Text;
                            if (!string.IsNullOrEmpty(errorstring))
                                sTextBox.SetLabelText(errorstring);
                            else
                                sTextBox.SetLabelText(Controller.ResourceProvider.GetString("Method_Cancelled_Due_to_Bad_response_label"));
                            base.OnCancel(callback);
                            return;
                        }
                    }

                    // After three seconds, OnAutoTuneStopCompleted completes the page.
                    _TimerAutoTuneStopCompleted = new Timer(3000);
                    _TimerAutoTuneStopCompleted.Elapsed += OnAutoTuneStopCompleted;
                    _TimerAutoTuneStopCompleted.Enabled = true;
                });
        }

        /// <summary>
        /// OnAutoTuneStopCompleted to update control enable or disable when aute tuned stopped !
        /// </summary>
        /// <param name="sender">object pointer</param>
        /// <param name="e">reference of ElapsedEventArgs</param>
        private void OnAutoTuneStopCompleted(object sender, ElapsedEventArgs e)
        {
            // Single-shot teardown, as in the other timer handlers.
            if (_TimerAutoTuneStopCompleted != null)
            {
                _TimerAutoTuneStopCompleted.Stop();
                _TimerAutoTuneStopCompleted.Elapsed -= OnAutoTuneStopCompleted;
                _TimerAutoTuneStopCompleted.Dispose();
                _TimerAutoTuneStopCompleted = null;
            }
            // Unlike the Next-path handlers, this one does not check _IsAutoTuneCancelled, which
            // OnCancel has set.
            Wizard.SetActionButtonState(MethodPageButtonState.Next);

            // A missing control, provider or text only skips the label; the page is still
            // completed.
            IControl control = Controller.GetControl("Click_Next_to_perform_the_auto_tuning");
            if (control != null)
            {
                StaticTextBlock staticTextBox = control as StaticTextBlock;
                if (staticTextBox != null && Controller?.ResourceProvider != null)
                {
                    string labelString = Controller.ResourceProvider.GetString("Auto_tune_stoped_label");
                    if (!string.IsNullOrEmpty(labelString))
                        staticTextBox.SetLabelText(labelString);
                }
            }
            // Finishes through _CallBack, the Next callback stored by OnNext, not through the
            // cancel callback given to OnCancel.
            Wizard.AddMethodPage("MethodCompletePage");
            _CallBack();
        }

        /// <summary>
        /// Method to dispose the reference.
        /// </summary>
        /// <param name="disposable">bool value of disposable</param>
        protected override void Dispose(bool disposable)
        {
            // Stops, unsubscribes and disposes whichever of the three timers is still pending so
            // none ticks again, then drops the stored callback.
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

        #endregion
    }
}
