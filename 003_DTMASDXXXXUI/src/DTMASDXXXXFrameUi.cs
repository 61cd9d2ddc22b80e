using System;
using System.Collections.Generic;
using uDPI.Common;
using uDPI.Delegates;
using uDPI.Interfaces;
using uDPI.Log;
using uDTM.Core;
using uDTM.DataTypes;
using uDTMBase.Common;
using AuditTrailNotification = uDPI.DataTypes.AuditTrailNotification;
using FunctionStartNotification = uDPI.DataTypes.FunctionStartNotification;
using FunctionEndNotification = uDPI.DataTypes.FunctionEndNotification;
using ParameterChangeNotification = uDPI.DataTypes.ParameterChangeNotification;
using WriteSpecifier = uDPI.DataTypes.WriteSpecifier;
using ReadResult = uDPI.DataTypes.ReadResult;
using ReadSpecifier = uDPI.DataTypes.ReadSpecifier;
using WriteResult = uDPI.DataTypes.WriteResult;
using ProgressInfo = uDPI.DataTypes.ProgressInfo;


namespace DTMASDXXXX.UI
{
    /// <summary>
    /// IFrameUi interface implemenation. It provides interface to diagnostic tool to interact 
    /// with DTM Service. The IFrameUi methods call the direct methods of IUDTMUIConnector.
    /// For many operations like ShowMessageBox, Read, Write, ShowProgress,UpdateProgress,
    /// EndShowProgress, IFrameUi make a call to IUDTMUIConnector interface.
    /// </summary>
    public class DTMASDXXXXFrameUi : IFrameUi, IDisposable
    {
        #region Private Members
        /// <summary>
        /// To store UDTM UI Connector instance.
        /// To send and receive UI related operations.
        /// </summary>
        private IUDtmUIConnector _UDtmUIConnector;

        /// <summary>
        /// To store logger instance.
        /// </summary>
        private ILogger _Log;

        /// <summary>
        ///  Cancels a progress.
        /// </summary>
        private CancelEventHandler _CancelCallback;

        /// <summary>
        /// Stores UI progress message.
        /// </summary>
        private string _ProgressMessage;

        /// <summary>
        /// To store ProgressId
        /// </summary>
        private Guid _ProgressId;

        /// <summary>
        /// To store the DTM Info
        /// </summary>
        private DtmInfo _DtmInfo;
        #endregion

        #region Protected Members
        /// <summary>
        /// To get invoke the Show Popup method
        /// </summary>
        protected ShowPopupDelegate _ShowPopup;

        /// <summary>
        /// To invoke the Show Method
        /// </summary>
        protected ShowMethodDelegate _ShowMethod;
        #endregion

        #region Public Delegate Events

        /// <summary>
        /// DTM invoke this event to provide popup to the diagnostic tool
        /// </summary>
        /// <remarks>
        /// This will be registted by the host application
        /// </remarks>
        public event ShowPopupDelegate ShowPopup
        {
            // Handlers are stored in a protected field so that derived classes can invoke or clear
            // them. Dispose sets the field to null.
            add
            {
                _ShowPopup += value;
            }
            remove
            {
                _ShowPopup -= value;
            }
        }

        /// <summary>
        /// /// DTM invoke this event to provide Method to the diagnostic tool
        /// </summary>
        /// <remarks>
        /// This will be registted by the host application
        /// </remarks>
        public event ShowMethodDelegate ShowMethod
        {
            // Same storage rule as ShowPopup. Dispose drops all subscribers.
            add
            {
                _ShowMethod += value;
            }
            remove
            {
                _ShowMethod -= value;
            }
        }
        #endregion
        
