/*
 * Reads the current offline value of every exported variable and returns them as a DtmVariables
 * set named "DeviceVariables". Execute walks the export map's values, resolves each variable
 * definition, issues one offline read per variable and blocks on its wait handle before the next.
 * The reads therefore run one at a time in map order. The read callback converts the value into a
 * DtmVariable according to its data type and tags it with the application domain given to the
 * constructor. Completion of the async result is tied to a running count of visited map entries.
 */
using System;
using System.Collections.Generic;
using uDPI;
using uDPI.Common;
using uDPI.Configuration;
using uDPI.DataTypes;
using uDPI.Device;
using uDPI.Log;
using uDTM.Common;
using uDTM.Common.JobManager;
using uDTM.DataTypes;

namespace DTMASDXXXX.DTMBO.Jobs
{
    public class JobGetParameters : Job
    {
        #region Member Variables

        /// <summary>
        /// Copied into the semantic information of every variable produced.
        /// </summary>
        private string _ApplicationDomain = string.Empty;
        private ILogger _Logger;
        private IServerDevice _OfflineDevice;
        /// <summary>
        /// Only the values, which are variable names, are read here; the keys play no part.
        /// </summary>
        private Dictionary<string, string> _ExportItemMap;
        #endregion

        #region Constructors
        public JobGetParameters(IJobManager jobManager, string applicationDomain, Dictionary<string, string> exportItemMap, IServerDevice offlineDevice, ILogger logger)
            : base(jobManager)
        {
            _ApplicationDomain = applicationDomain;
            _OfflineDevice = offlineDevice;
            _Logger = logger;
            _ExportItemMap = exportItemMap;
        }
        #endregion

        #region Protected methods

