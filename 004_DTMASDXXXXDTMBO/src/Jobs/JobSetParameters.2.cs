/*
 * Writes a tree of DTM variables into the device's offline database and reports true or false
 * through the job's async result. The nested variable lists are first flattened depth-first into
 * one collection. If any name has no FDA variable definition, the error callback is raised and the
 * job fails before anything is written. Otherwise each variable's value is turned into text
 * according to its variant type, converted to a DataValue using the FDA definition's type, and
 * written with a blocking wait. Any bad write result sets a shared failure flag.
 */
using System;
using System.Collections.Generic;
using uDPI.DataTypes.DataValues;
using uDPI.Device;
using uDPI.Util;
using uDPI.Common;
using uDPI.DataTypes;
using uDPI.Log;
using uDTM.Common;
using uDTM.Common.JobManager;
using uDTM.DataTypes;

namespace DTMASDXXXX.DTMBO.Jobs
{
    public class JobSetParameters : Job
    {
        private ILogger _Logger;

        private IServerDevice _Device;

        private DtmVariables _DtmVariables;

        private uDTM.Common.ErrorCallback _ErrorCallback;

        /// <summary>
        /// Flattened variables, filled by GetDtmVariableCollection before the unknown-name check
        /// and the write loop read it.
        /// </summary>
        private List<DtmVariable> _DtmVariableCollection;

        public JobSetParameters(IJobManager jobManager, IServerDevice device,
            DtmVariables dtmVariables, uDTM.Common.ErrorCallback errorCallback, ILogger logger) : base(jobManager)
        {
            this._Device = device;

            this._DtmVariables = dtmVariables;

            this._ErrorCallback = errorCallback;

            this._DtmVariableCollection = new List<DtmVariable>();

            this._Logger = logger;
        }

        /// <summary>
        /// The result is true only if every variable passed the checks and was written.
        /// </summary>
        protected override void Execute()
        {
            ((AsyncOperation<object>)this._AsyncResult).Complete(this.SetDtmVariables());
        }

        /// <summary>
        /// Method to Set Dtm Variables
        /// </summary>
        /// <returns></returns>
        private bool SetDtmVariables()
        {
            if (this._DtmVariables == null)
            {
                this._Logger.Error("JobSetParameters::SetDtmVariables:Failed to load DtmVariables.DtmVariables object is NULL.", LogType.FILE);
                return false;
            }

            // Flattening must come first, because both the name check and the writes iterate only
            // the flat collection.
            this.GetDtmVariableCollection(this._DtmVariables);

            // Check Unknown Paramerters are changed.
            bool isUnknownParameterChanged = this.IsUnknownParametersAreChanged();

            // The name check covers the whole collection before the loop, so one unknown name
            // aborts the job with nothing written.
            if (isUnknownParameterChanged)
            {
                this._ErrorCallback.Invoke("Unknown Parameters are Changed");
                return false;
            }

            bool writeFailed = false;

            // Entries with no value or variant are skipped silently and do not affect the result.
            foreach (DtmVariable dtmVariable in this._DtmVariableCollection)
            {
                if (dtmVariable != null && dtmVariable.Value != null && dtmVariable.Value.Variant != null)
                {
                    var name = string.Empty;

                    var value = string.Empty;

                    // Picks the text form of the value by variant type; a type that falls to the
                    // default branch leaves both name and value empty.
                    switch (dtmVariable.Value.Variant.DataType)
                    {
                        // Numeric, boolean, date and other scalar types are taken as the variant's
                        // number text, unchanged.
                        case FdtDataType.INTEGER:
                        case FdtDataType.UNSIGNED: case FdtDataType.DOUBLE: case FdtDataType.BINARY: case FdtDataType.VISIBLESTRING: case FdtDataType.PACKED: case FdtDataType.DATE:
                        case FdtDataType.FLOAT:
                        case FdtDataType.BOOLEAN:
                        case FdtDataType.DATA_QUALITY:
                        case FdtDataType.ACCESS:
                        case FdtDataType.DIAGNOSTIC_INFORMATION:
                            name = dtmVariable.Name;
                            value = dtmVariable.Value.Variant.NumberData.Number;
                            break;

                        case FdtDataType.Enumerated:
                        case FdtDataType.ENUMERATOR:
                        case FdtDataType.BIT_ENUMERATED:
                            name = dtmVariable.Name;
                            // Writes the selected entry's index, so an entry with Index 2 is sent
                            // as "2".
                            value = dtmVariable.Value.Variant.EnumeratorVariable.Variable.EnumeratorEntry.Index.ToString();
                            break;

                        case FdtDataType.ASCII_CHARACTER_STRING:
                        case FdtDataType.VISIBLE_CHARACTER_STRING:
                        case FdtDataType.OCTET_STRING:
                        case FdtDataType.PASSWORD:
                        case FdtDataType.ATTRIBUTE_LIST:
                            name = dtmVariable.Name;
                            value = dtmVariable.Value.Variant.StringData.String;
                            break;

                        case FdtDataType.DATETIME:
                            name = dtmVariable.Name;
                            var dataToSet = dtmVariable.Value?.Variant?.StringData;
                            DateTime datetime = DateTime.MinValue;
                            // The value is written as a date and time in the current culture.
                            // An unparsable string leaves the value empty.
                            if (DateTime.TryParse(dataToSet.String, out datetime))
                                value = datetime.ToString();
                            break;

                        case FdtDataType.TIME:
                        case FdtDataType.TIME_VALUE:
                            name = dtmVariable.Name;
                            // The time is formatted with DateTime.ToString, in the current
                            // culture.
                            value = dtmVariable.Value.Variant.TimeData.Time.ToString();
                            break;

                        case FdtDataType.BLOB_BINARY_DATA:
                        case FdtDataType.BINARY_DATA:
                            name = dtmVariable.Name;
                            value = dtmVariable.Value.Variant.BinaryVariable.BinData;
                            break;

                        default:
                            break;
                    }

                    // Get the FdaVariableDefinition
                    var fdaVariableDefinition = this._Device.FDADeviceConfiguration.GetVariableDefinition(name);

                    // A missing definition returns false at once: earlier writes stay in the
                    // database and later variables are not attempted.
                    if (fdaVariableDefinition == null)
                    {
                        return false;
                    }

                    // Create the DataValue
                    var dataValue = DataValue.GetDataValue(DPIUtility.GetDataType(fdaVariableDefinition.DataType), value);

                    // Build the FDA context
                    DpiList<WriteSpecifier> writeSpecifier = new DpiList<WriteSpecifier>()
                    {
                        new WriteSpecifier(name, dataValue)
                    };

                    // The text is converted with the FDA definition's data type rather than the
                    // variant's type. The callback only sets writeFailed, so the loop keeps
                    // writing after a failed variable.
                    var asyncResult = this._Device.Write(new OperationContext() { OperationMode = uDPI.Common.OperationMode.OfflineDatabase }, writeSpecifier, (DpiList<WriteResult> writeResponse) =>
                    {
                        var result = writeResponse.Find(W => W.IsStatusBad());

                        if (result != null)
                        {
                            writeFailed = true;
                            this._Logger.Error(string.Format("JobSetParameters::SetDtmVariables: Exported Variable {0} failed to write OfflineDatabase", name), LogType.FILE);
                        }
                    });

                    // Waiting per write keeps writes in collection order and lets the flag be read
                    // after the loop.
                    asyncResult.AsyncWaitHandle.WaitOne();
                }
            }

            // True only if no write reported a bad status.
            return !writeFailed;
        }

