using DeviceASDXXXX.Controls;
using System;
using System.Globalization;
using System.Windows.Threading;
using uDPI.Common;
using uDPI.Data;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.Delegates;
using uDPI.Device;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Mediators;

namespace DTMASDXXXX.BL
{
	/// <summary>
	/// <para>
	/// Resolution and Dead zone setting window: shows the current Dead Zone of the device (command 171)
	/// in the Dead Zone choices, and sets the new value on the device (command 172) when a choice is changed.
	/// The 5 level sensitivity is read from the device before the write and written back after the new Dead Zone.
	/// </para>
	/// <para>While the test is running the setting cannot be changed.</para>
	/// </summary>
	public class DeadZoneSettingMediator : WidgetMediatorBase, IWidgetMediator, IDisposable
	{
		/// <summary>
		/// Dead Zone choices allowed by command 172
		/// </summary>
		private const double MinDeadZone = 0.0;
		private const double MaxDeadZone = 10.0;

		/// <summary>
		/// Dispatcher of the UI thread, notifications from the communication arrive in another thread
		/// </summary>
		private Dispatcher _UiDispatcher;

		/// <summary>
		/// 5 level sensitivity of the device as read before the write, written again when the original Dead Zone is set back
		/// </summary>
		private byte? _SensitivityFine;

		/// <summary>
		/// True while the choice is being shown from the device, so the edit is not written back to the device
		/// </summary>
		private bool _IsSetting;

		/// <summary>
		/// True while waiting for the write response
		/// </summary>
		private bool _IsWriting;

		/// <summary>
		/// True while the window is open, so the original Dead Zone is set back when it is closed
		/// </summary>
		private bool _IsOpen;

		/// <summary>
		/// Dead Zone of the device in percent, NaN on communication error
		/// </summary>
		private double _DeviceValue = double.NaN;

		/// <summary>
		/// Dead Zone of the device in percent when the window was opened, NaN when not read
		/// </summary>
		private double _OriginalValue = double.NaN;

		#region Constructor
		public DeadZoneSettingMediator(string name, IWidgetController deviceWidget, ILogger logger)
			: base(name, deviceWidget, logger)
		{
		}
		#endregion

		#region IWidgetMediator

		public override void Initialize()
		{
			base.Initialize();
			// With no controller or an offline widget, nothing is read and _IsOpen stays false, so
			// every edit is ignored and nothing is set back on close. A null Widget is not treated
			// as offline; the running view's online widgets are in Runtime.
			if ((_WidgetController == null) || ((_WidgetController.Widget != null) && (_WidgetController.Widget.Mode != OperationMode.Online) && (_WidgetController.Widget.Mode != OperationMode.Runtime)))
			{
				return;
			}
			// Taken here because read and write callbacks arrive on another thread and OnUi uses
			// it to get back to this one.
			_UiDispatcher = Dispatcher.CurrentDispatcher;
			_IsOpen = true;
			// The only read with afterWrite false, so it alone can set the original Dead Zone to
			// set back on close.
			ReadDeadZone(false);
		}

