/*
 * Reads the current values of a chosen set of items from a device and returns them as a
 * DtmItemList through the job's async operation. Execute maps each selection id to an exported
 * name, looks up its variable definition and issues a one-item Read, then waits on that read's
 * handle before moving to the next selection. The read callback adds exactly one entry per
 * selection: a Bad entry when the device reports a bad status or the name is absent from the
 * results, otherwise a Good entry whose variant is built from the value. Enumerated values are
 * expanded into an enumerator listing by GetEnumeratorVariable, and the item with id "0" is turned
 * into a diagnostic number by GetDiagnosticVariant. The callbacks share itemList and _AsyncResult,
 * and CompleteIfAllItemsAdded completes the operation once the entry count reaches the selection
 * count, with a fallback completion after the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using uDTM.Common.ByteFunctions;
using uDPI.Device;
using uDPI.Log;
using uDPI.Util;
using uDTM.DataTypes;
using uDPI.DataTypes;
using uDTM.DataTypes.ByteFunctions;
using uDTM.Common;
using uDTM.Common.JobManager;
using uDPI.Delegates;
using uDPI.Common;

namespace DTMASDXXXX.DTMBO.Jobs
{
    class JobReadDeviceInstanceParameters : Job
    {
        #region Private Fields
        /// <summary>
        /// Class member variable to hold the ServerDevice Instance
        /// </summary>
        private IServerDevice _Device;
        /// <summary>
        /// Class member variable to hold the Logger Instance
        /// </summary>
        private ILogger _Log;
        /// <summary>
        /// Class member variable to hold the DtmItemSelectionList
        /// </summary>
        private DtmItemSelectionList _DtmSelectionItemIDs;
        /// <summary>
        /// Class member variable to hold the Export Item Map
        /// </summary>
        private Dictionary<string, string> _ExportItemMap;

        #endregion Private Fields
        #region Constructors

        /// <summary>
        /// To Initialize the new instance of the ReadDeviceInstanceParameters class 
        /// </summary>
        /// <param name="jobManager">Job Manager instance</param>
        /// <param name="exportItemMap">Export Item Map (Id,Name)</param>
        /// <param name="device">IServerDevice Instance</param>
        /// <param name="logger">Logger Instance</param>
        /// <param name="dtmSelectionItemIDs">Selection Item IDs</param>
        public JobReadDeviceInstanceParameters(IJobManager jobManager, Dictionary<string,string> exportItemMap, IServerDevice device, ILogger logger, DtmItemSelectionList dtmSelectionItemIDs)
            : base(jobManager)
        {
            _Device = device;
            _Log = logger;
            _ExportItemMap = exportItemMap;
            // No null checks are made here. Execute reads _DtmSelectionItemIDs.DtmItemSelections
            // after the device guards, so a null selection list throws there. A null export map is
            // tolerated, because every id then gets a null exported name.
            _DtmSelectionItemIDs = dtmSelectionItemIDs;
        }

        /// <summary>
        /// This constructor leaves every field null, so Execute takes the null-device guard and
        /// completes with an empty list; the logger call there uses ?. and so does not throw.
        /// </summary>
        public JobReadDeviceInstanceParameters(Guid jobId, IJobManager jobManager)
            : base(jobId, jobManager)
        {
        }

        #endregion Constructors
        #region Overriden Methods
        /// <summary>
        /// Read the values of all selected Dtm items
        /// </summary>
        protected override void Execute()
        {
            // This one list is captured by every read callback and by the completion checks, and
            // entries are appended in selection order.
            DtmItemList itemList = new DtmItemList();
            itemList.DtmItem = new List<DtmItem>();

            // Both guards complete the async operation with an empty list and return.
            if (_Device == null)
            {
                this._Log?.Error("JobReadDeviceInstanceParameters:Execute:Failed to get the device instance parameters,_Device is null", LogType.FdtContainer);
                (this._AsyncResult as AsyncOperation<object>).Complete(itemList);
                return;
            }

            if (_Device.FDADeviceConfiguration == null)
            {
                this._Log?.Error("JobReadDeviceInstanceParameters:Execute:Failed to get the device instance parameters,FDADeviceConfiguration is null", LogType.FdtContainer);
                (this._AsyncResult as AsyncOperation<object>).Complete(itemList);
                return;
            }

            //Read the Device Instance Parameters
            foreach (DtmItemSelection dtmItemSelection in _DtmSelectionItemIDs.DtmItemSelections)
            {
                if (dtmItemSelection != null)
                {
                    string id = dtmItemSelection.Id;
                    // Formatting to whole seconds and parsing back drops the fraction, so
                    // 10:15:30.742 becomes 10:15:30. The stamp is taken before the read and is
                    // used for whichever entry this selection produces.
                    DateTime timeStamp = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
                    // The device is queried by the exported name mapped from the id, not by the id
                    // itself. An id missing from the map gets no name, so it takes the Bad entry below.
                    string exportedItemName = _ExportItemMap == null || !_ExportItemMap.ContainsKey(id) ? null : _ExportItemMap[id];

                    VariableDefinition def = _Device.FDADeviceConfiguration.GetVariableDefinition(exportedItemName);
                    if (def == null)
                    {
                        // An unknown item still gets a Bad entry, so it counts toward the
                        // completion check.
                        itemList.DtmItem.Add(DtmItem.GetDtmItem(id,
                            new TimeData { Time = timeStamp },
                            QualityBitsEnum.BadNoSpecificReason,
                            LimitBitsEnum.None,
                            "Item not found",
                            ItemErrorDescriptionEnum.NotFound,
                            null));
                        CompleteIfAllItemsAdded(itemList);
                        // Skips the device read for this selection, so no callback runs for it.
                        continue;
                    }

                    // Only one specifier is sent, named by the definition rather than by the id;
                    // the same def.Name is matched against the results further down.
                    DpiList<ReadSpecifier> readItems = new DpiList<ReadSpecifier>() { 
                                new ReadSpecifier(def.Name) 
                            };
                    OperationContext context = new OperationContext() { OperationMode = OperationMode.Update };


                    // id, timeStamp and def are declared inside the loop body, so each callback
                    // captures its own iteration's values even though the reads are issued one
                    // after another.
                    IAsyncResult result = _Device.Read(context, readItems, (readresults) =>
                    {
                        //Find whether there is any Bad result
                        ReadResult result1 = readresults.Find(R => R.IsStatusBad());
                        if (result1 != null)
                        {
                            // When DiagnosticInfo is null the conditional yields null, and
                            // string.Format renders it as empty, giving for example "Device return
                            // statusCode X, Message " with nothing after it.
                            string errorMsg = string.Format("Device return statusCode {0}, Message {1}", result1.StatusCode, result1.DiagnosticInfo?.ErrorText.Text);
                            itemList.DtmItem.Add(DtmItem.GetDtmItem(id,
                                                 new TimeData { Time = timeStamp },
                                                 QualityBitsEnum.BadDeviceFailure,
                                                 LimitBitsEnum.None,
                                                 errorMsg,
                                                 ItemErrorDescriptionEnum.NotFound,
                                                 null));
                            CompleteIfAllItemsAdded(itemList);
                            return;
                        }

                        ReadResult result2 = readresults.Find(R => R.Name.Equals(def.Name));
                        if (result2 == null)
                        {
                            itemList.DtmItem.Add(DtmItem.GetDtmItem(id,
                                                 new TimeData { Time = timeStamp },
                                                 QualityBitsEnum.BadNoSpecificReason,
                                                 LimitBitsEnum.None,
                                                 "Item not found",
                                                 ItemErrorDescriptionEnum.NotFound,
                                                 null));
                            CompleteIfAllItemsAdded(itemList);
                            return;
                        }

                        // The raw value is converted using the type from the variable definition,
                        // not a type carried by the result.
                        Object val = result2.GetValue();
                        FdtDataType fdtDatatype = Extension.GetFdtDataType(def.DataType);

                        if (fdtDatatype == FdtDataType.Enumerated || fdtDatatype == FdtDataType.BitEnumerated)
                        {
                            // The raw value is replaced by an EnumeratorVariable before the
                            // Variant is built. On any lookup failure that object is empty rather
                            // than null, and it still goes into the variant.
                            val = GetEnumeratorVariable(def.Name, val);
                        }

                        Variant variant = Variant.GetVariant(fdtDatatype, val);

                        // Id "0" is special: the typed variant built above is discarded, and the
                        // value's string form is mapped to a diagnostic number instead.
                        if (id == "0")
                        {
                            variant = GetDiagnosticVariant(val.ToString());
                            itemList.DtmItem.Add(DtmItem.GetDtmItem(id,
                                                 new TimeData { Time = timeStamp },
                                                 QualityBitsEnum.GoodLocalOverride,
                                                 LimitBitsEnum.None,
                                                 string.Empty,
                                                 ItemErrorDescriptionEnum.NoError,
                                                 variant));

                        }
                        else
                        {
                            itemList.DtmItem.Add(DtmItem.GetDtmItem(id,
                                                new TimeData { Time = timeStamp },
                                                QualityBitsEnum.GoodLocalOverride,
                                                LimitBitsEnum.None,
                                                 string.Empty,
                                                ItemErrorDescriptionEnum.NoError,
                                                 variant));
                        }

                        // The operation completes when an entry brings the list up to the number
                        // of selections, Bad and not-found entries included.
                        CompleteIfAllItemsAdded(itemList);
                    }, null, null);

                    // Blocks the job's thread on this read's handle, so the next selection's read
                    // is not issued until this one signals.
                    result.AsyncWaitHandle.WaitOne();
                }
            }

            // An empty selection, or one with a null entry, never brings the list up to the
            // selection count, so the operation completes here if no entry completed it.
            if (!this._AsyncResult.IsCompleted)
            {
                (this._AsyncResult as AsyncOperation<object>).Complete(itemList);
            }
        }

        /// <summary>
        /// Completes the operation once every selection has an entry.
        /// </summary>
        private void CompleteIfAllItemsAdded(DtmItemList itemList)
        {
            // The check is for equality with the full selection count. For example, with three
            // selections the third added entry completes the operation, and the first two do
            // nothing.
            if (itemList.DtmItem.Count == _DtmSelectionItemIDs.DtmItemSelections.Count)
            {
                (this._AsyncResult as AsyncOperation<object>).Complete(itemList);
            }
        }

        /// <summary>
        /// Maps a status name to a number string, for example "Advisory" to "255". "Good" and the
        /// empty string both map to "0". Matching is case-sensitive, and a string that matches no
        /// case passes through unchanged into Number, so "Unknown" stays "Unknown". A null input
        /// matches no case and leaves Number null.
        /// </summary>
        public Variant GetDiagnosticVariant(string result)
        {
            Variant variant = new Variant();
            switch (result)
            {
                case DeviceStatusType.Failed:
                    result = "3";
                    break;
                // The constant's value is spelled "Maintenance", and it is that value, not the
                // member name, that the switch compares against.
                case DeviceStatusType.Maintanance:
                    result = "1";
                    break;
                case DeviceStatusType.Advisory:
                    result = "255";
                    break;
                case DeviceStatusType.OutOfSpecification:
                    result = "4";
                    break;
                case DeviceStatusType.FunctionCheck:
                    result = "7";
                    break;
                case DeviceStatusType.Good:
                case "":
                    result = "0";
                    break;
            }
            variant.NumberData = new NumberData() { Number = result };
            return variant;
        }
        /// <summary>
        /// To Assign Enumeration value
        /// </summary>
        /// <param name="name">Tag Name</param>
        /// <param name="value">Object</param>
        /// <returns>Returns the Enumeration value</returns>
        private object GetEnumeratorVariable(string name, Object value)
        {
            // Every failure path returns this object with no Variable and no entries, so callers
            // always get a non-null result.
            EnumeratorVariable enumerator = new EnumeratorVariable();
            if (string.IsNullOrEmpty(name))
            {
                _Log.Error("JobGetParameter::GetEnumeratorVariable:Failed to create the EnumeratorVariable, argument name is empty", LogType.FdtContainer);
                return enumerator;
            }

            if (_Device == null || _Device.FDADeviceConfiguration == null)
            {
                _Log.Error("JobGetParameter::GetEnumeratorVariable:Failed to create the EnumeratorVariable, FDA Configuration is null", LogType.FdtContainer);
                return enumerator;
            }

            // The as cast turns a definition of any other kind into null, which sends it down the
            // failure path below.
            EnumVariableDefinition enumVariable = _Device.FDADeviceConfiguration.GetVariableDefinition(name) as EnumVariableDefinition;
            if (enumVariable == null || enumVariable.Enum == null)
            {
                _Log.Error($"JobGetParameter::GetEnumeratorVariable:Failed to create the EnumeratorVariable, unable to get variable definition (or) Enumeration for the variable {name}", LogType.FdtContainer);
                return enumerator;
            }

            // The enumeration is found through the reference held in the variable definition's
            // Enum, not by the variable's name.
            EnumerationDefinition enumDef = _Device.FDADeviceConfiguration.GetEnumeration(enumVariable.Enum);
            if (enumDef == null)
            {
                _Log.Error($"JobGetParameter::GetEnumeratorVariable:Failed to create the EnumeratorVariable, unable to get Enumeration Definition for the variable {name}", LogType.FdtContainer);
                return enumerator;
            }

            enumerator.Variable = new FdtVariable();
            enumerator.EnumeratorEntries = new EnumeratorEntries();
            enumerator.EnumeratorEntries.EnumeratorEntry = new List<EnumeratorEntry>();

            // Every child must be an EnumItemDefinition, or the explicit cast throws
            // InvalidCastException. Each entry takes its item's name.
            foreach (var childEnumItem in enumDef.Children)
            {
                EnumItemDefinition enumItem = (EnumItemDefinition)childEnumItem;
                // Value must convert to an unsigned 32-bit number to become Index. An item is
                // selected when its Value equals the read value's string form, so a read value of
                // 2 selects the item whose Value equals "2".
                EnumeratorEntry entry = new EnumeratorEntry { Name = enumItem.Name, Index = Convert.ToUInt32(enumItem.Value) };
                if (enumItem.Value.Equals(value.ToString()))
                {
                    // If several items match, the last one wins. If none match, Variable is left
                    // with no selected entry, while every item is still listed.
                    enumerator.Variable.EnumeratorEntry = entry;
                }
                enumerator.EnumeratorEntries.EnumeratorEntry.Add(entry);
            }

            return enumerator;
        }
        #endregion Overriden Methods
        #region classes
        /// <summary>
        /// These const strings are the status names GetDiagnosticVariant matches. Because they are
        /// const, they can serve as case labels in its switch.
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

        #endregion
    }
}