        /// <summary>
        /// Parameterized Constructor
        /// </summary>
        /// <param name="uDtmUIConnector">UIConnecter instance to communicate between UI and DTM Service</param>
        /// <param name="logger">to get the logger instance</param>
        public DTMASDXXXXFrameUi(IUDtmUIConnector uDtmUIConnector, ILogger logger)
        {
            // Either argument may be null. With a null connector, _DtmInfo is never loaded.
            _UDtmUIConnector = uDtmUIConnector;
            _Log = logger;

            if (_UDtmUIConnector != null)
            {
                // This is a one-time snapshot, and only IsObserver uses it. LaunchPopup and
                // LaunchMethod fetch the state again on each call because it changes at run time.
                var dtmInfo = _UDtmUIConnector.GetDtmInfo();
                if (dtmInfo == null)
                {
                    // An early return leaves _DtmInfo null, and IsObserver then answers false.
                    _Log.Error("DTMASDXXXXFrameUi:DtmInfo is null", LogType.Both);
                    return;
                }
              
                _DtmInfo = Serializer<DtmInfo>.Deserialize(dtmInfo);
                if (_DtmInfo == null)
                {
                    _Log.Error("DTMASDXXXXFrameUi:DtmInfo is null.Failed to get DTM State", LogType.Both);
                    return;
                }
            }
        }

        #region Interface Implementation
        
