/*
 * Writes a list of DTM items to the device one at a time and completes the job with one result
 * item per input item, in input order. Each item id is looked up in the export map to find the
 * device's export item id, which names a variable definition in the device's FDA configuration.
 * GetValue reduces the item's variant to a plain value, which is wrapped as a data value of the
 * definition's type and written in interactive mode. Execute blocks on each write's wait handle
 * before reading its result, so items are written strictly in order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using uDPI.Common;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.Device;
using uDPI.Log;
using uDPI.Util;
using uDTM.Common.JobManager;
using uDTM.DataTypes;

namespace DTMASDXXXX.DTMBO.Jobs
{
    /// <summary>
    /// Writes each DtmItem to the device item its id is exported as, and completes with a DtmItemList that
    /// tells for each item whether it was written.
    /// </summary>
    internal class JobWriteDeviceInstanceParameters : Job
    {
        private IServerDevice _Device;

        private ILogger _Log;

        private DtmItemList _DtmItems;

        /// <summary>
        /// Maps a DtmItem id to the export item id whose variable definition is written; an id
        /// missing from it is reported as not found.
        /// </summary>
        private Dictionary<string, string> _ExportItemMap;

        public JobWriteDeviceInstanceParameters(IJobManager jobManager, Dictionary<string, string> exportItemMap, IServerDevice device, ILogger logger, DtmItemList dtmItems) : base(jobManager)
        {
            this._Device = device;
            this._Log = logger;
            this._ExportItemMap = exportItemMap;
            this._DtmItems = dtmItems;
        }

        protected override void Execute()
        {
            DtmItemList dtmItemList = new DtmItemList();
            dtmItemList.DtmItem = new List<DtmItem>();

            foreach (DtmItem dtmItem in this._DtmItems.DtmItem)
            {
                // Each result is stamped with the local time at which its item was taken up,
                // before its write.
                TimeData timeStamp = new TimeData { Time = DateTime.Now };
                string exportItemId;
                // A null device, a null map or an id absent from the map all give a null
                // definition, so the item gets Bad quality and is not written.
                VariableDefinition variableDefinition = this._Device == null || this._ExportItemMap == null || !this._ExportItemMap.TryGetValue(dtmItem.Id, out exportItemId)
                    ? null : this._Device.FDADeviceConfiguration.GetVariableDefinition(exportItemId);
                object value = GetValue(dtmItem.Variant);

                if (variableDefinition == null || value == null)
                {
                    _Log.Error(string.Format("JobWriteDeviceInstanceParameters:Execute:Item {0} not found or has no value", dtmItem.Id), LogType.FILE);
                    dtmItemList.DtmItem.Add(DtmItem.GetDtmItem(dtmItem.Id, timeStamp, QualityBitsEnum.Bad, LimitBitsEnum.NotLimited, "Item not found", ItemErrorDescriptionEnum.OperationAbort));
                    continue;
                }

                DpiList<WriteSpecifier> writeSpecifiers = new DpiList<WriteSpecifier>(new WriteSpecifier(variableDefinition.Name, DataValue.GetDataValue(DPIUtility.GetDataType(variableDefinition.DataType), value)));
                DpiList<WriteResult> writeResults = null;
                // WaitOne holds Execute until the write finishes; the callback stores the result
                // list, which stays null if it never runs.
                this._Device.Write(new OperationContext() { OperationMode = uDPI.Common.OperationMode.Interactive }, writeSpecifiers, results => writeResults = results).AsyncWaitHandle.WaitOne();

                // No result list, or no entry for the variable's name, counts as a failure with
                // NonSpecific quality and the text "Write failed"; a bad status uses the device's
                // error text when it carries diagnostics.
                WriteResult result = writeResults == null ? null : writeResults.Find(R => R.Name == variableDefinition.Name);
                if (result == null || result.IsStatusBad())
                {
                    string message = result != null && result.DiagnosticInfo != null ? result.DiagnosticInfo.ErrorText.Text : "Write failed";
                    dtmItemList.DtmItem.Add(DtmItem.GetDtmItem(dtmItem.Id, timeStamp, QualityBitsEnum.NonSpecific, LimitBitsEnum.NotLimited, message, ItemErrorDescriptionEnum.OperationAbort));
                }
                else
                {
                    // On success the returned item echoes the variant that was written.
                    dtmItemList.DtmItem.Add(DtmItem.GetDtmItem(dtmItem.Id, timeStamp, QualityBitsEnum.Good, LimitBitsEnum.NotLimited, string.Empty, ItemErrorDescriptionEnum.CommOk, dtmItem.Variant));
                }
            }

            ((uDTM.Common.AsyncOperation<object>)this._AsyncResult).Complete(dtmItemList);
        }

        /// <summary>
        /// The value a variant carries: its selected enumerator index, number, text or time.
        /// </summary>
        private static object GetValue(Variant variant)
        {
            if (variant == null)
            {
                return null;
            }
            // The checks run in a fixed order, so a variant that carries both an enumerator entry
            // and a number yields the index. The index is returned as invariant text, e.g. entry
            // index 3 gives "3". A variant with none of the four gives null, which Execute reports
            // as not found.
            if (variant.EnumeratorVariable != null && variant.EnumeratorVariable.Variable != null && variant.EnumeratorVariable.Variable.EnumeratorEntry != null)
            {
                return variant.EnumeratorVariable.Variable.EnumeratorEntry.Index.ToString(CultureInfo.InvariantCulture);
            }
            if (variant.NumberData != null)
            {
                return variant.NumberData.Number;
            }
            if (variant.StringData != null)
            {
                return variant.StringData.String;
            }
            return variant.TimeData == null ? null : (object)variant.TimeData.Time;
        }

        /// <summary>
        /// Drops the device and logger references; the item list and export map are kept.
        /// </summary>
        protected override void Dispose(bool isDisposable)
        {
            if (isDisposable)
            {
                _Device = null;
                _Log = null;
            }
            base.Dispose(isDisposable);
        }
    }
}
