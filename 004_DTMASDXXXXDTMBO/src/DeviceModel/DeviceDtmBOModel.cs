#region Namespaces

using System;
using System.Collections.Generic;

using uDPI.Device;
using uDPI.Log;
using uDPI.Core;
using uDPI.DataTypes;
using uDPI.Communication;
using uDTMBase.DeviceDtm.DeviceModel;
using uDTM.Common;
using uDTM.Common.JobManager;
using uDTM.Common.DtmCommunication;
using uDTM.DataTypes;

using DTMASDXXXX.DTMBO.Jobs;
using System.Resources;

using uDTM.Core;

#endregion

namespace DTMASDXXXX.DTMBO.DeviceModel
{
    public class DeviceDtmBOModel : IUDeviceDtmBOModel, IDisposable
    {
        /// <summary>
        /// Interface for ASD Device
        /// </summary>
        private IServerDevice _Device;

        /// <summary>
        /// Device Logger
        /// </summary>
        private ILogger _Log;

        /// <summary>
        /// Instance of JobManager
        /// </summary>
        private JobManager _JobManager;

        /// <summary>
        /// Interface for online communication
        /// </summary>
        private IOnlineCommunication _OnlineCommunication;

        /// <summary>
        /// offline communication
        /// </summary>
        private IOfflineCommunication _OfflineCommunication;

        /// <summary>
        /// Interface for Online Communication
        /// </summary>
        private IOnlineCommunicationChannel _OnlineCommChannel;

        /// <summary>
        /// Holds the path of DTM
        /// </summary>
        protected string _DTMPath = string.Empty;

        /// <summary>
        /// Selects the language ID.
        /// </summary>
        private uint _LanguageID = 1033;
        /// <summary>
        /// The map is filled once in the constructor and the same instance is shared with every job
        /// that takes it. It is never rebuilt afterwards.
        /// </summary>
        private Dictionary<string, string> _ExportItemMap;
        /// <summary>
        /// Constructor
        /// </summary>
        public DeviceDtmBOModel(IOnlineCommunication deviceDtmCommunication, IOfflineCommunication offlineCommunication, string dtmPath, uint languageId)
        {
            // The online and offline communication objects come from the caller, and Dispose only
            // drops these references without disposing them.
            _OnlineCommunication = deviceDtmCommunication;
            _OfflineCommunication = offlineCommunication;
            // Every job receives this logger instance, which is created from the DTM path.
            _Log = new uDPI.Log.Logger("uDPI", dtmPath);
            _DTMPath = dtmPath;
            // One job manager serves every job this model starts. The job ids it hands out are
            // what the End and Cancel methods look up.
            _JobManager = new JobManager();
            // The language id from the caller always replaces the 1033 field default, so that
            // default is only seen before the constructor body runs.
            _LanguageID = languageId;
            // The export map must exist before any job that takes _ExportItemMap is created, which
            // is why it is built in the constructor.
            InitializeExportItemMap();
        }

        #region IUDeviceDtmBOModel Methods


        /// <summary>
        /// Executes the Initialize asynchronously
        /// </summary>
        /// <param name="dtmName">Dtm name</param>
        /// <param name="callback">Callback method to be invoked when Initialize method is complete.</param>
        /// <param name="asyncState">User-defined data passed to the callback method.</param>
        /// <param name="errorCallback">Error callback</param>
        /// <returns>Asynchronous result of the asynchronous operation.</returns>
        public IAsyncResult BeginInitialize(string dtmName, ErrorCallback errorCallback, AsyncCallback callback, object asyncState)
        {
            //Create the initialize delegate
            Func<string, bool> initialize = delegate(string initializeDtmName)
            {
                //Create package assembly information
                AssemblyPackageInformation assemblyPackageInformation;

                //get the package information
                assemblyPackageInformation = GetPackageAssemblyInfo();

                //create the channel for offline communication
                OfflineCommunicationChannel offlineCommunicationChannel = new OfflineCommunicationChannel(_OfflineCommunication, _Log);

                //Create the device instance based on the package.
                _Device = DeviceFactory.CreateDevice(_LanguageID, dtmName, assemblyPackageInformation, offlineCommunicationChannel);

                //If the device cannot be created, then log the statement, and return failure
                if (_Device == null)
                {
                    // The factory returning null ends initialisation with false before Initialize
                    // is called and before any channel registration. _Device is left null, so
                    // later jobs are created with a null device.
                    _Log.Error("DeviceDtmBOModel::BeginInitialize:Failed to create the device instance, device factory return null");
                    return false;
                }

                //Invoke the initialize method on the IDevice.
                bool initializeStatus = _Device.Initialize();

                //If the device could not be initialized, then log the failure.
                if (initializeStatus == false)
                {
                    // A failed Initialize is only logged. Execution carries on, the channel is
                    // still registered below, and the false result reaches the caller through
                    // EndInitialize.
                    _Log.Error("DeviceDtmBOModel::BeginInitialize:Device initialization failed, return false");
                }

                // Channel registration and the back-reference to the device run even when
                // Initialize returned false, so a device that failed to initialise still has its
                // offline channel attached. The channel had to exist before the device, because
                // the factory takes it, so the link back to the device can only be set here, after
                // creation.
                if (_Device != null)
                {
                    // The offline channel is registered in the device's own container as the
                    // ICommunicationChannel. Anything in the device that resolves that interface
                    // gets this channel until enabling communication supplies an online one.
                    _Device.Container.RegisterInstanceWithLifetimeManager<ICommunicationChannel>(offlineCommunicationChannel);
                    // The channel is built before the device exists, so its Device reference is
                    // only filled in at this point. Work the channel does before this line has no
                    // device to refer to.
                    offlineCommunicationChannel.Device = _Device;
                }

                //Return the status of the device initialization.
                return initializeStatus;

            };

            //Return the IAsyncResult
            return initialize.BeginInvoke(dtmName, callback, initialize);
        }

        /// <summary>
        /// Handles the end of the Initialize async operation
        /// </summary>
        /// <param name="asyncResult">Asynchronous result.</param>
        /// <returns>true if the initialization is successfull, else false</returns>
        public bool EndInitialize(IAsyncResult asyncResult)
        {
            //Gets the initialize delegate from async result.
            Func<string, bool> initialize = asyncResult.AsyncState as Func<string, bool>;

            //Return the result of the initialization
            return initialize.EndInvoke(asyncResult);
        }

