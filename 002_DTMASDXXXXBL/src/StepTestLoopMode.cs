using System;

using uDPI.Common;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.Delegates;
using uDPI.Log;
using uDPI.UI;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// Use during the digital analog test procedure.
    ///
    /// To be able to use the fixed current command (#40) during the digital analog test procedure, this component records
    /// the original loop_current_mode and disables it (writes the value 0) during the test.
    /// </summary>
    public static class StepTestLoopMode
    {
        /// <summary>
        /// Guards the recorded mode, polling address, disabled flag and fixed current, which are
        /// set from asynchronous callbacks and read by Restore.
        /// </summary>
        private static readonly object _Lock = new object();

        /// <summary>Loop_Current_Mode read before the test, 1 (enabled) whenever it could not be read.</summary>
        private static byte _OriginalMode = 1;

        /// <summary>
        /// True only once Loop_Current_Mode is known to be 0 on the device, either read as 0 or
        /// written successfully. Restore acts only while it is set.
        /// </summary>
        private static bool _IsDisabled;

        /// <summary>
        /// Address read by Disable and reused by Restore, so Restore writes without reading it
        /// again.
        /// </summary>
        private static byte _PollingAddress;

        public static bool IsDisabled
        {
            get { lock (_Lock) { return _IsDisabled; } }
        }

        /// <summary>Cached fixed loop current (command #40) for the duration of the analog test; NaN when not used.</summary>
        public static float FixedCurrent
        {
            get { lock (_Lock) { return _FixedCurrent; } }
            set { lock (_Lock) { _FixedCurrent = value; } }
        }

        private static float _FixedCurrent = float.NaN;

        /// <summary>Disables Loop_Current_Mode if needed and writes it as disabled; calls onCompleted once done.</summary>
        public static void Disable(IWidgetController widgetController, ILogger logger, Action<bool> onCompleted)
        {
            // A repeated Disable succeeds without reading, so the mode recorded by the first call
            // is the one Restore sees.
            if (IsDisabled)
            {
                Complete(onCompleted, true);
                return;
            }

            if (widgetController == null)
            {
                Complete(onCompleted, false);
                return;
            }

            DpiList<ReadSpecifier> readItems = new DpiList<ReadSpecifier>();
            readItems.Add(new ReadSpecifier("polling_address"));
            readItems.Add(new ReadSpecifier("loop_current_mode"));

            OperationContext context = new OperationContext { OperationMode = OperationMode.ApplyAndGO };
            widgetController.ReadAsync(context, readItems, delegate(DpiList<ReadResult> readResponse)
            {
                byte pollingAddress;
                byte originalMode;
                // Without the polling address the mode write cannot be addressed. Nothing is
                // written and the state stays enabled.
                if (!TryGetByte(readResponse, "polling_address", out pollingAddress))
                {
                    Log(logger, true, "StepTestLoopMode :: Disable : Failed to read the polling address. Command 6 is not sent.");
                    Complete(onCompleted, false);
                    return;
                }

                if (!TryGetByte(readResponse, "loop_current_mode", out originalMode))
                {
                    // An unreadable mode is treated as enabled.
                    originalMode = 1;
                    Log(logger, true, "StepTestLoopMode :: Disable : Failed to read the Loop Current Mode. It is set back to 1 (enabled) after the test.");
                }

                // Already 0: nothing is written, but the state is still marked disabled so Restore
                // releases the fixed current after the test and writes 0 back.
                if (originalMode == 0)
                {
                    lock (_Lock)
                    {
                        _PollingAddress = pollingAddress;
                        _OriginalMode = 0;
                        _IsDisabled = true;
                    }

                    Log(logger, false, "StepTestLoopMode :: Disable : Loop Current Mode is already disabled");
                    Complete(onCompleted, true);
                    return;
                }

                LoopCurrentModeWriter.WriteWithAddress(widgetController, logger, pollingAddress, 0, delegate(bool isSuccess, string responseCode)
                {
                    lock (_Lock)
                    {
                        _PollingAddress = pollingAddress;
                        _OriginalMode = originalMode;
                        // A failed write leaves the state enabled, so a later Restore sends
                        // nothing.
                        _IsDisabled = isSuccess;
                    }

                    Complete(onCompleted, isSuccess);
                });
            });
        }

        private static bool TryGetByte(DpiList<ReadResult> readResponse, string name, out byte value)
        {
            // A missing entry, bad status, null value or text outside 0..255 all give false with
            // value 0.
            value = 0;
            ReadResult result = readResponse == null ? null : readResponse.Find(delegate(ReadResult R) { return R.Name.Equals(name); });
            return result != null && !result.IsStatusBad() && result.GetValue() != null &&
                   byte.TryParse(result.GetValue().ToString(), out value);
        }

        /// <summary>Releases the fixed current (command #40 = 0) and writes Loop_Current_Mode back as it was before the test.</summary>
        public static void Restore(IWidgetController widgetController, ILogger logger)
        {
            byte originalMode;
            byte pollingAddress;
            lock (_Lock)
            {
                if (!_IsDisabled)
                {
                    return;
                }

                // State is cleared inside the lock before any write, so a repeated or concurrent
                // Restore returns early. With a null widgetController the state is still cleared
                // and nothing is written.
                _IsDisabled = false;
                _FixedCurrent = float.NaN;
                originalMode = _OriginalMode;
                pollingAddress = _PollingAddress;
            }

            if (widgetController == null)
            {
                return;
            }

            DpiList<WriteSpecifier> writeItems = new DpiList<WriteSpecifier>();
            writeItems.Add(new WriteSpecifier("loopCurrent", new FloatValue(0f)));

            OperationContext context = new OperationContext { OperationMode = OperationMode.ApplyAndGO };
            // This only starts the release of the fixed current. The mode write below is sent
            // without waiting for its result.
            widgetController.WriteAsync(context, writeItems, delegate(DpiList<WriteResult> writeResponse)
            {
                WriteResult result = writeResponse == null ? null : writeResponse.Find(delegate(WriteResult W) { return W.Name.Equals("loopCurrent"); });
                Log(logger, result == null || result.IsStatusBad(), "StepTestLoopMode :: Restore : Fixed current released (Command 40 = 0) : " + (result != null && !result.IsStatusBad() ? "OK" : "failed"));
            });

            // The mode is written back as Disable recorded it (1 when it could not be read).
            if (originalMode == 0)
            {
                Log(logger, false, "StepTestLoopMode :: Restore : Loop Current Mode was disabled before the test, it stays disabled");
            }

            LoopCurrentModeWriter.WriteWithAddress(widgetController, logger, pollingAddress, originalMode, null);
        }

        private static void Complete(Action<bool> onCompleted, bool isSuccess)
        {
            if (onCompleted != null)
            {
                onCompleted(isSuccess);
            }
        }

        private static void Log(ILogger logger, bool isError, string message)
        {
            if (logger == null)
            {
                return;
            }

            if (isError)
            {
                logger.Error(message, LogType.CallStack);
            }
            else
            {
                logger.Info(message, LogType.CallStack);
            }
        }
    }
}