        /// <summary>
        /// A method is triggered by the device object after the read and write operations to create the audit trail events.
        /// </summary>
        /// <remarks>
        /// <see cref="uDPI.Interfaces.IFrameUi.NotifyAuditTrailEvents"/> for a detailed explanation
        /// </remarks>
        /// <param name="auditTrailNotifications">Collection of notification messages which are requires to create the audit trail events</param>
        /// <param name="additionalDescription">Additional description if the TolServerAccess interface is used and it will have some additional details about the audit trail events</param>
        /// <param name="isOnlineNotification">true if the notification was caused by an online function call</param>
        public void NotifyAuditTrailEvents(uDPI.DataTypes.DpiList<AuditTrailNotification> auditTrailNotifications, string additionalDescription, bool isOnlineNotification)
        {
            // One AuditTrailEvent holds a single variable and a single function slot, so a list of
            // several notifications is sent one notification at a time, each as its own event.
            if (auditTrailNotifications.Count > 1)
            {
                foreach (AuditTrailNotification auditTrailNotification in auditTrailNotifications)
                {
                    if (auditTrailNotification != null)
                    {
                        NotifyAuditTrailEvents(new uDPI.DataTypes.DpiList<AuditTrailNotification>(auditTrailNotification), additionalDescription, isOnlineNotification);
                    }
                }
                return;
            }

            var fdtAuditTrail = new FdtAuditTrail();
            var auditTrailEvent = new AuditTrailEvent();

            auditTrailEvent.Descriptor = additionalDescription;

            foreach (AuditTrailNotification auditTrailNotification in auditTrailNotifications)
            {
                if (auditTrailNotification != null)
                {
                    AuditTrailVariableEvent auditTrailVariableEvent = null;
                    AuditTrailFunctionEvent auditTrailFunctionEvent = null;

                    //check the type of the audit trail notification
                    if (auditTrailNotification is ParameterChangeNotification)
                    {
                        auditTrailVariableEvent = new AuditTrailVariableEvent();
                        var variableChangedNotification = auditTrailNotification as ParameterChangeNotification;

                        if (variableChangedNotification == null) return;
                        if (variableChangedNotification.BeforeChange == null) return;

                        auditTrailVariableEvent.Name = variableChangedNotification.BeforeChange.Name;
                        auditTrailVariableEvent.ChangedFrom = new ChangedFrom();
                        auditTrailVariableEvent.ChangedFrom.AuditTrailVariable = new AuditTrailVariable();
                        // Produces text such as "Name: X & Value: 5".
                        auditTrailVariableEvent.ChangedFrom.AuditTrailVariable.Display = string.Format("Name: {0} & Value: {1}",
                                                                               variableChangedNotification.BeforeChange.Name,
                                                                               variableChangedNotification.BeforeChange.Value);

                        auditTrailVariableEvent.ChangedTo = new ChangedTo();
                        auditTrailVariableEvent.ChangedTo.AuditTrailVariable = new AuditTrailVariable();

                        // This check runs after the before-value is already filled. A missing
                        // after-value still drops the notification without logging.
                        if (variableChangedNotification.AfterChange == null) return;
                        auditTrailVariableEvent.ChangedTo.AuditTrailVariable.Display = string.Format("Name: {0} & Value: {1}",variableChangedNotification.AfterChange.Name,variableChangedNotification.AfterChange.Value);

                        auditTrailEvent.AuditTrailVariableEvent = auditTrailVariableEvent;
                    }
                    else if (auditTrailNotification is uDPI.DataTypes.FunctionNotication)
                    {
                        auditTrailFunctionEvent = new AuditTrailFunctionEvent();

                        if (auditTrailNotification is FunctionStartNotification)
                        {
                            var functionStartNotification = auditTrailNotification as FunctionStartNotification;
                            if (functionStartNotification == null)
                                return;
                            auditTrailFunctionEvent.Display = string.Format("Function Name: {0} & Descriptor: {1}", functionStartNotification.Name, functionStartNotification.Descriptor);
                        }

                        else if (auditTrailNotification is FunctionEndNotification)
                        {
                            var functionEndNotification = auditTrailNotification as FunctionEndNotification;
                            if (functionEndNotification == null)
                                return;

                            auditTrailFunctionEvent.Display = string.Format("Function Name: {0} & Descriptor: {1} & Result {2} & FailureInfo {3}", functionEndNotification.Name, functionEndNotification.Descriptor,functionEndNotification.ExecutionResult,functionEndNotification.FailureInfo);
                        }

                        auditTrailEvent.AuditTrailFunctionEvent = auditTrailFunctionEvent;
                    }
                }
            }

            fdtAuditTrail.AuditTrailEvent = auditTrailEvent;

            // ToString is expected to yield the audit-trail XML. An empty result is logged and
            // nothing is sent.
            var xmlData = fdtAuditTrail.ToString();

            if (string.IsNullOrEmpty(xmlData))
            {
                _Log.Error("DTMASDXXXXFrameUi::NotifyAuditTrailEvents:Unable to invoke audit trail event, failed to serialize the fdtAuditTrailEvent",LogType.Both);
                return;
            }

            // A null connector, for example after Dispose, silently discards the built event.
            if (_UDtmUIConnector == null)
                return;
            _UDtmUIConnector.LogAuditTrailEvent(xmlData);
        }

        
        /// <summary>
        /// Displays the message box in the DTM form which calls this function.
        /// </summary>
        /// <remarks>
        ///  <see cref="uDPI.Interfaces.IFrameUi.ShowMessageBox(string)"/> for a detailed explanation
        /// </remarks>
        /// <param name="messageBoxText">message box displays this text</param>
        /// <returns>Returns MessageBoxResult value</returns>
        public MessageBoxResult ShowMessageBox(string messageBoxText)
        {
            // A single information box with only an OK button. The reply must be a
            // MessageBoxResult member name or number, such as "OK". Enum.Parse is case-sensitive
            // and throws on any other text.
            var fdtUsermessage = new FDTUserMessage();
            fdtUsermessage.TextLine = new List<TextLine>();
            var textline = new TextLine();
            textline.String = messageBoxText;
            fdtUsermessage.TextLine.Add(textline);
            fdtUsermessage.MessageButtons = uDTM.DataTypes.MessageButtons.MB_OK;
            fdtUsermessage.MessageType = uDTM.DataTypes.MessageType.Information;
            // Cancel is preset as the status the host starts from.
            fdtUsermessage.ResultStatus = ResultStatus.Cancel;

            var xmlData = Serializer<FDTUserMessage>.Serialize(fdtUsermessage);
            if (string.IsNullOrEmpty(xmlData))
            {
                _Log.Error("DTMASDXXXXFrameUi::ShowMessaageBox:Unable to show an user dialog, failed to serialize the fdtUserMessage", LogType.Both);
                return MessageBoxResult.Cancel;
            }
            // This needs a connector, so calling it after Dispose throws a NullReferenceException.
            string resultMsg = _UDtmUIConnector.ShowUserDialog(xmlData);
            // An empty reply, such as a closed dialog, is treated as Cancel.
            if (string.IsNullOrEmpty(resultMsg))
            {
                return MessageBoxResult.Cancel;
            }
            var retValue = Enum.Parse(typeof (MessageBoxResult), resultMsg);

            if (retValue == null)
            {
                retValue = MessageBoxResult.Cancel;
            }

            return (MessageBoxResult)retValue;
        }