        /// <summary>
        /// Executes the EnableCommunication  for online communication asynchronously
        /// </summary>
        /// <param name="callback">
        /// Callback method to be invoked when EnableCommunication method is complete.
        /// </param>
        /// <param name="asyncState">User-defined data passed to the callback method.</param>
        /// <returns>Asynchronous result of the asynchronous operation.</returns>
        public IAsyncResult BeginEnableCommunication(AsyncCallback callback, object asyncState)
        {
            //Create the enable communication delegate
            Func<bool> enableCommunication = delegate()
            {
                //Create the channel for online communication
                _OnlineCommChannel = new OnlineCommunicationChannel(_Device, _OnlineCommunication, _Log);

                //Invokes the BeginEnableCommunication on _OnlineCommChannel.
                IAsyncResult asyncCommunicationResult = _OnlineCommChannel.BeginEnableCommunication(null, null, null);

                //Invokes the EndEnableCommunication on _OnlineCommChannel.
                ConnectResponse connectResponse = _OnlineCommChannel.EndEnableCommunication(asyncCommunicationResult);

                //Verify the EnableCommunication status
                if (connectResponse == null)
                {
                    // A null connect response is the only failure signal checked. The new channel
                    // stays assigned to _OnlineCommChannel even when it fails, so a later disable
                    // still reaches that channel.
                    _Log.Error("DeviceDtmBOModel::BeginEnableCommunication:Failed to establish communication with device model, return false");
                    // Each enable call replaces _OnlineCommChannel with a new channel bound to the
                    // current _Device. If this runs before initialisation, the channel is bound to
                    // a null device. The Begin/End pair above runs synchronously on the background
                    // thread, so this delegate blocks until the connect completes.
                    return false;
                }

                //else return true
                return true;
            };

            //Return the IAsyncResult
            return enableCommunication.BeginInvoke(callback, enableCommunication);
        }

        /// <summary>
        /// Handles the end of the enable communication async operation
        /// </summary>
        /// <param name="asyncResult">Asynchronous result.</param>
        /// <returns>True if enabling communication is successful, else false</returns>
        public bool EndEnableCommunication(IAsyncResult asyncResult)
        {
            //Gets the enable communication delegate from async result.
            Func<bool> enableCommunication = asyncResult.AsyncState as Func<bool>;

            //Return the result of enabling communication
            return enableCommunication.EndInvoke(asyncResult);
        }

        /// <summary>
        /// Executes the ValidateDevice async
        /// </summary>
        /// <param name="callback">Callback method to be invoked when  ValidateDevice method is complete.</param>
        /// <param name="asyncState">User-defined data passed to the callback method.</param>
        /// <param name="invokeId">GUID to identify the job</param>
        /// <param name="errorCallback">Error callback</param>
        /// <returns>Asynchronous result of the asynchronous operation.</returns>
        public IAsyncResult BeginValidateDevice(Guid invokeId, ErrorCallback errorCallback, AsyncCallback callback, object asyncState)
        {
            // Every job-based Begin method returns null when CreateJob does not give back the
            // expected job type. The matching End and Cancel methods cast the result to
            // AsyncOperation and read Id, so passing that null on throws. Callers must check for
            // null before ending or cancelling.
            IAsyncResult asyncResult = null;

            //Creates the job
            JobDeviceValidation jobValidation = _JobManager.CreateJob(typeof(JobDeviceValidation), new object[] { invokeId, _JobManager, _Device, _Log, errorCallback }) as JobDeviceValidation;

            //if the job is valid, then execute it asynchronously
            if (jobValidation != null)
            {
                //Executes the job asynchronously
                asyncResult = _JobManager.BeginJob(jobValidation.JobId, callback, asyncState);
            }

            //Return the async result.
            return asyncResult;
        }

        /// <summary>
        /// Handles the end of the ValidateDevice async operation
        /// </summary>
        ///<param name="asyncResult">Async result of the job.</param>
        /// <returns>Result of the device validation</returns>
        public bool EndValidateDevice(IAsyncResult asyncResult)
        {
            //Gets the job id from the async result.
            Guid jobId = (asyncResult as AsyncOperation).Id;

            //Forward the call to the Job manager to end the job.
            return (bool)_JobManager.EndJobWithResult(jobId);
        }

        /// <summary>
        /// Method to Cancel the ValidateDevice async operation.
        /// </summary>
        /// <param name="asyncResult">Async result of the job.</param>
        public void CancelValidateDevice(IAsyncResult asyncResult)
        {
            //Gets the job id from the async result.
            Guid jobId = (asyncResult as AsyncOperation).Id;

            //Forward the call to the Job manager to cancel the job.
            _JobManager.CancelJob(jobId);
        }

        /// <summary>
        /// Executes the DisableCommunication asynchronously to Disable the communication for online communication state machine.
        /// </summary>
        /// <param name="callback">
        /// Callback method to be invoked when DisableCommunication method is complete.
        /// </param>
        /// <param name="asyncState">User-defined data passed to the callback method.</param>
        /// <returns>Asynchronous result of the asynchronous operation.</returns>
        public IAsyncResult BeginDisableCommunication(AsyncCallback callback, object asyncState)
        {
            //Create the disable communication delegate
            Func<bool> disableCommunication = delegate()
            {
                //Invokes the BeginDisableCommunication on _OnlineCommChannel.
                IAsyncResult asyncCommunicationResult = _OnlineCommChannel.BeginDisableCommunication(null, null, null);

                //Invokes the EndDisableCommunication on _OnlineCommChannel.
                DisconnectResponse disConnResponse = _OnlineCommChannel.EndDisableCommunication(asyncCommunicationResult);

                // The disconnect delegate returns true once EndDisableCommunication returns,
                // whatever response it produced. It needs _OnlineCommChannel to have been created
                // by BeginEnableCommunication first, otherwise the call above throws on the
                // background thread and the exception comes out of EndDisableCommunication.
                return true;
            };

            //Return the IAsyncResult
            return disableCommunication.BeginInvoke(callback, disableCommunication);
        }

        /// <summary>
        /// Handles the end of the disable communication async operation
        /// </summary>
        /// <param name="asyncResult">Asynchronous result.</param>
        /// <returns>True if disabling communication is successful, else false</returns>
        public bool EndDisableCommunication(IAsyncResult asyncResult)
        {
            //Gets the DisConnect delegate from async result.
            Func<bool> disableCommunication = asyncResult.AsyncState as Func<bool>;

            //Return the result of disabling communication
            return disableCommunication.EndInvoke(asyncResult);
        }

