using uDTM.Core;

namespace DTMASDXXXX.UI
{
    /// <summary>
    /// IUDtmBoConnector interface implementation.
    /// DtmService will invoke the functions of this interface to update the DTM events.
    /// </summary>
    public class DTMASDXXXXBOConnector : IUDtmBOConnector
    {
        #region Data Members
        /// <summary>
        /// Must be non-null, because every handled event calls into it.
        /// </summary>
        private UIDeviceModel _UIDeviceModel;
        #endregion

        #region Public Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="uIDeviceModel">instance of UIDeviceModel</param>
        public DTMASDXXXXBOConnector(UIDeviceModel uIDeviceModel)
        {
            _UIDeviceModel = uIDeviceModel;
        }
        #endregion

        #region Interface Implemenation
        /// <summary>
        /// Receives the notification about the DTM events.
        /// <see cref="uDTM.Core.IUDtmBOConnector.NotifyDtmEvent"/>
        /// </summary>
        /// <param name="eventType">see also<seealso cref="uDTM.Core.EventTypes"/> for a detailed explanation</param>
        /// <param name="eventArg">Event arguments</param>
        /// <returns>Returns TRUE in the case of successful or False.</returns>
        public bool NotifyDtmEvent(EventTypes eventType, string eventArg)
        {
            var returnValue = false;
            // Event arguments arrive as text. Boolean arguments parse "True" or "False" in any
            // case. An argument that fails to parse is ignored and false is returned.
            switch (eventType)
            {
                // The online result is never reported back, so this event always returns false.
                case EventTypes.OnlineStateChanged:
                   
                    var isOnline = false;
                    if (bool.TryParse(eventArg, out isOnline))
                    {
                        _UIDeviceModel.OnlineStateChanged(isOnline);
                    }
                    break;
                case EventTypes.LanguageChanged:
                   
                    int culture = 1033;
                    // The argument is a numeric culture identifier, for example "1031". Only a
                    // parsed value reaches the model.
                    if (int.TryParse(eventArg, out culture))
                    {
                        returnValue = _UIDeviceModel.LanguageChanged(culture);
                    }
                    break;
                // These events are acknowledged without any action and return false.
                case EventTypes.UserLevelChanged:
                case EventTypes.Diagnostic:
                    break;

                case EventTypes.PrepareCommunicationRelease:
                case EventTypes.DtmDisconnectEvent:
                    bool selectstate;
                    if (bool.TryParse(eventArg, out selectstate))
                    {                        
                        returnValue = _UIDeviceModel.OnDeviceDisconnect(selectstate);
                    }
                    break;
                // The upload outcome goes to the model, but the return value stays false.
                case EventTypes.UploadFinishedEvent:
                    bool uploadResult;
                    if (bool.TryParse(eventArg, out uploadResult))
                        _UIDeviceModel.OnUploadFinished(uploadResult);
                    break;
                default:
                    break;
            }
            return returnValue;
        }
        #endregion
    }
}