        protected override void Execute()
        {
            DtmVariables parameters = new DtmVariables();
            parameters.Name = "DeviceVariables";

            // On these guards the result carries no DtmVariable list at all, not an empty one.
            if (_OfflineDevice == null || _OfflineDevice.FDADeviceConfiguration == null)
            {
                _Logger.Error(string.Format("JobGetParameters::Execute:Failed to get device parameters. Device object is null"));
                _AsyncResult.Complete(parameters);
                return;
            }

            if (_ExportItemMap == null || _ExportItemMap.Count == 0)
            {
                _Logger.Error(string.Format("JobGetParameters::Execute:Failed to get device parameters. No Export Items available"));
                _AsyncResult.Complete(parameters);
                return;
            }

            parameters.DtmVariable = new List<DtmVariable>();

            // Counts every map value visited, null ones included, so it equals the map count only
            // while the last entry is being handled and after the loop.
            int exportItemCount = 0;
            foreach (string exportId in _ExportItemMap.Values)
            {
                exportItemCount++;
                if (exportId != null)
                {
                    VariableDefinition varDefinition = _OfflineDevice.FDADeviceConfiguration.GetVariableDefinition(exportId);
                    if (varDefinition == null)
                    {
                        // Completes the result when the missing definition belongs to the last map
                        // entry.
                        if (_ExportItemMap.Values.Count == exportItemCount)
                        {
                            _AsyncResult.Complete(parameters);
                        }

                        _Logger.Error(
                            string.Format(
                                "JobGetParameters::Execute : Variable Definition is null for the item {0}",
                                exportId));
                        continue;
                    }

                    string itemName = varDefinition.Name;
                    // Any non-null Enum name forces Enumerated whatever the declared data type;
                    // otherwise GetFdtDataType maps the data type name.
                    FdtDataType dataType = varDefinition.Enum != null ? FdtDataType.Enumerated : varDefinition.DataType.GetFdtDataType();

                    // Set inside the read callback; the callback returns before using it when the
                    // read status is not good.
                    object value = null;

                    DpiList<ReadSpecifier> reqData = new DpiList<ReadSpecifier>(new ReadSpecifier(itemName));

                    // WaitOne below holds the loop until this read's handle is signalled, so only
                    // one read is outstanding at a time and variables are appended in map order.
                    IAsyncResult namurReadData = _OfflineDevice.Read(new OperationContext { OperationMode = uDPI.Common.OperationMode.Offline }, reqData, readResponse =>
                    {
                        ReadResult result = readResponse.Find(R => R.Name.Equals(itemName));

                        if (result.IsStatusGood())
                        {
                            // The read value is kept as text, or as an empty string when a good
                            // read carries no value; e.g. a double 12.5 becomes "12.5" under the
                            // current culture.
                            value = result.GetValue() != null ? result.GetValue().ToString() : string.Empty;
                        }
                        else
                        {
                            if (_ExportItemMap.Values.Count == exportItemCount)
                            {
                                _AsyncResult.Complete(parameters);
                            }

                            return;
                        }

                        // Starts as an empty variable. The branches that find no value set it to
                        // null so nothing is added, while FdtDataType.Invalid leaves this empty
                        // object, which is then added.
                        DtmVariable var = new DtmVariable();

                        // Boolean values are normalised: "True" in any casing becomes "1", any
                        // other non-empty text becomes "0", and empty text stays empty.
                        if (varDefinition.DataType.ToLower() == "bool" && !string.IsNullOrEmpty(value.ToString()))
                        {
                            value = value.ToString().ToLower() == "true" ? "1" : "0";
                        }

                        switch (dataType)
                        {
                            case FdtDataType.Integer:
                            case FdtDataType.FloatingPointNumber:
                            case FdtDataType.FixedPointNumber:
                            case FdtDataType.VisibleString:
                            case FdtDataType.OctetString:
                            case FdtDataType.ReferenceRecord:
                                // Numeric and plain string types all go through
                                // CreateNumberVariable with the definition's limit strings.
                                var = DtmVariable.CreateNumberVariable(itemName, dataType, value, varDefinition.LowerLimit, varDefinition.UpperLimit);
                                break;

                            case FdtDataType.Enumerated:
                            case FdtDataType.ReferenceEnum:
                                // value is always a string at this point, so this check only
                                // catches an empty read value.
                                if (value == null || string.IsNullOrEmpty(value as string))
                                {
                                    var = null;
                                    break;
                                }
                                Dictionary<uint, string> enumeratorItems = GetEnumeratorItems(itemName, value);
                                var = DtmVariable.CreateEnumeratorVariable(itemName, dataType, value.ToString(), enumeratorItems);
                                break;

                            case FdtDataType.BitEnumerated:
                            case FdtDataType.PackedASCII:
                            case FdtDataType.EUC:
                            case FdtDataType.UTF8:
                                if (value == null || string.IsNullOrEmpty(value as string))
                                {
                                    var = null;
                                    break;
                                }

                                var = DtmVariable.CreateStringVariable(itemName, dataType, value.ToString());
                                break;

                            case FdtDataType.Date:
                                if (value == null || string.IsNullOrEmpty(value as string))
                                {
                                    var = null;
                                    break;
                                }
                                DateTime date = DateTime.MinValue;
                                string today;

                                if (DateTime.TryParse(value.ToString(), out date))
                                {
                                    // The date is reformatted with the current culture's short
                                    // date pattern. Text that does not parse falls back to today's
                                    // UTC date, e.g. "n/a" gives today rather than an error.
                                    today = date.ToShortDateString();
                                    var = DtmVariable.CreateStringVariable(itemName, dataType, today);
                                }
                                else
                                {
                                    _Logger.Error("JobGetParameters::GetDtmVariables:Failed to convert DateTime value");
                                    today = DateTime.UtcNow.ToShortDateString();

                                    var = DtmVariable.CreateStringVariable(itemName, dataType, today);
                                }

                                break;

                            case FdtDataType.Time:
                            case FdtDataType.TimeValue:
                            case FdtDataType.DurationValue:
                                // Time types have no empty-value check: empty text fails TryParse
                                // and the variable gets the current UTC time.
                                DateTime time = DateTime.MinValue;
                                if (DateTime.TryParse(value.ToString(), out time))
                                {
                                    var = DtmVariable.CreateDateTimeVariable(itemName, dataType, time);
                                }
                                else
                                {
                                    _Logger.Error("JobGetParameters::Execute:Failed to convert DateTime value");
                                    var = DtmVariable.CreateDateTimeVariable(itemName, dataType, DateTime.UtcNow);
                                }
                                break;

                            case FdtDataType.OctetString500:
                            case FdtDataType.ReferenceOctetString500:
                                var = DtmVariable.CreateBinaryVariable(itemName, dataType, value.ToString());
                                break;

                            case FdtDataType.Structure:
                                // GetStructuredItems returns an empty list, so structured
                                // variables carry no elements.
                                List<StructElement> structElements = GetStructuredItems(itemName, value);
                                var = DtmVariable.CreateStructuredVariable(itemName, dataType, value.ToString(), structElements);
                                break;
                            case FdtDataType.Invalid:
                                break;

                            default:
                                var = DtmVariable.CreateNumberVariable(itemName, dataType, value, varDefinition.LowerLimit, varDefinition.UpperLimit);
                                break;
                        }

                        // Each added variable gets one semantic entry pairing the constructor's
                        // application domain with the variable name.
                        if (var != null)
                        {
                            SemanticInformation semanticInformation = new SemanticInformation()
                            {
                                ApplicationDomain = _ApplicationDomain,
                                SemanticId = itemName
                            };

                            var.SemanticInformation = new List<SemanticInformation>();
                            var.SemanticInformation.Add(semanticInformation);
                            parameters.DtmVariable.Add(var);
                        }
                    });

                    // Blocks until the read signals; a read that never signals stops the job at
                    // this line.
                    namurReadData.AsyncWaitHandle.WaitOne();
                }
            }

            // After the loop the counter equals the map count, so this completes with whatever
            // variables were gathered.
            if (_ExportItemMap.Values.Count == exportItemCount)
            {
                _AsyncResult.Complete(parameters);
            }
        }