        /// <summary>
        /// Displays the message box in the DTM form which calls this function.
        /// </summary>
        /// <remarks>
        /// <see cref="uDPI.Interfaces.IFrameUi.ShowMessageBox(string, string)"/> for a detailed explanation
        /// </remarks>
        /// <param name="messageBoxText">message box displays this text</param>
        /// <param name="caption">Caption</param>
        /// <returns>return MessageBoxResult object</returns>
        public MessageBoxResult ShowMessageBox(string messageBoxText, string caption)
        {
            var fdtUsermessage = new FDTUserMessage();
            // This overload is the same as the one-argument version, with a caption added as the
            // dialog title.
            fdtUsermessage.Title = caption;
            fdtUsermessage.TextLine = new List<TextLine>();
            var textline = new TextLine();
            textline.String = messageBoxText;
            fdtUsermessage.TextLine.Add(textline);
            fdtUsermessage.MessageButtons = uDTM.DataTypes.MessageButtons.MB_OK;
            fdtUsermessage.MessageType = uDTM.DataTypes.MessageType.Information;
            fdtUsermessage.ResultStatus = ResultStatus.Cancel;

            var xmlData = Serializer<FDTUserMessage>.Serialize(fdtUsermessage);
            if (string.IsNullOrEmpty(xmlData))
            {
                _Log.Error("DTMASDXXXXFrameUi::ShowMessaageBox:Unable to show an user dialog, failed to serialize the fdtUserMessage", LogType.Both);
                return MessageBoxResult.Cancel;
            }
            string resultMsg = _UDtmUIConnector.ShowUserDialog(xmlData);
            if (string.IsNullOrEmpty(resultMsg))
            {
                return MessageBoxResult.Cancel;
            }
            var retValue = Enum.Parse(typeof (MessageBoxResult), resultMsg);

            if (retValue == null)
            {
                retValue = MessageBoxResult.Cancel;
            }

            return (MessageBoxResult)retValue;
        }
        /// <summary>
        /// Displays a message at the current cursor position in the text box in the DTM form which calls this function.<b></b>
        /// </summary>
        /// <see cref="uDPI.Interfaces.IFrameUi.ShowMessageBox(string text,string caption,uDPI.Common.MessageButtons button)"/> for a detailed explanation
        /// <param name="button">MessageButtons is enum <b></b>
        /// It specifies the number and type of buttons that must display</param>
        /// <returns>return MessageBoxResult object</returns>
        public MessageBoxResult ShowMessageBox(string messageBoxText, string caption, uDPI.Common.MessageButtons button)
        {
            var fdtUsermessage = new FDTUserMessage();
            fdtUsermessage.Title = caption;
            fdtUsermessage.TextLine = new List<TextLine>();
            var textline = new TextLine();
            textline.String = messageBoxText;
            fdtUsermessage.TextLine.Add(textline);
            // The caller chooses the buttons, but the icon stays Information.
            fdtUsermessage.MessageButtons = button;
            fdtUsermessage.MessageType = uDTM.DataTypes.MessageType.Information;
            fdtUsermessage.ResultStatus = ResultStatus.Cancel;
            var xmlData = Serializer<FDTUserMessage>.Serialize(fdtUsermessage);
            if (string.IsNullOrEmpty(xmlData))
            {
                _Log.Error("DTMASDXXXXFrameUi::ShowMessaageBox:Unable to show an user dialog, failed to serialize the fdtUserMessage", LogType.Both);
                return MessageBoxResult.Cancel;
            }
            // Unlike the other overloads, this reply is parsed as FDTUserMessageRoot XML, and its
            // ResultMessage is returned. The result is Cancel when the reply is empty, unparsable
            // or lacks the message element.
            string resultMsg = _UDtmUIConnector.ShowUserDialog(xmlData);

            var resultMessage = ResultMessage.Cancel;
            var fdtUserMessageRoot = Serializer<FDTUserMessageRoot>.Deserialize(resultMsg);

            if (fdtUserMessageRoot != null && fdtUserMessageRoot.FDTUserMessage != null)
            {
                resultMessage = fdtUserMessageRoot.FDTUserMessage.ResultMessage;
            }            
            return resultMessage;
        }

