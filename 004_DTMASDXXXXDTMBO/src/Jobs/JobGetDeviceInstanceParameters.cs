/*
 * Builds the list of item descriptions a DTM exposes for a device instance, from an export map
 * whose keys become item ids and whose values name variable definitions in the device
 * configuration. Execute walks every map entry, looks up its definition and fills one item with
 * semantic data, access flags, data type, texts, unit, range or enumeration data, then completes
 * the job's async result with the list. Units and limits that name another exported variable
 * become references to that variable's item id, found by a reverse search over the map values.
 * Limits that match no exported variable are turned into literal values by GetRangeDescByType. The
 * key "0" is replaced by the fixed device-state item from GetDeviceDiagnosticItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using uDPI;
using uDPI.Common;
using uDPI.Configuration;
using uDPI.Device;
using uDPI.Log;
using uDTM.Common;
using uDTM.Common.JobManager;
using uDTM.DataTypes;

namespace DTMASDXXXX.DTMBO.Jobs
{
    /// <summary>
    /// Has two constructors: the one taking a Guid passes that job id to the base class, and the
    /// other passes only the job manager.
    /// </summary>
    class JobGetDeviceInstanceParameters : Job
    {
        #region Member variables

        private IServerDevice _Device;
        private ILogger _Log;
        /// <summary>
        /// Key is the item id sent out, value is the variable name in the device configuration;
        /// Execute reads it forward to find definitions and backward to resolve unit and limit
        /// references.
        /// </summary>
        private Dictionary<string, string> _ExportItemMap;

        #endregion

        #region Constructors
        public JobGetDeviceInstanceParameters(IJobManager jobManager, Dictionary<string, string> exportItemMap, IServerDevice device, ILogger logger)
            : base(jobManager)
        {
            _Device = device;
            _Log = logger;
            _ExportItemMap = exportItemMap;
        }

        public JobGetDeviceInstanceParameters(Guid jobId, IJobManager jobManager, Dictionary<string, string> exportItemMap, IServerDevice device, ILogger logger)
            : base(jobId, jobManager)
        {
            _Device = device;
            _Log = logger;
            _ExportItemMap = exportItemMap;
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Completes _AsyncResult on every return path. When the device, its configuration or the
        /// export map is missing, the result carries a list whose DtmItemInfo was never set, so a
        /// caller waiting on the job still gets a result.
        /// </summary>
        protected override void Execute()
        {
            uDTM.DataTypes.DtmItemInfoList itemInfoList = new uDTM.DataTypes.DtmItemInfoList();

            if (_Device == null || _Device.FDADeviceConfiguration == null)
            {
                _Log.Error("JobGetDeviceInstanceParameters::Execute:Failed to get the device instance item list, Device or FDAConfiguration is null");
                _AsyncResult.Complete(itemInfoList);
                return;
            }

            if (_ExportItemMap == null || _ExportItemMap.Count == 0)
            {
                _Log.Error("JobGetDeviceInstanceParameters::Execute:Failed to get the device instance item list, DTM doesn't defined export Items");
                _AsyncResult.Complete(itemInfoList);
                return;
            }
            // The list is created only after both guards pass, so the early results carry no item
            // list at all rather than an empty one.
            itemInfoList.DtmItemInfo = new List<uDTM.DataTypes.DtmItemInfo>();
            // An entry whose variable name has no definition in the configuration is skipped
            // without logging, so the result may hold fewer items than the map has entries.
            foreach (string itemInfoMapKey in _ExportItemMap.Keys)
            {
                uDTM.DataTypes.DtmItemInfo dtmItemInfo = new uDTM.DataTypes.DtmItemInfo()
                {
                    Id = itemInfoMapKey,
                };

                string exportItem = _ExportItemMap[itemInfoMapKey];

                VariableDefinition varDef = _Device.FDADeviceConfiguration.GetVariableDefinition(exportItem);
                if (varDef != null)
                {
                    // Key "0" still needs a definition for its mapped variable, but the item added
                    // is the fixed diagnostic item, not one built from that definition.
                    if (itemInfoMapKey == "0")
                    {
                        itemInfoList.DtmItemInfo.Add(GetDeviceDiagnosticItem());
                    }
                    else
                    {
                        //SemanticInformations
                        dtmItemInfo.SemanticInformations = new List<uDTM.DataTypes.SemanticInformation>();
                        // The semantic id is the variable name under the fixed "DTMMaster"
                        // application domain, which differs from the domain used by the diagnostic
                        // item.
                        uDTM.DataTypes.SemanticInformation semanticInformation = new uDTM.DataTypes.SemanticInformation()
                        {
                            SemanticId = varDef.Name,
                            ApplicationDomain = "DTMMaster",
                        };
                        dtmItemInfo.SemanticInformations.Add(semanticInformation);

                        dtmItemInfo.Name = varDef.Name;
                        // Every exported parameter is reported as both readable and writable,
                        // without consulting the definition.
                        dtmItemInfo.WriteAccess = uDTM.DataTypes.BooleanType.True;
                        dtmItemInfo.ReadAccess = uDTM.DataTypes.BooleanType.True;
                        dtmItemInfo.DataType = varDef.DataType.GetFdtDataType();
                        dtmItemInfo.ItemType = uDTM.DataTypes.ItemType.Parameter;
                        // Description and label are passed through the device's resource provider,
                        // and its returned strings become the item's descriptor and label.
                        dtmItemInfo.Descriptor = _Device.ResourceProvider.GetString(varDef.Description);
                        dtmItemInfo.Label = _Device.ResourceProvider.GetString(varDef.Label);

                        // Any non-empty Source marks the item as UserOther kind; the Source text
                        // itself is not copied into the item.
                        if (!string.IsNullOrEmpty(varDef.Source))
                        {
                            dtmItemInfo.ItemKind = new List<uDTM.DataTypes.ItemKind>();
                            dtmItemInfo.ItemKind.Add(new uDTM.DataTypes.ItemKind
                            {
                                ItemKindAttr = uDTM.DataTypes.ItemKindEnum.UserOther,
                            });

                        }
                        if (!string.IsNullOrEmpty(varDef.Unit))
                        {

                            dtmItemInfo.UnitDescription = new uDTM.DataTypes.UnitDescription();
                            dtmItemInfo.UnitDescription.ItemReference = new uDTM.DataTypes.ItemReference();

                            // Reverse lookup on the map values, e.g. map {"7":"UnitVar"} and Unit
                            // "UnitVar" gives Idref "7". With no match, the unit description keeps
                            // an ItemReference without an Idref.
                            string unitID = (from E in _ExportItemMap.AsEnumerable()
                                             where E.Value.Equals(varDef.Unit)
                                             select E.Key).FirstOrDefault();

                            if (!string.IsNullOrEmpty(unitID))
                            {
                                dtmItemInfo.UnitDescription.ItemReference.Idref = unitID;
                            }

                        }

                        // Limits and enumeration exclude each other: a variable with any limit
                        // gets a range description, and its Enum is not examined.
                        if (!string.IsNullOrEmpty(varDef.LowerLimit) || !string.IsNullOrEmpty(varDef.UpperLimit))
                        {
                            dtmItemInfo.RangeDescriptions = new uDTM.DataTypes.RangeDescriptions();
                            dtmItemInfo.RangeDescriptions.RangeDescription = new List<uDTM.DataTypes.RangeDescription>();
                            // One RangeDescription holds both bounds; a bound that is empty in the
                            // definition stays unset.
                            uDTM.DataTypes.RangeDescription rangeDescription = new uDTM.DataTypes.RangeDescription();

                            if (!string.IsNullOrEmpty(varDef.LowerLimit))
                            {
                                rangeDescription.LowerRangeDescription = new uDTM.DataTypes.RangeDescriptionType();
                                // A limit may name another exported variable or be a literal
                                // value. With map {"5":"MaxLevel"}, LowerLimit "MaxLevel" gives an
                                // ItemReference with Idref "5". LowerLimit "10" on an "Int16"
                                // variable matches no map value and becomes NumberData "10".
                                string lowerLimitId = (from E in _ExportItemMap.AsEnumerable()
                                                       where E.Value.Equals(varDef.LowerLimit)
                                                       select E.Key).FirstOrDefault();

                                if (!string.IsNullOrEmpty(lowerLimitId))
                                {
                                    rangeDescription.LowerRangeDescription.ItemReference = new uDTM.DataTypes.ItemReference()
                                    {
                                        Idref = lowerLimitId,
                                    };
                                }
                                else
                                {
                                    // This replaces the object created above; for a data type name
                                    // not listed in GetRangeDescByType the bound becomes null.
                                    rangeDescription.LowerRangeDescription = GetRangeDescByType(varDef.DataType, varDef.LowerLimit);
                                }
                            }

                            if (!string.IsNullOrEmpty(varDef.UpperLimit))
                            {
                                rangeDescription.UpperRangeDescription = new RangeDescriptionType();
                                string upperLimitId = (from E in _ExportItemMap.AsEnumerable()
                                                       where E.Value.Equals(varDef.UpperLimit)
                                                       select E.Key).FirstOrDefault();

                                if (!string.IsNullOrEmpty(upperLimitId))
                                {
                                    rangeDescription.UpperRangeDescription.ItemReference = new uDTM.DataTypes.ItemReference()
                                    {
                                        Idref = upperLimitId,
                                    };
                                }
                                else
                                {
                                    // Resolved in the same way as the lower bound, but from
                                    // UpperLimit.
                                    rangeDescription.UpperRangeDescription = GetRangeDescByType(varDef.DataType, varDef.UpperLimit);
                                }
                            }
                            dtmItemInfo.RangeDescriptions.RangeDescription.Add(rangeDescription);
                        }
                        else if (!string.IsNullOrEmpty(varDef.Enum))
                        {
                            // A missing enumeration skips the whole item through continue, so it
                            // is not added even though its other fields were already filled.
                            EnumerationDefinition enumDef = _Device.FDADeviceConfiguration.GetEnumeration(varDef.Enum);
                            if (enumDef == null)
                            {
                                continue;
                            }
                            // GetValueDescription looks the enumeration up again by the same Enum
                            // name.
                            dtmItemInfo.ValueDescription = GetValueDescription(varDef);
                        }

                        itemInfoList.DtmItemInfo.Add(dtmItemInfo);
                    }
                }
            }

            _AsyncResult.Complete(itemInfoList);
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Turns a literal limit string into a range value according to the definition's data type
        /// name. Numeric types become NumberData and String and Packed become StringData, both
        /// holding the text unchanged and unvalidated. Date and Time become parsed TimeData. Any
        /// other type name, or a listed name in different casing, returns null.
        /// </summary>
        private RangeDescriptionType GetRangeDescByType(string dataType, string value)
        {
            RangeDescriptionType rangeDescription = null;
            switch (dataType)
            {
                case "Int8":
                case "Int16":
                case "Int24":
                case "Int32":
                case "Float":
                case "UInt16":
                case "UInt32":
                case "Double":
                case "UInt64":
                    rangeDescription = new RangeDescriptionType()
                    {
                        NumberData = new NumberData()
                        {
                            Number = value.ToString()
                        }
                    };
                    break;
                case "String":
                case "Packed":
                    rangeDescription = new RangeDescriptionType()
                    {
                        StringData = new StringData()
                        {
                            String = value.ToString()
                        }
                    };
                    break;
                case "Date":
                case "Time":
                    rangeDescription = new RangeDescriptionType();

                    DateTime time;
                    // TryParse uses the current culture; text that does not parse gives
                    // DateTime.MinValue instead of an error, e.g. "n/a" yields MinValue.
                    if (!DateTime.TryParse(value, out time))
                    {
                        rangeDescription.TimeData = new TimeData()
                        {
                            Time = DateTime.MinValue,
                        };
                    }
                    else
                    {
                        rangeDescription.TimeData = new TimeData()
                        {
                            Time = time
                        };
                    }
                    break;
            }

            return rangeDescription;
        }

        /// <summary>
        /// Builds the enumerator entries from the children of the variable's enumeration, or
        /// returns null when the enumeration is not found.
        /// </summary>
        private ValueDescription GetValueDescription(VariableDefinition variableDefinition)
        {
            uDTM.DataTypes.ValueDescription valueDescription = null;

            EnumerationDefinition enumDef = _Device.FDADeviceConfiguration.GetEnumeration(variableDefinition.Enum);
            if (enumDef == null)
            {
                return valueDescription;
            }

            valueDescription = new uDTM.DataTypes.ValueDescription();

            valueDescription.PossibleEnumerations = new uDTM.DataTypes.PossibleEnumerations();
            valueDescription.PossibleEnumerations.EnumeratorEntries = new uDTM.DataTypes.EnumeratorEntries();
            valueDescription.PossibleEnumerations.EnumeratorEntries.EnumeratorEntry = new List<uDTM.DataTypes.EnumeratorEntry>();

            foreach (uDPI.Configuration.IConfigurationElement confElement in enumDef.Children)
            {
                // The direct cast throws InvalidCastException for a child of another type; the
                // null check below only skips null children.
                EnumItemDefinition enumItem = (EnumItemDefinition)confElement;
                if (enumItem == null)
                {
                    continue;
                }

                // Index comes from uint.Parse of the item's value, so a non-numeric, negative or
                // null value throws a FormatException, OverflowException or ArgumentNullException
                // that propagates out of Execute.
                uDTM.DataTypes.EnumeratorEntry entry = new uDTM.DataTypes.EnumeratorEntry()
                {
                    Name = enumItem.Name,
                    Index = uint.Parse(enumItem.Value)
                };
                valueDescription.PossibleEnumerations.EnumeratorEntries.EnumeratorEntry.Add(entry);
            }
            return valueDescription;
        }

        /// <summary>
        /// Builds the fixed device-state item returned for export key "0": an integer parameter
        /// with its own semantic domain, UserOther kind and a closed list of state names with their
        /// indices. It reads no configuration, so its content is the same for every device.
        /// </summary>
        private uDTM.DataTypes.DtmItemInfo GetDeviceDiagnosticItem()
        {
            uDTM.DataTypes.DtmItemInfo itemInfo = new uDTM.DataTypes.DtmItemInfo();
            itemInfo.Id = "0";//Diagnostic item in DTM
            itemInfo.Name = "DeviceState";
            // Unlike the items built in Execute, no ReadAccess, WriteAccess or Descriptor is set
            // here.
            itemInfo.DataType = FdtDataType.Integer;
            itemInfo.ItemType = ItemType.Parameter;
            itemInfo.Label = "PACTware device status";

            itemInfo.SemanticInformations = new List<uDTM.DataTypes.SemanticInformation>();
            uDTM.DataTypes.SemanticInformation semanticInformation = new uDTM.DataTypes.SemanticInformation()
            {
                SemanticId = "DeviceState",
                ApplicationDomain = "PACTware",
            };
            itemInfo.SemanticInformations.Add(semanticInformation);

            itemInfo.ItemKind = new List<uDTM.DataTypes.ItemKind>();
            itemInfo.ItemKind.Add(new uDTM.DataTypes.ItemKind()
            {
                ItemKindAttr = uDTM.DataTypes.ItemKindEnum.UserOther,
            });

            //ValueDescription
            itemInfo.ValueDescription = new uDTM.DataTypes.ValueDescription();
            // Entries are added in ascending Index order; the indices are fixed constants, not
            // consecutive, and taken from no configuration.
            itemInfo.ValueDescription.PossibleEnumerations = new uDTM.DataTypes.PossibleEnumerations();
            itemInfo.ValueDescription.PossibleEnumerations.EnumeratorEntries = new uDTM.DataTypes.EnumeratorEntries();
            itemInfo.ValueDescription.PossibleEnumerations.EnumeratorEntries.EnumeratorEntry = new List<uDTM.DataTypes.EnumeratorEntry>();
            itemInfo.ValueDescription.PossibleEnumerations.EnumeratorEntries.EnumeratorEntry.Add(new uDTM.DataTypes.EnumeratorEntry()
            {
                Name = "DIAGNOSIS_ACTIVE",
                Index = 0
            });
            itemInfo.ValueDescription.PossibleEnumerations.EnumeratorEntries.EnumeratorEntry.Add(new uDTM.DataTypes.EnumeratorEntry()
            {
                Name = "MAINTENANCE_REQUIRED",
                Index = 1
            });
            itemInfo.ValueDescription.PossibleEnumerations.EnumeratorEntries.EnumeratorEntry.Add(new uDTM.DataTypes.EnumeratorEntry()
            {
                Name = "FAILURE",
                Index = 3
            });
            itemInfo.ValueDescription.PossibleEnumerations.EnumeratorEntries.EnumeratorEntry.Add(new uDTM.DataTypes.EnumeratorEntry()
            {
                Name = "OUT_OF_SPECIFICATION",
                Index = 4
            });
            itemInfo.ValueDescription.PossibleEnumerations.EnumeratorEntries.EnumeratorEntry.Add(new uDTM.DataTypes.EnumeratorEntry()
            {
                Name = "CHECK_FUNCTION",
                Index = 7
            });
            itemInfo.ValueDescription.PossibleEnumerations.EnumeratorEntries.EnumeratorEntry.Add(new uDTM.DataTypes.EnumeratorEntry()
            {
                Name = "DIAGNOSIS_PASSIVE",
                Index = 254
            });
            itemInfo.ValueDescription.PossibleEnumerations.EnumeratorEntries.EnumeratorEntry.Add(new uDTM.DataTypes.EnumeratorEntry()
            {
                Name = "NOT_SUPPORTED",
                Index = 255
            });
            return itemInfo;
        }
        #endregion
    }
}
