/*
 * Runs the device's download as a job: it starts BeginDownload, forwards the progress, abort and
 * error reports to the job's callbacks, and completes the job with the result of EndDownload. A
 * cancelled download is logged and completes with false, and any exception while starting the
 * download also completes the job with false. Cancel stops the device operation started by Execute
 * before the base cancellation runs, which is why the handle returned by BeginDownload is kept.
 */
using System;
using uDPI.Device;
using uDPI.Log;
using uDTM.Common;
using uDTM.Common.DataContracts;
using uDTM.Common.JobManager;

namespace DTMASDXXXX.DTMBO.Jobs
{
    /// <summary>
    /// Class serves the purpose of downloading the parameters.
    /// It calls the required FDA download methods
    /// </summary>
    class JobDownloadParameters : Job
    {
        #region Private Fields

        private IServerDevice _Device;

        private ILogger _Logger;

        private ProgressCallback _ProgressCallBack;

        private ErrorCallback _ErrorCallback;

        private AbortCallback _AbortCallBack;

        /// <summary>
        /// Handle of the running download, kept for Cancel; null until BeginDownload returns.
        /// </summary>
        private IAsyncResult _DeviceAsyncResult;

        #endregion Private Fields

        #region Constructors

        public JobDownloadParameters(Guid jobId, IJobManager jobManager, IServerDevice device, ILogger logger, ProgressCallback progressCallback, ErrorCallback errorCallback, AbortCallback abortCallback) : base(jobId, jobManager)
        {
            _Device = device;
            _Logger = logger;
            _ProgressCallBack = progressCallback;
            _ErrorCallback = errorCallback;
            _AbortCallBack = abortCallback;
        }

        #endregion Constructors

        #region Overriden Methods
        protected override void Execute()
        {
            try
            {
                // If this throws, the catch below completes the job with false instead of starting
                // the download.
                ThrowIfCancellationRequested();

                // Each device report is converted to the job's own types; job callbacks that are
                // null are skipped.
                this._DeviceAsyncResult = _Device.BeginDownload(Guid.NewGuid(),
                    progress => _ProgressCallBack?.Invoke(new ProgressInfo(progress.PercentComplete, progress.TransactionId) { Message = progress.Message }),
                    abort => _AbortCallBack?.Invoke(new AbortMessage(abort.Details)),
                    error => _ErrorCallback?.Invoke(error),
                    resultCallback =>
                    {
                        // Stays false when EndDownload reports a cancellation, so a cancelled
                        // download completes as failed.
                        bool downloadResult = false;
                        try
                        {
                            downloadResult = this._Device.EndDownload(resultCallback);
                        }
                        catch (DpiAsyncOperationCancelledException ex)
                        {
                            this._Logger.Exception($"JobDownloadParameters::Execute:The download was cancelled. Exception Message => {ex.Message}", ex, LogType.FdtContainer);
                        }
                        (_AsyncResult as AsyncOperation<object>).Complete(downloadResult);
                    }, null);
            }
            catch (Exception ex)
            {
                this._Logger.Exception($"JobDownloadParameters::Execute:Exception occured during the download operations. Exception Message => {ex.Message}", ex, LogType.FdtContainer);
                (this._AsyncResult as AsyncOperation<object>).Complete(false);
            }
        }

        public override void Cancel()
        {
            // Nothing is sent to the device when Execute has not yet started the download.
            if (_Device != null && _DeviceAsyncResult != null)
            {
                _Device.CancelUploadDownload(_DeviceAsyncResult);
            }
            base.Cancel();
        }

        protected override void Dispose(bool isDisposed)
        {
            if (isDisposed)
            {
                // The references are dropped only on an explicit dispose; the base cleanup runs in
                // both cases.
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
