/*
 * Reports the device's fault state by reading the variable named "DeviceFaultStatus" online at
 * high priority and completing the job's async result with a DeviceStatusConfiguration. A missing
 * device, configuration or variable, or a bad read status, completes the result with an error
 * status. A good read with a non-null value completes it with StatusFlag.None. Completion happens
 * inside the read callback, so Execute can return before the result is set.
 */
using System;
using System.Linq;
using uDPI;
using uDPI.Common;
using uDPI.DataTypes;
using uDPI.Device;
using uDPI.Log;
using uDTM.Common;
using uDTM.Common.JobManager;
using uDTM.DataTypes;

namespace DTMASDXXXX.DTMBO.Jobs
{
    public class JobGetDeviceStatus : Job
    {
        #region Member Variables

        private IServerDevice _Device;
        private ILogger _Log;

        #endregion

        #region Constructor

        public JobGetDeviceStatus(IJobManager jobManager, IServerDevice device, ILogger logger)
            : base(jobManager)
        {
            _Device = device;
            _Log = logger;
        }

        public JobGetDeviceStatus(Guid jobId, IJobManager jobManager, IServerDevice device, ILogger logger)
            : base(jobId, jobManager)
        {
            _Device = device;
            _Log = logger;
        }
        #endregion

        #region Protected methods

        protected override void Execute()
        {
            // The status object is created up front and each path replaces it through
            // GetDtmDeviceStatus. If the read returns no value for the variable, this default
            // object is what the result carries.
            DeviceStatusConfiguration deviceStatusConfig = new DeviceStatusConfiguration();
            deviceStatusConfig.DtmDeviceStatus = new DtmDeviceStatus();

            if (_Device == null || _Device.FDADeviceConfiguration == null)
            {
                // This path completes without logging, unlike the missing-variable path below.
                deviceStatusConfig.DtmDeviceStatus =
                    deviceStatusConfig.DtmDeviceStatus.GetDtmDeviceStatus(StatusFlag.Error, BooleanType.True, "Device",
                        "device or device configuration is not available");
                _AsyncResult.Complete(deviceStatusConfig);
                return;
            }

            // The variable is looked up by this fixed name, so a configuration without it always
            // yields an error status.
            VariableDefinition variableDefiniton = _Device.FDADeviceConfiguration.GetVariableDefinition("DeviceFaultStatus");

            if (variableDefiniton == null)
            {
                _Log.Error("JobGetDeviceStatus::Execute::Failed to get the device status, unable to get the device status variable from dtm configuration");
                deviceStatusConfig.DtmDeviceStatus =
                    deviceStatusConfig.DtmDeviceStatus.GetDtmDeviceStatus(StatusFlag.Error, BooleanType.True, "Variable",
                        "unable to get the device status variable from dtm configuration");
                _AsyncResult.Complete(deviceStatusConfig);
                return;
            }

            OperationContext context = new OperationContext()
            {
                OperationMode = uDPI.Common.OperationMode.Online,
                Priority = uDPI.Core.Priorities.High
            };

            DpiList<ReadSpecifier> reqData = new DpiList<ReadSpecifier>();
            reqData.Add(new ReadSpecifier(variableDefiniton.Name));

            // The returned IAsyncResult is not waited on; the job's result depends on the callback
            // calling Complete.
            IAsyncResult readData = _Device.Read(context, reqData, readresults =>
            {
                // Find picks the first bad result among all returned results, and the error status
                // carries its status code as text.
                ReadResult badReadResult = readresults.Find(R => R.IsStatusBad());
                if (badReadResult != null && badReadResult.IsStatusBad())
                {
                    _Log.Error(string.Format("JobGetDeviceStatus::Execute::Failed to get the device status, Dtm returns error status code {0}", badReadResult.StatusCode));
                    deviceStatusConfig.DtmDeviceStatus =
                        deviceStatusConfig.DtmDeviceStatus.GetDtmDeviceStatus(StatusFlag.Error, BooleanType.True, badReadResult.StatusCode.ToString(),
                            string.Empty);
                    _AsyncResult.Complete(deviceStatusConfig);
                    return;
                }


                if (badReadResult != null && badReadResult.DiagnosticInfo != null)
                {
                    _Log.Error(string.Format("JobGetDeviceStatus::Execute::Failed to get the device status, Dtm returns error status code {0}", badReadResult.StatusCode));
                    deviceStatusConfig.DtmDeviceStatus =
                        deviceStatusConfig.DtmDeviceStatus.GetDtmDeviceStatus(StatusFlag.Error, BooleanType.True, badReadResult.StatusCode.ToString(), badReadResult.DiagnosticInfo.ErrorText.Text);
                    _AsyncResult.Complete(deviceStatusConfig);
                    return;
                }


                // The value is found by name rather than by position, and only its being non-null
                // is checked, not its content.
                ReadResult result = readresults.Find(R => R.Name.Equals(variableDefiniton.Name));

                if (result != null && result.GetValue() != null)
                {
                    deviceStatusConfig.DtmDeviceStatus =
                        deviceStatusConfig.DtmDeviceStatus.GetDtmDeviceStatus(StatusFlag.None, BooleanType.True, string.Empty, string.Empty);
                }


                _AsyncResult.Complete(deviceStatusConfig);
            });
        }

        /// <summary>
        /// Sets the device and logger references to null without disposing them, then lets the base
        /// class release its own resources.
        /// </summary>
        protected override void Dispose(bool isDisposable)
        {
            if (isDisposable)
            {
                if (_Device != null)
                {
                    _Device = null;
                }

                if (_Log != null)
                {
                    _Log = null;
                }
            }
            base.Dispose(isDisposable);
        }
        #endregion
    }
}
