namespace DTMASDXXXX.BL
{
    using uDPI.Common;
    using uDPI.Delegates;
    using uDPI.DataTypes;
    using uDPI.DataTypes.DataValues;
    using uDPI.Log;
    using uDPI.UI;
    using uDPI.UI.Mediators;

    /// <summary>
    /// Implements mediator for exiting from fixed mode. 
    /// On module DTM disponsal fixed mode needs to be turned off in firmware
    /// </summary>
    public class ExitFixedModeMediator : WidgetMediatorBase, IWidgetMediator, System.IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExitFixedModeMediator"/> class
        /// </summary>
        /// <param name="name">
        /// Name of the mediator
        /// </param>
        /// <param name="deviceWidget">
        /// Device widget referece
        /// </param>
        /// <param name="logger">
        /// The logger.
        /// </param>
        public ExitFixedModeMediator(string name, IWidgetController deviceWidget, ILogger logger)
            : base(name, deviceWidget, logger)
        {           
        }

        /// <summary>
        /// Clean up all the managed resources
        /// </summary>
        /// <param name="disposable">
        /// True if it is managed, otherwise false
        /// </param>
        protected override void Dispose(bool disposable)
        {
            // Without a controller the exit write cannot be sent and the device stays in fixed
            // mode; only an error is logged.
            if (this._WidgetController == null)
            {
                this._Log.Error("ExitFixedModeMediator :: Dispose : WidgetController is Null");
                return;
            }

            DpiList<WriteSpecifier> writeItems = new DpiList<WriteSpecifier>();
            writeItems.Add(new WriteSpecifier("loopCurrent", new FloatValue(0F)));

            // Background mode is used because the write runs while the module is closing.
            this._WidgetController.WriteAsync(new OperationContext() { OperationMode = OperationMode.BackGround }, writeItems, delegate(DpiList<WriteResult> writeResponse)
                                                                                                                                   {
                                                                                                                                       // A null response is only logged; the write is not
                                                                                                                                       // retried.
                                                                                                                                       if (writeResponse == null)
                                                                                                                                       {
                                                                                                                                           this._Log.Error("ExitFixedModeMediator :: Dispose : WriteResponse is Null");
                                                                                                                                           return;
                                                                                                                                       }

                                                                                                                                       // The result for the loop current is looked up by
                                                                                                                                       // name, but nothing further is done with it.
                                                                                                                                       WriteResult item = writeResponse.Find(x => x.Name.Equals("loopCurrent"));

                                                                                                                                       return;
                                                                                                                                   });
        }

        #region IDpiUIWidgetMediator

        /// <summary>
        /// gets name
        /// </summary>
        string IWidgetMediator.Name
        {
            get
            {
                return this.Name;
            }
        }

        /// <summary>
        /// Clean up all the managed resources
        /// </summary>
        void System.IDisposable.Dispose()
        {
            // Routes the interface call through the base Dispose so the override above runs.
            this.Dispose();
        }
        #endregion
    }
}