        /// <summary>
        /// Method to cancel any ongoing async operations
        /// </summary>
        /// <param name="asyncResult">Result of the asynchronous operation.</param>
        public void CancelDisconnect(IAsyncResult asyncResult)
        {
            if (asyncResult == null)
            {
                // Cancelling a disconnect needs the exact async result object. A null argument
                // fails fast here, before any cast is tried.
                throw new ArgumentNullException("CancelDisConnect : Argument asyncResult  is null.");
            }

            // Only an AsyncOperation<bool> can be cancelled here. Any other IAsyncResult type
            // throws InvalidCastException instead of being ignored silently.
            if (!(asyncResult is AsyncOperation<Boolean>))
            {
                throw new InvalidCastException("CancelDisConnect : Argument asyncResult is not a AsyncOperation<bool> type.");
            }

            //Cast the async result.
            AsyncOperation<Boolean> commResult = (asyncResult as AsyncOperation<Boolean>);

            //Cancel the operation.
            (commResult).Cancel();
        }

        /// <summary>
        /// Executes the Print method asynchronously
        /// </summary>
        /// <param name="callback">Callback method to be invoked when  Print method is complete.</param>
        /// <param name="asyncState">User-defined data passed to the callback method.</param>
        /// <param name="funcCallID">Unique Identifier for the function call</param>
        /// <param name="operationMode">DTM operation mode</param>
        /// <param name="progressCallBack">Generic method to notify the frame work with the progress</param>
        /// <param name="abortCallBack">Generic method to communicate frame work if method is aborted</param>
        /// <param name="errorCallBack">Generic method to notify Error to the frame work</param>
        /// <returns>Asynchronous result of the asynchronous operation.</returns>
        public IAsyncResult BeginPrint(int funcCallID, OperationMode operationMode, ProgressCallback progressCallBack, AbortCallback abortCallBack, ErrorCallback errorCallBack, AsyncCallback callback, object asyncState)
        {
            // Print passes funcCallID and operationMode to the job. The constructor arguments are
            // passed by position, so their order must match the job's constructor exactly or
            // CreateJob cannot build it.
            IAsyncResult asyncResult = null;

            //Create the print job.
            JobPrintParameters jobPrint = _JobManager.CreateJob(typeof(JobPrintParameters), new object[] { _JobManager, funcCallID, _Device, operationMode, _Log, progressCallBack, abortCallBack, errorCallBack }) as JobPrintParameters;

            //if the job is valid, then execute it asynchronously
            if (jobPrint != null)
            {
                //Executes the job Asynchronously.
                asyncResult = _JobManager.BeginJob(jobPrint.JobId, callback, asyncState);
            }

            //Return the async result.
            return asyncResult;
        }

        /// <summary>
        /// Handles the end of the Print async operation
        /// </summary>
        /// <param name="asyncResult">Indicates the Async result of the Print method</param>
        /// <returns>Document variables of the print job</returns>
        public DocumentVariables EndPrint(IAsyncResult asyncResult)
        {
            //Gets the job id from the async result.
            Guid jobId = (asyncResult as AsyncOperation).Id;

            //Forward the call to the Job manager to end the job.
            return (DocumentVariables)_JobManager.EndJobWithResult(jobId);
        }

        /// <summary>
        /// Method to cancel the job.
        /// </summary>
        /// <param name="asyncResult">Async result of the job.</param>
        public void CancelPrint(IAsyncResult asyncResult)
        {
            //Gets the job id from the async result.
            Guid jobId = (asyncResult as AsyncOperation).Id;

            //Forward the call to the Job manager to cancel the job.
            _JobManager.CancelJob(jobId);
        }

        /// <summary>
        /// Executes the OnlineCompare asynchronously
        /// </summary>
        ///  <param name="progressCallBack">Generic method to notify the frame work with the progress</param>
        /// <param name="abortCallBack">Generic method to communicate frame work if method is aborted</param>
        /// <param name="callback">Callback method to be invoked when OnlineCompare method is complete.</param>
        /// <param name="asyncState">User-defined data passed to the callback method.</param>
        /// <returns>Asynchronous result of the asynchronous operation.</returns>
        public IAsyncResult BeginOnlineCompare(ProgressCallback progressCallBack, AbortCallback abortCallBack, AsyncCallback callback, object asyncState)
        {
            // Online compare gets progress and abort callbacks but no error callback. The argument
            // order must still match the JobOnlineCompare constructor.
            IAsyncResult asyncResult = null;

            //Create the online compare job.
            JobOnlineCompare jobOnlineCompare = _JobManager.CreateJob(typeof(JobOnlineCompare), new object[] { _JobManager, _Device, _Log, progressCallBack, abortCallBack }) as JobOnlineCompare;

            //if the job is valid, then execute it asynchronously
            if (jobOnlineCompare != null)
            {
                //Executes the job Asynchronously.
                asyncResult = _JobManager.BeginJob(jobOnlineCompare.JobId, callback, asyncState);
            }

            //Return the async result.
            return asyncResult;
        }

        /// <summary>
        /// Ends the online compare operation 
        /// </summary>
        /// <param name="asyncResult">Async result of the job.</param>
        /// <returns>Returns the online compare result</returns>
        public OnlineCompareResult EndOnlineCompare(IAsyncResult asyncResult)
        {
            //Gets the job id from the async result.
            Guid jobId = (asyncResult as AsyncOperation).Id;
            return (OnlineCompareResult)_JobManager.EndJobWithResult(jobId);
        }


        /// <summary>
        /// Method to cancel the job.
        /// </summary>
        /// <param name="asyncResult">Async result of the job.</param>
        public void CancelOnlineCompare(IAsyncResult asyncResult)
        {
            //Gets the job id from the async result.
            Guid jobId = (asyncResult as AsyncOperation).Id;

            //Forward the call to the Job manager to cancel the job.
            _JobManager.CancelJob(jobId);
        }

        /// <summary>
        /// This method is used to execute the read operation
        /// </summary>
        /// <param name="context">persistence information of BO</param>
        /// <param name="itemsToRead">items to read</param>
        /// <param name="callback">Callback method to be invoked when  Read method is complete.</param>
        /// <param name="asyncState">User-defined data passed to the callback method.</param>
        /// <returns>IAsyncResult</returns>
        public IAsyncResult BeginRead(string context, string itemsToRead, AsyncCallback callback, object asyncState)
        {
            // The read job receives the context string and the item string unchanged. EndRead
            // returns whatever string the job produced, cast directly from the job result.
            IAsyncResult asyncResult = null;

            //Creates the job
            JobDeviceRead jobDeviceRead = _JobManager.CreateJob(typeof(JobDeviceRead), new object[] { _JobManager, context, itemsToRead, _Device, _Log }) as JobDeviceRead;

            //if the job is valid, then execute it asynchronously
            if (jobDeviceRead != null)
            {
                //Executes the job asynchronously
                asyncResult = _JobManager.BeginJob(jobDeviceRead.JobId, callback, asyncState);
            }

            //Return the async result.
            return asyncResult;
        }