		public override void OnPostEditAction(object sender, DataItemEventArgs eventArgs)
		{
			// ShowDeviceValue sets this item and raises this event again; without the _IsSetting
			// check, showing the device value would ask to write it back.
			if ((_IsSetting) || (!_IsOpen) || (eventArgs == null) || (eventArgs.Item == null) || (eventArgs.Item.Name != "Resolution_Dead_Zone"))
			{
				return;
			}

			double value;
			// Parsed with the current culture because ShowDeviceValue formats it that way.
			// Unparsable or out of range input is ignored and stays as typed.
			if (
				(eventArgs.Item.Value == null) ||
				!double.TryParse(eventArgs.Item.Value.ToString(), NumberStyles.Float, CultureInfo.CurrentCulture, out value) ||
				(value < MinDeadZone) || (value > MaxDeadZone)
			)
			{
				return;
			}
			// The device holds hundredths of a percent, so 1.234 becomes 1.23 and is written as
			// 123.
			value = Math.Round(value, 2);

			// Within half a hundredth of the device value there is nothing to write. With the
			// device value unknown (NaN) the confirmation is always shown.
			if (!double.IsNaN(_DeviceValue) && (Math.Abs(value - _DeviceValue) < 0.005))
			{
				return;
			}

			StepTestSession session = StepTestSession.Get(_Device);
			// A pending write blocks a second one, which would otherwise interleave with the read,
			// write, write chain already running.
			if (_IsWriting || ((session != null) && session.IsRunning))
			{
				ShowInfo(GetText("resolution_deadzone_running_label", "The Dead Zone cannot be changed while a test is running."), true);
				ShowDeviceValue();
				return;
			}

			// Format shows "-" for a value not read, so the message can hold "-" instead of a
			// number.
			string message = string.Format(GetText("resolution_deadzone_confirm", "Write the Dead Zone {0} % -> {1} % to the device?<br/>It is the Dead Zone of the Detailed Setup (4.6), written together with the other Detailed Setup parameters as read from the device now. When this window is closed, the Dead Zone is set back to {2} %."), Format(_DeviceValue), Format(value), Format(_OriginalValue));
			if (!ConfirmWindow.Show(message.Replace("<br/>", Environment.NewLine + Environment.NewLine), GetText("DeadZone_label", "Dead Zone")))
			{
				// Declined: the choice is put back to the device value.
				ShowDeviceValue();
				return;
			}
			WriteDeadZone(value);
		}

		protected override void Dispose(bool disposable)
		{
			if (_IsOpen)
			{
				// Cleared before the restore so callbacks still pending return early through their
				// _IsOpen check. A second Dispose does not restore again.
				_IsOpen = false;
				RestoreOriginal();
			}
			base.Dispose(disposable);
		}

		#endregion

		#region Device

		/// <summary>
		/// Writes the Dead Zone that was read when the window was opened back to the device,
		/// so it is not left as shown in the window when it is closed.
		/// </summary>
		private void RestoreOriginal()
		{
			double changed = double.NaN;
			try
			{
				if (double.IsNaN(_OriginalValue))
				{
					return;
				}
				// Also set back while a write is pending or after the device value became unknown,
				// since the device may already hold the new value.
				bool isChanged = _IsWriting || double.IsNaN(_DeviceValue) || (Math.Abs(_DeviceValue - _OriginalValue) >= 0.005);
				if (!isChanged)
				{
					return;
				}

				// Percent to hundredths: 2.5 % is written as 250.
				short deadZone = (short)Math.Round(_OriginalValue * 100.0);
				DpiList<WriteSpecifier> writeSpecifiers = new DpiList<WriteSpecifier>();
				writeSpecifiers.Add(new WriteSpecifier("privitec_deadzone", new ShortValue(deadZone)));
				changed = _DeviceValue;
				// The callbacks only log; the window is closing and nothing waits for them.
				_WidgetController.WriteAsync(
					new OperationContext() { OperationMode = OperationMode.Online },
					writeSpecifiers,
					delegate (DpiList<WriteResult> writeResponse)
					{
						WriteResult writeResult = (writeResponse == null) ? null : writeResponse.Find(delegate (WriteResult W) { return (W.Name.Equals("privitec_deadzone")); });
						bool isSuccess = ((writeResult != null) && (!writeResult.IsStatusBad()));
						string message = string.Format(CultureInfo.InvariantCulture, "DeadZoneSettingMediator :: RestoreOriginal : Command 172 dead zone {0} -> {1} % : {2}", Format(changed), Format(_OriginalValue), (isSuccess ? "OK" : "failed"));
						if (isSuccess)
						{
							_Log.Info(message, LogType.FileLog);
						}
						else
						{
							_Log.Error(message, LogType.FileLog);
						}
					}
				);

				// Only known if a write in this window read it; written after the Dead Zone, the
				// same order as in WriteDeadZone.
				if (_SensitivityFine.HasValue)
				{
					byte sensitivity = _SensitivityFine.Value;
					DpiList<WriteSpecifier> sensitivitySpecifiers = new DpiList<WriteSpecifier>();
					sensitivitySpecifiers.Add(new WriteSpecifier("privitec_sensitivity_fine", new ByteValue(sensitivity)));
					_WidgetController.WriteAsync(
						new OperationContext() { OperationMode = OperationMode.Online },
						sensitivitySpecifiers,
						delegate (DpiList<WriteResult> writeResponse)
						{
							WriteResult writeResult = (writeResponse == null) ? null : writeResponse.Find(delegate (WriteResult W) { return (W.Name.Equals("privitec_sensitivity_fine")); });
							if ((writeResult == null) || (writeResult.IsStatusBad()))
							{
								_Log.Error("DeadZoneSettingMediator :: RestoreOriginal : Failed to write the 5 level sensitivity again " + sensitivity, LogType.FileLog);
							}
						}
					);
				}

				_Log.Info(string.Format(CultureInfo.InvariantCulture, "DeadZoneSettingMediator :: RestoreOriginal : Requested {0} % (window closed)", Format(_OriginalValue)), LogType.FileLog);
			}
			catch (Exception ex)
			{
				// Logged, not thrown, so Dispose still reaches base.Dispose.
				_Log.Error("DeadZoneSettingMediator :: RestoreOriginal : " + ex.Message, LogType.FileLog);
			}
		}

