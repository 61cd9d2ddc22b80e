/*
 * Builds a printable document for one print definition by reading each of its variables from a
 * device and turning every read into a display entry. Execute first blocks until the feature and
 * formatter managers report that all their items have been read. It then walks the definition's
 * groups and items, skipping any whose IncludeIf does not match the active feature set. For each
 * kept item it gathers the value, unit and limit variables, issues one high-priority device read
 * and waits on it, while the read callback fills a DocumentVariable and reports progress. The
 * finished tree, or null after an early failure, is handed to the job's AsyncOperation through
 * Complete.
 */
namespace DTMASDXXXX.DTMBO.Jobs
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using uDTM.Common;
    using uDTM.Common.JobManager;
    using uDTM.DataTypes;
    using uDTM.DataTypes.Common;
    using uDPI.Common;
    using uDPI.Core;
    using uDPI.Delegates;
    using uDPI.Device;
    using uDPI.Log;
    using uDPI.DataTypes;
    using uDPI.Configuration;

    /// <summary>
    /// Job that reads the parameters of a print definition and builds the print document.
    /// </summary>
    internal class JobPrintParameters : Job
    {
        /// <summary>
        /// Id of the print definition
        /// </summary>
        private int _FuncCallID;

        /// <summary>
        /// Index given to the unit enumerator entries
        /// </summary>
        private UInt32 _Index;

        /// <summary>
        /// Reference to the ASDevice
        /// </summary>
        private IServerDevice _Device;

        /// <summary>
        /// Reference to the Logger
        /// </summary>
        private ILogger _Logger;

        /// <summary>
        /// Reference to the UI ProgressCallback
        /// </summary>
        private ProgressCallback _ProgressCallBack;

        /// <summary>
        /// Reference to the UI AbortCallback
        /// </summary>
        private AbortCallback _AbortCallBack;

        /// <summary>
        /// Reference to the UI ErrorCallback
        /// </summary>
        private ErrorCallback _ErrorCallback;

        /// <summary>
        /// Event that will be set when all the features have been read.
        /// </summary>
        private AutoResetEvent _FeatureResetEvent;

        /// <summary>
        /// Event that will be set when all the formatters have been read.
        /// </summary>
        private AutoResetEvent _FormatterResetEvent;

        /// <summary>
        /// Job-side operation mode, converted to the device library's mode at each use. Execute
        /// maps only Offline to Offline and anything else to Online, while ReadFeatureManager and
        /// ReadFormatterManager map only Online to Online and anything else to Offline.
        /// </summary>
        private uDTM.DataTypes.OperationMode _OperationMode;

        /// <summary>
        /// Initializes a new instance of the <see cref="JobPrintParameters" /> class.
        /// </summary>
        /// <param name="jobManager">Class to externally control the job (such as start and pause).</param>
        /// <param name="funcCallId">Print Document Id</param>
        /// <param name="serverDevice">IServerDevice Object</param>
        /// <param name="operationMode">Online or offline operation</param>
        /// <param name="logger">Class to be used for logging.</param>
        /// <param name="progressCallback">Stats the progress callback Delegate</param>
        /// <param name="abortCallback">Stats the abort callback Delegate</param>
        /// <param name="errorCallback">Stats the Error callback Delegate</param>
        public JobPrintParameters(IJobManager jobManager, int funcCallId, IServerDevice serverDevice, uDTM.DataTypes.OperationMode operationMode, ILogger logger, ProgressCallback progressCallback, AbortCallback abortCallback, ErrorCallback errorCallback)
            : base(jobManager)
        {
            // The constructor only stores references; no device access, subscription or event
            // creation happens until Execute runs. The second constructor leaves all of these
            // fields at their defaults.
            this._FuncCallID = funcCallId;
            this._Device = serverDevice;
            this._Logger = logger;
            this._ProgressCallBack = progressCallback;
            this._AbortCallBack = abortCallback;
            this._ErrorCallback = errorCallback;
            this._OperationMode = operationMode;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="JobPrintParameters" /> class.
        /// </summary>
        /// <param name="jobId">The job ID that is represented by this job.</param>
        /// <param name="jobManager">Class to externally control the job (such as start and pause).</param>
        public JobPrintParameters(Guid jobId, IJobManager jobManager) : base(jobId, jobManager)
        {
        }

        /// <summary>
        /// EventHandler method which sets the _formatterResetEvent flag.
        /// Flag is set when all the formatters have been read.
        /// </summary>
        private void FormatterManager_OnAllFormattersReadComplete()
        {
            // The event exists only after ReadFormatterManager has created it, and Dispose sets it
            // back to null, so a completion raised outside that window is ignored instead of
            // throwing.
            if (this._FormatterResetEvent != null)
            {
                this._FormatterResetEvent.Set();
            }
        }

        /// <summary>
        /// EventHandler method which sets the _featureResetEvent flag.
        /// Flag is set when all the features have been read.
        /// </summary>
        private void FeatureManager_OnAllFeaturesReadComplete()
        {
            // Same guard as the formatter handler: _FeatureResetEvent is created in
            // ReadFeatureManager and cleared in Dispose, so a signal outside that window does
            // nothing.
            if (this._FeatureResetEvent != null)
            {
                this._FeatureResetEvent.Set();
            }
        }

        /// <summary>
        /// This function reads the print items and builds the print document
        /// </summary>
        protected override void Execute()
        {
            // Root of the result tree: it holds the definition's label as its name, one graphic
            // reference to the device definition path, and one child DocumentVariables per
            // included print group.
            DocumentVariables docVar = new DocumentVariables();
            if (this._Device == null)
            {
                // The job cannot proceed without a device, so it logs and completes with null,
                // which releases whoever waits on the job's async result instead of leaving it
                // pending.
                this._Logger.Error("JobPrintParameters:GetDocumentation:Unable to load Device instance. Device is null.", LogType.FileAndViewer);
                (this._AsyncResult as AsyncOperation<object>).Complete(null);
                return;
            }

            // Features are read before formatters, and each call blocks until its manager raises
            // its read-complete event. Everything below therefore runs only after both reads have
            // finished.
            this.ReadFeatureManager();
            this.ReadFormatterManager();

            // Print definitions are looked up by the function call ID converted to a string, for
            // example 12 becomes "12".
            uDPI.Common.PrintDefinition printDef = this._Device.FDADeviceConfiguration.GetPrintDefinition(_FuncCallID.ToString());
            // A missing definition and a definition with no groups are treated alike: an error is
            // logged and the job completes with null.
            if (printDef == null || printDef.GetChildren().Count == 0)
            {
                this._Logger.Error(string.Format("JobPrintParameters:GetDocumentation:Unable to find the print definition for function ID {0}", this._FuncCallID.ToString()), LogType.FileAndViewer);
                (this._AsyncResult as AsyncOperation<object>).Complete(null);
                return;
            }

            // Names shown in the document are resource strings looked up by label, not the raw
            // labels from the configuration.
            docVar.Name = this._Device.ResourceProvider.GetString(printDef.Label);
            // Counts completed read callbacks; together with printItemcount it drives the progress
            // percentage reported from inside each callback.
            int mumOfItems = 0;
            int printItemcount = 0;
            List<PrintItemDefinition> printItems = new List<PrintItemDefinition>();

            // This first pass only counts every item in every group, before any IncludeIf
            // filtering, to seed the progress denominator. The second pass below lowers that count
            // as items are skipped.
            foreach (PrintGroupDefinition printgroup in printDef.GetChildren())
            {
                foreach (PrintItemDefinition printitem in printgroup.Children)
                {
                    printItems.Add(printitem);
                }
            }

            printItemcount = printItems.Count();
            // A definition whose groups all have no items completes with null, just like a missing
            // definition.
            if (printItemcount == 0)
            {
                this._Logger.Error(string.Format("JobPrintParameters:GetDocumentation:No Print Items available in the Print {0}", this._FuncCallID.ToString()), LogType.FileAndViewer);
                (this._AsyncResult as AsyncOperation<object>).Complete(null);
                return;
            }

            docVar.ChildDocumentVariables = new List<DocumentVariables>();
            docVar.GraphicReference = new List<GraphicReference> { new GraphicReference() { Path = _Device.DeviceDefinition.Path } };

            // Second pass over the same groups, this time building one child DocumentVariables per
            // group and reading every kept item from the device.
            foreach (PrintGroupDefinition printgroup in printDef.GetChildren())
            {
                DocumentVariables childDocVar = new DocumentVariables();
                childDocVar.Name = this._Device.ResourceProvider.GetString(printgroup.Label);
                childDocVar.DocumentVariable = new List<DocumentVariable>();

                // An excluded group removes all of its items from the denominator at once. For
                // example, with 10 items in total and an excluded group of 4, progress is computed
                // out of 6. An excluded group is not added to the document at all.
                if (!string.IsNullOrEmpty(printgroup.IncludeIf) && !this._Device.IsFeatureSetMatch(printgroup.IncludeIf))
                {
                    printItemcount -= printgroup.Children.Count();
                    continue;
                }

                foreach (PrintItemDefinition printitem in printgroup.Children)
                {
                    DocumentVariable documentVar = new DocumentVariable();
                    // An item whose name has no variable definition is dropped and no longer
                    // counted toward progress, so the remaining reads can still reach 100 percent.
                    VariableDefinition varDefinition = this._Device.FDADeviceConfiguration.GetVariableDefinition(printitem.Name);
                    if (varDefinition == null)
                    {
                        printItemcount -= 1;
                        continue;
                    }

                    // Items excluded by their own IncludeIf are dropped the same way, one at a
                    // time, after the group-level check has passed.
                    if (!string.IsNullOrEmpty(varDefinition.IncludeIf) && !this._Device.IsFeatureSetMatch(varDefinition.IncludeIf))
                    {
                        printItemcount -= 1;
                        continue;
                    }

                    // One read request covers the value, any unit variables and both limit
                    // variables, so the callback can build the whole entry from a single response.
                    DpiList<ReadSpecifier> itemsToRead = this.GetItemsToRead(varDefinition);
                    // The read is issued offline or online depending on the job mode. The result
                    // comes back through the DeviceReadCallback lambda, and the AsyncCallback
                    // passed after it does nothing.
                    IAsyncResult r_asyncResult = this._Device.Read(
                    new OperationContext()
                    {
                        Priority = Priorities.High,
                        OperationMode = (_OperationMode == uDTM.DataTypes.OperationMode.Offline) ? uDPI.Common.OperationMode.Offline : uDPI.Common.OperationMode.Online
                    },
                    itemsToRead,
                    new DeviceReadCallback(
                        (DpiList<ReadResult> readResponse) =>
                        {
                            float value;
                            short sValue;
                            // The lambda reads printItemcount when it runs, not when it was
                            // created, so items skipped earlier in the loop already lower the
                            // denominator it uses.
                            mumOfItems++;
                            // Progress is the fraction of completed callbacks over the remaining
                            // item count. For example, the 3rd callback out of 6 gives 0.5, which
                            // is reported as 50.
                            value = (float)mumOfItems / (float)printItemcount;
                            // The short cast truncates the result rather than rounding it: 2 of 3
                            // gives 0.666…, multiplied by 100 gives 66.66…, and it is reported as
                            // 66.
                            sValue = (short)(value * 100);
                            this._ProgressCallBack(new uDTM.Common.DataContracts.ProgressInfo((int)sValue));
                            // Searches the response for the first result whose status is bad. The
                            // StatusFlag set from this search is replaced further down once the
                            // response has been examined.
                            ReadResult readResult = readResponse.ToList().Find(
                                delegate (ReadResult R)
                                {
                                    return R.IsStatusBad();
                                });
                            documentVar.StatusFlag = readResult == null ? StatusFlag.Invalid : StatusFlag.Valid;

                            if (varDefinition == null)
                            {
                                this._Logger.Error("JobPrintParameters:BuildPrintReport:Unable to find the variableDefinition", LogType.FileAndViewer);
                                return;
                            }

                            documentVar.Name = this._Device.ResourceProvider.GetString(varDefinition.Label);
                            documentVar.Descriptor = this._Device.ResourceProvider.GetString(varDefinition.Description);
                            if (readResponse == null)
                            {
                                this._Logger.Error("JobPrintParameters:BuildPrintReport:Unable to load the ItemValueResultCollection", LogType.FileAndViewer);
                                return;
                            }

                            // From here the entry starts out as Valid and is set to Invalid only
                            // when the primary value is absent.
                            documentVar.StatusFlag = StatusFlag.Valid;
                            // The primary value is the result whose name equals the variable's own
                            // name. Unit and limit results in the same response are matched by
                            // their names further down.
                            ReadResult itemResult = readResponse.Where(R => R.Name.Equals(varDefinition.Name)).FirstOrDefault();

                            if (itemResult == null || itemResult.GetValue() == null)
                            {
                                documentVar.StatusFlag = StatusFlag.Invalid;
                            }
                            else
                            {
                                // The raw value is passed as text; SetValue turns it into display
                                // text through enum labels, a formatter or date parsing.
                                SetValue(itemResult.GetValue().ToString(), varDefinition, ref documentVar);
                            }

                            // The unit is taken directly from the response when the unit variable
                            // was read as a single item named by varDefinition.Unit.
                            ReadResult unitResult = readResponse.Where(R => R.Name.Equals(varDefinition.Unit)).FirstOrDefault();
                            if (unitResult != null && unitResult.GetValue() != null)
                            {
                                SetUnit(unitResult.GetValue().ToString(), varDefinition, ref documentVar);
                                // _Index is shared by the whole job and advances after each unit
                                // set on this path. SetUnit uses the value before the increment,
                                // so the first unit gets index 0 and the next gets 1.
                                _Index = _Index + 1;
                            }
                            else
                            {
                                // When no direct unit result is present, the unit definition
                                // decides the source: a special unit is read from its SpecialUnit
                                // item, and a fixed unit uses its label.
                                if (!string.IsNullOrEmpty(varDefinition.Unit))
                                {
                                    VariableDefinition unitVarDefn = this._Device.FDADeviceConfiguration.GetVariableDefinition(varDefinition.Unit);
                                    if (unitVarDefn != null && unitVarDefn is SpecialUnitVariableDefinition)
                                    {
                                        // For special units GetUnitVariable asked for both the
                                        // unit variable and its SpecialUnit item, so the
                                        // SpecialUnit result is looked up here. This branch sets
                                        // the unit without advancing _Index.
                                        ReadResult specialunitResult = readResponse.Where(R => R.Name.Equals(unitVarDefn.SpecialUnit)).FirstOrDefault();
                                        if (specialunitResult != null && specialunitResult.GetValue() != null)
                                        {
                                            SetUnit(specialunitResult.GetValue().ToString(), varDefinition, ref documentVar);
                                        }
                                    }
                                    else if (unitVarDefn is FixedUnitVariableDefinition)
                                    {
                                        // The label is passed as the value, but for a fixed unit
                                        // SetUnit ignores that value and builds the entry from the
                                        // unit definition's label through the resource provider.
                                        SetUnit(unitVarDefn.Label, varDefinition, ref documentVar);
                                        _Index = _Index + 1;
                                    }
                                }
                            }

                            // A range is attached only when both limit names are defined. A limit
                            // whose result is missing or null still appears, with its Number left
                            // unset.
                            if (!string.IsNullOrEmpty(varDefinition.LowerLimit) && !string.IsNullOrEmpty(varDefinition.UpperLimit))
                            {
                                RangeType lower = new RangeType();
                                RangeType upper = new RangeType();
                                lower.NumberData = new NumberData();
                                upper.NumberData = new NumberData();
                                ReadResult lowerLimitResult = readResponse.Where(R => R.Name.Equals(varDefinition.LowerLimit)).FirstOrDefault();
                                if (lowerLimitResult != null && lowerLimitResult.GetValue() != null)
                                {
                                    lower.NumberData.Number = lowerLimitResult.GetValue().ToString();
                                }

                                ReadResult upperLimitResult = readResponse.Where(R => R.Name.Equals(varDefinition.UpperLimit)).FirstOrDefault();
                                if (upperLimitResult != null && upperLimitResult.GetValue() != null)
                                {
                                    upper.NumberData.Number = upperLimitResult.GetValue().ToString();
                                }

                                documentVar.Ranges = new Ranges();
                                Range range = new Range { LowerRange = lower, UpperRange = upper };
                                documentVar.Ranges.Range = new List<Range>();
                                documentVar.Ranges.Range.Add(range);
                            }

                            // The entry is appended to its group from inside the callback, so the
                            // group's order follows the order in which callbacks complete.
                            childDocVar.DocumentVariable.Add(documentVar);
                        }),
                 new AsyncCallback((IAsyncResult resultCallback) =>
                 {
                 }),
                 null);

                    // Blocks until the read's handle is signalled before the next item is
                    // processed, so reads are issued one at a time and the loop never has two
                    // outstanding requests.
                    r_asyncResult.AsyncWaitHandle.WaitOne();
                }

                // A group is added even if all of its items were skipped. In that case its
                // DocumentVariable list is left empty.
                docVar.ChildDocumentVariables.Add(childDocVar);
            }
            (this._AsyncResult as AsyncOperation<object>).Complete(docVar);
        }

        /// <summary>
        /// Reads all Formatters that are in active feature set.
        /// </summary>
        private void ReadFormatterManager()
        {
            // When the device has no formatter manager, nothing is subscribed and Execute
            // continues without waiting.
            if (this._Device.FormatterManager != null)
            {
                // The event is created unsignalled so that WaitOne below blocks until the
                // completion handler calls Set.
                this._FormatterResetEvent = new AutoResetEvent(false);
                this._Device.FormatterManager.FormattersReadComplete += this.FormatterManager_OnAllFormattersReadComplete;
                var operationMode = _OperationMode == uDTM.DataTypes.OperationMode.Online ? uDPI.Common.OperationMode.Online : uDPI.Common.OperationMode.Offline;
                // The manager is subscribed in the job's operation mode, converted so that only
                // Online stays Online.
                this._Device.FormatterManager.SubscribeAll(operationMode);
                // This waits with no timeout, so Execute stays here until the formatter manager
                // raises FormattersReadComplete.
                this._FormatterResetEvent.WaitOne();
            }
        }

        /// <summary>
        /// Reads all Features that are in active feature set.
        /// </summary>
        private void ReadFeatureManager()
        {
            if (this._Device.FeatureManager != null)
            {
                // Same pattern as for formatters: an unsignalled event, a handler that sets it, a
                // subscription in the converted mode, and then a wait with no timeout.
                this._FeatureResetEvent = new AutoResetEvent(false);
                //register for read complete event (this will signal when all features are read)
                this._Device.FeatureManager.FeaturesReadComplete += this.FeatureManager_OnAllFeaturesReadComplete;
                var operationMode = _OperationMode == uDTM.DataTypes.OperationMode.Online ? uDPI.Common.OperationMode.Online : uDPI.Common.OperationMode.Offline;
                // Only after FeaturesReadComplete fires does the wait below return, and Execute
                // then goes on to ReadFormatterManager.
                this._Device.FeatureManager.SubscribeAll(operationMode);
                this._FeatureResetEvent.WaitOne();
            }
        }

        /// <summary>
        /// Get the Enum item from the available <paramref name="enumDefinition"/>, use to get the item for a matching <paramref name="value"/>.
        /// </summary>
        /// <param name="value">Enum value to be searched for</param>
        /// <param name="enumDefinition">Enum Definition list to be searced in</param>
        /// <returns><see cref="EnumItemDefinition"/> else null</returns>
        private EnumItemDefinition GetMatchingEnumItemValue(object value, EnumerationDefinition enumDefinition)
        {
            // A null value or missing device logs an error and returns null; SetValue then leaves
            // the display text unchanged.
            if (value == null)
            {
                this._Logger.Error("JobPrintParameters :: GetMatchingEnumItemValue : Failed to get item, value is null", LogType.FileAndViewer);
                return null;
            }

            if (this._Device == null)
            {
                this._Logger.Error("JobPrintParameters :: GetMatchingEnumItemValue : Failed to get item, Device pointer is null", LogType.FileAndViewer);
                return null;
            }

            // Items are scanned in definition order and the first item included by the feature set
            // whose value matches wins. Items excluded by IncludeIf are never matched.
            foreach (EnumItemDefinition enumItem in enumDefinition.Children)
            {
                if (string.IsNullOrEmpty(enumItem.IncludeIf) || this._Device.IsFeatureSetMatch(enumItem.IncludeIf))
                {
                    // Values are compared as strings, so a read value of "3" matches an item whose
                    // Value renders as "3".
                    if (enumItem.Value.ToString() == value.ToString())
                    {
                        return enumItem;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Get the Enum item from the available <paramref name="enumGroup"/>, use to get the item for a matching <paramref name="value"/>.
        /// </summary>
        /// <param name="value">Enum value to be searched for</param>
        /// <param name="enumGroup">Enum group to be searced in</param>
        /// <param name="variableDefinition">Variable Definition of the item</param>
        /// <returns><see cref="EnumItemDefinition"/> else null</returns>
        private EnumItemDefinition GetMatchingCondtnEnumItemValue(object value, EnumGroupDefinition enumGroup, VariableDefinition variableDefinition)
        {
            if (value == null)
            {
                this._Logger.Error("JobPrintParametersManager :: GetMatchingCondtnEnumItemValue : Failed to get item, value is null", LogType.FileAndViewer);
                return null;
            }

            if (this._Device == null)
            {
                this._Logger.Error("JobPrintParametersManager :: GetMatchingCondtnEnumItemValue : Failed to get item, Device pointer is null", LogType.FileAndViewer);
                return null;
            }

            // For a conditional enum variable the enumGroup argument is not used; the whole
            // enumeration is looked up again from the configuration and all of its groups are
            // searched.
            if (variableDefinition is ConditionalEnumVariableDefinition)
            {
                var enumeration = this._Device.FDADeviceConfiguration.GetEnumeration(variableDefinition.Enum) as ConditionalEnumerationDefinition;
                if (enumeration != null)
                {
                    // Searches group by group and item by item, returning the first included item
                    // whose value text matches. If there is no match, or the lookup is not a
                    // ConditionalEnumerationDefinition, the result is null.
                    foreach (EnumGroupDefinition enumGrp in enumeration.Children)
                    {
                        foreach (EnumItemDefinition enumItem in enumGrp.Children)
                        {
                            if (string.IsNullOrEmpty(enumItem.IncludeIf) || this._Device.IsFeatureSetMatch(enumItem.IncludeIf))
                            {
                                if (enumItem.Value.ToString() == value.ToString())
                                {
                                    return enumItem;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // For any other variable, the children of enumGroup are themselves treated as
                // groups, and each group's items are searched with the same IncludeIf filter and
                // string comparison.
                foreach (EnumGroupDefinition enumGrp in enumGroup.Children)
                {
                    foreach (EnumItemDefinition enumItem in enumGrp.Children)
                    {
                        if (string.IsNullOrEmpty(enumItem.IncludeIf) || this._Device.IsFeatureSetMatch(enumItem.IncludeIf))
                        {
                            if (enumItem.Value.ToString() == value.ToString())
                            {
                                return enumItem;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// set the value for the <paramref name="variableDefinition"/>.
        /// </summary>
        /// <param name="value">value to be set</param>
        /// <param name="variableDefinition">Variable Definition whose value is set</param>
        /// <param name="documentVariable">Document variable that receives the display text</param>
        private void SetValue(string value, VariableDefinition variableDefinition, ref DocumentVariable documentVariable)
        {
            // An empty value or a missing definition leaves Display as it was, without logging.
            if (string.IsNullOrEmpty(value) || variableDefinition == null)
            {
                return;
            }

            // Without the device configuration no lookup is possible, so the raw value is shown as
            // it is.
            if (this._Device == null || this._Device.FDADeviceConfiguration == null)
            {
                this._Logger.Error("JobPrintParameters :: SetValue : Failed to set value, _Device pointer is null", LogType.FileAndViewer);
                documentVariable.Display = value;
                return;
            }

            // Enum variables show the resource string of the matching item's label. When no item
            // matches, Display stays unset.
            if (variableDefinition is EnumVariableDefinition)
            {
                EnumerationDefinition enumeration = this._Device.FDADeviceConfiguration.GetEnumeration(variableDefinition.Enum);
                if (enumeration != null)
                {
                    EnumItemDefinition enumItem = this.GetMatchingEnumItemValue(value, enumeration);
                    if (enumItem != null)
                    {
                        documentVariable.Display = this._Device.ResourceProvider.GetString(enumItem.Label);
                    }
                }
            }
            else if (variableDefinition is ConditionalEnumVariableDefinition)
            {
                // Each non-null group of the conditional enumeration triggers one lookup, and any
                // match overwrites Display with that item's resource label.
                var enumeration = this._Device.FDADeviceConfiguration.GetEnumeration(variableDefinition.Enum) as ConditionalEnumerationDefinition;
                if (enumeration != null)
                {
                    foreach (EnumGroupDefinition enumGroup in enumeration.Children)
                    {
                        if (enumGroup != null)
                        {
                            EnumItemDefinition enumItem = this.GetMatchingCondtnEnumItemValue(value.ToString(), enumGroup, variableDefinition);
                            if (enumItem != null)
                            {
                                documentVariable.Display = this._Device.ResourceProvider.GetString(enumItem.Label);
                            }
                        }
                    }
                }
            }
            else if (variableDefinition.Formatter != null)
            {
                // Only variables that are not enums reach the formatter, which produces the text
                // from the value and the definition's DisplayFormat.
                documentVariable.Display = this._Device.GetFormattedText(variableDefinition.Formatter, value, variableDefinition.DisplayFormat);
            }

            // Date variables are handled after the branches above, so a successfully parsed date
            // replaces any text set there. ToShortDateString uses the current culture's short date
            // pattern.
            if (variableDefinition.DataType == "Date")
            {
                if (value == null || string.IsNullOrEmpty(value))
                {
                    documentVariable = null;
                }

                DateTime dateTime = DateTime.MinValue;
                // When parsing fails, Display keeps whatever the earlier branches set.
                if (DateTime.TryParse(value.ToString(), out dateTime))
                {
                    documentVariable.Display = dateTime.ToShortDateString();
                }
            }
        }

        /// <summary>
        /// set the unit for the <paramref name="variableDefinition"/>.
        /// </summary>
        /// <param name="value">unit value to be set</param>
        /// <param name="variableDefinition">Variable Definition whose unit is set</param>
        /// <param name="documentVariable">Document variable that receives the unit</param>
        protected void SetUnit(string value, VariableDefinition variableDefinition, ref DocumentVariable documentVariable)
        {
            // Without a unit name on the definition no Unit object is created, so the entry has no
            // unit at all.
            if (variableDefinition == null || string.IsNullOrEmpty(variableDefinition.Unit))
            {
                return;
            }

            // The Unit → EnumeratorVariable → Variable → EnumeratorEntry chain is created before
            // any check. Every early return below therefore still leaves an empty entry in place.
            documentVariable.Unit = new Unit();
            documentVariable.Unit.EnumeratorVariable = new EnumeratorVariable();
            documentVariable.Unit.EnumeratorVariable.Variable = new FdtVariable();
            documentVariable.Unit.EnumeratorVariable.Variable.EnumeratorEntry = new EnumeratorEntry();
            VariableDefinition varDefinition = this._Device.FDADeviceConfiguration.GetVariableDefinition(variableDefinition.Unit);
            if (varDefinition != null)
            {
                // A fixed unit takes its name from the unit definition's label, and the value
                // passed in is not used.
                if (varDefinition is FixedUnitVariableDefinition)
                {
                    documentVariable.Unit.EnumeratorVariable.Variable.EnumeratorEntry = new EnumeratorEntry()
                    {
                        Name = this._Device.ResourceProvider.GetString(varDefinition.Label),
                        Index = _Index
                    };
                }
                else if (varDefinition is PVUnitVariableDefinition)
                {
                    int unitcode = 0;
                    // For PV units the value must be an integer unit code; a non-numeric value
                    // leaves the empty entry.
                    if (!int.TryParse(value, out unitcode))
                    {
                        return;
                    }

                    // The code is resolved through the unit variable's own name, so GetUnitText
                    // looks up that variable's Unit definition and maps the code to a label.
                    string unitText = this.GetUnitText(varDefinition.Name, unitcode);

                    documentVariable.Unit.EnumeratorVariable.Variable.EnumeratorEntry = new EnumeratorEntry()
                    {
                        Name = this._Device.ResourceProvider.GetString(unitText),
                        Index = _Index
                    };
                }
                else
                {
                    int unitcode = 0;
                    if (!int.TryParse(value, out unitcode))
                    {
                        return;
                    }

                    // Codes 255 and 253 bypass the code-to-label lookup.
                    if (unitcode == 255 || unitcode == 253)
                    {
                        // When the unit definition names no SpecialUnit item, the literal text
                        // "Special" is shown. Otherwise the value is used as a resource key.
                        if (string.IsNullOrEmpty(varDefinition.SpecialUnit))
                        {
                            documentVariable.Unit.EnumeratorVariable.Variable.EnumeratorEntry = new EnumeratorEntry()
                            {
                                Name = "Special",
                                Index = _Index
                            };
                        }
                        else
                        {
                            documentVariable.Unit.EnumeratorVariable.Variable.EnumeratorEntry = new EnumeratorEntry()
                            {
                                Name = this._Device.ResourceProvider.GetString(value),
                                Index = _Index
                            };
                        }
                    }
                    else
                    {
                        // Other codes are resolved through the print variable's own name, unlike
                        // the PV branch, which uses the unit variable's name.
                        string unitText = this.GetUnitText(variableDefinition.Name, unitcode);
                        documentVariable.Unit.EnumeratorVariable.Variable.EnumeratorEntry = new EnumeratorEntry()
                        {
                            Name = this._Device.ResourceProvider.GetString(unitText),
                            Index = _Index
                        };
                    }
                }
            }
        }

        /// <summary>
        /// get the variables that are required for reading the <paramref name="variableDefinition"/> from the device
        /// </summary>
        /// <param name="variableDefinition">Variable Definition for the item</param>
        /// <returns>Dpilist of ReadSpecifier</returns>
        private DpiList<ReadSpecifier> GetItemsToRead(VariableDefinition variableDefinition)
        {
            // Read specifiers are de-duplicated by name. For example, a variable "X" with unit "U"
            // and both limits named "L" yields the three reads X, U and L.
            DpiList<ReadSpecifier> readSpecifierList = new DpiList<ReadSpecifier>();

            var varItem = new ReadSpecifier(variableDefinition.Name);
            if (varItem != null && readSpecifierList.Find(I => I.Name.Equals(varItem.Name)) == null)
            {
                readSpecifierList.Add(varItem);
            }

            // Any null entries returned by the unit lookup are skipped, and so are names already
            // in the list.
            var unitItems = this.GetUnitVariable(variableDefinition);
            if (unitItems != null)
            {
                foreach (var item in unitItems)
                {
                    if (item != null && readSpecifierList.Find(I => I.Name.Equals(item.Name)) == null)
                    {
                        readSpecifierList.Add(item);
                    }
                }
            }

            // The limit helpers return null when no limit is named, and a null result is not added
            // to the list.
            var lowerLimitItem = GetLowerLimitVariable(variableDefinition);
            if (lowerLimitItem != null && readSpecifierList.Find(I => I.Name.Equals(lowerLimitItem.Name)) == null)
            {
                readSpecifierList.Add(lowerLimitItem);
            }

            var upperLimitItem = GetUpperLimitVariable(variableDefinition);
            if (upperLimitItem != null && readSpecifierList.Find(I => I.Name.Equals(upperLimitItem.Name)) == null)
            {
                readSpecifierList.Add(upperLimitItem);
            }
            return readSpecifierList;
        }

        /// <summary>
        /// Get all the variables  used for unit for the <paramref name="variableDefinition"/>
        /// </summary>
        /// <param name="variableDefinition">Variable Definition for the item</param>
        /// <returns>Dpilist of ReadSpecifier</returns>
        private DpiList<ReadSpecifier> GetUnitVariable(VariableDefinition variableDefinition)
        {
            DpiList<ReadSpecifier> unitVariable = new DpiList<ReadSpecifier>();

            // Only a null unit name short-circuits here; the empty list tells GetItemsToRead that
            // no unit reads are needed.
            if (variableDefinition == null || variableDefinition.Unit == null)
            {
                return unitVariable;
            }

            VariableDefinition varDefinition = this._Device.FDADeviceConfiguration.GetVariableDefinition(variableDefinition.Unit);

            // A fixed unit needs no device read because its text comes from the configuration, so
            // it contributes nothing.
            if (varDefinition != null && !(varDefinition is FixedUnitVariableDefinition))
            {
                // A special unit needs both the unit variable and its SpecialUnit item, which
                // Execute reads back when the direct unit result is absent.
                if (varDefinition is SpecialUnitVariableDefinition)
                {
                    unitVariable.Add(new ReadSpecifier(varDefinition.Name));
                    unitVariable.Add(new ReadSpecifier(varDefinition.SpecialUnit));
                }
                else if (varDefinition is PVUnitVariableDefinition)
                {
                    // For PV units every non-null item of every child group is read, so one print
                    // variable can add several unit reads.
                    foreach (GroupDefinition groupDef in varDefinition.Children)
                    {
                        if (groupDef != null)
                        {
                            groupDef.Children.ToList().ForEach(GI =>
                            {
                                if (GI != null)
                                {
                                    unitVariable.Add(new ReadSpecifier(GI.Name));
                                }
                            });
                        }
                    }
                }
                else
                {
                    // Any other unit type is read as the single variable that the unit name refers
                    // to.
                    unitVariable.Add(new ReadSpecifier(varDefinition.Name));
                }
            }

            return unitVariable;
        }

        /// <summary>
        /// Get the lowerlimit variables  used for the <paramref name="variableDefinition"/>
        /// </summary>
        /// <param name="variableDefinition">Variable Definition for the item</param>
        /// <returns>ReadSpecifier</returns>
        private ReadSpecifier GetLowerLimitVariable(VariableDefinition variableDefinition)
        {
            ReadSpecifier lowerLimitItem = null;

            // An absent limit is normal, so this is logged at Info level. The null result tells
            // GetItemsToRead to add nothing.
            if (variableDefinition == null || string.IsNullOrEmpty(variableDefinition.LowerLimit))
            {
                this._Logger.Info("JobPrintParameters :: GetLowerLimitVariable : Failed to get LowerLimit variable, VariableDefinition is null", LogType.FileAndViewer);
                return lowerLimitItem;
            }

            lowerLimitItem = new ReadSpecifier(variableDefinition.LowerLimit);

            return lowerLimitItem;
        }

        /// <summary>
        /// Get the Upperlimit variables  used for the <paramref name="variableDefinition"/>
        /// </summary>
        /// <param name="variableDefinition">Variable Definition for the item</param>
        /// <returns>ReadSpecifier</returns>
        private ReadSpecifier GetUpperLimitVariable(VariableDefinition variableDefinition)
        {
            ReadSpecifier upperLimitItem = null;

            // Same rule as the lower limit: no upper limit name means a logged Info message and a
            // null specifier.
            if (variableDefinition == null || string.IsNullOrEmpty(variableDefinition.UpperLimit))
            {
                this._Logger.Info("JobPrintParameters :: GetUpperLimitVariable : Failed to get unit variable, VariableDefinition is null", LogType.FileAndViewer);
                return upperLimitItem;
            }

            upperLimitItem = new ReadSpecifier(variableDefinition.UpperLimit);

            return upperLimitItem;
        }

        /// <summary>
        /// Get the unit text of the item <paramref name="name"/> for the <paramref name="unitCode"/>.
        /// </summary>
        /// <param name="name">PV1 or PV2 or PV3 or PV4 or PV5 or PV6 ...</param>
        /// <param name="unitCode">Unit code read from the device</param>
        /// <returns>Unit text, else empty</returns>
        private string GetUnitText(string name, int unitCode)
        {
            // Every failure path returns this empty string, which SetUnit then passes to the
            // resource provider as the key.
            string unitText = string.Empty;
            if (string.IsNullOrEmpty(name))
            {
                this._Logger.Error("FDADeviceConfiguration :: GetUnitText : Failed to get unit Text, Item name is empty", LogType.FileAndViewer);
                return unitText;
            }
            if (this._Device == null || this._Device.FDADeviceConfiguration == null)
            {
                return unitText;
            }

            // Resolving takes two steps: first the named variable, then the unit definition it
            // refers to through its Unit property.
            VariableDefinition variableDefinition = this._Device.FDADeviceConfiguration.GetVariableDefinition(name);
            if (variableDefinition == null || string.IsNullOrEmpty(variableDefinition.Unit))
            {
                this._Logger.Error(string.Format("FDADeviceConfiguration :: GetUnitText : Failed to get Unit Defintion for {0}, DataItemDefinition is null", name), LogType.FileAndViewer);
                return unitText;
            }

            VariableDefinition unitDefinition = this._Device.FDADeviceConfiguration.GetVariableDefinition(variableDefinition.Unit);
            if (unitDefinition == null)
            {
                return unitText;
            }

            // A fixed unit returns its configured Value directly, with no code matching.
            if (unitDefinition.TypeOf == "FixedUnitVariable")
            {
                unitText = unitDefinition.Value;
            }
            else
            {
                // Any other unit must be an enum variable with an enumeration name, or the text
                // stays empty.
                EnumVariableDefinition enumVariableDefinition = unitDefinition as EnumVariableDefinition;
                if (enumVariableDefinition == null || string.IsNullOrEmpty(enumVariableDefinition.Enum))
                {
                    return unitText;
                }

                EnumerationDefinition enumeration = this._Device.FDADeviceConfiguration.GetEnumeration(enumVariableDefinition.Enum);
                if (enumeration != null)
                {
                    foreach (EnumItemDefinition enumItem in enumeration.Children)
                    {
                        int value = 0;
                        // An item value that does not parse leaves 0, so such an item can match a
                        // unit code of 0.
                        int.TryParse(enumItem.Value, out value);
                        // The first item whose value equals the code supplies the label. For
                        // example, code 7 matches an item with Value "7", and that item's label is
                        // returned.
                        if (value == unitCode)
                        {
                            unitText = enumItem.Label;
                            break;
                        }
                    }
                }
            }

            return unitText;
        }

        /// <summary>
        /// Releases the events and references held by the job
        /// </summary>
        /// <param name="isDisposed">True when called to release managed resources</param>
        protected override void Dispose(bool isDisposed)
        {
            if (isDisposed)
            {
                // Closing the events and setting them to null here makes the completion handlers
                // skip any later signal.
                if (this._FormatterResetEvent != null)
                {
                    this._FormatterResetEvent.Close();
                    this._FormatterResetEvent = null;
                }

                if (this._FeatureResetEvent != null)
                {
                    this._FeatureResetEvent.Close();
                    this._FeatureResetEvent = null;
                }

                // The callbacks and logger are released so that the job no longer keeps them
                // reachable after disposal.
                this._ProgressCallBack = null;
                this._ErrorCallback = null;
                this._Logger = null;
            }

            // The base class disposal always runs, whether or not managed resources were released
            // above.
            base.Dispose(isDisposed);
        }
    }
}
