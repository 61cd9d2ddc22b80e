/*
 * Adapts uDPI read and write requests to an IOfflineCommunication provider and converts the
 * results back. Begin calls turn a uDPI specifier into a uDTM specifier and start the provider's
 * call. End calls collect the uDTM result and convert it; converting a read needs Device to be
 * set, because the device configuration supplies each value's data type. The enable and disable
 * methods all throw NotSupportedException, since offline work needs no connection.
 */
namespace DTMASDXXXX.DTMBO
{
    #region using

    using System;
    using uDPI.Communication;
    using uDPI.DataTypes;
    using uDPI.DataTypes.Communication;
    using uDPI.Device;
    using uDPI.Delegates;
    using uDPI.Log;
    using uDPI.Util;
    using uDTM.Common.DtmCommunication;

    #endregion

    public class OfflineCommunicationChannel : IOfflineCommunicationChannel
    {
        #region fields
        /// <summary>
        /// Private variable to represent the OfflineCommunication
        /// </summary>
        private IOfflineCommunication _OfflineCommunication;

        /// <summary>
        /// Protocol Specific Server Device object
        /// </summary>
        private IServerDevice _Device;
        private ILogger _Log;
        #endregion

        #region Properties
        /// <summary>
        /// Device is not set by the constructor. Until it is assigned here, ToDpiReadResult returns
        /// null, so EndRead gives null for every read.
        /// </summary>
        public IServerDevice Device
        {
            get
            {
                return _Device;
            }

            set
            {
                _Device = value;
            }
        }
        #endregion

        #region ctor
        /// <summary>
        /// Only the provider and the logger are taken here; Device must be set afterwards before
        /// read results can be converted.
        /// </summary>
        public OfflineCommunicationChannel(IOfflineCommunication offlineCommunication, ILogger logger)
        {
            _OfflineCommunication = offlineCommunication;
            _Log = logger;
        }
        #endregion ctor

        #region IOfflineCommunicationChannel Members

        public IAsyncResult BeginDisableCommunication(DisconnectRequest disconnectRequest, AsyncCallback asyncCallback, object asyncState)
        {
            //Offline communication does not require to enable/disable the communication 
            throw new NotSupportedException();
        }

        public DisconnectResponse EndDisableCommunication(IAsyncResult asyncResult)
        {
            //Offline communication does not require to enable/disable the communication 
            throw new NotSupportedException();
        }

        public IAsyncResult BeginEnableCommunication(ConnectRequest connectRequest, AsyncCallback asyncCallback,object asyncState)
        {
            //Offline communication does not require to enable/disable the communication 
            throw new NotSupportedException();
        }

        public ConnectResponse EndEnableCommunication(IAsyncResult asyncResult)
        {
            //Offline communication does not require to enable/disable the communication 
            throw new NotSupportedException();
        }

        public IAsyncResult BeginRead(ReadSpecifier readRequest, AsyncCallback asyncCallback, object asyncState)
        {
            // A null request gives back null instead of an IAsyncResult, so a caller must check
            // the return value before calling EndRead.
            if (null == readRequest)
            {
                return null;
            }

            // Only the name and path are passed to the offline provider.
            uDTM.Common.DataContracts.ReadSpecifier dtmReadSpecifier = new uDTM.Common.DataContracts.ReadSpecifier(readRequest.Name, readRequest.Path);
            return _OfflineCommunication.BeginRead(dtmReadSpecifier, asyncCallback, asyncState);
        }

        public uDPI.DataTypes.ReadResult EndRead(System.IAsyncResult asyncResult)
        {
            // The async result is handed straight to the provider, so it must come from this
            // channel's BeginRead.
            uDTM.Common.DataContracts.ReadResult dtmReadResult = _OfflineCommunication.EndRead(asyncResult);
            if (null == dtmReadResult)
            {
                return null;
            }

            return ToDpiReadResult(dtmReadResult);
        }

