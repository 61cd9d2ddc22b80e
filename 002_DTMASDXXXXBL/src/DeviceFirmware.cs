using System;
using System.Threading;
using uDPI.Common;
using uDPI.DataTypes;
using uDPI.Delegates;
using uDPI.Log;
using uDPI.UI;

namespace DTMASDXXXX.BL
{
	/// <summary>
	/// Firmware level of the device, compared to the firmware that adds support for newer HART commands.
	/// </summary>
	public static class DeviceFirmware
	{
		/// <summary>
		/// Software revision of the firmware that supports the newer HART commands
		/// </summary>
		public const int NewCommandsRevision = 3;

		/// <summary>
		/// Maximum time in milliseconds to wait for the read of the software revision
		/// </summary>
		private const int ReadTimeoutMilliseconds = 10000;

		/// <summary>
		/// Software revision of the device, or -1 when it could not be read (communication error or malformed response)
		/// </summary>
		public static int ReadSoftwareRevision(IWidgetController controller, ILogger logger)
		{
			DpiList<ReadSpecifier> readSpecifiers = new DpiList<ReadSpecifier>();
			readSpecifiers.Add(new ReadSpecifier("software_revision"));
			int revision = -1;
			// The caller is blocked until the callback runs or the 10 s timeout ends.
			ManualResetEvent done = new ManualResetEvent(false);
			controller.ReadAsync(
				new OperationContext() { OperationMode = OperationMode.Online },
				readSpecifiers,
				delegate (DpiList<ReadResult> readResponse)
				{
					try
					{
						ReadResult result = (readResponse == null) ? null : readResponse.Find(delegate (ReadResult R) { return (R.Name.Equals("software_revision")); });
						int value;
						if ((result != null) && (!result.IsStatusBad()) && (result.GetValue() != null) && int.TryParse(result.GetValue().ToString(), out value))
						{
							revision = value;
						}
					}
					finally
					{
						// Set in finally so the wait ends even if reading the result throws.
						done.Set();
					}
				}
			);
			// On timeout -1 is returned and HasNewCommands treats it as older firmware; a late
			// callback can still set the local, but it is no longer read.
			if (!done.WaitOne(ReadTimeoutMilliseconds) || (revision < 0))
			{
				logger.Warning("DeviceFirmware :: ReadSoftwareRevision : Software revision not read, handled as older firmware", LogType.FileLog);
			}
			return (revision);
		}

		/// <summary>
		/// True when the device firmware supports the newer HART commands
		/// </summary>
		public static bool HasNewCommands(int softwareRevision)
		{
			// 2 gives false, 3 gives true, -1 (not read) gives false.
			return (softwareRevision >= NewCommandsRevision);
		}
	}
}