        /// <summary>
        /// This method invoked to retrieve the data that is read
        /// </summary>
        /// <param name="asyncResult">Indicates the Async result of the Read method</param>
        /// <returns>DTM context information</returns>
        public string EndRead(IAsyncResult asyncResult)
        {
            //Gets the job id from the async result.
            Guid jobId = (asyncResult as AsyncOperation).Id;

            //Forward the call to the Job manager to end the job.
            return (string)_JobManager.EndJobWithResult(jobId);
        }

        /// <summary>
        /// Method to cancel the job.
        /// </summary>
        /// <param name="asyncResult">Async result of the job.</param>
        public void CancelRead(IAsyncResult asyncResult)
        {
            //Gets the job id from the async result.
            Guid jobId = (asyncResult as AsyncOperation).Id;

            //Forward the call to the Job manager to cancel the job.
            _JobManager.CancelJob(jobId);
        }

        /// <summary>
        /// This method is used to execute the write operation
        /// </summary>
        /// <param name="context">persistence information of BO</param>
        /// <param name="itemToWrite">items to write</param>
        /// <param name="callback">Callback method to be invoked when  Write method is complete.</param>
        /// <param name="asyncState">User-defined data passed to the callback method.</param>
        /// <returns>IAsyncResult</returns>
        public IAsyncResult BeginWrite(string context, string itemToWrite, AsyncCallback callback, object asyncState)
        {
            // The write job takes the same argument order as the read job, which is manager,
            // context, items, device, log.
            IAsyncResult asyncResult = null;

            //Creates the job
            JobDeviceWrite jobDeviceWrite = _JobManager.CreateJob(typeof(JobDeviceWrite), new object[] { _JobManager, context, itemToWrite, _Device, _Log }) as JobDeviceWrite;

            //if the job is valid, then execute it asynchronously
            if (jobDeviceWrite != null)
            {
                //Executes the job asynchronously
                asyncResult = _JobManager.BeginJob(jobDeviceWrite.JobId, callback, asyncState);
            }

            //Return the async result.
            return asyncResult;

        }
        ///<summary>
        /// This method invoked to retrieve the data written
        /// </summary>
        /// <param name="asyncResult">Indicates the Async result of the write method</param>
        /// <returns>Dtm context information</returns>
        public string EndWrite(IAsyncResult asyncResult)
        {
            //Gets the job id from the async result.
            Guid jobId = (asyncResult as AsyncOperation).Id;

            //Forward the call to the Job manager to end the job.
            return (string)_JobManager.EndJobWithResult(jobId);
        }

        /// <summary>
        /// Method to cancel the job.
        /// </summary>
        /// <param name="asyncResult">Async result of the job.</param>
        public void CancelWrite(IAsyncResult asyncResult)
        {
            //Gets the job id from the async result.
            Guid jobId = (asyncResult as AsyncOperation).Id;

            //Forward the call to the Job manager to cancel the job.
            _JobManager.CancelJob(jobId);
        }

        /// <summary>
        /// Method provides the DTM data variables
        /// </summary>
        /// <param name="applicationDomain">applicationDomain</param>
        /// <param name="callback">callback</param>
        /// <param name="asyncState">asyncState</param>
        /// <returns>Asynchronous result of the asynchronous operation.</returns>
        public IAsyncResult BeginGetParameters(string applicationDomain, AsyncCallback callback, object asyncState)
        {
            // The shared export map is handed to the job by reference, not copied here. Any change
            // a job makes to it is seen by every later job.
            IAsyncResult asyncResult = null;

            //Creates the job
            JobGetParameters jobGetParameters = _JobManager.CreateJob(typeof(JobGetParameters), new object[] { _JobManager, applicationDomain, _ExportItemMap, _Device, _Log }) as JobGetParameters;

            //if the job is valid, then execute it asynchronously
            if (jobGetParameters != null)
            {
                //Executes the job asynchronously
                asyncResult = _JobManager.BeginJob(jobGetParameters.JobId, callback, asyncState);
            }

            //Return the async result.
            return asyncResult;
        }

        ///<param name="asyncResult">asyncResult</param>
        /// <summary>
        /// GetParameters invokes device level methods to retrieve device data
        /// </summary>
        /// <returns>DTM variables</returns>
        public DtmVariables EndGetParameters(IAsyncResult asyncResult)
        {
            //Gets the job id from the async result.
            Guid jobId = (asyncResult as AsyncOperation).Id;

            //Forward the call to the Job manager to end the job.
            return (DtmVariables)_JobManager.EndJobWithResult(jobId);
        }

        /// <summary>
        /// BeginSetParameters
        /// </summary>
        /// <param name="callback">call back </param>
        /// <param name="asyncState">async state </param>
        /// <param name="dtmVariables">dtmVariables</param>
        /// <param name="errorCallback">errorCallback</param>
        /// <returns>IAsyncResult</returns>
        public IAsyncResult BeginSetParameters(DtmVariables dtmVariables, ErrorCallback errorCallback, AsyncCallback callback, object asyncState)
        {
            // In the set-parameters job the error callback comes before the logger, which differs
            // from the order used for validation. Keep the array in step with the JobSetParameters
            // constructor.
            IAsyncResult asyncResult = null;

            //Creates the job
            JobSetParameters jobSetParameters = _JobManager.CreateJob(typeof(JobSetParameters), new object[] { _JobManager, _Device, dtmVariables, errorCallback, _Log }) as JobSetParameters;

            //If the job is valid, then execute it asynchronously
            if (jobSetParameters != null)
            {
                //Executes the job asynchronously
                asyncResult = _JobManager.BeginJob(jobSetParameters.JobId, callback, asyncState);
            }

            //Return the async result.
            return asyncResult;
        }

        /// <summary>
        /// EndSetParameters
        /// </summary>
        /// <param name="asyncResult">asyncResult</param>
        /// <returns>bool</returns>
        public bool EndSetParameters(IAsyncResult asyncResult)
        {
            //Gets the job id from the async result.
            Guid jobId = (asyncResult as AsyncOperation).Id;

            //Forward the call to the Job manager to end the job.
            return (bool)_JobManager.EndJobWithResult(jobId);
        }