        /// <summary>
        /// Returns a new empty list whatever the arguments.
        /// </summary>
        private List<StructElement> GetStructuredItems(string itemName, object value)
        {
            return new List<StructElement>();
        }

        /// <summary>
        /// Builds a map from enumerator value to enumerator name for a variable's enumeration. It
        /// returns an empty map and logs an error when the name is empty, the configuration is
        /// missing, the definition is not an EnumVariableDefinition or has no Enum, or the
        /// enumeration is unknown. The value argument plays no part in the result.
        /// </summary>
        private Dictionary<uint, string> GetEnumeratorItems(string name, object value)
        {
            Dictionary<uint, string> enumeratorItems = new Dictionary<uint, string>();

            if (string.IsNullOrEmpty(name))
            {
                _Logger.Error("JobGetParameter::GetEnumeratorVariable:Failed to create the EnumeratorVariable, argument name is empty");
                return enumeratorItems;
            }
            if (_OfflineDevice == null || _OfflineDevice.FDADeviceConfiguration == null)
            {
                _Logger.Error("JobGetParameter::GetEnumeratorVariable:Failed to create the EnumeratorVariable, FDA Configuration is null");
                return enumeratorItems;
            }

            EnumVariableDefinition varDef = _OfflineDevice.FDADeviceConfiguration.GetVariableDefinition(name) as EnumVariableDefinition;
            if (varDef == null || varDef.Enum == null)
            {
                _Logger.Error(string.Format("JobGetParameter::GetEnumeratorVariable:Failed to create the EnumeratorVariable, unable to get variable definition (or) Enumeration for the variable {0}", name));
                return enumeratorItems;
            }
            EnumerationDefinition enumDefinition = _OfflineDevice.FDADeviceConfiguration.GetEnumeration(varDef.Enum);

            if (enumDefinition == null)
            {
                _Logger.Error(string.Format("JobGetParameter::GetEnumeratorVariable:Failed to create the EnumeratorVariable, unable to get Enumeration Definition for the variable {0}", name));
                return enumeratorItems;
            }

            foreach (IConfigurationElement confElement in enumDefinition.Children)
            {
                EnumItemDefinition enumItem = (EnumItemDefinition)confElement;
                // Convert.ToUInt32 throws on non-numeric or negative text. Dictionary.Add throws
                // ArgumentException when two items share a value, so duplicate enumerator values
                // stop the conversion with an exception.
                enumeratorItems.Add(Convert.ToUInt32(enumItem.Value), enumItem.Name);
            }
            return enumeratorItems;
        }
        #endregion
    }
}