        /// <summary>
        /// Method to Flatten dtmVariables as Collection, if it is in recursive structure.
        /// right now, strucuture dtmVariables => dtmVariables * => ...
        /// </summary>
        /// <param name="dtmVariables"></param>
        /// <returns></returns>
        private void GetDtmVariableCollection(DtmVariables dtmVariables)
        {
            if (dtmVariables == null)
            {
                this._Logger.Error("JobSetParameters::GetDtmVariableCollection:failed to load DtmVariables.", LogType.FILE);
                return;
            }

            // A variable's own entries are added before its nested lists, recursively: root {A, B}
            // with child {C} gives A, B, C.
            foreach (DtmVariable dtmVariable in dtmVariables.DtmVariable)
            {
                this._DtmVariableCollection.Add(dtmVariable);
            }

            foreach (DtmVariables dtmVariableList in dtmVariables.DtmVariableList)
            {
                this.GetDtmVariableCollection(dtmVariableList);
            }
        }

        /// <summary>
        /// Verify the Unknown Parameter is changed in Writedata contract.
        /// It is not allow to write the value for the variables which is not declared in FDA.
        /// </summary>
        /// <returns></returns>
        private bool IsUnknownParametersAreChanged()
        {
            // Null entries are skipped; the scan stops at the first name without a definition.
            foreach (DtmVariable dtmVariable in this._DtmVariableCollection)
            {
                if (dtmVariable != null)
                {
                    var fdaVariableDefinition = this._Device.FDADeviceConfiguration.GetVariableDefinition(dtmVariable.Name);

                    if (fdaVariableDefinition == null)
                    {
                        this._Logger.Error(string.Format("JobSetParameters:: IsUnknownParametersAreChanged : VariableDefinition is not found for {0}", dtmVariable.Name), LogType.FILE);

                        return true;
                    }
                }

            }

            return false;
        }

        /// <summary>
        /// Dispose the local variable.
        /// </summary>
        /// <param name="isDisposed"></param>
        protected override void Dispose(bool isDisposed)
        {
            // Drops references and empties the collection before the base class disposes.
            if (isDisposed)
            {
                if (this._DtmVariables != null)
                {
                    this._DtmVariables = null;
                }

                if (this._ErrorCallback != null)
                {
                    this._ErrorCallback = null;
                }

                if (this._DtmVariableCollection != null)
                {
                    this._DtmVariableCollection.Clear();
                    this._DtmVariableCollection = null;
                }

                if (this._Logger != null)
                {
                    this._Logger = null;
                }
            }

            base.Dispose(isDisposed);
        }
    }
}
