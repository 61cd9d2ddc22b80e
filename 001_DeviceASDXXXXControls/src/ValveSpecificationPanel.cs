/*
 * Lets the user edit the valve information of the connected device through a
 * ValveInformationEditor and store it in that device's diagnostics folder. On the first Loaded it
 * reads Device_Id asynchronously; once an ID arrives on the UI thread, it is shown and the saved
 * information is loaded into the editor. Save is refused until the ID is known, Undo reloads the
 * saved information, and Clear empties only the editor. Reload also runs whenever
 * UnitSetting.Changed fires, marshalled to the UI thread. Status lines are grey, or dark orange
 * for warnings.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using uDPI.Common;
using uDPI.DataTypes;
using uDPI.Delegates;
using uDPI.Log;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// The editor of the valve information of the device, entered here without running a test. It is saved in the
    /// diagnostics folder of the device; nothing is written to the device.
    /// </summary>
    public class ValveSpecificationPanel : uDPI.Controls.Control
    {
        /// <summary>
        /// Created in BuildLayout and reused for every Reload, Save and Clear.
        /// </summary>
        private ValveInformationEditor _Editor;
        private TextBlock _StatusText;
        private TextBlock _DeviceText;
        /// <summary>
        /// Null until a read returns a non-empty ID. Directory and Save depend on it.
        /// </summary>
        private string _DeviceId;
        /// <summary>
        /// True while a read is pending, so a second Loaded does not start another one.
        /// </summary>
        private bool _IsReading;

        public override void Initialize()
        {
            base.Initialize();

            Content = BuildLayout();

            Loaded += OnLoaded;
            // Both handlers are removed in Dispose.
            UnitSetting.Changed += OnUnitSettingChanged;
        }

        protected override void Dispose(bool disposable)
        {
            if (disposable)
            {
                Loaded -= OnLoaded;
                UnitSetting.Changed -= OnUnitSettingChanged;
            }

            base.Dispose(disposable);
        }

        #region Layout

        /// <summary>
        /// Texts are looked up once here; this panel has no language-change handler to refresh them
        /// later.
        /// </summary>
        private UIElement BuildLayout()
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 10, 10) };

            panel.Children.Add(new TextBlock
            {
                Text = GetString("valvespec_title", "Control valve specification"),
                FontSize = 15,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x2F, 0x3B, 0x4C)),
                Margin = new Thickness(0, 0, 0, 4)
            });

            panel.Children.Add(new TextBlock
            {
                Text = GetString("valvespec_note", "Information of the control valve of this device. Shown in the PDF reports and used for the forces of the valve signature (effective area, or actuator diameter; rated travel for the spring rate). Saved by the DTM for this device, nothing is written to the device. The same values are in the Valve tab of the test windows."),
                Foreground = Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 900,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 6)
            });

            _DeviceText = new TextBlock { Foreground = Brushes.DimGray, Margin = new Thickness(0, 0, 0, 10) };
            panel.Children.Add(_DeviceText);

            // Starts with an empty ValveInformation until Reload runs after the device ID is
            // known.
            _Editor = new ValveInformationEditor(new ValveInformation(), GetString) { HorizontalAlignment = HorizontalAlignment.Left, MaxWidth = 1300 };
            panel.Children.Add(_Editor);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            buttons.Children.Add(CreateButton(GetString("steptest_save_label", "Save"), delegate { Save(); }));
            buttons.Children.Add(CreateButton(GetString("steptest_undo_label", "Undo changes"), delegate { Reload(); }));
            // Clear only empties the editor; the saved values stay until Save is pressed.
            buttons.Children.Add(CreateButton(GetString("steptest_clear_all_label", "Clear all"), delegate { _Editor.Clear(); }));
            panel.Children.Add(buttons);

            _StatusText = new TextBlock { Foreground = Brushes.Gray, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(_StatusText);

            return panel;
        }

        private static Button CreateButton(string text, RoutedEventHandler onClick)
        {
            var button = new Button { Content = text, MinWidth = 90, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 2, 10, 2) };
            button.Click += onClick;
            return button;
        }

        #endregion

        #region Device

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Skipped once the ID is known, while a read is pending, or without a Controller; in
            // that last case a later Loaded tries again.
            if (_DeviceId != null || _IsReading || Controller == null)
            {
                return;
            }

            _IsReading = true;
            SetStatus(GetString("valvespec_reading_label", "Reading the device ID..."), false);

            var specifiers = new DpiList<ReadSpecifier>();
            specifiers.Add(new ReadSpecifier("Device_Id"));

            try
            {
                Controller.ReadAsync(new OperationContext { OperationMode = OperationMode.Normal }, specifiers, delegate(DpiList<ReadResult> readResponse)
                {
                    var deviceIdResult = readResponse == null ? null : readResponse.Find(delegate(ReadResult R) { return R.Name.Equals("Device_Id"); });
                    // A missing result, bad status or null value all become a null ID.
                    string deviceId = deviceIdResult == null || deviceIdResult.IsStatusBad() || deviceIdResult.GetValue() == null ? null : deviceIdResult.GetValue().ToString();

                    // State and controls are changed only on the UI thread.
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate()
                    {
                        _IsReading = false;

                        // _DeviceId stays null, so a later Loaded can read again.
                        if (string.IsNullOrEmpty(deviceId))
                        {
                            SetStatus(GetString("valvespec_no_device_label", "The device is not identified (offline?) : connect the device to read and save its valve specification."), true);
                            return;
                        }

                        _DeviceId = deviceId;
                        _DeviceText.Text = GetString("valvespec_device_label", "Device ID") + " : " + deviceId;

                        Reload();
                        SetStatus(string.Empty, false);
                    }));
                });
            }
            catch (Exception ex)
            {
                // Resets the flag after a failure to start the read, so a later Loaded can retry.
                _IsReading = false;
                SetStatus(ex.Message, true);
            }
        }

        private string Directory
        {
            get { return string.IsNullOrEmpty(_DeviceId) ? null : StepTestResult.GetDiagnosticsDirectory(_DeviceId); }
        }

        /// <summary>
        /// Replaces the editor content with the information loaded for Directory, dropping unsaved
        /// edits; this is what the Undo button does. Load errors are shown as a warning.
        /// </summary>
        private void Reload()
        {
            try
            {
                _Editor.SetInformation(ValveInformation.Load(Directory));
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, true);
            }
        }

        private void Save()
        {
            // Without an ID there is no folder to write to, so the user is told to connect the
            // device.
            if (string.IsNullOrEmpty(_DeviceId))
            {
                SetStatus(GetString("valvespec_no_device_label", "The device is not identified (offline?) : connect the device to read and save its valve specification."), true);
                return;
            }

            try
            {
                // The editor values are saved and then set back into the editor, so it shows the
                // same object that was written.
                var information = _Editor.GetInformation();
                information.Save(Directory);

                _Editor.SetInformation(information);
                // The status shows the full path of ValveInformation.txt in the device's
                // diagnostics folder.
                SetStatus(GetString("valvespec_saved_label", "Valve specification saved") + " : " + Path.Combine(Directory, "ValveInformation.txt"), false);

                if (_Log != null) _Log.Info("ValveSpecificationPanel :: Save : device " + _DeviceId, LogType.FileOnly);
            }
            catch (Exception ex)
            {
                SetStatus(GetString("steptest_valve_info_error_label", "The valve information could not be saved") + " : " + ex.Message, true);
            }
        }

        /// <summary>
        /// The editor is reloaded whenever the unit setting changes.
        /// </summary>
        private void OnUnitSettingChanged()
        {
            // Wrapping Reload once lets the same delegate be called directly or queued.
            Action reload = Reload;

            if (Dispatcher.CheckAccess())
            {
                reload();
            }
            else
            {
                Dispatcher.BeginInvoke(reload);
            }
        }

        private void SetStatus(string text, bool isWarning)
        {
            // Guards calls made before BuildLayout has created the status line.
            if (_StatusText == null)
            {
                return;
            }

            _StatusText.Text = text;
            _StatusText.Foreground = isWarning ? Brushes.DarkOrange : Brushes.Gray;
        }

        #endregion

        /// <summary>
        /// Falls back to the default text when there is no provider, the key is empty, or the
        /// lookup returns nothing or the key itself.
        /// </summary>
        private string GetString(string key, string defaultText)
        {
            var provider = Controller != null ? Controller.ResourceProvider : null;
            var value = provider == null || string.IsNullOrEmpty(key) ? null : provider.GetString(key);

            return string.IsNullOrEmpty(value) || value == key ? defaultText : value;
        }
    }
}
