/*
 * Returns the device to loop current mode when it is left in fixed current mode and either the
 * device disconnects or this mediator is disposed. It registers a disconnect handler for _Device
 * with DeviceDisconnectHandlers, and both paths call ReleaseFixedCurrentMode, which acts only
 * while the shared FixedCurrentModeState flag is set.
 */
using System;
using DeviceASDXXXX.Controls;
using uDPI.Common;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.Delegates;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Mediators;

namespace DTMASDXXXX.BL
{
    public class FixedCurrentModeSafetyMediator : WidgetMediatorBase, IWidgetMediator, IDisposable
    {
        private const byte LoopCurrentEnabled = 1;

        /// <summary>
        /// The handler receives a completion callback and passes it on. The callback runs after the
        /// release writes finish, or at once when there is nothing to release.
        /// </summary>
        public FixedCurrentModeSafetyMediator(string name, IWidgetController deviceWidget, ILogger logger)
            : base(name, deviceWidget, logger)
        {
            DeviceDisconnectHandlers.Register(_Device, delegate(Action onCompleted)
            {
                ReleaseFixedCurrentMode("Device is disconnected", onCompleted);
            });
        }

        string IWidgetMediator.Name
        {
            get { return base.Name; }
        }

        public override void OnWidgetActivate()
        {
            base.OnWidgetActivate();
            DeviceDisconnectHandlers.Register(_Device, delegate(Action onCompleted)
            {
                ReleaseFixedCurrentMode("Device is disconnected", onCompleted);
            });
        }

        /// <summary>
        /// Only on a managed dispose: removes the disconnect handler, then releases fixed mode
        /// without a callback to wait on.
        /// </summary>
        protected override void Dispose(bool disposable)
        {
            if (disposable)
            {
                DeviceDisconnectHandlers.Unregister(_Device);
                ReleaseFixedCurrentMode("DTM is closed", null);
            }

            base.Dispose(disposable);
        }

        /// <summary>
        /// Clears the shared flag before writing, so a second call returns immediately. It writes 0
        /// to "loopCurrent", then enables loop current mode whatever that result was; onCompleted
        /// runs after the mode write whether it succeeds or fails.
        /// </summary>
        private void ReleaseFixedCurrentMode(string reason, Action onCompleted)
        {
            if (_WidgetController == null || !FixedCurrentModeState.IsActive(_Device))
            {
                Complete(onCompleted);
                return;
            }

            FixedCurrentModeState.SetActive(_Device, false);
            _Log.Info(string.Format("FixedCurrentModeSafetyMediator :: ReleaseFixedCurrentMode : {0} in Fixed Current Mode. Returning to Loop Current Mode.", reason));

            DpiList<WriteSpecifier> writeSpecList = new DpiList<WriteSpecifier>()
            {
                new WriteSpecifier("loopCurrent", new FloatValue(0f))
            };

            _WidgetController.WriteAsync(new OperationContext { OperationMode = OperationMode.Cyclic }, writeSpecList, delegate (DpiList<WriteResult> writeResponse)
            {
                WriteResult result = writeResponse == null ? null : writeResponse.Find(delegate (WriteResult W) { return W.Name.Equals("loopCurrent"); });
                if (result == null || result.IsStatusBad())
                {
                    _Log.Error("FixedCurrentModeSafetyMediator :: ReleaseFixedCurrentMode : Failed to exit the fixed current (Command 40)");
                }

                LoopCurrentModeWriter.Write(_WidgetController, _Log, LoopCurrentEnabled, delegate (bool isSuccess, string responseCode)
                {
                    Complete(onCompleted);
                });
            });
        }

        /// <summary>
        /// Calls the completion callback only when one was given.
        /// </summary>
        private static void Complete(Action onCompleted)
        {
            if (onCompleted != null)
            {
                onCompleted();
            }
        }

        void IDisposable.Dispose()
        {
            base.Dispose();
        }
    }
}
