using System;
using System.Text;
using System.Threading;
using uDPI.Delegates;
using uDPI.UI;
using uDPI.Common;
using uDPI.Log;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using DeviceASDXXXX.Controls;
using System.Timers;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// This class perform the Device Parameter Reset Method.
    /// </summary>

    class DeviceParameterResetMethod : MethodPage
    {
        #region Global Variable Declaration
        System.Timers.Timer _Timer = null;
        LoadNextCallback _CallBack;
        #endregion

        #region Constructor

        /// <summary>
        /// Constructor sets the logger object.
        /// </summary>
        /// <param name="logger">Logger object instance.</param>
        public DeviceParameterResetMethod(ILogger logger)
            : base(logger)
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Public Method which will be called while Next button is clicked in Method Wizard.
        /// </summary>
        /// <param name="callback">Callback Delegate.</param>
        public override void OnNext(LoadNextCallback callback)
        {
            // The callback is stored before the guards, because the write and timer handlers
            // invoke it later to move the wizard on.
            _CallBack = callback;
            if (Controller == null || Wizard == null)
            {
                _Log.Error("DeviceParameterResetMethod :: OnNext : Controller is Null", LogType.INTERNAL);
                return;
            }

            // Next and Previous stay disabled while the write is in flight, so the step cannot be
            // re-entered or left halfway through.
            Wizard.SetActionButtonState(MethodPageButtonState.DEACTIVATED_NEXT);
            Wizard.SetActionButtonState(MethodPageButtonState.DEACTIVATED_PREVIOUS);

            IControl textBoxControl = Controller.GetControl("Click_Next_to_perform_the_Device_Parameter_Reset");
            if (textBoxControl == null)
            {
                _Log.Error("DeviceParameterResetMethod :: OnNext : textBoxControl is Null", LogType.INTERNAL);
                return;
            }

            StaticTextBlock staticTextBlock = textBoxControl as StaticTextBlock;
            if ((staticTextBlock == null) || (Controller?.ResourceProvider == null))
            {
                _Log.Error("DeviceParameterResetMethod :: OnNext : StaticTextBlock or ResourceProvider is Null", LogType.INTERNAL);
                return;
            }

            string labelString = Controller.ResourceProvider.GetString("please_wait_label");
            if (string.IsNullOrEmpty(labelString))
            {
                _Log.Error("DeviceParameterResetMethod :: OnNext : labelString is Null", LogType.INTERNAL);
                return;
            }

            staticTextBlock.SetLabelText(labelString);

            DpiList<WriteSpecifier> writespecifiersSet = new DpiList<WriteSpecifier>();
            // The byte value 3 written to privitec_tune_control_code is what triggers the reset.
            // This must stay the only entry, as the completion handler looks for this name.
            writespecifiersSet.Add(new WriteSpecifier("privitec_tune_control_code", new ByteValue(3)));
            // This returns at once. The outcome arrives later in
            // OnDeviceParameterResetWriteOperationCompleted.
            Controller.WriteAsync(new OperationContext { OperationMode = OperationMode.SINGLE_ITEM_OPERATION_MODE }, writespecifiersSet, OnDeviceParameterResetWriteOperationCompleted);
        }

        /// <summary>
        /// Callback function of Next button.
        /// This method will be called asynchronously.
        /// </summary>
        /// <param name="tuneWriteResponse">This contains the write reponse values.</param>
        private void OnDeviceParameterResetWriteOperationCompleted(DpiList<WriteResult> tuneWriteResponse)
        {
            // The buttons are deactivated again because this handler runs outside the OnNext call.
            Wizard.SetActionButtonState(MethodPageButtonState.DEACTIVATED_NEXT);
            Wizard.SetActionButtonState(MethodPageButtonState.DEACTIVATED_PREVIOUS);
            // With no response at all, the cancelled page is queued and the callback still runs,
            // so the wizard is never left stuck.
            if (tuneWriteResponse == null)
            {
                _Log.Error("DeviceParameterResetMethod :: OnNext : writeResponse is Null.", LogType.INTERNAL);
                Wizard.AddMethodPage("MethodCancelledPage");
                _CallBack();
                return;
            }

            // A single bad status anywhere in the response fails the whole step.
            WriteResult writeStatus = tuneWriteResponse.Find(R => R.IsStatusBad());
            if (writeStatus != null)
            {
                _Log.Error("DeviceParameterResetMethod :: OnNext : Write is status is null Or Response is bad", LogType.INTERNAL);
                Wizard.LoadAbortOrErrorPageAfterWriteFail(tuneWriteResponse, String.Empty, String.Empty, "ErrorPage", _CallBack);
                return;
            }

            // A clean status alone is not enough. The reset parameter itself must appear in the
            // response.
            WriteResult privitec_tune_control_code = tuneWriteResponse.Find(R => R.Name.Equals("privitec_tune_control_code"));
            if (privitec_tune_control_code == null)
            {
                _Log.Error("DeviceParameterResetMethod :: OnNext : Write is status is null Or Response is bad", LogType.INTERNAL);
                Wizard.LoadAbortOrErrorPageAfterWriteFail(tuneWriteResponse, String.Empty, String.Empty, "ErrorPage", _CallBack);
                return;
            }

            // The 3 sec delay time added inorder to reflect the result properly.
            // Since there is no option or command to identify the method completion, Timer implementation has been done for 3 sec delay.
            _Timer = new System.Timers.Timer(3000);
            // System.Timers.Timer raises Elapsed on a thread-pool thread, about 3000 ms after it
            // is enabled. AutoReset is true by default, so the handler stops the timer itself.
            _Timer.Elapsed += new ElapsedEventHandler(OnDeviceParameterResetCompleted);
            _Timer.Enabled = true;
        }
        /// <summary>
        /// This method will be called once the device parameter reset method completion is performed.
        /// </summary>
        /// <param name="sender">Sender object instance.</param>
        /// <param name="e">Event data.</param>
         
        private void OnDeviceParameterResetCompleted(Object sender, ElapsedEventArgs e)
        {
            // Stopping and unhooking the timer first keeps a repeated Elapsed from running the
            // completion twice. Setting it to null keeps Dispose from releasing it again.
            if (_Timer != null)
            {
                _Timer.Stop();
                _Timer.Elapsed -= OnDeviceParameterResetCompleted;
                _Timer.Dispose();
                _Timer = null;
            }
            // Buttons are restored before the lookups below, so a missing control or label still
            // leaves the wizard usable. In that case the callback is not invoked.
            Wizard.SetActionButtonState(MethodPageButtonState.DEFAULT);

            IControl deviceResetControl = Controller.GetControl("Click_Next_to_perform_the_Device_Parameter_Reset");
            if (deviceResetControl == null)
            {
                _Log.Error("DeviceParameterResetMethod :: OnDeviceParameterResetCompleted : textBoxControl is Null", LogType.INTERNAL);
                return;
            }

            StaticTextBlock staticTextBlock = deviceResetControl as StaticTextBlock;
            if ((staticTextBlock == null) || (Controller?.ResourceProvider == null))
            {
                _Log.Error("DeviceParameterResetMethod :: OnDeviceParameterResetCompleted : StaticTextBlock or ResourceProvider is Null", LogType.INTERNAL);
                return;
            }

            string labelString = Controller.ResourceProvider.GetString("Device_Parameter_Reset_was_completed_label");
            if (string.IsNullOrEmpty(labelString))
            {
                _Log.Error("DeviceParameterResetMethod :: OnDeviceParameterResetCompleted : labelString is Null", LogType.INTERNAL);
                return;
            }

            staticTextBlock.SetLabelText(labelString);

            // The complete page must be added before the callback, so that the callback loads it
            // as the next page.
            Wizard.AddMethodPage("MethodCompletePage");
            _CallBack();
        }

        /// <summary>
        /// This method will be called when the instances needs to be released.
        /// </summary>
        /// <param name="disposable"> Bool value which states whether instances need to be released.</param>
        protected override void Dispose(bool disposable)
        {
            if (disposable)
            {
                // A pending timer is stopped and unhooked here, so the completion handler cannot
                // fire after the page has been released.
                if (_Timer != null)
                {
                    _Timer.Stop();
                    _Timer.Elapsed -= OnDeviceParameterResetCompleted;
                    _Timer.Dispose();
                    _Timer = null;
                }
                // Clearing the callback drops the reference to the wizard's continuation.
                _CallBack = null;
            }
            // The base class is released last, after this class's own resources.
            base.Dispose(disposable);
        }
        #endregion
    }
}