		/// <summary>
		/// Reads the Dead Zone of the device (command 171)
		/// </summary>
		/// <param name="afterWrite">True when the read is made after writing the new Dead Zone</param>
		private void ReadDeadZone(bool afterWrite)
		{
			DpiList<ReadSpecifier> readSpecifiers = new DpiList<ReadSpecifier>();
			readSpecifiers.Add(new ReadSpecifier("privitec_deadzone"));
			_WidgetController.ReadAsync(
				new OperationContext() { OperationMode = OperationMode.Online },
				readSpecifiers,
				delegate (DpiList<ReadResult> readResponse)
				{
					// Parsed on the communication thread; fields and controls are only touched
					// inside OnUi.
					double value = GetDeadZone(readResponse);
					OnUi(delegate
					{
						if (!_IsOpen)
						{
							return;
						}
						_DeviceValue = value;
						// If the first read fails, the original stays NaN and nothing is set back
						// on close.
						if ((double.IsNaN(_OriginalValue)) && (!afterWrite))
						{
							_OriginalValue = value;
						}
						ShowDeviceValue();
						if (double.IsNaN(value))
						{
							ShowInfo(GetText("resolution_deadzone_error_label", "The Dead Zone of the device could not be read or written."), true);
						}
						else if (afterWrite)
						{
							ShowInfo(string.Format(GetText("resolution_deadzone_written_label", "Dead Zone written to the device : {0} % (set back to {1} % when this window is closed)"),
								Format(value), Format(_OriginalValue)), false);
						}
						else
						{
							ShowInfo(string.Format(GetText("resolution_deadzone_read_label", "Dead Zone of the device : {0} %"), Format(value)), false);
						}
						_Log.Info(string.Format(CultureInfo.InvariantCulture, "DeadZoneSettingMediator :: ReadDeadZone : {0} %{1}", Format(value), (afterWrite ? " (after write)" : string.Empty)), LogType.FileLog);
					});
				}
			);
		}

