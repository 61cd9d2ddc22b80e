/*
 * Compares each upload parameter as held in the DTM instance data set with the value read from the
 * device, and completes the job's asynchronous result with an OnlineCompareResult. Execute gets
 * the parameter list from the device's FDA configuration through GetParameterCollection. It reads
 * the list once in offline mode and once in online mode, blocking on each read's wait handle so
 * the two reads run one after the other. The offline callback stores the DTM values in a local,
 * and the online callback walks that local, comparing formatted values and adding one
 * EnumeratorEntry per difference. Early exits complete _AsyncResult directly, and the online
 * callback completes it at the end of its work.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using uDPI.DataTypes;
using uDPI.Device;
using uDPI.Log;
using uDPI.Common;
using uDPI.Delegates;

using uDTM.Common;
using uDTM.DataTypes;
using uDTM.Common.JobManager;

namespace DTMASDXXXX.DTMBO.Jobs
{
    /// <summary>
    /// Class contains the actual realzation that is executed as job.
    /// This class actually compares the data items in the devices with the items in the DTM
    /// </summary>
    internal class JobOnlineCompare : Job
    {
        #region Member

        /// <summary>
        /// Set only by the constructors; Execute returns at once if the device is null.
        /// </summary>
        private IServerDevice  _Device          = null;
        private ILogger        _Log             = null;
        private ProgressCallback _ProgressCallBack = null;
        private AbortCallback    _AbortCallBack    = null;

        #endregion Member

        #region Constructor


        /// <summary>
        /// Both constructors store the same four dependencies and differ only in whether the base
        /// Job is given an explicit job id.
        /// </summary>
        public JobOnlineCompare(IJobManager jobManager, IServerDevice device, ILogger logger, ProgressCallback progressCallback, AbortCallback abortCallback)
          :base(jobManager)
        {
            _Device = device;
            _Log = logger;
            _ProgressCallBack = progressCallback;
            _AbortCallBack = abortCallback;
        }

        public JobOnlineCompare(Guid jobId, IJobManager jobManager, IServerDevice device, ILogger logger, ProgressCallback progressCallback, AbortCallback abortCallback)
            : base(jobId, jobManager)
        {
            _Device = device;
            _Log = logger;
            _ProgressCallBack = progressCallback;
            _AbortCallBack = abortCallback;
        }

        #endregion Constructor

        /// <summary>
        /// Runs the compare and hands its outcome to the job manager through _AsyncResult rather
        /// than a return value.
        /// </summary>
        protected override void Execute()
        {
            OnlineCompareResult onlineCompareResult = new OnlineCompareResult();

            // With no device, the job completes with the newly created result and no compare data.
            if (_Device == null)
            {
                (_AsyncResult as AsyncOperation<object>).Complete(onlineCompareResult);
                return;
            }

            DpiList<ReadSpecifier> parameterCollection = GetParameterCollection();
            // An empty or missing parameter list counts as a match, so the result is flagged Equal
            // without any device access.
            if ((parameterCollection == null) || (parameterCollection.Count <= 0))
            {
                _Log.Debug("JobOnlineCompare::Execute: No parameters found to compare the data.",LogType.Dtm);
                onlineCompareResult.CompareResult = new CompareResult
                {
                    StatusFlag = CompareStatusFlag.Equal
                };

                (_AsyncResult as AsyncOperation<object>).Complete(onlineCompareResult);
                return;
            }

            // Pre-creates the entry list so that mismatches found in the online callback can be
            // appended without null checks.
            onlineCompareResult.CompareResult = new CompareResult
            {
                StatusInformation = new StatusInformation
                {
                    EnumeratorEntries = new List<EnumeratorEntry>(),
                }
            };

            DpiList<ReadResult> dtmInstanceParameters = null;
            // Offline mode reads the DTM's own stored values for the parameter list, as the error
            // tag below states. Any bad status in the response discards the whole response and
            // records a notConnected communication error.
            var cookie = _Device.Read(new OperationContext { OperationMode = uDPI.Common.OperationMode.Offline }, parameterCollection, (readResponse) => 
                {
                    if (readResponse.Find((R)=> R.IsStatusBad()) != null)
                    {
                        FdtCommunicationError err = new FdtCommunicationError
                        {
                            CommunicationErrorAttr = CommunicationErrorsEnum.notConnected,
                            Tag = "Failed to read dtm instance data set."
                        };
                        onlineCompareResult.CommunicationError = err;
                    }
                    else
                    {
                        dtmInstanceParameters = readResponse;
                    }
                },null,null);
            // Blocks until the offline read signals. The online read below depends on
            // dtmInstanceParameters having been set by that callback.
            cookie.AsyncWaitHandle.WaitOne();

            // A failed offline read ends the job here, and the device is never read online.
            if (onlineCompareResult.CommunicationError != null)
            {
                (_AsyncResult as AsyncOperation<object>).Complete(onlineCompareResult);
                return;
            }

            DpiList<ReadResult> deviceInstanceParameters = null;
            // The online read fetches the same parameter list from the device. Its callback does
            // the comparison and completes the job on every path inside it.
            cookie = _Device.Read(new OperationContext { OperationMode = uDPI.Common.OperationMode.Online }, parameterCollection, 
                (readResults) =>
                {
                    if (readResults.Find((R)=>R.IsStatusBad()) != null)
                    {
                        FdtCommunicationError err = new FdtCommunicationError
                        {
                            CommunicationErrorAttr = CommunicationErrorsEnum.notConnected,
                            Tag = "Failed to read device instance data set."
                        };
                        onlineCompareResult.CommunicationError = err;
                        onlineCompareResult.CompareResult = null;
                        (_AsyncResult as AsyncOperation<object>).Complete(onlineCompareResult);
                        return;
                    }

                    deviceInstanceParameters = readResults;

                    // entryIndex numbers the mismatch entries from zero, so the first difference
                    // gets Index 0 and the second gets Index 1. Despite its name, valuesEqual
                    // becomes true as soon as any difference is found.
                    uint entryIndex = 0;
                    bool valuesEqual = false;
                    
                    foreach (ReadResult dtmInstanceParameter in dtmInstanceParameters)
                    {
                        // Null entries and parameters without a variable definition are skipped
                        // and do not stop the compare.
                        if (dtmInstanceParameter == null)
                            continue;

                        VariableDefinition variableDefinition = _Device.FDADeviceConfiguration.GetVariableDefinition(dtmInstanceParameter.Name);
                        if (variableDefinition == null)
                        {
                            _Log.Error(string.Format("JobOnlineCompare::Compare: VariableDefinition is Null for ItemName = {0}",dtmInstanceParameter.Name),LogType.Dtm);
                            continue;
                        }

                        // Parameters whose storage type is "Dynamic" are left out of the compare.
                        if (variableDefinition.StorageType.Equals("Dynamic"))
                            continue;  

                        if (deviceInstanceParameters == null)
                        {
                            onlineCompareResult.CompareResult = null;
                            (_AsyncResult as AsyncOperation<object>).Complete(onlineCompareResult);
                            return;
                        }

                        // Device values are matched to DTM values by name, and the first match is
                        // used if a name repeats.
                        var deviceParamVal = deviceInstanceParameters.Where(P => P.Name == dtmInstanceParameter.Name).FirstOrDefault();
                        // A parameter missing from the device response ends the compare as a
                        // communication error, and entries added so far are kept.
                        if (deviceParamVal == null)
                        {
                            onlineCompareResult.CompareResult.StatusFlag = CompareStatusFlag.CommunicationError;
                            (_AsyncResult as AsyncOperation<object>).Complete(onlineCompareResult);
                            return;
                        }

                        string deviceValue = string.Empty;
                        string dtmValue    = string.Empty;
                        // Float values are compared after formatting to two decimals. For example,
                        // 1.004 and 1.001 both give "1.00" and count as equal. All other types are
                        // compared through ToString, and a null value on either side becomes the
                        // empty string.
                        if (variableDefinition.DataType.Equals("Float"))
                        {
                            deviceValue = deviceParamVal.GetValue() == null ? string.Empty : string.Format("{0:0.00}", deviceParamVal.GetValue());
                            dtmValue    = dtmInstanceParameter.GetValue() == null ? string.Empty : string.Format("{0:0.00}", dtmInstanceParameter.GetValue());
                        }
                        else
                        {
                            deviceValue = deviceParamVal.GetValue() == null ? string.Empty : deviceParamVal.GetValue().ToString();
                            dtmValue    = dtmInstanceParameter.GetValue() == null ? string.Empty : dtmInstanceParameter.GetValue().ToString();
                        }

                        // Only differing parameters produce an entry, whose Descriptor shows both
                        // values, for example "Dtm value = 5, Device value = 7".
                        if (!deviceValue.Equals(dtmValue))
                        {
                            valuesEqual = true;
                            string compareInfo = string.Format("Dtm value = {0}, Device value = {1}", dtmValue, deviceValue);
                            EnumeratorEntry parameterEntry = new EnumeratorEntry
                            {
                                Index = entryIndex,
                                Name = deviceParamVal.Name,
                                Descriptor = compareInfo
                            };

                            onlineCompareResult.CompareResult.StatusInformation.EnumeratorEntries.Add(parameterEntry);
                            entryIndex++;
                        }
                    }

                    // With no differences, StatusInformation is removed so that an Equal result
                    // carries no entry list. Otherwise the collected entries are kept with a
                    // NotEqual flag.
                    if (!valuesEqual)
                    {
                        onlineCompareResult.CompareResult.StatusFlag = CompareStatusFlag.Equal;
                        onlineCompareResult.CompareResult.StatusInformation = null;
                        _Log.Debug("JobOnlineCompare::Compare: Values are equal",LogType.Dtm);
                    }
                    else
                    {
                        onlineCompareResult.CompareResult.StatusFlag = CompareStatusFlag.NotEqual;
                        _Log.Debug("JobOnlineCompare::Execute: Values are not equal",LogType.Dtm);
                    }

                    (_AsyncResult as AsyncOperation<object>).Complete(onlineCompareResult);
            },null,null);

            // Waits for the online read. If that callback has already completed the job, the check
            // below does nothing.
            cookie.AsyncWaitHandle.WaitOne();

            // The online read's callback completes the job itself; it is completed here only if
            // that did not happen.
            if (onlineCompareResult.CommunicationError != null && !_AsyncResult.IsCompleted)
            {
                onlineCompareResult.CompareResult = null;
                (_AsyncResult as AsyncOperation<object>).Complete(onlineCompareResult);
                return; 
            }
        }

        /// <summary>
        /// Returns an empty list, not null, when the device or its FDA configuration is missing.
        /// Otherwise it returns whatever GetUploadItems returns, which Execute still checks for
        /// null.
        /// </summary>
        private DpiList<ReadSpecifier> GetParameterCollection()
        {
            DpiList<ReadSpecifier> parameterCollection = new DpiList<ReadSpecifier>();

            if ((_Device == null) || (_Device.FDADeviceConfiguration == null))
            {
                _Log.Error("JobOnlineCompare::GetParameterCollection: Failed to get Parameter Collection. FDA Configuration Object is null", LogType.Dtm);
                return parameterCollection;
            }

            parameterCollection = _Device.FDADeviceConfiguration.GetUploadItems();
            return parameterCollection;
        }

        /// <summary>
        /// Releases the logger and callbacks only on an explicit dispose, then lets the base Job
        /// finish its own disposal.
        /// </summary>
        protected override void Dispose(bool isDisposed)
        {
            if (isDisposed)
            {
                _Log = null;
                _ProgressCallBack = null;
                _AbortCallBack = null;
            }

            base.Dispose(isDisposed);
        }
    }
}