        /// <summary>
        /// Executes the GetDeviceStatus asynchronously
        /// </summary>
        /// <param name="callback">Callback method to be invoked when  GetDeviceStatus method is complete.</param>
        /// <param name="asyncState">User-defined data passed to the callback method.</param>
        /// <returns>Asynchronous result of the asynchronous operation.</returns>
        public IAsyncResult BeginGetDeviceStatus(AsyncCallback callback, object asyncState)
        {
            // Status jobs need only the manager, the device and the log. A null _Device, for
            // example after a failed initialisation or after Dispose, is passed through unchanged.
            IAsyncResult asyncResult = null;

            //Creates the job
            JobGetDeviceStatus jobGetDeviceStatus = _JobManager.CreateJob(typeof(JobGetDeviceStatus), new object[] { _JobManager, _Device, _Log }) as JobGetDeviceStatus;

            //if the job is valid, then execute it asynchronously
            if (jobGetDeviceStatus != null)
            {
                //Executes the job asynchronously
                asyncResult = _JobManager.BeginJob(jobGetDeviceStatus.JobId, callback, asyncState);
            }

            //Return the async result.
            return asyncResult;
        }

        /// <summary>
        /// Method provides the Device Status of the attached device
        /// </summary>
        /// <param name="asyncResult">Indicates the Async result of the GetDeviceStatus method</param>
        /// <returns>DeviceStatusConfiguration</returns>
        public DeviceStatusConfiguration EndGetDeviceStatus(IAsyncResult asyncResult)
        {
            //Gets the job id from the async result.
            Guid jobId = (asyncResult as AsyncOperation).Id;

            //Forward the call to the Job manager to end the job.
            return (DeviceStatusConfiguration)_JobManager.EndJobWithResult(jobId);
        }

        /// <summary>
        /// Executes the Device Instance parameter read asynchronously
        /// </summary>
        /// <param name="callback">Callback method to be invoked when the item list is retrieved.</param>
        /// <param name="asyncState">User-defined data passed to the callback method.</param>
        /// <returns>Asynchronous result of the asynchronous operation.</returns>
        public IAsyncResult BeginGetSingleDeviceDataItemList(AsyncCallback callback, object asyncState)
        {
            // The device data item list and the instance item list, further below, build the same
            // job type with identical arguments. Both calls return the same kind of item info
            // list.
            IAsyncResult asyncResult = null;

            //Creates the job
            JobGetDeviceInstanceParameters jobGetDeviceInstanceParameters = _JobManager.CreateJob(typeof(JobGetDeviceInstanceParameters), new object[] { _JobManager, _ExportItemMap, _Device, _Log }) as JobGetDeviceInstanceParameters;

            //if the job is valid, then execute it asynchronously
            if (jobGetDeviceInstanceParameters != null)
            {
                //Executes the job asynchronously
                asyncResult = _JobManager.BeginJob(jobGetDeviceInstanceParameters.JobId, callback, asyncState);
            }

            //Return the async result.
            return asyncResult;
        }

        /// <summary>
        /// Method provides the Device Instance parameters
        /// </summary>
        /// <param name="asyncResult">Indicates the Async result of the GetDeviceInstanceParameter method</param>
        /// <returns>DtmItemInfoList</returns>
        public DtmItemInfoList EndGetSingleDeviceDataItemList(IAsyncResult asyncResult)
        {
            //Gets the job id from the async result.
            Guid jobId = (asyncResult as AsyncOperation).Id;

            //Forward the call to the Job manager to end the job.
            return (DtmItemInfoList)_JobManager.EndJobWithResult(jobId);
        }

        /// <summary>
        /// Executes the Device Instance parameter read asynchronously
        /// </summary>
        /// <param name="itemConfig">Indicates the ItemSelectionList</param>
        /// <param name="callback">Callback method to be invoked when  Read method is complete.</param>
        /// <param name="asyncState">User-defined data passed to the callback method.</param>
        /// <returns>Asynchronous result of the asynchronous operation.</returns>
        public IAsyncResult BeginSingleDeviceDataRead(DtmItemSelectionList itemConfig, AsyncCallback callback, object asyncState)
        {
            // Device data reads and instance reads share JobReadDeviceInstanceParameters. The
            // selection list comes last in the argument array.
            IAsyncResult asyncResult = null;

            //Creates the job
            JobReadDeviceInstanceParameters jobReadDeviceInstanceParameters = _JobManager.CreateJob(typeof(JobReadDeviceInstanceParameters), new object[] { _JobManager, _ExportItemMap, _Device, _Log, itemConfig }) as JobReadDeviceInstanceParameters;

            //if the job is valid, then execute it asynchronously
            if (jobReadDeviceInstanceParameters != null)
            {
                //Executes the job asynchronously
                asyncResult = _JobManager.BeginJob(jobReadDeviceInstanceParameters.JobId, callback, asyncState);
            }

            //Return the async result.
            return asyncResult;
        }

        /// <summary>
        /// Method provides the Device Instance parameters read
        /// </summary>
        /// <param name="asyncResult">Indicates the Async result of the SingleDeviceDataRead method</param>
        /// <returns>DtmItemList</returns>
        public DtmItemList EndSingleDeviceDataRead(IAsyncResult asyncResult)
        {
            //Gets the job id from the async result.
            Guid jobId = (asyncResult as AsyncOperation).Id;

            //Forward the call to the Job manager to end the job.
            return (DtmItemList)_JobManager.EndJobWithResult(jobId);
        }

        /// <summary>
        /// Executes the Device Instance parameter write asynchronously
        /// </summary>
        /// <param name="operationMode">Indicates the operation mode</param>
        /// <param name="itemConfig">Indicates the ItemList to be written</param>
        /// <param name="callback">Callback method to be invoked Write method is complete.</param>
        /// <param name="asyncState">User-defined data passed to the callback method.</param>
        /// <returns>Asynchronous result of the asynchronous operation.</returns>
        public IAsyncResult BeginSingleDeviceDataWrite(OperationMode operationMode, DtmItemList itemConfig, AsyncCallback callback, object asyncState)
        {
            // The operationMode parameter is not passed to the write job. Only the item list, the
            // map, the device and the log reach it.
            IAsyncResult asyncResult = null;

            //Creates the job
            JobWriteDeviceInstanceParameters jobWriteDeviceInstanceParameters = _JobManager.CreateJob(typeof(JobWriteDeviceInstanceParameters), new object[] { _JobManager, _ExportItemMap, _Device, _Log, itemConfig }) as JobWriteDeviceInstanceParameters;

            //if the job is valid, then execute it asynchronously
            if (jobWriteDeviceInstanceParameters != null)
            {
                //Executes the job asynchronously
                asyncResult = _JobManager.BeginJob(jobWriteDeviceInstanceParameters.JobId, callback, asyncState);
            }

            //Return the async result.
            return asyncResult;
        }