		/// <summary>
		/// Writes the new Dead Zone to the device.
		/// The 5 level sensitivity is read from the device first and written back after the new Dead Zone.
		/// </summary>
		/// <param name="value">Dead Zone in percent</param>
		private void WriteDeadZone(double value)
		{
			// Cleared only in Finish, and every path of the read, write, write chain ends there.
			_IsWriting = true;
			DpiList<ReadSpecifier> readSpecifiers = new DpiList<ReadSpecifier>();
			readSpecifiers.Add(new ReadSpecifier("privitec_deadzone"));
			readSpecifiers.Add(new ReadSpecifier("privitec_sensitivity_fine"));
			_WidgetController.ReadAsync(
				new OperationContext() { OperationMode = OperationMode.Online },
				readSpecifiers,
				delegate (DpiList<ReadResult> readResponse)
				{
					// Read again just before the write so that a failed read stops the chain
					// before anything is written.
					if (!_IsOpen)
					{
						_Log.Info("DeadZoneSettingMediator :: WriteDeadZone : Window closed, nothing written", LogType.FileLog);
						Finish(false);
						return;
					}
					double before = GetDeadZone(readResponse);
					string sensitivity = GetText(readResponse, "privitec_sensitivity_fine");
					byte sensitivityValue;
					if ((sensitivity != null) && byte.TryParse(sensitivity, out sensitivityValue))
					{
						_SensitivityFine = sensitivityValue;
					}
					if (double.IsNaN(before))
					{
						_Log.Error("DeadZoneSettingMediator :: WriteDeadZone : Command 171 not read, nothing written", LogType.FileLog);
						Finish(false);
						return;
					}

					// The range check keeps this within a short: 10.00 % is 1000.
					short deadZone = (short)Math.Round(value * 100.0);
					DpiList<WriteSpecifier> writeSpecifiers = new DpiList<WriteSpecifier>();
					writeSpecifiers.Add(new WriteSpecifier("privitec_deadzone", new ShortValue(deadZone)));
					_WidgetController.WriteAsync(
						new OperationContext() { OperationMode = OperationMode.Online },
						writeSpecifiers,
						delegate (DpiList<WriteResult> writeResponse)
						{
							WriteResult writeResult = (writeResponse == null) ? null : writeResponse.Find(delegate (WriteResult W) { return (W.Name.Equals("privitec_deadzone")); });
							bool isSuccess = ((writeResult != null) && (!writeResult.IsStatusBad()));
							_Log.Info(string.Format(CultureInfo.InvariantCulture, "DeadZoneSettingMediator :: WriteDeadZone : Command 172 dead zone {0} -> {1} % : {2}", Format(before), Format(value), (isSuccess ? "OK" : "failed")), LogType.FileLog);
							if (!isSuccess)
							{
								Finish(false);
								return;
							}

							// 5 level sensitivity is written again with its value as read from the device
							if ((sensitivity == null) || !byte.TryParse(sensitivity, out sensitivityValue))
							{
								_Log.Warning("DeadZoneSettingMediator :: WriteDeadZone : 5 level sensitivity not read, not written again", LogType.FileLog);
								// The Dead Zone itself was written, so this still counts as
								// success and the value is read back.
								Finish(true);
								return;
							}
							DpiList<WriteSpecifier> sensitivitySpecifiers = new DpiList<WriteSpecifier>();
							sensitivitySpecifiers.Add(new WriteSpecifier("privitec_sensitivity_fine", new ByteValue(sensitivityValue)));
							_WidgetController.WriteAsync(
								new OperationContext() { OperationMode = OperationMode.Online },
								sensitivitySpecifiers,
								delegate (DpiList<WriteResult> sensitivityResponse)
								{
									WriteResult sensitivityResult = (sensitivityResponse == null) ? null : sensitivityResponse.Find(delegate (WriteResult W) { return (W.Name.Equals("privitec_sensitivity_fine")); });
									if ((sensitivityResult == null) || (sensitivityResult.IsStatusBad()))
									{
										_Log.Error("DeadZoneSettingMediator :: WriteDeadZone : Failed to write the 5 level sensitivity again " + sensitivityValue, LogType.FileLog);
									}
									// Success even when the sensitivity write failed, because the
									// Dead Zone was written.
									Finish(true);
								}
							);
						}
					);
				}
			);
		}

