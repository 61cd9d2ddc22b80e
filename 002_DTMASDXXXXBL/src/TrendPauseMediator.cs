using DeviceASDXXXX.Controls;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// Pauses the trend recording while a test window is open and resumes it when
    /// the window is closed.
    /// </summary>
    public class TrendPauseMediator : uDPI.UI.Mediators.WidgetMediatorBase, uDPI.UI.IWidgetMediator, System.IDisposable
    {
        /// <summary>
        /// Set only by a runtime Initialize, so only a window that paused recording resumes it in
        /// Dispose.
        /// </summary>
        private bool _IsPaused;

        public TrendPauseMediator(string name, uDPI.UI.IWidgetController deviceWidget, uDPI.Log.ILogger logger) :
            base(name, deviceWidget, logger)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            //Runtime only: the property grid and the tree also create this widget.
            if (_WidgetController == null || (_WidgetController.Widget != null && _WidgetController.Widget.Mode != uDPI.Common.OperationMode.Runtime))
                return;

            // Recording stays paused until Dispose; the loop mode is not changed here.
            TrendSettings.PauseForTest();
            _IsPaused = true;
        }

        protected override void Dispose(bool disposable)
        {
            // Teardown order: stop a running test, restore the loop mode, then resume recording.
            if (_IsPaused)
            {
                _IsPaused = false;
                //A running automated test is stopped before the loop mode is restored.
                if (FirmwareTestCommands.IsRunning)
                    FirmwareTestCommands.RequestStop(_WidgetController, _Log);
                StepTestLoopMode.Restore(_WidgetController, _Log);
                TrendSettings.ResumeForTest();
            }
            base.Dispose(disposable);
        }

        string uDPI.UI.IWidgetMediator.Name
        {
            get { return base.Name; }
        }

        void System.IDisposable.Dispose()
        {
            base.Dispose();
        }
    }
}