        /// <summary>
        /// Method provides the Device Instance parameters write
        /// </summary>
        /// <param name="asyncResult">Indicates the Async result of the SingleDeviceDataWrite method</param>
        /// <returns>DtmItemList</returns>
        public DtmItemList EndSingleDeviceDataWrite(IAsyncResult asyncResult)
        {
            //Gets the job id from the async result.
            Guid jobId = (asyncResult as AsyncOperation).Id;

            //Forward the call to the Job manager to end the job.
            return (DtmItemList)_JobManager.EndJobWithResult(jobId);
        }

        /// <summary>
        /// Executes the Instance parameter read asynchronously
        /// </summary>
        /// <param name="callback">Callback method to be invoked when the item list is retrieved.</param>
        /// <param name="asyncState">User-defined data passed to the callback method.</param>
        /// <returns>Asynchronous result of the asynchronous operation.</returns>
        public IAsyncResult BeginGetSingleInstanceItemList(AsyncCallback callback, object asyncState)
        {
            // This builds the same job type with the same arguments as
            // BeginGetSingleDeviceDataItemList, so both calls yield the same list.
            IAsyncResult asyncResult = null;

            //Creates the job
            JobGetDeviceInstanceParameters jobGetDeviceInstanceParameters = _JobManager.CreateJob(typeof(JobGetDeviceInstanceParameters), new object[] { _JobManager, _ExportItemMap, _Device, _Log }) as JobGetDeviceInstanceParameters;

            //if the job is valid, then execute it asynchronously
            if (jobGetDeviceInstanceParameters != null)
            {
                //Executes the job asynchronously
                asyncResult = _JobManager.BeginJob(jobGetDeviceInstanceParameters.JobId, callback, asyncState);
            }

            //Return the async result.
            return asyncResult;
        }

        /// <summary>
        /// Method provides the  instance parameters
        /// </summary>
        /// <param name="asyncResult">Indicates the Async result of the GetInstanceParameter method</param>
        /// <returns>DtmItemInfoList</returns>
        public DtmItemInfoList EndGetSingleInstanceItemList(IAsyncResult asyncResult)
        {
            //Gets the job id from the async result.
            Guid jobId = (asyncResult as AsyncOperation).Id;

            //Forward the call to the Job manager to end the job.
            return (DtmItemInfoList)_JobManager.EndJobWithResult(jobId);
        }

        /// <summary>
        /// Executes the Instance parameter read asynchronously
        /// </summary>
        /// <param name="itemConfig">Indicates the ItemSelectionList</param>
        /// <param name="callback">Callback method to be invoked when  Read method is complete.</param>
        /// <param name="asyncState">User-defined data passed to the callback method.</param>
        /// <returns>Asynchronous result of the asynchronous operation.</returns>
        public IAsyncResult BeginSingleInstanceRead(DtmItemSelectionList itemConfig, AsyncCallback callback, object asyncState)
        {
            // This uses the same job and argument order as BeginSingleDeviceDataRead.
            IAsyncResult asyncResult = null;

            //Creates the job
            JobReadDeviceInstanceParameters jobReadDeviceInstanceParameters = _JobManager.CreateJob(typeof(JobReadDeviceInstanceParameters), new object[] { _JobManager, _ExportItemMap, _Device, _Log, itemConfig }) as JobReadDeviceInstanceParameters;

            //if the job is valid, then execute it asynchronously
            if (jobReadDeviceInstanceParameters != null)
            {
                //Executes the job asynchronously
                asyncResult = _JobManager.BeginJob(jobReadDeviceInstanceParameters.JobId, callback, asyncState);
            }

            //Return the async result.
            return asyncResult;
        }

        /// <summary>
        /// Method provides the instance parameters read
        /// </summary>
        /// <param name="asyncResult">Indicates the Async result of the SingleInstanceRead method</param>
        /// <returns>DtmItemList</returns>
        public DtmItemList EndSingleInstanceRead(IAsyncResult asyncResult)
        {
            //Gets the job id from the async result.
            Guid jobId = (asyncResult as AsyncOperation).Id;

            //Forward the call to the Job manager to end the job.
            return (DtmItemList)_JobManager.EndJobWithResult(jobId);
        }

        /// <summary>
        /// Executes the Instance parameter write asynchronously
        /// </summary>
        /// <param name="itemConfig">Indicates the ItemList</param>
        /// <param name="operationMode">Indicates the operationMode</param>
        /// <param name="callback">Callback method to be invoked when  Write method is complete.</param>
        /// <param name="asyncState">User-defined data passed to the callback method.</param>
        /// <returns>Asynchronous result of the asynchronous operation.</returns>
        public IAsyncResult BeginSingleInstanceWrite(OperationMode operationMode, DtmItemList itemConfig, AsyncCallback callback, object asyncState)
        {
            // As with the device data write, operationMode does not reach the job.
            IAsyncResult asyncResult = null;

            //Creates the job
            JobWriteDeviceInstanceParameters jobWriteDeviceInstanceParameters = _JobManager.CreateJob(typeof(JobWriteDeviceInstanceParameters), new object[] { _JobManager, _ExportItemMap, _Device, _Log, itemConfig }) as JobWriteDeviceInstanceParameters;

            //if the job is valid, then execute it asynchronously
            if (jobWriteDeviceInstanceParameters != null)
            {
                //Executes the job asynchronously
                asyncResult = _JobManager.BeginJob(jobWriteDeviceInstanceParameters.JobId, callback, asyncState);
            }

            //Return the async result.
            return asyncResult;
        }

        /// <summary>
        /// Method provides the instance parameters write
        /// </summary>
        /// <param name="asyncResult">Indicates the Async result of the SingleInstanceWrite method</param>
        /// <returns>DtmItemList</returns>
        public DtmItemList EndSingleInstanceWrite(IAsyncResult asyncResult)
        {
            //Gets the job id from the async result.
            Guid jobId = (asyncResult as AsyncOperation).Id;

            //Forward the call to the Job manager to end the job.
            return (DtmItemList)_JobManager.EndJobWithResult(jobId);
        }