        /// <summary>
        /// Displays a message at the current cursor position in the text box in the DTM form which calls this function.<b></b>
        /// </summary>
        /// <see cref="uDPI.Interfaces.IFrameUi.ShowMessageBox(string text,string caption,uDPI.Common.MessageButtons button,uDPI.Common.MessageType messageType)"/> for a detailed explanation
        /// <param name="button">MessageButtons is enum <b></b>
        /// It specifies the number and type of buttons that must display<b></b>
        /// messageType use to specifies the information type of message
        /// </param>
        /// <param name="messageType">MessageType is enum<b></b>
        /// It specifies the icon and text to displays.</param>
        /// <returns>return MessageBoxResult object</returns>
        public MessageBoxResult ShowMessageBox(string messageBoxText, string caption, uDPI.Common.MessageButtons button,uDPI.Common.MessageType messageType)
        {
            var fdtUsermessage = new FDTUserMessage();
            fdtUsermessage.Title = caption;
            fdtUsermessage.TextLine = new List<TextLine>();
            var textline = new TextLine();
            textline.String = messageBoxText;
            fdtUsermessage.TextLine.Add(textline);
            fdtUsermessage.MessageButtons = button;
            // Both buttons and icon come from the caller. The reply handling matches the
            // one-argument overload.
            fdtUsermessage.MessageType = messageType;
            fdtUsermessage.ResultStatus = ResultStatus.Cancel;
            var xmlData = Serializer<FDTUserMessage>.Serialize(fdtUsermessage);
            if (string.IsNullOrEmpty(xmlData))
            {
                _Log.Error("DTMASDXXXXFrameUi::ShowMessaageBox:Unable to show an user dialog, failed to serialize the fdtUserMessage", LogType.Both);
                return MessageBoxResult.Cancel;
            }
            string resultMsg = _UDtmUIConnector.ShowUserDialog(xmlData);
            if (string.IsNullOrEmpty(resultMsg))
            {
                return MessageBoxResult.Cancel;
            }
           var retValue = Enum.Parse(typeof (MessageBoxResult), resultMsg);

            if (retValue == null)
            {
                retValue = MessageBoxResult.Cancel;
            }
            return (MessageBoxResult)retValue;   
        }

        /// <summary>
        /// Displays a message at the current cursor position in the text box in the
        /// DTM form which calls this function.<b> </b>
        /// </summary>
        /// <see cref="uDPI.Interfaces.IFrameUi.ShowMessageBox(string,string,uDPI.Common.MessageButtons,uDPI.Common.MessageType,uDPI.Common.MessageBoxResult)"/> for a detailed explanation
        /// <param name="button">MessageButtons is enum <b></b>
        /// It specifies the number and type of buttons that must display<b></b>
        /// messageType use to specifies the information type of message<b></b>
        /// defaultResult specifies the default return value of the function.
        /// </param>
        /// <param name="messageType">MessageType is enum<b></b>
        /// It specifies the icon and text to displays.</param>
        /// <param name="defaultResult">MessageBoxResult is enum<b></b>
        /// It specifies the action which is carried out when user click button.</param>
        /// <returns>MessageBoxResult</returns>
        public MessageBoxResult ShowMessageBox(string messageBoxText, string caption, uDPI.Common.MessageButtons button, uDPI.Common.MessageType messageType, uDPI.Common.MessageBoxResult defaultResult)
        {
            var fdtUsermessage = new FDTUserMessage();
            fdtUsermessage.Title = caption;
            fdtUsermessage.TextLine = new List<TextLine>() { new TextLine() { String = messageBoxText } };
            fdtUsermessage.MessageButtons = button;
            fdtUsermessage.MessageType = messageType;
            // The default result is used both as the highlighted button and as the preset result.
            fdtUsermessage.MessageDefault = defaultResult;
            fdtUsermessage.ResultMessage = defaultResult;
            fdtUsermessage.ResultStatus = ResultStatus.Cancel;
            var xmlData = Serializer<FDTUserMessage>.Serialize(fdtUsermessage);
            if (string.IsNullOrEmpty(xmlData))
            {
                _Log.Error("DTMASDXXXXFrameUi::ShowMessaageBox:Unable to show an user dialog, failed to serialize the fdtUserMessage", LogType.Both);
                // A serialization failure returns the caller's default. An empty reply below still
                // returns Cancel, not the default.
                return defaultResult;
            }
            string resultMsg = _UDtmUIConnector.ShowUserDialog(xmlData);
            if (string.IsNullOrEmpty(resultMsg))
            {
                return MessageBoxResult.Cancel;
            }
            var retValue = Enum.Parse(typeof(MessageBoxResult), resultMsg);
            if (retValue == null)
            {
                retValue = MessageBoxResult.Cancel;
            }
            return (MessageBoxResult)retValue;
        }
        /// <summary>
        /// This method is provided by the DTM UI. It is called when a device needs to display progress and show when 
        /// it is processing a long-running command.
        /// </summary>
        /// <see cref="uDPI.Interfaces.IFrameUi.ShowProgress(string,uDPI.Delegates.CancelEventHandler)"/> for a detailed explanation
        /// <param name="message">A message asked to be displayed</param>
        /// <param name="cancelCallback">The routine to be called if the progress display's cancel button is pressed</param>
        /// <returns>A progress item identifier, to be used in forthcoming UpdateProgress and EndShowProgress</returns>
        public Guid ShowProgress(string message, uDPI.Delegates.CancelEventHandler cancelCallback)
        {
            // Only one progress display is tracked at a time. A new call replaces the callback and
            // id, so updates carrying an earlier id are rejected afterwards.
            _CancelCallback = cancelCallback;
            _ProgressMessage = message;
            // Each display always starts at 0 percent.
            _UDtmUIConnector.DisplayProgressBar(0, message, true);
            // The id is stored before it is returned, so any later update must echo this exact
            // value.
            return _ProgressId = Guid.NewGuid();
        }

