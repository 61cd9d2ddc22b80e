/*
 * Runs a device read as a job managed by a job manager. The job holds the serialized operation
 * context and read specifiers until Execute deserializes them and starts an asynchronous read on
 * the server device. Each checked failure completes the job's async operation with an empty
 * string. A successful read completes it from the device callback with the serialized read
 * results, so the job's result is always text.
 */
namespace DTMASDXXXX.DTMBO.Jobs
{
    #region using

    using System;
    using System.Xml.Serialization;
    using uDPI.Common;
    using uDPI.DataTypes;
    using uDPI.Delegates;
    using uDPI.Device;
    using uDPI.Log;
    using uDTM.Common;
    using uDTM.Common.JobManager;
    using uDTM.DataTypes;

    #endregion

    public class JobDeviceRead : Job
    {
        #region Fields

        private IServerDevice _Device;
        private ILogger _Log;
        /// <summary>
        /// Both strings hold serialized text; if either is null or empty, Execute fails at once
        /// with an empty result.
        /// </summary>
        private string _Context = string.Empty;
        private string _ItemsToRead = string.Empty;

        #endregion Fields

        #region Constructor

        public JobDeviceRead(IJobManager jobManager, string context, string itemsToRead, IServerDevice device, ILogger logger)
            : base(jobManager)
        {
            _Context = context;
            _ItemsToRead = itemsToRead;
            _Device = device;
            _Log = logger;
        }

        /// <summary>
        /// Same as the other constructor, but hands a caller-chosen job id to the base.
        /// </summary>
        public JobDeviceRead(Guid jobId, IJobManager jobManager, string context, string itemsToRead, IServerDevice device, ILogger logger)
            : base(jobId, jobManager)
        {
            _Context = context;
            _ItemsToRead = itemsToRead;
            _Device = device;
            _Log = logger;
        }
        #endregion

        /// <summary>
        /// The result reaches the caller only by completing _AsyncResult, not by a return value.
        /// Execute can return as soon as the read has been started, before the callback has run.
        /// </summary>
        protected override void Execute()
        {

            //Check whether input is valid
            if (string.IsNullOrEmpty(_Context) || string.IsNullOrEmpty(_ItemsToRead))
            {
                _Log.Error("JobDeviceRead::Execute:Failed to read the parameters, input arguments are invalid");
                (_AsyncResult as AsyncOperation<object>).Complete(string.Empty);
                return;
            }
            //Deserialize the operation context
            OperationContext operationContext = Serializer<OperationContext>.Deserialize(_Context);
            // A context that cannot be deserialized ends the job here, before the device is
            // touched.
            if (null == operationContext)
            {
                _Log.Error("JobDeviceRead::Execute:Failed to read the parameters, unable to deserialize the operation context");
                (_AsyncResult as AsyncOperation<object>).Complete(string.Empty);
                return;
            }

            //Deserialize the ReadSpecifiers
            DpiList<uDPI.DataTypes.ReadSpecifier> readSpecifierList = Serializer<DpiList<uDPI.DataTypes.ReadSpecifier>>.Deserialize(_ItemsToRead);
            if (null == readSpecifierList)
            {
                _Log.Error("JobDeviceRead::Execute:Failed to read the parameters, unable to deserialize the ReadSpecifiers");
                (_AsyncResult as AsyncOperation<object>).Complete(string.Empty);
                return;
            }

            // The IAsyncResult returned by Read is not kept; the callback alone completes the job,
            // with an empty string when the device reports no results.
            IAsyncResult deviceReadResult = _Device.Read(operationContext, readSpecifierList, new DeviceReadCallback((DpiList<ReadResult> readResult) =>
           {
               if (null == readResult)
               {
                   (_AsyncResult as AsyncOperation<object>).Complete(string.Empty);
                   return;
               }

               // The results are serialized back to text, so the output has the same serialized
               // form as the specifiers that came in.
               string readresults = Serializer<DpiList<ReadResult>>.Serialize(readResult);
               (_AsyncResult as AsyncOperation<object>).Complete(readresults);

               return;
           }), null, null);
            
        }

        #region Dispose
        /// <summary>
        /// To disposed the allocated memory
        /// </summary>
        protected override void Dispose(bool isDisposable)
        {
            // Only drops the references; the device and logger came from the caller and are not
            // disposed here.
            if (isDisposable)
            {
                _Device = null;
                _Log = null;
            }
            base.Dispose(isDisposable);
        }
        #endregion
    }
}
