using System;
using System.Collections.Generic;
using uDTM.Common.ByteFunctions;
using uDPI.Device;
using uDTM.DataTypes;
using uDTM.Common.JobManager;
using uDTM.Common;
using uDPI.Log;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDTM.Core.Common;
using uDPI.Delegates;
using uDTM.DataTypes.ByteFunctions;
using uDPI.Util;

namespace DTMASDXXXX.DTMBO.Jobs
{
    /// <summary>
    /// Writes DTM variables to the offline store. Every variable name must be known before any
    /// write is made.
    /// </summary>
    public class JobSetParameters : Job
    {
		#region Private Fields

        /// <summary>
        /// To hold the Logger instance
        /// </summary>
        private ILogger _Logger;

		/// <summary>
		/// Class member variable to hold the device instance
		/// </summary>
		private IServerDevice _Device;

		/// <summary>
		/// An instance of dtm variables
		/// </summary>
		private DtmVariables _DtmVariables;


        /// <summary>
        /// To hold the error callback instance
        /// </summary>
        private ErrorCallback _ErrorCallback;

        /// <summary>
        /// Class member variable to hold the DtmVariables
        /// </summary>
        private List<DtmVariable> _DtmVariableCollection;
        #endregion Private Fields
		#region Constructors

        /// <summary>
        /// Initializes a new instance of the JobSetParameters class
        /// </summary>
        /// <param name="jobManager">Job manager instance</param>
        /// <param name="device">Device instance</param>
        /// <param name="dtmVariables">Dtm Variables</param>
        /// <param name="errorCallback">Error callback</param>
        /// <param name="logger">logger</param>
        public JobSetParameters(IJobManager jobManager, IServerDevice device, DtmVariables dtmVariables, ErrorCallback errorCallback, ILogger logger)
			: base(jobManager)
		{
			_Device = device;
			_DtmVariables = dtmVariables;
			_ErrorCallback = errorCallback;
            _DtmVariableCollection = new List<DtmVariable>();
            _Logger = logger;
		}

		#endregion Constructors
		#region Overriden Methods
		/// <summary>
		/// Write values to all Dtm Values
		/// </summary>
		protected override void Execute()
		{
            (_AsyncResult as AsyncOperation<object>).Complete(SetDtmVariables());
		}