        /// <summary>
        /// This method is provided by the DTM UI. It is called when a device needs to update some displayed progress.
        /// </summary>
        /// <see cref="uDPI.Interfaces.IFrameUi.UpdateProgress(uDPI.DataTypes.ProgressInfo)"/> for a detailed explanation
        /// <param name="progressInfo">The progress information structure.</param>
        public void UpdateProgress(ProgressInfo progressInfo)
        {
            if (progressInfo == null)
            {
                _Log.Error("DTMASDXXXXFrameUi::UpdateProgress:Failed to update progress, invalid input arguments",LogType.Both);
                return;
            }

            // Updates with an unknown or stale transaction id are logged and dropped.
            if (_ProgressId != progressInfo.TransactionId)
            {
                _Log.Error("DTMASDXXXXFrameUi::UpdateProgress:Failed to update progress, TransactionId is mismatched",LogType.Both);
                return;
            }

            // PercentComplete is narrowed to short for the connector and is expected to be within
            // 0 to 100.
            _UDtmUIConnector.DisplayProgressBar((short)progressInfo.PercentComplete, progressInfo.Message, true);
        }

        /// <summary>
        /// This method is provided by the DTM UI. It is called when a device wants to end displaying some progress.
        /// </summary>
        ///  /// <see cref="uDPI.Interfaces.IFrameUi.EndShowProgress(uDPI.DataTypes.ProgressInfo)"/> for a detailed explanation
        /// <param name="progressInfo">The progress information structure.</param>
        public void EndShowProgress(ProgressInfo progressInfo)
        {
            if (progressInfo == null)
            {
                _Log.Error("DTMASDXXXXFrameUi::UpdateProgress:Failed to endShow progress, invalid input arguments",LogType.Both);
                return;
            }

            // Ending requires the same id match as an update.
            if (_ProgressId != progressInfo.TransactionId)
            {
                _Log.Error("DTMASDXXXXFrameUi::UpdateProgress:Failed to update progress, TransactionId is mismatched",LogType.Both);
                return;
            }

            // The stored id is not cleared. Updates with the same id are still accepted after the end.
            _UDtmUIConnector.DisplayProgressBar((short)progressInfo.PercentComplete, progressInfo.Message, false);
        }

