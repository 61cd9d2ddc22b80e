/*
 * Deserialises the operation context and the write specifiers passed in as strings, writes them to
 * the device and completes the job with the serialised write results. The job ends with an empty
 * string when either input is empty or does not deserialise to an object, or when the device
 * returns no result list; otherwise completion happens later, inside the device's write callback.
 */
namespace DTMASDXXXX.DTMBO.Jobs
{
    #region using

    using System;
    using uDPI.Common;
    using uDPI.DataTypes;
    using uDPI.Delegates;
    using uDPI.Device;
    using uDPI.Log;
    using uDTM.Common;
    using uDTM.Common.JobManager;

    #endregion

    /// <summary>
    /// Writes the items the UI serialised (OperationContext and DpiList of WriteSpecifier) to the device and
    /// completes with the serialised DpiList of WriteResult, or "" on error.
    /// </summary>
    public class JobDeviceWrite : Job
    {
        #region Fields

        private IServerDevice _Device;
        private ILogger _Log;
        private string _Context = string.Empty;
        private string _ItemsToWrite = string.Empty;

        #endregion Fields

        #region Constructor

        public JobDeviceWrite(IJobManager jobManager, string context, string itemsToWrite, IServerDevice device, ILogger logger)
            : base(jobManager)
        {
            _Context = context;
            _ItemsToWrite = itemsToWrite;
            _Device = device;
            _Log = logger;
        }

        #endregion

        protected override void Execute()
        {
            // Empty or null input skips deserialising and yields null, which the check below turns
            // into an empty result.
            OperationContext operationContext = string.IsNullOrEmpty(_Context) ? null : Serializer<OperationContext>.Deserialize(_Context);
            DpiList<WriteSpecifier> writeSpecifierList = string.IsNullOrEmpty(_ItemsToWrite) ? null : Serializer<DpiList<WriteSpecifier>>.Deserialize(_ItemsToWrite);
            if (null == operationContext || null == writeSpecifierList)
            {
                _Log.Error("JobDeviceWrite::Execute:Failed to write the parameters, input arguments are invalid");
                (_AsyncResult as AsyncOperation<object>).Complete(string.Empty);
                return;
            }

            // Execute returns before the write has ended; the job is completed from the callback,
            // with an empty string when no result list arrives.
            _Device.Write(operationContext, writeSpecifierList, new DeviceWriteCallback((DpiList<WriteResult> writeResult) =>
            {
                (_AsyncResult as AsyncOperation<object>).Complete(null == writeResult ? string.Empty : Serializer<DpiList<WriteResult>>.Serialize(writeResult));
            }), null, null);
        }

        #region Dispose
        protected override void Dispose(bool isDisposable)
        {
            if (isDisposable)
            {
                // The references are dropped only on an explicit dispose; the base cleanup runs in
                // both cases.
                _Device = null;
                _Log = null;
            }
            base.Dispose(isDisposable);
        }
        #endregion
    }
}
