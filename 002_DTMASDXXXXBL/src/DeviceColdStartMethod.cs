/*
 * Runs a device cold start as a wizard page. Next shows the please-wait text, writes control code
 * 4 to privitec_tune_control_code over HART and, on a good response, arms a three-second timer.
 * When the timer fires, its handler shows the completed text, adds the complete page and calls the
 * Next callback kept in _CallBack. A null response goes to the cancelled page, and a bad or
 * incomplete one goes to the error page. There is no status polling and no cancel handling of its
 * own; Dispose tears down a pending timer.
 */
using System;
using System.Timers;
using DeviceASDXXXX.Controls;
using uDPI.Common;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.Log;
using uDPI.UI;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// _Timer and _CallBack carry state from the write callback to the delayed completion.
    /// </summary>
    internal class DeviceColdStartMethod : MethodPage
    {
        #region Private Variables

        /// <summary>
        /// Variable used to store timer
        /// </summary>
        private Timer _Timer;

        /// <summary>
        /// Variable used to store loadnextcallback
        /// </summary>
        private LoadNextCallback _CallBack;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger">reference of ILogger</param>
        public DeviceColdStartMethod(ILogger logger)
            : base(logger)
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Method to handle behaviour when Next button is invoked.
        /// </summary>
        /// <param name="callback">reference of the LoadNextCallback</param>
        public override void OnNext(LoadNextCallback callback)
        {
            // Stored before the checks so OnDeviceColdStartCompleted can finish the step once the
            // timer fires.
            _CallBack = callback;
            // A missing Controller or Wizard returns without calling callback, so the page stays
            // where it is.
            if (Controller == null || Wizard == null)
            {
                _Log.Error("DeviceColdStartMethod :: OnNext : Controller is Null", LogType.Out);
                return;
            }

            Wizard.SetActionButtonState(MethodPageButtonState.Busy);
            Wizard.SetActionButtonState(MethodPageButtonState.Back);

            // The instruction control doubles as the status line, showing please-wait now and the
            // completed text later.
            IControl control = Controller.GetControl("Click_Next_to_perform_the_Device_Cold_Start");
            if (control == null)
            {
                _Log.Error("DeviceColdStartMethod :: OnNext : Controller is Null", LogType.Out);
                return;
            }

            StaticTextBlock staticTextBox = control as StaticTextBlock;
            if (staticTextBox == null || Controller?.ResourceProvider == null)
            {
                _Log.Error("DeviceColdStartMethod :: OnNext : StaticTextBlock or ResourceProvider is Null", LogType.Out);
                return;
            }
            string headerString = Controller.ResourceProvider.GetString("please_wait_label");
            if (string.IsNullOrEmpty(headerString))
            {
                _Log.Error("DeviceColdStartMethod :: OnNext : labelString is Null", LogType.Out);
                return;
            }

            staticTextBox.SetLabelText(headerString);

            DpiList<WriteSpecifier> itemCollection = new DpiList<WriteSpecifier>();
            // Code 4 goes to the same variable the auto-tune page writes 1 and 2 to.
            itemCollection.Add(new WriteSpecifier("privitec_tune_control_code", new ByteValue(4)));
            Controller.WriteAsync(new OperationContext { OperationMode = OperationMode.Hart },
                itemCollection,
                delegate(DpiList<WriteResult> writeResponse)
                {
                    Wizard.SetActionButtonState(MethodPageButtonState.Busy);
                    Wizard.SetActionButtonState(MethodPageButtonState.Back);
                    // A null response leads to the cancelled page, while a bad status or a missing
                    // named result leads to the error page through
                    // LoadAbortOrErrorPageAfterWriteFail.
                    if (writeResponse == null)
                    {
                        _Log.Error("DeviceColdStartMethod :: OnNext : writeResponse is Null.", LogType.Out);
                        Wizard.AddMethodPage("MethodCancelledPage");
                        callback();
                        return;
                    }
                    WriteResult badResult = writeResponse.Find(delegate(WriteResult r) { return r.IsStatusBad(); });
                    if (badResult != null)
                    {
                        _Log.Error("DeviceColdStartMethod :: OnNext : Write Response is bad", LogType.Out);
                        Wizard.LoadAbortOrErrorPageAfterWriteFail(writeResponse, string.Empty, string.Empty, "ErrorPage", callback);
                        return;
                    }

                    var writeResult = writeResponse.Find(delegate(WriteResult r) { return r.Name.Equals("privitec_tune_control_code"); });
                    if (writeResult == null)
                    {
                        _Log.Error("DeviceColdStartMethod :: OnNext : Write is status is null", LogType.Out);
                        Wizard.LoadAbortOrErrorPageAfterWriteFail(writeResponse, string.Empty, string.Empty, "ErrorPage", callback);
                        return;
                    }
                    // AutoReset defaults to true, so the handler stops and disposes this timer on
                    // its first tick to make it fire once.
                    _Timer = new Timer(3000);
                    _Timer.Elapsed += OnDeviceColdStartCompleted;
                    _Timer.Enabled = true;
                });
        }

        /// <summary>
        /// OnDeviceColdStartCompleted method to update control enable or disable after completed device cold start
        /// </summary>
        /// <param name="sender">object pointer</param>
        /// <param name="e">reference of ElapsedEventArgs</param>
        private void OnDeviceColdStartCompleted(object sender, ElapsedEventArgs e)
        {
            // Single-shot teardown of the timer that raised this call.
            if (_Timer != null)
            {
                _Timer.Stop();
                _Timer.Elapsed -= OnDeviceColdStartCompleted;
                _Timer.Dispose();
                _Timer = null;
            }

            // No cancel flag is checked here; after the wait, the page moves toward completion.
            Wizard.SetActionButtonState(MethodPageButtonState.Next);

            // If the control, the provider or the text is missing, the method returns before
            // adding the complete page, so _CallBack is not called.
            IControl control = Controller.GetControl("Click_Next_to_perform_the_Device_Cold_Start");
            if (control == null)
            {
                _Log.Error("DeviceColdStartMethod :: OnNext : textBoxControl is Null", LogType.Out);
                return;
            }

            StaticTextBlock staticTextBox = control as StaticTextBlock;
            if (staticTextBox == null || Controller?.ResourceProvider == null)
            {
                _Log.Error("DeviceColdStartMethod :: OnNext : StaticTextBlock or ResourceProvider is Null", LogType.Out);
                return;
            }
            string labelString = Controller.ResourceProvider.GetString("Device_Cold_Start_was_completed_label");
            if (string.IsNullOrEmpty(labelString))
            {
                _Log.Error("DeviceColdStartMethod :: OnNext : labelString is Null", LogType.Out);
                return;
            }
            staticTextBox.SetLabelText(labelString);
            // Queues the completion page and returns control to the wizard through the stored Next
            // callback.
            Wizard.AddMethodPage("MethodCompletePage");
            _CallBack();
        }

        /// <summary>
        /// Method to dispose the reference.
        /// </summary>
        /// <param name="disposable">bool value of disposable</param>
        protected override void Dispose(bool disposable)
        {
            // Stops and unsubscribes a pending timer so it cannot fire after disposal starts, then
            // drops the stored callback.
            if (disposable)
            {
                if (_Timer != null)
                {
                    _Timer.Stop();
                    _Timer.Elapsed -= OnDeviceColdStartCompleted;
                    _Timer.Dispose();
                    _Timer = null;
                }
                _CallBack = null;
            }
            base.Dispose(disposable);
        }

        #endregion
    }
}