        /// <summary>
        /// Launch Popup 
        /// </summary>
        /// <param name="popupName">Popup name dialog</param>
        public void LaunchPopup(string popupName)
        {
            // With no subscriber the request is logged and nothing opens.
            if (_ShowPopup == null)
            {
                _Log.Error("DTMASDXXXXFrameUi::LaunchPopup: Failed to load ShowOverlay event.",LogType.Both);
                return;
            }

            //Making sure that the popup will be launched in the DTM running state
            var dtmInfoXml = _UDtmUIConnector.GetDtmInfo();
            if (dtmInfoXml == null)
            {
                _Log.Error("DTMASDXXXXFrameUi::LaunchPopup:DtmInfo is null",LogType.Both);
                return;
            }
            
            var dtmInfo = Serializer<DtmInfo>.Deserialize(dtmInfoXml);
            if (dtmInfo == null)
            {
                _Log.Error("DTMASDXXXXFrameUi::LaunchPopup:DtmInfo is null.Failed to get DTM State",LogType.Both);
                return;
            }
            // Popups are allowed in PerformingOnline and ExecutingOnline. In any other state the
            // request is only logged at info level.
            if (dtmInfo.StateMachine == DTMState.PerformingOnline || dtmInfo.StateMachine == DTMState.ExecutingOnline)
            {
                _ShowPopup(popupName);
            }
            else
            {
                _Log.Info(string.Format("DTMASDXXXXFrameUi::LaunchPopup:current dtm state is {0}",dtmInfo.StateMachine),LogType.Both);
            }
        }

        /// <summary>
        /// Launch Method
        /// </summary>
        /// <param name="methodName">Method Identifier</param>
        public void LaunchMethod(string methodName)
        {
            // With no subscriber the request is logged and nothing runs.
            if (_ShowMethod == null)
            {
                _Log.Error("DTMASDXXXXFrameUi::LaunchMethod: methodOverlay is null.failed to Launch method overlay.",LogType.Both);
                return;
            }

            //Making sure that the method is launched in the DTM running state
            var dtmInfoXml = _UDtmUIConnector.GetDtmInfo();
            if (dtmInfoXml == null)
            {
                _Log.Error("DTMASDXXXXFrameUi::LaunchMethod:DtmInfo is null",LogType.Both);
                return;
            }
            
            var dtmInfo = Serializer<DtmInfo>.Deserialize(dtmInfoXml);
            if (dtmInfo == null)
            {
                _Log.Error("DTMASDXXXXFrameUi::LaunchMethod:DtmInfo is null.Failed to get DTM State",LogType.Both);
                return;
            }
            // Methods are stricter than popups and run only in PerformingOnline, not in
            // ExecutingOnline.
            if (dtmInfo.StateMachine == DTMState.PerformingOnline)
            {
                _ShowMethod(methodName);
            }
            else
            {
                _Log.Info(string.Format("DTMASDXXXXFrameUi::LaunchMethod:current dtm state is {0}",dtmInfo.StateMachine),LogType.Both);
            }
        }

        /// <summary>
        /// This method will read the data from the DTMService through UIConnector
        /// </summary>
        /// <see cref="uDPI.Interfaces.IFrameUi.Read(uDPI.Common.OperationContext,uDPI.DataTypes.DpiList{uDPI.DataTypes.ReadSpecifier},out uDPI.DataTypes.DpiList{uDPI.DataTypes.ReadResult})"/> for a detailed explanation.
        /// <remarks> Provided by the DTM-UI. It is called when the device wants to read variables </remarks>
        /// <param name="context">Specifies the read operation context.</param>
        /// <param name="itemsToRead">List containing the data to read</param>
        /// <param name="readResults">Out parameter containing the read result list</param>
        public void Read(OperationContext context, uDPI.DataTypes.DpiList<ReadSpecifier> itemsToRead, out uDPI.DataTypes.DpiList<ReadResult> readResults)
        {
            // readResults stays null on every failure path, so callers must check it before use.
            readResults = null;

            string serializedData = Serializer<uDPI.DataTypes.DpiList<ReadSpecifier>>.Serialize(itemsToRead);

            string serializedContext = Serializer<OperationContext>.Serialize(context);

            // Both values are serialized before the connector check. A null list or context that
            // serializes to empty text aborts the read with a log entry.
            if (string.IsNullOrEmpty(serializedData) || string.IsNullOrEmpty(serializedContext) || _UDtmUIConnector == null)
            {
                if (_Log != null)
                {
                    _Log.Error("DTMASDXXXXFrameUi::Read: Serialization Failed, IUDtmUIConnector or dataList and operationContext pointers are NULL, Returning Bad StatusCode",LogType.Both);
                }
                return;
            }

            // The connector fills the reply through the ref argument. An empty or mismatched reply
            // yields a null result.
            string replyData = string.Empty;

            _UDtmUIConnector.Read(serializedContext, serializedData, ref replyData);

            object deserializedObj = Serializer<uDPI.DataTypes.DpiList<ReadResult>>.Deserialize(replyData);

            // Only a deserialized DpiList of ReadResult is accepted. Anything else is logged and
            // leaves the result null.
            if (deserializedObj is uDPI.DataTypes.DpiList<ReadResult>)
            {
                readResults = deserializedObj as uDPI.DataTypes.DpiList<ReadResult>;
            }
            else
            {
                if (_Log != null)
                {
                    _Log.Error("DTMASDXXXXFrameUi::Read: Failed to Deserialize the replyData, Values attribute Contains NULL data",LogType.Both);
                }
                readResults = null;
            }
        }

