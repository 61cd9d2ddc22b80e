/*
 * Reads the device type item online, waits for the answer and completes the job with true only
 * when that value equals the type in the server device's definition. A missing device, a missing
 * or bad read result and a mismatch each produce an error text, which is logged and handed to the
 * error callback before the job completes with false.
 */
namespace DTMASDXXXX.DTMBO.Jobs
{
    #region using

    using System;
    using uDPI.Common;
    using uDPI.DataTypes;
    using uDPI.Device;
    using uDPI.Log;
    using uDTM.Common;
    using uDTM.Common.JobManager;

    #endregion

    /// <summary>
    /// Checks that the connected device is the type this DTM's package describes: its device type is read
    /// online and compared with the package's.
    /// </summary>
    public class JobDeviceValidation : Job
    {
        /// <summary>
        /// Name of the item whose value is compared with DeviceDefinition.DeviceType.
        /// </summary>
        private const string DeviceTypeItem = "Device_type";

        private IServerDevice _Device;
        private ILogger _Log;
        private ErrorCallback _ErrorCallback;

        public JobDeviceValidation(Guid jobId, IJobManager jobManager, IServerDevice device, ILogger logger, ErrorCallback errorCallback)
            : base(jobId, jobManager)
        {
            _Device = device;
            _Log = logger;
            _ErrorCallback = errorCallback;
        }

        protected override void Execute()
        {
            string error = null;
            if (_Device == null)
            {
                error = "JobDeviceValidation::Execute:Failed to validate the device, device is null";
            }
            else
            {
                DpiList<ReadResult> readResults = null;
                // Waits on the returned handle, so the results are only examined after the read
                // has ended.
                _Device.Read(new OperationContext { OperationMode = uDPI.Common.OperationMode.Online }, new DpiList<ReadSpecifier>(new ReadSpecifier(DeviceTypeItem)), results => readResults = results).AsyncWaitHandle.WaitOne();
                ReadResult result = readResults == null ? null : readResults.Find(R => R.Name == DeviceTypeItem);
                // A null list, a missing item and a bad status are all reported as a failed read.
                if (result == null || result.IsStatusBad())
                {
                    error = "JobDeviceValidation::Execute:Failed to read the device type from the device";
                }
                else if (Convert.ToString(result.GetValue()) != _Device.DeviceDefinition.DeviceType)
                {
                    // The comparison above is a case-sensitive text match through
                    // Convert.ToString, so a read value 12 matches a device type of "12".
                    error = string.Format("JobDeviceValidation::Execute:Connected device type {0} is not the supported type {1}", result.GetValue(), _Device.DeviceDefinition.DeviceType);
                }
            }

            if (error != null)
            {
                _Log.Error(error, LogType.FILE);
                // The callback is optional; it gets the same text as the log.
                _ErrorCallback?.Invoke(error);
            }
            (_AsyncResult as AsyncOperation<object>).Complete(error == null);
        }

        protected override void Dispose(bool isDisposable)
        {
            if (isDisposable)
            {
                _Device = null;
                _Log = null;
                _ErrorCallback = null;
            }
            base.Dispose(isDisposable);
        }
    }
}
