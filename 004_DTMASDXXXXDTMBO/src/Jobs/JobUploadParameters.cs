using System;
using uDPI.Device;
using uDPI.Log;
using uDPI.Util;
using uDTM.Common;
using uDTM.Common.DataContracts;
using uDTM.Common.JobManager;

namespace DTMASDXXXX.DTMBO.Jobs
{
    /// <summary>
    /// Class serves the purpose of uploading the parameter.
    /// It calls the required FDA upload methods
    /// </summary>
    class JobUploadParameters : Job
    {

        #region Private Fields

        /// <summary>
        /// Instance of FDA's concrete IServerDevice type
        /// </summary>
        private IServerDevice _Device;

        /// <summary>
        /// Class member variable to hold the Logger
        /// </summary>
        private ILogger _Logger;

        /// <summary>
        /// Member variable to hold the ProgressCallback 
        /// </summary>
        private ProgressCallback _ProgressCallBack;

        /// <summary>
        /// Member variable to hold the AbortCallBack
        /// </summary>
        private AbortCallback _AbortCallBack;

        /// <summary>
        /// Member variable to hold the ErrorCallBack
        /// </summary>
        private ErrorCallback _ErrorCallback;

        /// <summary>
        /// Class member variable to hold the IAsyncResult
        /// </summary>
        private IAsyncResult _DeviceAsyncResult;

        #endregion Private Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the JobUploadParameters class
        /// </summary>
        /// <param name="jobManager">Instance of the job manager</param>
        /// <param name="device">Instance of the server device class</param>
        /// <param name="logger">class of the Logger </param>
        /// <param name="progressCallback">progress call back method</param>
        /// <param name="abortCallback">abort cal back method</param>
        /// <param name="errorCallback">error call back method</param>
        public JobUploadParameters(IJobManager jobManager, IServerDevice device, ILogger logger, ProgressCallback progressCallback, AbortCallback abortCallback, ErrorCallback errorCallback) : base(jobManager)
        {
            _Device = device;
            _Logger = logger;
            _ProgressCallBack = progressCallback;
            _AbortCallBack = abortCallback;
            _ErrorCallback = errorCallback;
        }

        /// <summary>
        /// Initializes a new instance of the JobUploadParameters class
        /// </summary>
        /// <param name="jobId">Instance of the job Id class</param>
        /// <param name="jobManager">Instance of the job manager</param>
        /// <param name="device">Instance of the server device class</param>
        /// <param name="logger">class of the Logger </param>
        /// <param name="progressCallback">progress call back method</param>
        /// <param name="abortCallback">abort cal back method</param>
        /// <param name="errorCallback">error call back method</param>
        public JobUploadParameters(Guid jobId, IJobManager jobManager, IServerDevice device, ILogger logger, ProgressCallback progressCallback, AbortCallback abortCallback, ErrorCallback errorCallback) : base(jobId, jobManager)
        {
            _Device = device;
            _Logger = logger;
            _ProgressCallBack = progressCallback;
            _AbortCallBack = abortCallback;
            _ErrorCallback = errorCallback;
        }

        #endregion Constructors


        #region Overriden Methods
        /// <summary>
        /// Upload the parameters from the device
        /// </summary>
        protected override void Execute()
        {
            // Starts as false, so the catch path below completes the job with false.
            bool uploadResult = false;
            try
            {
                // If this throws, the catch below logs the exception and completes the job with
                // false.
                ThrowIfCancellationRequested();

                // begin the upload operation
                this._DeviceAsyncResult = _Device.BeginUpload(Guid.NewGuid(), progress =>   // progress callback delegate
                                                            {
                                                                ProgressInfo progressInfo = new ProgressInfo(progress.PercentComplete, progress.TransactionId);
                                                                progressInfo.Message = progress.Message;
                                                                // The callback fields are read when each
                                                                // notification arrives. After Dispose sets them to
                                                                // null, later notifications are ignored.
                                                                if (_ProgressCallBack == null)
                                                                {
                                                                    // callback is null return back
                                                                    return;
                                                                }

                                                                // callback is not null and raise the logic
                                                                _ProgressCallBack.Invoke(progressInfo);
                                                            }, abortCallback =>      // abort callback delegate
                                                            {
                                                                if (_AbortCallBack == null)
                                                                {
                                                                    // callback is null return back
                                                                    return;
                                                                }

                                                                // callback is not null and raise the logic
                                                                _AbortCallBack(new AbortMessage(abortCallback.Details));
                                                            }, errorCallback =>      // error callback delegate
                                                            {
                                                                if (_ErrorCallback == null)
                                                                {
                                                                    // callback is null return back
                                                                    return;
                                                                }

                                                                // callback is not null and raise the logic
                                                                _ErrorCallback(errorCallback);
                                                            }, resultCallback =>
                                                            {
                                                                //handle the upload response
                                                                try
                                                                {
                                                                    // Completion uses the device's result unless
                                                                    // EndUpload throws.
                                                                    uploadResult = this._Device.EndUpload(resultCallback);
                                                                }
                                                                catch (DpiAsyncOperationCancelledException ex)
                                                                {
                                                                    // A cancelled upload completes the job with true
                                                                    // instead of surfacing the exception.
                                                                    this._Logger.Exception($"JobUploadParameter::Execute:Exception occured during the upload operations. Exception Message => {ex.Message}", ex, LogType.FdtContainer);
                                                                    //Cancelled during upload operation
                                                                    (this._AsyncResult as AsyncOperation<object>).Complete(true);
                                                                    return;
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    this._Logger.Exception($"JobUploadParameter::Execute:Exception occured during the upload operations. Exception Message => {ex.Message}", ex, LogType.FdtContainer);
                                                                    (this._AsyncResult as AsyncOperation<object>).Complete(false);
                                                                    return;
                                                                }
                                                                (_AsyncResult as AsyncOperation<object>).Complete(uploadResult);
                                                            }, null);

        }
            catch (Exception ex)
            {
                this._Logger.Exception($"JobUploadParameter::Execute:Exception occured during the upload operations. Exception Message => {ex.Message}", ex, LogType.FdtContainer);
                (this._AsyncResult as AsyncOperation<object>).Complete(uploadResult);
            }
        }

        /// <summary>
        /// To Process the cancel request
        /// </summary>
        public override void Cancel()
        {
            // _DeviceAsyncResult is set only after BeginUpload returns. A cancel before that point
            // runs only the base cancel.
            if (_Device == null || _DeviceAsyncResult == null)
            {
                base.Cancel();
                return;
            }
            // The device upload is cancelled before the base job cancel runs.
            _Device.CancelUploadDownload(_DeviceAsyncResult);
            base.Cancel();
        }

        /// <summary>
        /// Releases the resources
        /// Dispose all the classs objects,if bool isdisposed = true
        /// </summary>
        /// <param name="isDisposed">Flag that indicates whether the object needs to be disposed</param>
        protected override void Dispose(bool isDisposed)
        {
            // Nulls the device and callbacks, so notifications that arrive late find no callback
            // and return.
            if (isDisposed)
            {

                _Device = null;
                _ErrorCallback = null;
                _ProgressCallBack = null;
                _AbortCallBack = null;
                _Logger = null;
            }
            base.Dispose(isDisposed);
        }
        #endregion Overriden Methods
    }
}