        /// <summary>
        /// Method to cancel any ongoing read/write/Parameter/InstanceParameters async operation to Device
        /// </summary>
        /// <param name="asyncResult">Result of the asynchronous operation.</param>
        public void CancelSingleDeviceDataOperation(IAsyncResult asyncResult)
        {
            //Gets the job id from the async result.
            Guid jobId = (asyncResult as AsyncOperation).Id;

            //Forward the call to the Job manager to cancel the job.
            _JobManager.CancelJob(jobId);
        }

        /// <summary>
        /// Executes the UploadRequest asynchronously.
        /// </summary>
        /// <param name="callback">Callback method to be invoked when UploadRequest method is complete.</param>
        /// <param name="asyncState">User-defined data passed to the callback method.</param>
        /// <param name="invokeId">GUID to identify the job</param>
        /// <param name="progressCallBack">Generic method to notify the frame work with the progress</param>
        /// <param name="abortCallBack">Generic method to communicate frame work if method is aborted</param>
        /// <param name="errorCallback">Generic method to communicate frame work if any error</param>
        /// <returns>Asynchronous result of the asynchronous operation.</returns>
        public IAsyncResult BeginUploadRequest(Guid invokeId, ProgressCallback progressCallBack, AbortCallback abortCallBack, ErrorCallback errorCallback, AsyncCallback callback, object asyncState)
        {
            // For upload, the order is progress, abort, then error callback. Download below passes
            // error before abort, so each array must follow its own job's constructor.
            IAsyncResult asyncResult = null;

            //Create the upload job.
            JobUploadParameters jobUpload = _JobManager.CreateJob(typeof(JobUploadParameters), new object[] { invokeId, _JobManager, _Device, _Log, progressCallBack, abortCallBack, errorCallback }) as JobUploadParameters;

            //If the job is valid, then execute it asynchronously
            if (jobUpload != null)
            {
                //Executes the Upload request Job asynchronously
                asyncResult = _JobManager.BeginJob(jobUpload.JobId, callback, asyncState);
            }

            //Return the async result.
            return asyncResult;
        }

        /// <summary>
        /// Handles the end of the UploadRequest async operation
        /// </summary>
        /// <param name="asyncResult">Indicates the Async result of the  UploadRequest method.</param>
        /// <returns>True if upload requested is successful, else false</returns>
        public bool EndUploadRequest(IAsyncResult asyncResult)
        {
            //Gets the job id from the async result.
            Guid jobId = (asyncResult as AsyncOperation).Id;

            //Forward the call to the Job manager to end the job.
            return (bool)_JobManager.EndJobWithResult(jobId);
        }
        /// <summary>
        /// Executes the Download Request asynchronously
        /// </summary>
        /// <param name="callback">Callback method to be invoked when DownloadRequest method is complete.</param>
        /// <param name="asyncState">User-defined data passed to the callback method.</param>
        /// <param name="invokeId">invokeId of the job</param>
        /// <param name="progressCallBack">Generic method to notify the frame work with the progress</param>
        /// <param name="abortCallBack">Generic method to communicate frame work if method is aborted</param>
        /// <param name="errorCallback">Generic method to communicate frame work if any error</param>
        /// <returns>Asynchronous result of the asynchronous operation.</returns>
        public IAsyncResult BeginDownloadRequest(Guid invokeId, ProgressCallback progressCallBack, AbortCallback abortCallBack, ErrorCallback errorCallback, AsyncCallback callback, object asyncState)
        {
            // The error callback comes before the abort callback here, unlike the upload job.
            // Swapping them would hand each callback to the wrong constructor parameter.
            IAsyncResult asyncResult = null;

            //Create the download job.
            JobDownloadParameters jobDownload = _JobManager.CreateJob(typeof(JobDownloadParameters), new object[] { invokeId, _JobManager, _Device, _Log, progressCallBack, errorCallback,abortCallBack }) as JobDownloadParameters;

            //if the job is valid, then execute it asynchronously
            if (jobDownload != null)
            {
                //Executes the Download request Job asynchronously
                asyncResult = _JobManager.BeginJob(jobDownload.JobId, callback, asyncState);
            }

            //Return the async result.
            return asyncResult;
        }

        /// <summary>
        /// Handles the end of the DownloadRequest async operation
        /// </summary>
        /// <param name="asyncResult">Indicates the Async result of the  DownloadRequest method.</param>
        /// <returns>True if Download request is successful, else false</returns>
        public bool EndDownloadRequest(IAsyncResult asyncResult)
        {
            //Gets the job id from the async result.
            Guid jobId = (asyncResult as AsyncOperation).Id;

            //Forward the call to the Job manager to end the job.
            return (bool)_JobManager.EndJobWithResult(jobId);
        }

        /// <summary>
        /// Method to cancel any ongoing async operations of Upload/Download operation.
        /// </summary>
        /// <param name="asyncResult">Async call object returned by the API</param>
        public void CancelUploadDownloadOperation(IAsyncResult asyncResult)
        {
            //Gets the job id from the async result.
            Guid jobId = (asyncResult as AsyncOperation).Id;

            //Forward the call to the Job manager to cancel the job.
            _JobManager.CancelJob(jobId);
        }
        #endregion

        #region Private

        /// <summary>
        /// Private method to load the package assembly information
        /// </summary>
        /// <returns>AssemblyPackageInformation </returns>
        private AssemblyPackageInformation GetPackageAssemblyInfo()
        {
            //Return the package information.
            return new AssemblyPackageInformation("DeviceASDXXXX.Package", "1.0.5.0", "ecc332b3add3459c", _DTMPath);
        }