        public IAsyncResult BeginWrite(WriteSpecifier writeRequest, AsyncCallback asyncCallback, object asyncState)
        {
            if (null == writeRequest)
            {
                return null;
            }

            // Only the inner Value of the write value is passed on, so writeRequest.Value must not
            // be null.
            uDTM.Common.DataContracts.WriteSpecifier dtmWriteSpecifier = new uDTM.Common.DataContracts.WriteSpecifier(writeRequest.Name, writeRequest.Path, writeRequest.Value.Value);
            return _OfflineCommunication.BeginWrite(dtmWriteSpecifier, asyncCallback, asyncState);
        }

        /// <summary>
        /// Mirrors EndRead: a null provider result gives null, and anything else is converted by
        /// ToDpiWriteResult.
        /// </summary>
        public WriteResult EndWrite(IAsyncResult asyncResult)
        {
            uDTM.Common.DataContracts.WriteResult dtmWriteResult = _OfflineCommunication.EndWrite(asyncResult);

            if (null == dtmWriteResult)
            {
                return null;
            }
            return ToDpiWriteResult(dtmWriteResult);
        }

        #endregion

        #region Conversion
        internal uDPI.DataTypes.ReadResult ToDpiReadResult(uDTM.Common.DataContracts.ReadResult readresponse)
        {
            // Besides a null response, a missing device or device configuration also gives null,
            // because the configuration is needed to look up the variable's data type.
            if (readresponse == null || _Device == null || _Device.FDADeviceConfiguration == null)
            {
                return null;
            }

            // The variable is found by the response name; a name that the configuration does not
            // know gives null.
            uDPI.Common.VariableDefinition varDef = _Device.FDADeviceConfiguration.GetVariableDefinition(readresponse.Name);
            if (null == varDef)
            {
                return null;
            }

            // The raw value is rebuilt as a typed DataValue, using the data type named in the
            // variable definition. Name, timestamps and status code are copied unchanged.
            uDPI.DataTypes.ReadResult readResult = new ReadResult()
            {
                Name = readresponse.Name,
                Value = uDPI.DataTypes.DataValues.DataValue.GetDataValue(uDPI.Util.DPIUtility.GetDataType(varDef.DataType), readresponse.Value),
                ServerTimestamp = readresponse.ServerTimestamp,
                SourceTimestamp = readresponse.SourceTimestamp,
                StatusCode = readresponse.StatusCode
            };

            // Diagnostics are copied only when error text exists; otherwise DiagnosticInfo stays
            // unset on the result.
            if (null != readresponse.DiagnosticInfo && (null != readresponse.DiagnosticInfo.ErrorText))
            {
                readResult.DiagnosticInfo = new uDPI.DataTypes.DiagnosticInformation(new LocalizedText(readresponse.DiagnosticInfo.ErrorText.Locale,
                                                                                                    readresponse.DiagnosticInfo.ErrorText.Text));
            }

            return readResult;
        }

        internal uDPI.DataTypes.WriteResult ToDpiWriteResult(uDTM.Common.DataContracts.WriteResult writeResponse)
        {
            if (null == writeResponse)
            {
                return null;
            }
            uDPI.DataTypes.DiagnosticInformation diagnosticInformantion = null;
            if (null != writeResponse.DiagnosticInfo && (null != writeResponse.DiagnosticInfo.ErrorText))
            {
                // As in the read path, diagnostics are copied only when error text exists.
                diagnosticInformantion = new uDPI.DataTypes.DiagnosticInformation(new LocalizedText(writeResponse.DiagnosticInfo.ErrorText.Locale, writeResponse.DiagnosticInfo.ErrorText.Text));
            }

            uDPI.DataTypes.StatusCode responseCode = writeResponse.ResultCode;
            // The name, the result code and the optional diagnostics are passed to the
            // constructor; the diagnostics stay null when there was no error text.
            return new uDPI.DataTypes.WriteResult(writeResponse.Name, responseCode, diagnosticInformantion);
        }
        #endregion

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Clears references only. The provider and device are not disposed, and the logger is
        /// kept.
        /// </summary>
        public void Dispose(bool isDisposable)
        {
            if (isDisposable)
            {
                _Device = null;
                _OfflineCommunication = null;
            }
        }
    }
}
