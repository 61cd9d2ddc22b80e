/*
 * Holds per-device fixed current state shared by both mediators, and writes the device's loop
 * current mode. FixedCurrentModeState keeps two static maps keyed by the device object, guarded by
 * one lock; a null device reads as inactive with no stored current, and writes for it are ignored.
 * LoopCurrentModeWriter reads "polling_address", then writes it back together with
 * "loop_current_mode" in one request. It reports success and a response code through a callback on
 * each path, including a missing controller or a failed read.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using uDPI.Common;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.Delegates;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Mediators;

namespace DTMASDXXXX.BL
{
    public static class FixedCurrentModeState
    {
        /// <summary>
        /// Holds only true entries because SetActive(false) removes the key, so the map lists just
        /// the devices currently in fixed mode.
        /// </summary>
        private static readonly Dictionary<object, bool> _ActiveDevices = new Dictionary<object, bool>();
        /// <summary>
        /// Last fixed current written per device. Deactivation does not remove it, so it can still
        /// be read after fixed mode ends; RestoreState reads it only while fixed mode is active.
        /// </summary>
        private static readonly Dictionary<object, float> _FixedCurrents = new Dictionary<object, float>();

        public static bool TryGetFixedCurrent(object device, out float fixedCurrent)
        {
            fixedCurrent = 0f;
            if (device == null)
            {
                return false;
            }

            // Both maps share the lock on _ActiveDevices, so every read and write of either map is
            // serialized.
            lock (_ActiveDevices)
            {
                return _FixedCurrents.TryGetValue(device, out fixedCurrent);
            }
        }

        public static void SetFixedCurrent(object device, float fixedCurrent)
        {
            if (device == null)
            {
                return;
            }

            lock (_ActiveDevices)
            {
                _FixedCurrents[device] = fixedCurrent;
            }
        }

        public static bool IsActive(object device)
        {
            if (device == null)
            {
                return false;
            }

            lock (_ActiveDevices)
            {
                bool isActive;
                return _ActiveDevices.TryGetValue(device, out isActive) && isActive;
            }
        }

        public static void SetActive(object device, bool isActive)
        {
            if (device == null)
            {
                return;
            }

            lock (_ActiveDevices)
            {
                if (isActive)
                {
                    _ActiveDevices[device] = true;
                }
                else
                {
                    _ActiveDevices.Remove(device);
                }
            }
        }
    }

    public static class LoopCurrentModeWriter
    {
        /// <summary>
        /// If the address cannot be read or parsed as a byte (0 to 255), the mode write is not sent
        /// and the callback gets false with "polling address read failed".
        /// </summary>
        public static void Write(IWidgetController widgetController, ILogger logger, byte loopCurrentMode, Action<bool, string> onCompleted)
        {
            if (widgetController == null)
            {
                Complete(onCompleted, false, "-");
                return;
            }

            DpiList<ReadSpecifier> readSpecList = new DpiList<ReadSpecifier>()
            {
                new ReadSpecifier("polling_address")
            };

            widgetController.ReadAsync(
                new OperationContext { OperationMode = OperationMode.Cyclic },
                readSpecList,
                delegate (DpiList<ReadResult> readResponse)
                {
                    ReadResult result = readResponse == null ? null : readResponse.Find(delegate (ReadResult R) { return R.Name.Equals("polling_address"); });
                    byte pollingAddress;
                    if (result == null || result.IsStatusBad() || result.GetValue() == null || !byte.TryParse(result.GetValue().ToString(), out pollingAddress))
                    {
                        Log(logger, true, "LoopCurrentModeWriter :: Write : Failed to read the polling address. Command 6 is not sent.");
                        Complete(onCompleted, false, "polling address read failed");
                        return;
                    }

                    WriteWithAddress(widgetController, logger, pollingAddress, loopCurrentMode, onCompleted);
                });
        }

        /// <summary>
        /// Sends the address and the mode as one request. Success is judged solely by the
        /// loop_current_mode result, and the response code is the transaction status text, or "-"
        /// when that result is absent.
        /// </summary>
        public static void WriteWithAddress(IWidgetController widgetController, ILogger logger, byte pollingAddress, byte loopCurrentMode, Action<bool, string> onCompleted)
        {
            if (widgetController == null)
            {
                Complete(onCompleted, false, "-");
                return;
            }

            DpiList<WriteSpecifier> writeSpecList = new DpiList<WriteSpecifier>()
            {
                new WriteSpecifier("polling_address", new ByteValue(pollingAddress)),
                new WriteSpecifier("loop_current_mode", new ByteValue(loopCurrentMode))
            };

            widgetController.WriteAsync(
                new OperationContext { OperationMode = OperationMode.Cyclic },
                writeSpecList,
                delegate (DpiList<WriteResult> writeResponse)
                {
                    WriteResult result = writeResponse == null ? null : writeResponse.Find(delegate (WriteResult W) { return W.Name.Equals("loop_current_mode"); });
                    bool isSuccess = result != null && !result.IsStatusBad();
                    string responseCode = result == null ? "-" : Convert.ToString(result.TransactionStatus);
                    Log(logger, !isSuccess,
                        string.Format("LoopCurrentModeWriter :: Write : Polling address {0}, Loop Current Mode {1} written : {2} (Response code : {3})",
                            pollingAddress, loopCurrentMode, isSuccess ? "OK" : "failed", responseCode));

                    Complete(onCompleted, isSuccess, responseCode);
                });
        }

        /// <summary>
        /// Calls the callback only when one was given, passing through the outcome and the response
        /// code.
        /// </summary>
        private static void Complete(Action<bool, string> onCompleted, bool isSuccess, string responseCode)
        {
            if (onCompleted != null)
            {
                onCompleted(isSuccess, responseCode);
            }
        }

        /// <summary>
        /// Logs as an error or as info; a null logger drops the message.
        /// </summary>
        private static void Log(ILogger logger, bool isError, string message)
        {
            if (logger == null)
            {
                return;
            }

            if (isError)
            {
                logger.Error(message);
            }
            else
            {
                logger.Info(message);
            }
        }
    }
}
