/*
 * Reads the current device values for a list of selected DTM items and returns them as a
 * DtmItemList through the job's async result. Each selected id is translated through the export
 * map to an FDA variable, then read from the device one at a time. Each reply becomes an entry
 * with a quality and error code, and its value is wrapped in a variant. Enumerated values become
 * enumerator variables, and item "0" becomes a numeric status code. The shared list is completed
 * either by the callback that supplies the last expected entry or after the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using uDPI.Common;
using uDPI.Device;
using uDTM.Common.JobManager;
using uDTM.DataTypes;
using uDPI.DataTypes;
using uDPI.Delegates;
using uDPI.Util;
using uDTM.Hart;
using uDPI.Log;
using uDPI.Configuration;

namespace DTMASDXXXX.DTMBO.Jobs
{
    internal class JobReadDeviceInstanceParameters : Job
    {
        private IServerDevice _Device;

        private ILogger _Log;

        /// <summary>
        /// Its selection count is the target the read callbacks compare the entry count against to
        /// decide early completion.
        /// </summary>
        private DtmItemSelectionList _DtmSelectionItemIDs;

        /// <summary>
        /// Maps a DTM item id to the FDA variable id; a missing map or key turns the lookup id into
        /// null.
        /// </summary>
        private Dictionary<string, string> _ExportItemMap;

        /// <summary>
        /// Status texts that GetDiagnosticVariant turns into numeric code strings for item "0".
        /// </summary>
        public class DeviceStatusType
        {
            public const string Failed = "Failed";

            public const string Maintanance = "Maintenance";

            public const string Advisory = "Advisory";

            public const string OutOfSpecification = "OutOfSpecification";

            public const string FunctionCheck = "FunctionCheck";

            public const string Good = "Good";
        }

        public JobReadDeviceInstanceParameters(uDTM.Common.JobManager.IJobManager jobManager, Dictionary<string, string> exportItemMap, IServerDevice device, ILogger logger, DtmItemSelectionList dtmSelectionItemIDs) : base(jobManager)
        {
            // Device 
            this._Device = device;

            // Logger
            this._Log = logger;

            // Export Item Map
            this._ExportItemMap = exportItemMap;

            // Selected Item(s)
            this._DtmSelectionItemIDs = dtmSelectionItemIDs;
        }

        /// <summary>
        /// This constructor leaves device, logger and selection unset.
        /// </summary>
        public JobReadDeviceInstanceParameters(Guid jobId, uDTM.Common.JobManager.IJobManager jobManager) : base(jobId, jobManager)
        {
        }

        /// <summary>
        /// The async result is completed when the collected item count reaches the selection
        /// count, else after the loop.
        /// </summary>
        protected override void Execute()
        {
            // Single result list shared by every read callback; the job completes with it even on
            // the early exits, where it is empty.
            DtmItemList dtmItemList = new DtmItemList();
            dtmItemList.DtmItem = new List<DtmItem>();

            // Objects made with the jobId constructor have no device, so they always end here with
            // an empty list; the null-conditional call tolerates the missing logger.
            if (this._Device == null)
            {
                _Log?.Error("JobReadDeviceInstanceParameters:Execute:Failed to get the device instance parameters,_Device is null", LogType.FILE);
                ((uDTM.Common.AsyncOperation<object>)this._AsyncResult).Complete(dtmItemList);
                return;
            }

            if (this._Device.FDADeviceConfiguration == null)
            {
                _Log?.Error("JobReadDeviceInstanceParameters:Execute:Failed to get the device instance parameters,FDADeviceConfiguration is null", LogType.FILE);
                ((uDTM.Common.AsyncOperation<object>)this._AsyncResult).Complete(dtmItemList);
                return;
            }

            // A null selection is skipped and adds no item.
            foreach (DtmItemSelection dtmItemSelection in this._DtmSelectionItemIDs.DtmItemSelections)
            {
                // Each non-null selection yields at most one entry. Its stamp is the current local
                // time cut to whole seconds by the format-and-parse round trip, so 12:30:45.678
                // becomes 12:30:45.
                if (dtmItemSelection != null)
                {
                    // Get the DTM ID
                    var dtmItemId = dtmItemSelection.Id;

                    // The except variable data type timestamp should be DateTime format
                    DateTime timeStamp = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));

                    // Get Exported Item Id
                    string exportItemId = this._ExportItemMap == null || !this._ExportItemMap.ContainsKey(dtmItemId) ? null : this._ExportItemMap[dtmItemId];

                    // Get the variable definition 
                    VariableDefinition variableDefinition = this._Device.FDADeviceConfiguration.GetVariableDefinition(exportItemId);

                    // An unmapped or unknown item gets a Bad entry at once, without any device
                    // read, and still counts toward the completion total.
                    if (variableDefinition == null)
                    {
                        TimeData dataItemTimeStamp
                        = new TimeData();
                        dataItemTimeStamp.Time = timeStamp;
                        dtmItemList.DtmItem.Add(DtmItem.GetDtmItem(dtmItemId, dataItemTimeStamp, QualityBitsEnum.Bad, LimitBitsEnum.NotLimited, "Item not found", ItemErrorDescriptionEnum.OperationAbort));
                    }
                    else
                    {
                        // Build the FDA context
                        DpiList<ReadSpecifier> readSpecifieres = new DpiList<ReadSpecifier>()
                        {
                            new ReadSpecifier(variableDefinition.Name)
                        };

                        // Reads the single variable interactively; the callback below runs per
                        // item and captures this iteration's id, definition and stamp.
                        OperationContext operationContext = new OperationContext() { OperationMode = uDPI.Common.OperationMode.Interactive };

                        IAsyncResult asyncResult = this._Device.Read(operationContext, readSpecifieres, (DpiList<ReadResult> readresults) =>
                        {
                            // Any bad status wins over the value: the entry gets NonSpecific
                            // quality and returns before the completion check, which leaves
                            // completion to the code after the loop.
                            var result = readresults.Find(R => R.IsStatusBad());

                            // If there is a bad result, we need to add it to the Item List and return.
                            if (result != null)
                            {
                                // A null DiagnosticInfo makes the message part format as empty
                                // text.
                                string statusResult = string.Format("Device return statusCode {0}, Message {1}", result.StatusCode, result.DiagnosticInfo?.ErrorText.Text);
                                dtmItemList.DtmItem.Add(DtmItem.GetDtmItem(dtmItemId, new TimeData { Time = timeStamp }, QualityBitsEnum.NonSpecific, LimitBitsEnum.NotLimited, statusResult, ItemErrorDescriptionEnum.OperationAbort));
                                return;
                            }

                            result = readresults.Find(R => R.Name.Equals(variableDefinition.Name));

                            // No result with the variable's name adds a Bad entry, as an unknown item does.
                            if (result == null)
                            {
                                dtmItemList.DtmItem.Add(DtmItem.GetDtmItem(dtmItemId, new TimeData { Time = timeStamp }, QualityBitsEnum.Bad, LimitBitsEnum.NotLimited, "Item not found", ItemErrorDescriptionEnum.OperationAbort));
                                return;
                            }

                            var value = result.GetValue();

                            // A definition with an Enum reference is treated as ENUMERATOR
                            // whatever its declared data type.
                            var dataType = variableDefinition.Enum != null ? FdtDataType.ENUMERATOR : variableDefinition.DataType.GetFdtDataType();

                            if (dataType == FdtDataType.ENUMERATOR || dataType == FdtDataType.BIT_ENUMERATED)
                            {
                                // Replaces the raw value with an EnumeratorVariable holding every
                                // entry plus the one matching the value.
                                value = GetEnumeratorVariable(variableDefinition.Name, value);
                            }

                            // Create the variant
                            var variant = Variant.GetVariant(dataType, value);

                            // Item "0" carries device status text: GetDiagnosticVariant replaces
                            // the variant built above, e.g. "Advisory" becomes a NumberData of
                            // "255". Both branches add Good/CommOk entries and differ only in the
                            // variant.
                            if (dtmItemId == "0")
                            {
                                variant = GetDiagnosticVariant(value.ToString());

                                dtmItemList.DtmItem.Add(DtmItem.GetDtmItem(dtmItemId, new TimeData { Time = timeStamp }, QualityBitsEnum.Good, LimitBitsEnum.NotLimited,
                                                          string.Empty, ItemErrorDescriptionEnum.CommOk, variant));
                            }
                            else
                            {
                                dtmItemList.DtmItem.Add(DtmItem.GetDtmItem(dtmItemId, new TimeData { Time = timeStamp }, QualityBitsEnum.Good, LimitBitsEnum.NotLimited,
                                                                      string.Empty, ItemErrorDescriptionEnum.CommOk, variant));
                            }

                            // Completion happens inside the last read's callback when every item has
                            // an entry, else after the loop below.
                            if (dtmItemList.DtmItem.Count == this._DtmSelectionItemIDs.DtmItemSelections.Count)
                            {
                                ((uDTM.Common.AsyncOperation<object>)this._AsyncResult).Complete(dtmItemList);
                            }
                        });

                        // Blocking on each read keeps the requests one at a time, in selection
                        // order. It also lets the count check see entries added by earlier items.
                        asyncResult.AsyncWaitHandle.WaitOne();
                    }
                }
            }

            // Unless an entry's callback has completed it already.
            if (!this._AsyncResult.IsCompleted)
            {
                ((uDTM.Common.AsyncOperation<object>)this._AsyncResult).Complete(dtmItemList);
            }
        }

        /// <summary>
        /// Get Diagnostic Information.
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public Variant GetDiagnosticVariant(string result)
        {
            Variant diagnosticInformationVariant = new Variant();

            // Unmatched text passes through unchanged, so "Unknown" ends up as the number text
            // "Unknown".
            switch (result)
            {
                case DeviceStatusType.Failed:
                    result = "3"; // OutOfService
                    break;

                case DeviceStatusType.Maintanance:
                    result = "1"; // NeedsMaintenance
                    break;

                case DeviceStatusType.Advisory:
                    result = "255"; // Warning
                    break;

                case DeviceStatusType.OutOfSpecification:
                    result = "4"; // OutOfLimits
                    break;

                case DeviceStatusType.FunctionCheck:
                    result = "7"; // Overridden
                    break;

                // NOTE:  It's possible to receive Device state as "Good" or "" from the control instance.
                case DeviceStatusType.Good:
                case "":
                    result = "0"; // None
                    break;

                default:
                    break;
            }

            // The code is stored as number text, not parsed.
            diagnosticInformationVariant.NumberData = new NumberData { Number = result };

            return diagnosticInformationVariant;
        }

        /// <summary>
        /// Get Enumeration Variable.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private object GetEnumeratorVariable(string name, object value)
        {
            // Each failure path logs and returns this empty instance, with Variable and
            // EnumeratorEntries left unset.
            EnumeratorVariable enumVariable = new EnumeratorVariable();

            if (string.IsNullOrEmpty(name))
            {
                _Log.Error("JobGetParameter::GetEnumeratorVariable:Failed to create the EnumeratorVariable, argument name is empty", LogType.FILE);
                return enumVariable;
            }

            if (this._Device == null || this._Device.FDADeviceConfiguration == null)
            {
                _Log.Error("JobGetParameter::GetEnumeratorVariable:Failed to create the EnumeratorVariable, FDA Configuration is null", LogType.FILE);
                return enumVariable;
            }

            // Looks the variable up again by name; only an EnumVariableDefinition with an Enum
            // reference can go on.
            EnumVariableDefinition enumVariableDefinition = this._Device.FDADeviceConfiguration.GetVariableDefinition(name) as EnumVariableDefinition;

            if (enumVariableDefinition == null || enumVariableDefinition.Enum == null)
            {
                _Log.Error(string.Format("JobGetParameter::GetEnumeratorVariable:Failed to create the EnumeratorVariable, unable to get variable definition (or) Enumeration for the variable {0}", name), LogType.FILE);
                return enumVariable;
            }

            EnumerationDefinition enumerationDefinition = this._Device.FDADeviceConfiguration.GetEnumeration(enumVariableDefinition.Enum);

            if (enumerationDefinition == null)
            {
                _Log.Error(string.Format("JobGetParameter::GetEnumeratorVariable:Failed to create the EnumeratorVariable, unable to get Enumeration Definition for the variable {0}", name), LogType.FILE);
                return enumVariable;
            }

            enumVariable.Variable = new FdtVariable();
            enumVariable.EnumeratorEntries = new EnumeratorEntries();
            enumVariable.EnumeratorEntries.EnumeratorEntry = new List<EnumeratorEntry>();

            // For children {"0": Off, "1": On} and value 1, both entries are listed with indexes 0
            // and 1, and On becomes the selected entry.
            foreach (IConfigurationElement configurationElement in enumerationDefinition.Children)
            {
                // Every child must be an EnumItemDefinition with a numeric Value; the direct cast
                // and Convert.ToUInt32 throw otherwise.
                var enumItemDefinition = (EnumItemDefinition)configurationElement;

                var enumeratorEntry = new EnumeratorEntry()
                {
                    Name = enumItemDefinition.Name,
                    Index = Convert.ToUInt32(enumItemDefinition.Value)
                };

                // Matches by string comparison against value.ToString(). If several items match,
                // the last one is kept; if none matches, Variable.EnumeratorEntry stays unset.
                if (enumItemDefinition.Value.Equals(value.ToString()))
                {
                    enumVariable.Variable.EnumeratorEntry = enumeratorEntry;
                }

                enumVariable.EnumeratorEntries.EnumeratorEntry.Add(enumeratorEntry);
            }

            return enumVariable;
        }
    }
}
