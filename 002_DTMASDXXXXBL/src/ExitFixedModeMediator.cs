namespace DTMASDXXXX.BL
{
    using System;
    using uDPI.Common;
    using uDPI.DataTypes;
    using uDPI.Log;
    using uDPI.UI;
    using uDPI.UI.Mediators;
    using uDPI.DataTypes.DataValues;

    /// <summary>
    /// This Mediator is to handle disposing functionality for the Pressure module
    /// </summary>
    public class ExitFixedModeMediator : WidgetMediatorBase, IWidgetMediator
    {
        /// <summary>
        /// Constructs a ExitFixedModeMediator 
        /// </summary>
        /// <param name="name">Name of Mediator</param>
        /// <param name="deviceWidget">Host IDeviceWidget</param>
        /// <param name="logger">Logger instance</param>        
        public ExitFixedModeMediator(string name, IWidgetController deviceWidget, ILogger logger)
            : base(name, deviceWidget, logger)
        {
            
        }


        /// <summary>
        /// To dispose functionality for the Device properties DTM
        /// </summary>
        /// <param name="disposable">Flag for disposal functionality</param>
        protected override void Dispose(bool disposable)
        {
            // Disposal writes loopCurrent = 0.0 to leave fixed mode. Without a controller that
            // write cannot be issued, so it is skipped and only logged.
            if (_WidgetController == null)
            {
                _Log.Error("ExitFixedModeMediator :: Dispose : WidgetController is Null");
                return;
            }

            // Write process variable for Pressure Module

            var writeSpecifiers = new DpiList<WriteSpecifier> {new WriteSpecifier("loopCurrent", new FloatValue(0.0f))};


            //Write async method for ProcessVariable DTM
            _WidgetController.WriteAsync(new OperationContext { OperationMode = OperationMode.Parameterization },
                writeSpecifiers,
                delegate(DpiList<WriteResult> writeResponse)
                {
                    // This callback runs after Dispose has returned. A null response can only be
                    // logged, because there is no caller left to report to.
                    if (writeResponse == null)
                    {
                        _Log.Error("ExitFixedModeMediator :: Dispose : WriteResponse is Null");
                        return;
                    }
                    var writeResult = writeResponse.Find(x => x.Name.Equals("loopCurrent"));

                });
        }
        #region Interface implementation

        /// <summary>
        /// Gets the name of control
        /// </summary>
        string IWidgetMediator.Name
        {
            get { return Name; }
        }

        #endregion

        #region System.IDisposable Members

        /// <summary>
        /// Common disposal class implemented using the Dispose pattern 
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose();
        }

        #endregion
    }
}