        /// <summary>
        /// Set dtm variables
        /// </summary>
        /// <returns>returns true/false</returns>
        private bool SetDtmVariables()
        {
            if (_DtmVariables == null)
            {
                _Logger.Error($"JobSetParameters::SetDtmVariables:Failed to load DtmVariables.DtmVariables object is NULL.", LogType.FdtContainer);
                return false;
            }
            // Gets the DtmVariableCollection from the DtmVariables
            GetDtmVariableCollection(_DtmVariables);
            // Checking every name before the write loop means that one unknown name blocks all
            // writes, not just its own.
            bool result = IsUnknownParametersAreChanged();

            if (result)
            {
                //Raise the Error callback 
                _ErrorCallback("Unknown Parameters are Changed");
                return false;
            }

            bool writeFailed = false;
            //Write all the dtm variables
            foreach (DtmVariable item in _DtmVariableCollection)
			{
                if (item != null && item.Value != null && item.Value.Variant != null)
                {
                    string name = string.Empty;
                    string str = string.Empty;
                    switch (item.Value.Variant.DataType)
                    {
                        case FdtDataType.Unsigned8:
                        case FdtDataType.Unsigned16:
                        case FdtDataType.Unsigned32:
                        case FdtDataType.Signed32:
                        case FdtDataType.FloatingPoint:
                        case FdtDataType.Index:
                            name = item.Name;
                            str = item.Value.Variant.NumberData.Number;
                            break;
                        case FdtDataType.Enumerated:
                        case FdtDataType.BitEnumerated:
                            name = item.Name;
                            // The index of the selected enumerator entry is written.
                            str = item.Value.Variant.EnumeratorVariable.Variable.EnumeratorEntry.Index.ToString();
                            break;
                        case FdtDataType.VisibleString:
                        case FdtDataType.OctetString:
                        case FdtDataType.Float:
                        case FdtDataType.Double:
                        case FdtDataType.BinaryData:
                            name = item.Name;
                            str = item.Value.Variant.StringData.String;
                            break;
                        case FdtDataType.Date:
                            name = item.Name;
                            StringData dateStr = item.Value?.Variant?.StringData;
                            DateTime dateTime = DateTime.MinValue;
                            // The date is reformatted with the current culture's short date
                            // pattern. If parsing fails, an empty string is written.
                            if (DateTime.TryParse(dateStr.String, out dateTime))
                            {
                                str = dateTime.ToShortDateString();
                            }
                            break;
                        case FdtDataType.Time:
                        case FdtDataType.TimeofDay:
                            name = item.Name;
                            str = item.Value.Variant.TimeData.Time.ToString();
                            break;
                        case FdtDataType.ByteField:
                        case FdtDataType.UUID:
                            name = item.Name;
                            str = item.Value.Variant.BinaryVariable.BinData;
                            break;
                    }


                    var varDef = _Device.FDADeviceConfiguration.GetVariableDefinition(name);

                    // Returning here leaves the items already written in place.
                    if (varDef == null)
                    {
                        return false;
                    }
                    
                    // The string is converted with the data type from the device definition, not
                    // from the incoming variant.
                    DataValue dataValue = DataValue.GetDataValue(DPIUtility.GetDataType(varDef.DataType), str);

                    DpiList<WriteSpecifier> writeItems = new DpiList<WriteSpecifier>() { 
                                new WriteSpecifier(name, dataValue) 
                            };

                    IAsyncResult result1 = _Device.Write(new OperationContext() { OperationMode = OperationMode.Offline }, writeItems, (writeResponse) =>
                    {
                        //Find whether there is any Bad result
                        WriteResult result = writeResponse.Find(W => W.IsStatusBad());

                        // A bad write status is logged and makes the method return false.
                        if (result != null)
                        {
                            writeFailed = true;
                            _Logger.Error(string.Format("JobSetParameters::SetDtmVariables: Exported Variable {0} failed to write OfflineDatabase", name), LogType.FdtContainer);
                        }

                    }, null, null);

                    // Waiting on each write keeps writes sequential, in collection order.
                    result1.AsyncWaitHandle.WaitOne();
                }
			}
            return !writeFailed;
        }


        /// <summary>
        /// Get the DtmVariuables from the DtmVariablesComplexType
        /// </summary>
        /// <param name="dtmVariables">DtmVariables object</param>
        private void GetDtmVariableCollection(DtmVariables dtmVariables)
        {
            if (dtmVariables == null)
            {
                _Logger.Error($"JobSetParameters::GetDtmVariableCollection:failed to load DtmVariables.", LogType.FdtContainer);
                return;
            }

            foreach (DtmVariable dtmvar in dtmVariables.DtmVariable)
            {
                _DtmVariableCollection.Add(dtmvar);
            }

            foreach (DtmVariables dtmVars in dtmVariables.DtmVariableList)
            {
                GetDtmVariableCollection(dtmVars);
            }
        }

        /// <summary>
        /// To identify whether unknown parameters are changed
        /// </summary>
        /// <returns>Returns true if unknown parameters are changed else false</returns>
        private bool IsUnknownParametersAreChanged()
        {
            foreach(DtmVariable item in _DtmVariableCollection)
            {
                if(item != null)
                {
                    var varDef = _Device.FDADeviceConfiguration.GetVariableDefinition(item.Name);
                    if (varDef == null)
                    {
                        _Logger.Error($"JobSetParameters:: IsUnknownParametersAreChanged : VariableDefinition is not found for {item.Name}", LogType.FdtContainer);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Releases the resources
        /// Dispose all the classs objects,if bool isdisposed = true
        /// </summary>
        /// <param name="isDisposed">Flag that indicates whether the object needs to be disposed</param>
        protected override void Dispose(bool isDisposed)
        {
            if(isDisposed)
            {
               if(_DtmVariables != null)
                {
                    _DtmVariables = null;
                }

                if(_ErrorCallback != null)
                {
                    _ErrorCallback = null;
                }
                if(_DtmVariableCollection != null)
                {
                    _DtmVariableCollection.Clear();
                     _DtmVariableCollection = null;
                }

                if(_Logger != null)
                {
                    _Logger = null;
                }

			}
            base.Dispose(isDisposed);
        }
		#endregion Overriden Methods
	}
}
