/*
 * Connects a uDPI protocol plugin's online channel to the DTM's IOnlineCommunication. Enable and
 * disable run through a delegate's asynchronous invoke and call the server device. Transactions
 * convert HART requests with Extension.ToDtmTransactionRequest, pass them to the online
 * communication, and convert the responses back with Extension.ToDpiTransactionResponse. Each End
 * method needs the IAsyncResult returned by its matching Begin method, because the pending
 * delegate or call is recovered from it.
 */
namespace DTMASDXXXX.DTMBO
{
    #region using

    using System;
    using uDPI.Communication;
    using uDPI.DataTypes;
    using uDPI.DataTypes.Communication;
    using uDPI.DataTypes.Communication.HART;
    using uDPI.DataTypes.DataValues;
    using uDPI.Log;
    using uDPI.Util;
    using uDTM.Common.DtmCommunication;
    using Device = uDPI.Device;
    
    #endregion
    public class OnlineCommunicationChannel : IOnlineCommunicationChannel
    {
        #region Fields
        protected IOnlineCommunication _OnlineCommunication;
        protected Device.IServerDevice _Device;
        protected ILogger _Log;

        #endregion Fields

        #region Constructor

        public OnlineCommunicationChannel(Device.IServerDevice device, IOnlineCommunication onlineCommunication, ILogger logger)
        {
            _Device = device;
            _OnlineCommunication = onlineCommunication;
            _Log = logger;
        }
        #endregion

        #region IOnlineCommunicationChannel Members



        public IAsyncResult BeginEnableCommunication(ConnectRequest connectRequest, AsyncCallback asyncCallback, object asyncState)
        {
            // BeginInvoke runs this work on a thread-pool thread; with no device set, it yields a
            // null response.
            Func<ConnectResponse> enableDeviceCommFunc = () =>
            {
                if (null == _Device)
                {
                    return null;
                }

                // Communicate to the protocol plugin to enable the communication
                bool enableCommunication = _Device.EnableCommunication(this);
                // A failed enable is only logged. A new ConnectResponse is still returned, so the
                // response does not show the failure.
                if (false == enableCommunication)
                {
                    _Log.Error("OnlineCommunicationChannel::BeginEnableCommunication:Failed to enable the online device communication");
                }

                return new ConnectResponse();
            };

            // The delegate is passed as its own async state, so that EndEnableCommunication can
            // get it back.
            return enableDeviceCommFunc.BeginInvoke(asyncCallback, enableDeviceCommFunc);
        }


        public ConnectResponse EndEnableCommunication(IAsyncResult asyncResult)
        {
            // The cast back to the delegate works only for results from BeginEnableCommunication.
            // EndInvoke blocks until the work ends and rethrows any exception it raised.
            Func<ConnectResponse> enableDeviceCommFunc = asyncResult.AsyncState as Func<ConnectResponse>;
            return enableDeviceCommFunc.EndInvoke(asyncResult);
        }

        public IAsyncResult BeginDisableCommunication(DisconnectRequest disconnectRequest, AsyncCallback asyncCallback, object asyncState)
        {
            Func<DisconnectResponse> disablePeerCommDelegate = () =>
            {
                if (null == _Device)
                {
                    return null;
                }

                _Device.DisableCommunication();
                return new DisconnectResponse();
            };

            // Passes the delegate as async state in the same way as BeginEnableCommunication, for
            // EndDisableCommunication to recover.
            return disablePeerCommDelegate.BeginInvoke(asyncCallback, disablePeerCommDelegate);
        }

        public DisconnectResponse EndDisableCommunication(IAsyncResult asyncResult)
        {
            Func<DisconnectResponse> disablePeerCommDelegate = asyncResult.AsyncState as Func<DisconnectResponse>;
            return disablePeerCommDelegate.EndInvoke(asyncResult);
        }

        /// <summary>
        /// Converts the request and starts the transaction on the online communication.
        /// </summary>
        /// <param name="transactionRequest">Transaction request object</param> 
        public IAsyncResult BeginTransaction(TransactionRequest transactionRequest, AsyncCallback asyncCallback, object asyncState)
        {
            // Only HART requests convert. Anything else becomes null, is logged, and makes this
            // method return null instead of an IAsyncResult.
            uDTM.Common.DataContracts.TransactionRequest dtmTransactionRequest = Extension.ToDtmTransactionRequest(transactionRequest);

            if (null == dtmTransactionRequest)
            {
                _Log.Error("OnlineCommunicationChannel::BeginTransaction:Transaction failed, Input Argument is invalid");
                return null;
            }

            return _OnlineCommunication.BeginTransaction(dtmTransactionRequest, asyncCallback, asyncState);
        }

        public uDPI.DataTypes.Communication.TransactionResponse EndTransaction(IAsyncResult asyncResult)
        {
            uDTM.Common.DataContracts.TransactionResponse dtmTransactionResponse = _OnlineCommunication.EndTransaction(asyncResult);

            if (null == dtmTransactionResponse)
            {
                _Log.Error("OnlineCommunicationChannel::EndTransaction:Transaction failed, Response is null");
                return null;
            }
            
            // A non-HART response also converts to null here, but without a log entry.
            return Extension.ToDpiTransactionResponse(dtmTransactionResponse);
        }

        /// <summary>
        /// Cancellation is passed straight through, so the async result must come from
        /// BeginTransaction.
        /// </summary>
        public void CancelTransaction(IAsyncResult asyncResult)
        {
            _OnlineCommunication.CancelTransaction(asyncResult);
        }

        #endregion

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Clears references only. Nothing is disposed or disabled, and the logger is kept.
        /// </summary>
        public void Dispose(bool isDisposable)
        {
            if (isDisposable)
            {
                _Device = null;
                _OnlineCommunication = null;
            }
        }
    }
}
