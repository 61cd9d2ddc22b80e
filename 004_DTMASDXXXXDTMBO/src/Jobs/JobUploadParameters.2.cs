/*
 * Runs an upload from the device as a job, forwarding progress, abort and error notifications to
 * optional callbacks and completing the job's async result with the upload outcome. The device's
 * BeginUpload starts the operation. Its completion callback calls EndUpload and decides the job
 * result, and a failure to start completes the job as false. The device's async handle is kept so
 * Cancel can stop the running upload before the base job is cancelled.
 */
using System;
using uDPI.Device;
using uDPI.Log;
using uDTM.Common;
using uDPI.Util;
using uDPI.DataTypes;
using uDTM.Common.JobManager;

namespace DTMASDXXXX.DTMBO.Jobs
{
    internal class JobUploadParameters : Job
    {
        private IServerDevice _Device;

        private ILogger _Logger;

        private uDTM.Common.ProgressCallback _ProgressCallBack;

        private uDTM.Common.AbortCallback _AbortCallBack;

        private uDTM.Common.ErrorCallback _ErrorCallback;

        /// <summary>
        /// Set only once BeginUpload returns; Cancel uses it to stop the device operation.
        /// </summary>
        private IAsyncResult _DeviceAsyncResult;

        public JobUploadParameters(IJobManager jobManager, IServerDevice device, ILogger logger, uDTM.Common.ProgressCallback progressCallback, uDTM.Common.AbortCallback abortCallback, uDTM.Common.ErrorCallback errorCallback)
          : base(jobManager)
        {
            this._Device = device;

            this._Logger = logger;

            this._ProgressCallBack = progressCallback;

            this._AbortCallBack = abortCallback;

            this._ErrorCallback = errorCallback;

        }

        public JobUploadParameters(Guid jobId, IJobManager jobManager, IServerDevice device, ILogger logger, uDTM.Common.ProgressCallback progressCallback, uDTM.Common.AbortCallback abortCallback, uDTM.Common.ErrorCallback errorCallback)
            : base(jobId, jobManager)
        {
            this._Device = device;

            this._Logger = logger;

            this._ProgressCallBack = progressCallback;

            this._AbortCallBack = abortCallback;

            this._ErrorCallback = errorCallback;
        }

        protected override void Execute()
        {
            // Captured by the completion callback, which overwrites it with EndUpload's result.
            bool uploadResult = true;

            try
            {
                // If this throws, the catch below completes the job with false and no upload
                // starts.
                this.ThrowIfCancellationRequested();

                // Each run uses a new transaction id. Device progress and abort messages are
                // copied into uDTM data contract types before they are forwarded.
                this._DeviceAsyncResult = this._Device.BeginUpload(Guid.NewGuid(), (ProgressInfo progress) =>
                {
                    uDTM.Common.DataContracts.ProgressInfo progressInfo = new uDTM.Common.DataContracts.ProgressInfo(progress.PercentComplete, progress.TransactionId);

                    progressInfo.Message = progress.Message;

                    if (this._ProgressCallBack != null)
                    {
                        this._ProgressCallBack(progressInfo);
                    }

                }, (AbortMessage abortCallback) =>
                {
                    if (this._AbortCallBack != null)
                    {
                        this._AbortCallBack(new uDTM.Common.DataContracts.AbortMessage(abortCallback.Details));
                    }

                },
                (string errorCallback) =>
                {
                    if (this._ErrorCallback != null)
                    {
                        this._ErrorCallback(errorCallback);
                    }

                }, (IAsyncResult resultCallback) =>
                {
                    try
                    {
                        // A cancelled upload still completes the job with true, while any other
                        // exception completes it with false.
                        uploadResult = this._Device.EndUpload(resultCallback);
                    }
                    catch (DpiAsyncOperationCancelledException exception)
                    {
                        this._Logger.Exception(string.Format("JobUploadParameter::Execute:Exception occured during the upload operations. Exception Message => {0}", exception.Message), exception, LogType.FILE);

                        ((AsyncOperation<object>)(this._AsyncResult)).Complete(true);

                        return;
                    }
                    catch (Exception exception)
                    {
                        this._Logger.Exception(string.Format("JobUploadParameter::Execute:Exception occured during the upload operations. Exception Message => {0}", exception.Message), exception, LogType.FILE);

                        ((AsyncOperation<object>)(this._AsyncResult)).Complete(false);

                        return;
                    }

                    ((AsyncOperation<object>)(this._AsyncResult)).Complete(uploadResult);

                }, null);
            }
            catch (Exception exception)
            {
                // A failed start completes the job as unsuccessful.
                uploadResult = false;

                this._Logger.Exception(string.Format("JobUploadParameter::Execute:Exception occured during the upload operations. Exception Message => {0}", exception.Message), exception, LogType.FILE);

                ((AsyncOperation<object>)(this._AsyncResult)).Complete(uploadResult);
            }
        }

        public override void Cancel()
        {
            // Before the upload has started there is no device operation to stop, so only the base
            // cancel runs.
            if (this._Device == null || _DeviceAsyncResult == null)
            {
                base.Cancel();
                return;
            }

            this._Device.CancelUploadDownload(_DeviceAsyncResult);

            base.Cancel();
        }

        protected override void Dispose(bool isDisposed)
        {
            if (isDisposed)
            {
                // Clearing the callbacks makes later device notifications skip forwarding through
                // their null checks.
                this._Device = null;

                this._ErrorCallback = null;

                this._ProgressCallBack = null;

                this._AbortCallBack = null;

                this._Logger = null;
            }

            base.Dispose(isDisposed);
        }
    }
}