        /// <summary>
        /// This method will write the data to the DTMService through UIConnector
        /// </summary>
        /// <see cref="uDPI.Interfaces.IFrameUi.Write(uDPI.Common.OperationContext,uDPI.DataTypes.DpiList{uDPI.DataTypes.WriteSpecifier},out uDPI.DataTypes.DpiList{uDPI.DataTypes.WriteResult})"/> for a detailed explanation.
        /// <remarks> Provided by the DTM-UI. It is called when the device wants to write variables </remarks>
        /// <param name="context">Specifies the write operation context.</param>
        /// <param name="itemsToWrite">List containing the data to be written to the Device</param>
        /// <param name="resultCollection">Out parameter containing the write results list</param>
        public void Write(OperationContext context, uDPI.DataTypes.DpiList<WriteSpecifier> itemsToWrite, out uDPI.DataTypes.DpiList<WriteResult> resultCollection)
        {
            // resultCollection stays null on every failure path.
            resultCollection = null;

            string serializedContext = Serializer<OperationContext>.Serialize(context);
            string serializedData = Serializer<uDPI.DataTypes.DpiList<WriteSpecifier>>.Serialize(itemsToWrite);

            // Unlike Read, serialization failures and a missing connector return without logging.
            if (string.IsNullOrEmpty(serializedContext) || string.IsNullOrEmpty(serializedData))
            {
                return;
            }

            string replyData =string.Empty ;

            if (_UDtmUIConnector == null)
            {
                return;
            }
            _UDtmUIConnector.Write(serializedContext, serializedData, ref replyData);

            object deserializedObject = Serializer<uDPI.DataTypes.DpiList<WriteResult>>.Deserialize(replyData);            
            // A reply that is not a DpiList of WriteResult is logged and leaves the result null.
            if (deserializedObject is uDPI.DataTypes.DpiList<WriteResult>)
            {
                resultCollection = deserializedObject as uDPI.DataTypes.DpiList<WriteResult>;
            }
            else 
            {
                if (_Log != null)
                {
                    _Log.Error("DTMASDXXXXFrameUi::Write: Failed to Deserialize the writeResults",LogType.Both);
                }
            }
        }
        #endregion

        #region Dispose Pattern
        /// <summary>
        /// To release resources
        /// </summary>
        public void Dispose()
        {
            // There is no finalizer, so only an explicit call releases these references.
            Dispose(true);
        }

        /// <summary>
        /// To release managed and unmanaged resources
        /// </summary>
        /// <param name="isDisposable">TRUE in the case of successful</param>
        protected virtual void Dispose(bool isDisposable)
        {
            if (isDisposable)
            {
                // After this call, Read, Write and NotifyAuditTrailEvents return quietly. Members
                // that use the connector or logger without a check throw NullReferenceException.
                _UDtmUIConnector = null;
                _Log = null;
                _CancelCallback = null;
                _ShowMethod = null;
                _ShowPopup = null;
            }
        }
        #endregion
        public bool IsObserver()
        {
            // Returns true only when the user level is OBSERVER. Without the DTM info the
            // constructor could not load, the user level is not known to be OBSERVER.
            if (_DtmInfo == null || _DtmInfo.UserInfo.FDTUserInformation.UserLevel != uDTM.DataTypes.UserLevel.OBSERVER)
                return false;
          
            return true;
        }
    }
}