		/// <summary>
		/// Ends the write of the new Dead Zone : reads the Dead Zone of the device again when the write of the device was successful
		/// </summary>
		private void Finish(bool isSuccess)
		{
			OnUi(delegate
			{
				// Reset before the _IsOpen check so the flag is cleared even after the window
				// closed.
				_IsWriting = false;
				if (!_IsOpen)
				{
					return;
				}
				if (isSuccess)
				{
					// Read back so the window shows what the device holds, not what was requested.
					ReadDeadZone(true);
				}
				else
				{
					ShowDeviceValue();
					ShowInfo(GetText("resolution_deadzone_error_label", "The Dead Zone of the device could not be read or written."), true);
				}
			});
		}

		/// <summary>
		/// Shows the Dead Zone read from the device in the combo box, without writing it back to the device
		/// </summary>
		private void ShowDeviceValue()
		{
			IDataItem item = _WidgetController.GetItem("Resolution_Dead_Zone");
			if ((item == null) || (double.IsNaN(_DeviceValue)))
			{
				return;
			}
			// The finally resets the flag even if SetValue throws; left true, every later edit
			// would be ignored.
			_IsSetting = true;
			try
			{
				item.SetValue(_DeviceValue.ToString("0.00", CultureInfo.CurrentCulture));
			}
			finally
			{
				_IsSetting = false;
			}
		}

		#endregion

		#region UI

		private void ShowInfo(string text, bool isWarning)
		{
			// Messages are dropped when the chart control is not found.
			StepResponseChart chart = _WidgetController.GetControl("ResolutionDeadbandChart") as StepResponseChart;
			if (chart != null)
			{
				chart.ShowMessage(text, isWarning);
			}
		}

		private void OnUi(Action action)
		{
			Action run = delegate
			{
				// Exceptions are logged here rather than left to propagate on the dispatcher or
				// communication thread.
				try
				{
					action();
				}
				catch (Exception ex)
				{
					_Log.Error("DeadZoneSettingMediator :: " + ex.Message, LogType.FileLog);
				}
			};
			// Runs inline when already on the UI thread or when no dispatcher was taken because
			// Initialize returned early.
			if ((_UiDispatcher != null) && (!_UiDispatcher.CheckAccess()))
			{
				_UiDispatcher.BeginInvoke(run);
			}
			else
			{
				run();
			}
		}

		#endregion

		#region Utilities

		/// <summary>
		/// Dead Zone of the device in percent, NaN on communication error
		/// </summary>
		private static double GetDeadZone(DpiList<ReadResult> readResponse)
		{
			string text = GetText(readResponse, "privitec_deadzone");
			double value;
			// The device value is in hundredths of a percent, parsed invariantly: "250" gives 2.50
			// %.
			return ((text != null) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) ? (value / 100.0) : double.NaN;
		}

		private static string GetText(DpiList<ReadResult> readResponse, string name)
		{
			ReadResult value = (readResponse == null) ? null : readResponse.Find(delegate (ReadResult R) { return (R.Name.Equals(name)); });
			return ((value != null) && (!value.IsStatusBad()) && (value.GetValue() != null)) ? value.GetValue().ToString().Trim() : null;
		}

		private string GetText(string key, string defaultText)
		{
			string value = ((_Device == null) || (((IDeviceBase)_Device).ResourceProvider == null)) ? null : ((IDeviceBase)_Device).ResourceProvider.GetString(key);
			// An empty result or the key itself counts as not found, and the default text is used.
			return (!string.IsNullOrEmpty(value)) && (value != key) ? value : defaultText;
		}

		private static string Format(double value)
		{
			return double.IsNaN(value) ? "-" : value.ToString("0.00", CultureInfo.InvariantCulture);
		}

		string IWidgetMediator.Name
		{
			get { return (base.Name); }
		}

		void IDisposable.Dispose()
		{
			base.Dispose();
		}

		#endregion
	}
}