        /// <summary>
        /// Initializes the mapping of variable IDs with ExportItem identifiers
        /// </summary>
        private void InitializeExportItemMap()
        {
            // This builds the lookup from variable id to export item name, 81 entries keyed "0" to
            // "80". Dictionary.Add throws on a duplicate key, so every new entry needs a key that
            // is not already used.
            _ExportItemMap = new Dictionary<string, string>();
            _ExportItemMap.Add("0", "DeviceFaultStatus");
            _ExportItemMap.Add("1", "PVvalveValue");
            _ExportItemMap.Add("2", "SVvalveSValue");
            _ExportItemMap.Add("3", "TVvalveValue");
            _ExportItemMap.Add("4", "QVvalveValue");
            _ExportItemMap.Add("5", "percentRange");
            _ExportItemMap.Add("6", "PVLoopcurrent");
            _ExportItemMap.Add("7", "PVURV");
            _ExportItemMap.Add("8", "PVLRV");
            _ExportItemMap.Add("9", "Tag");
            _ExportItemMap.Add("10", "LongTag");
            _ExportItemMap.Add("11", "Distributor");
            _ExportItemMap.Add("12", "Device_type");
            _ExportItemMap.Add("13", "Device_Id");
            _ExportItemMap.Add("14", "config_change_counter");
            _ExportItemMap.Add("15", "Date");
            _ExportItemMap.Add("16", "Write_Protect");
            // Keys are decimal strings, not integers, so lookups must use the same text form. For
            // example "9" finds Tag, while "09" finds nothing.
            _ExportItemMap.Add("17", "Descriptor");
            _ExportItemMap.Add("18", "Message");
            _ExportItemMap.Add("19", "Final_assembly_number");
            _ExportItemMap.Add("20", "universal_revision");
            _ExportItemMap.Add("21", "transmitter_revision");
            _ExportItemMap.Add("22", "software_revision");
            _ExportItemMap.Add("23", "hardware_revision");
            _ExportItemMap.Add("24", "loop_current_mode");
            _ExportItemMap.Add("25", "polling_address");
            _ExportItemMap.Add("26", "request_preambles");
            _ExportItemMap.Add("27", "device_specific_status_0");
            _ExportItemMap.Add("28", "device_specific_status_1");
            _ExportItemMap.Add("29", "device_specific_status_2");
            _ExportItemMap.Add("30", "device_specific_status_3");
            _ExportItemMap.Add("31", "device_specific_status_4");
            _ExportItemMap.Add("32", "device_specific_status_5");
            _ExportItemMap.Add("33", "Extended_Device_Status");
            _ExportItemMap.Add("34", "Device_Operating_Mode");
            _ExportItemMap.Add("35", "Standardized_Status_0");
            // From here on the key does not match the status number in the name. Key "36" maps to
            // device_specific_status_10, and keys 37 to 39 map to statuses 12, 14 and 16.
            _ExportItemMap.Add("36", "device_specific_status_10");
            _ExportItemMap.Add("37", "device_specific_status_12");
            _ExportItemMap.Add("38", "device_specific_status_14");
            _ExportItemMap.Add("39", "device_specific_status_16");
            _ExportItemMap.Add("40", "privitec_range");
            _ExportItemMap.Add("41", "privitec_split");
            _ExportItemMap.Add("42", "privitec_equal");
            _ExportItemMap.Add("43", "privitec_rada");
            _ExportItemMap.Add("44", "privitec_speed");
            _ExportItemMap.Add("45", "privitec_pgain");
            _ExportItemMap.Add("46", "privitec_igain");
            _ExportItemMap.Add("47", "privitec_dgain");
            _ExportItemMap.Add("48", "privitec_zeroup");
            _ExportItemMap.Add("49", "privitec_alarm1l");
            _ExportItemMap.Add("50", "privitec_alarm1h");
            _ExportItemMap.Add("51", "privitec_alarm2l");
            _ExportItemMap.Add("52", "privitec_alarm2h");
            _ExportItemMap.Add("53", "privitec_span");
            _ExportItemMap.Add("54", "privitec_shut");
            _ExportItemMap.Add("55", "privitec_deadzone");
            _ExportItemMap.Add("56", "privitec_output");
            _ExportItemMap.Add("57", "privitec_fullopen");
            _ExportItemMap.Add("58", "privitec_pst_onoff");
            _ExportItemMap.Add("59", "privitec_pst_ramp");
            _ExportItemMap.Add("60", "privitec_pst_response_time");
            // The privitec_pst entries run from key 58 to 61. Key 62 uses a different naming style,
            // PST_TimeInterval, and lookups must use that spelling exactly.
            _ExportItemMap.Add("61", "privitec_pst_cmd");
            _ExportItemMap.Add("62", "PST_TimeInterval");
            _ExportItemMap.Add("63", "privitec_mileage");
            _ExportItemMap.Add("64", "privitec_user_set_parameter_1");
            _ExportItemMap.Add("65", "privitec_user_set_parameter_2");
            _ExportItemMap.Add("66", "privitec_user_set_parameter_3");
            _ExportItemMap.Add("67", "privitec_user_set_parameter_4");
            _ExportItemMap.Add("68", "privitec_user_set_parameter_5");
            _ExportItemMap.Add("69", "privitec_user_set_parameter_6");
            _ExportItemMap.Add("70", "privitec_user_set_parameter_7");
            _ExportItemMap.Add("71", "privitec_user_set_parameter_8");
            _ExportItemMap.Add("72", "privitec_user_set_parameter_9");
            _ExportItemMap.Add("73", "privitec_user_set_parameter_10");
            _ExportItemMap.Add("74", "privitec_user_set_parameter_11");
            _ExportItemMap.Add("75", "privitec_user_set_parameter_12");
            _ExportItemMap.Add("76", "privitec_user_set_parameter_13");
            _ExportItemMap.Add("77", "privitec_user_set_parameter_14");
            _ExportItemMap.Add("78", "privitec_user_set_parameter_15");
            _ExportItemMap.Add("79", "privitec_user_set_parameter_16");
            // Key "80" is the last entry. Its value's suffix, 17, counts the user set parameters 1
            // to 17, which occupy keys 64 to 80.
            _ExportItemMap.Add("80", "privitec_user_set_parameter_17");
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Dispose method for the DeviceDtmBOModel.
        /// </summary>
        public void Dispose()
        {
            // Dispose can be called more than once. The second call finds _Device already null and
            // skips disposing it.
            Dispose(true);
        }


        /// <summary>
        /// If the Device Dtm BO Model is disposed, then reset all the member variables.
        /// </summary>
        /// <param name="isDisposable">is Disposable.</param>
        protected virtual void Dispose(bool isDisposable)
        {
            // After this block every field the Begin, End and Cancel methods use is null. Calling
            // any of them after Dispose throws or passes nulls into new jobs.
            if (isDisposable)
            {
                // Jobs still running keep their own reference to the manager passed at creation.
                // Only this model loses access, so their End and Cancel calls can no longer be
                // made through it.
                _JobManager = null;
                _OnlineCommunication = null;
                _OfflineCommunication = null;
                _OnlineCommChannel = null;
                // The device is the only member disposed here. The communication objects and the
                // channels are only dereferenced, leaving their disposal to whoever else holds
                // them.
                if (_Device != null)
                {
                    // The device is disposed before its reference is cleared, so a running job
                    // holding the same device may see it disposed underneath it.
                    _Device.Dispose();
                }
                _Device = null;
                _Log = null;
            }
        }
        #endregion
    }
}
