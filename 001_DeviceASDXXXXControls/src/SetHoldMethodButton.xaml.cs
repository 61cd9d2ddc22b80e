/*
 * A button control that takes its size, margin, label and tooltip from a ButtonDefinition and,
 * when clicked, runs a device diagnostic step chosen by the definition's Name. Initialize must run
 * once Definition and Controller are set. It applies layout, resolves text through the
 * controller's ResourceProvider, hooks Click and subscribes to the device's LanguageChanged event
 * so that text is refreshed when the language changes. For Set and Hold, OnClick first reads a
 * device variable asynchronously and then, inside the read callback, builds and sends an
 * asynchronous write from the value read; Start writes fixed values with no read. Dispose removes
 * both subscriptions and clears Controller and Definition.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Diagnostics;
using uDPI.Common;
using uDPI.Log;
using uDPI.Device;
using uDPI.Configuration;
using uDPI.Delegates;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// A widget that wraps a Button.
    /// </summary>
    public partial class SetHoldMethodButton : DataControl
    {

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public SetHoldMethodButton()
        {
            // Builds the XAML tree, including the btn element, so it must run before anything
            // touches btn.
            InitializeComponent();
        }

        #endregion Constructor

        /// <summary>
        /// Initialize 
        /// </summary>
        public override void Initialize()
        {
            // Without Definition, Controller or its ResourceProvider, the control stays
            // unconfigured: no size, no labels, no Click handler and no language subscription.
            if (Definition == null || Controller == null || Controller.ResourceProvider == null)
            {
                _Log.Error("ButtonControl:: Initialize : Failed to Initialize. Definition OR Controller is Null", LogType.FileOnly);
                return;
            }

            // Any definition that is not a ButtonDefinition is logged, and Initialize stops before
            // any layout is applied.
            ButtonDefinition btnDefinition = Definition as ButtonDefinition;
            if (btnDefinition == null)
            {
                _Log.Error(String.Format("ButtonControl:: Initialize : Failed to typecast Control definition {0} to Button definition. Button Definition is Null", Definition), LogType.FileOnly);
                return;
            }
            
            // Definition and Controller were null-checked above; SetTooltip also needs Device and
            // its FDADeviceConfiguration and checks those itself.
            SetTooltip();

            // Margin is parsed from the definition's string; a parse failure only logs and leaves
            // the current margin in place.
            SetMargin(btnDefinition);

            // Sizes of zero or less fall back to fixed defaults: Height 0 gives 40, and Width -1
            // gives 235.
            btn.Height = btnDefinition.Height > 0 ? btnDefinition.Height :40;

            btn.Width = btnDefinition.Width > 0 ? btnDefinition.Width : 235;
            // Minimum sizes of zero or less keep whatever btn already has from its markup or WPF
            // defaults.
            btn.MinWidth = btnDefinition.MinWidth > 0 ? btnDefinition.MinWidth : btn.MinWidth;
            btn.MinHeight = btnDefinition.MinHeight > 0 ? btnDefinition.MinHeight : btn.MinHeight;
            SetHorizontalAlignment(btnDefinition.HorizontalAlignment);
            SetVerticalAlignment(btnDefinition.VerticalAlignment);
            // Enabled is applied to the whole control, not just the inner button.
            this.IsEnabled = Definition.Enabled;
            Visible = Definition.Visible;
            // Bindings declared on btn resolve against the definition's properties.
            btn.DataContext = Definition;
            btn.IsDefault = btnDefinition.IsDefault;
            btn.Tag = btnDefinition.Tag;
            // Runs after the guards, so Controller.ResourceProvider is non-null here; ApplyLabels
            // still checks Device on its own.
            ApplyLabels();
            // Each Initialize call adds one Click subscription; Dispose removes one.
            btn.Click += OnClick;

            // The subscription is made on the Device's ResourceProvider, while strings are looked
            // up through the Controller's; Dispose unsubscribes from the same Device provider.
            if (Device != null && Device.ResourceProvider != null)
            {
                Device.ResourceProvider.LanguageChanged += OnLanguageChanged;
            }
        }

        /// <summary>
        /// Event thrown when the language is changed.
        /// Set labels based upon the current culture.
        /// </summary>
        /// <param name="culture"></param>
        private void OnLanguageChanged(string culture)
        {
            // The culture argument is not used; labels are resolved again through the resource
            // provider.
            ApplyLabels();
            SetToolTip();
        }

        /// <summary>
        /// Attempts to set the tooltip based upon the definition in the configuration.
        /// The value set in the ctrlDefinition has priority. 
        /// </summary>
        private void SetTooltip()
        {
            // The tooltip is only set when the device configuration is available; otherwise btn
            // keeps whatever tooltip it had.
            if (Device == null || Device.FDADeviceConfiguration == null)
            {
                _Log.Error(String.Format("ButtonControl :: SetTooltip : Failed to set tooltip for definition {0}. Device is Null", this.Definition), LogType.FileOnly);
                return;
            }

            // Looks up a variable with the same name as the definition; a null result is handled
            // by the branches below.
            VariableDefinition variableDefinition = Device.FDADeviceConfiguration.GetVariableDefinition(Definition.Name);

            // Precedence: the definition's Description first, then the variable's Description,
            // else a hidden empty tooltip. A definition with no description and a variable
            // described "Pressure" shows the localized "Pressure".
            if (!String.IsNullOrEmpty(Definition.Description))
            {
                btn.ToolTip = Controller.ResourceProvider.GetString(Definition.Description);
            }
            else if (variableDefinition != null && !String.IsNullOrEmpty(variableDefinition.Description))
            {
                btn.ToolTip = Controller.ResourceProvider.GetString(variableDefinition.Description);
            }
            else
            {
                // Assigning a hidden ToolTip object replaces any earlier tooltip and shows nothing
                // on hover.
                ToolTip toolTip = new ToolTip();
                toolTip.Visibility = Visibility.Hidden;
                btn.ToolTip = toolTip;
            }
        }

        /// <summary>
        /// Set Margin for Control
        /// </summary>
        /// <param name="ctrlDefinition">Control Definition</param>
        private void SetMargin(ControlDefinition ctrlDefinition)
        {
            // Accepts a comma-separated string of either one value (uniform) or at least four
            // values (left, top, right, bottom). Two or three values are logged and ignored.
            if (String.IsNullOrEmpty(ctrlDefinition.Margin))
            {
                _Log.Debug("ButtonControl::SetMargin: Failed to set Margin. No Margin definitions found", LogType.FileOnly);
                return;
            }
            double leftMargin;
            double bottomMargin = 0;
            double topMargin;
            double rightMargin;

            // RemoveEmptyEntries drops empty parts, so "10," counts as a single value and "5,,5,5"
            // as three.
            string[] margin = ctrlDefinition.Margin.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            if (margin.Count() == 1)
            {
                if (!double.TryParse(margin[0].ToString(), out leftMargin))
                {
                    Logger.Debug(String.Format("TabItemControl::SetMargin: Failed to set Margin. Left margin data {0} is invalid", margin[0]), LogType.FileOnly);
                    return;
                }

                // A single value is applied to this control's own Margin, while a four-value
                // margin goes to btn's Margin further down.
                Margin = new Thickness(leftMargin);
                return;
            }

            // Five or more values pass this check, and only the first four are used.
            if (margin.Count() < 4)
            {
                _Log.Debug("ButtonControl::SetMargin: Failed to set Margin for Control Definition {0}. Margin definition is invalid", LogType.FileOnly);
                return;
            }

            // Each part is parsed with double.TryParse under the current culture; the first part
            // that fails aborts the method without setting any margin.
            if (!double.TryParse(margin[0].ToString(), out leftMargin))
            {
                _Log.Debug(String.Format("ButtonControl::SetMargin: Failed to set Margin for Control Definition {0}. Left margin data is invalid", margin[0]), LogType.FileOnly);
                return;
            }

            if (!double.TryParse(margin[1].ToString(), out topMargin))
            {
                _Log.Debug(String.Format("ButtonControl::SetMargin: Failed to set Margin for Control Definition {0}. Top margin data is invalid", margin[1]), LogType.FileOnly);
                return;
            }

            if (!double.TryParse(margin[2].ToString(), out rightMargin))
            {
                _Log.Debug(String.Format("ButtonControl::SetMargin: Failed to set Margin for Control Definition {0}. Right margin data is invalid", margin[2]), LogType.FileOnly);
                return;
            }

            if (!double.TryParse(margin[3].ToString(), out bottomMargin))
            {
                _Log.Debug(String.Format("ButtonControl::SetMargin: Failed to set Margin for Control Definition {0}. Bottom margin data is invalid", margin[3]), LogType.FileOnly);
                return;
            }

            // Example: "5,10,5,0" gives btn a Thickness of left 5, top 10, right 5, bottom 0.
            this.btn.Margin = new Thickness(leftMargin, topMargin, rightMargin, bottomMargin);
        }

        /// <summary>
        /// Click handler for the button.
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event arguments</param>
        private void OnClick(object sender, RoutedEventArgs e)
        {
            // Dispatches on Definition.Name; names other than Set, Hold and Start do nothing.
            if ((Definition == null) || (Definition.Name == null))
            {
                _Log.Error("Method :: OnNext : Definition is null", LogType.FileOnly);
                return;
            }

            // Set reads diag_mode_select live, maps it to a step value, and writes that value with
            // the hold flag and loop count reset to 0.
            if (Definition.Name == "Set")
            {
                if (Controller == null)
                {
                    _Log.Error("SetMethod :: OnNext : Controller is null", LogType.FileOnly);
                    return;
                }
                DpiList<ReadSpecifier> readSpecifiers = new DpiList<ReadSpecifier>();
                readSpecifiers.Add(new ReadSpecifier("diag_mode_select"));
                // ReadAsync hands its result to the callback, and all of the follow-up work,
                // including the write, happens inside it.
                Controller.ReadAsync(new OperationContext() { OperationMode = OperationMode.Live }, readSpecifiers, (readResponse) =>
                {
                    if (readResponse == null)
                    {
                        _Log.Error("SetMethod :: OnNext : readResponce is null", LogType.FileOnly);
                        return;
                    }
                    // If any result in the response has a bad status, the sequence stops and
                    // nothing is written.
                    if (readResponse.Find(R => R.IsStatusBad()) != null)
                    {
                        _Log.Error("SetMethod :: OnNext :Read Response is bad", LogType.FileOnly);
                        return;
                    }
                    // The mode value is located by variable name inside the response list.
                    var readResponse_diagSelect = readResponse.Find(R => R.Name.Equals("diag_mode_select"));
                    if (readResponse_diagSelect == null || readResponse_diagSelect.GetValue() == null)
                    {
                        _Log.Error("SetMethod :: OnNext :Read Response status code is null", LogType.FileOnly);
                        return;
                    }
                    DpiList<WriteSpecifier> writeSpecifiers = new DpiList<WriteSpecifier>();
                    byte readReponseValue;
                    // The value is converted through ToString and parsed as a byte. Text such as
                    // "300", "-1" or a non-number fails the parse, so nothing is written and
                    // nothing is logged.
                    if (Byte.TryParse(readResponse_diagSelect.GetValue().ToString(), out readReponseValue))
                    {
                        // Mapping of mode to diag_step_value: 0 gives 8, 1 gives 4, 2 gives 0.08,
                        // 3 gives 0.16 and 4 gives 0.32. For example, mode 3 writes 0.16, hold
                        // flag 0 and loop count 0.
                        if (readReponseValue == 0)
                        {
                            writeSpecifiers.Add(new WriteSpecifier("diag_step_value", new FloatValue(8)));
                            writeSpecifiers.Add(new WriteSpecifier("diag_hold_flag", new UIntValue(0)));
                            writeSpecifiers.Add(new WriteSpecifier("diag_loop_count", new UIntValue(0)));
                        }
                        else if (readReponseValue == 1)
                        {
                            writeSpecifiers.Add(new WriteSpecifier("diag_step_value", new FloatValue(4)));
                            writeSpecifiers.Add(new WriteSpecifier("diag_hold_flag", new UIntValue(0)));
                            writeSpecifiers.Add(new WriteSpecifier("diag_loop_count", new UIntValue(0)));
                        }
                        else if (readReponseValue == 2)
                        {
                            writeSpecifiers.Add(new WriteSpecifier("diag_step_value", new FloatValue(0.08f)));
                            writeSpecifiers.Add(new WriteSpecifier("diag_hold_flag", new UIntValue(0)));
                            writeSpecifiers.Add(new WriteSpecifier("diag_loop_count", new UIntValue(0)));
                        }
                        else if (readReponseValue == 3)
                        {
                            writeSpecifiers.Add(new WriteSpecifier("diag_step_value", new FloatValue(.16f)));
                            writeSpecifiers.Add(new WriteSpecifier("diag_hold_flag", new UIntValue(0)));
                            writeSpecifiers.Add(new WriteSpecifier("diag_loop_count", new UIntValue(0)));
                        }
                        else if (readReponseValue == 4)
                        {
                            writeSpecifiers.Add(new WriteSpecifier("diag_step_value", new FloatValue(.32f)));
                            writeSpecifiers.Add(new WriteSpecifier("diag_hold_flag", new UIntValue(0)));
                            writeSpecifiers.Add(new WriteSpecifier("diag_loop_count", new UIntValue(0)));
                        }

                        // The list is never null here; it is empty only for a byte above 4, such
                        // as 5, which is logged and sends no write.
                        if (writeSpecifiers == null || writeSpecifiers.Count <= 0)
                        {
                            _Log.Error("SetMethod :: OnNext : Failed to TryParse diag_hold_flag.", LogType.FileOnly);
                            return;
                        }

                        // The write callback only logs failures; a successful write has no further
                        // effect in this branch.
                        Controller.WriteAsync(new OperationContext() { OperationMode = OperationMode.Live }, writeSpecifiers, (writeResponse) =>
                        {
                            if (writeResponse == null)
                            {
                                _Log.Error("SetMethod :: OnNext : writeResponse is Null.", LogType.FileOnly);
                                return;
                            }
                            if (writeResponse.Find(R => R.IsStatusBad()) != null)
                            {
                                _Log.Error("SetMethod :: OnNext : Write Response is bad", LogType.FileOnly);
                                return;
                            }
                            // The step value's result is looked up by name to confirm that it is
                            // in the response.
                            if (writeResponse.Find(R => R.Name.Equals("diag_step_value")) == null)
                            {
                                _Log.Error("SetMethod :: OnNext : Write is status is null", LogType.FileOnly);
                                return;
                            }
                        });
                    }
                });
                    // This runs as soon as ReadAsync has been called, without waiting for the read
                    // or the write to finish.
                    return;
            }
            // Hold reads diag_hold_flag live and writes back the opposite state.
            if (Definition.Name == "Hold")
            {
                if (Controller == null)
                {
                    _Log.Error("HoldMethod :: OnNext : Controller is null", LogType.FileOnly);
                    return;
                }
                DpiList<ReadSpecifier> readSpecifiers = new DpiList<ReadSpecifier>();
                readSpecifiers.Add(new ReadSpecifier("diag_hold_flag"));
                Controller.ReadAsync(new OperationContext() { OperationMode = OperationMode.Live }, readSpecifiers, (readResponse) =>
                {
                    if (readResponse == null)
                    {
                        _Log.Error("HoldMethod :: OnNext : readResponce is null", LogType.FileOnly);
                        return;
                    }
                    if (readResponse.Find(R => R.IsStatusBad()) != null)
                    {
                        _Log.Error("HoldMethod :: OnNext :Read Response is bad", LogType.FileOnly);
                        return;
                    }
                    // The flag result is found by name; a missing result or a null value stops the
                    // sequence before any write.
                    ReadResult readcode = readResponse.Find(R => R.Name.Equals("diag_hold_flag"));
                    if (readcode == null || readcode.GetValue() == null)
                    {
                        _Log.Error("HoldMethod :: OnNext :Read Response status code is null", LogType.FileOnly);
                        return;
                    }
                    DpiList<WriteSpecifier> writeSpecifiers = new DpiList<WriteSpecifier>();
                    int readReponseValue;
                    // Parsed as Int32: 0 writes flag 1 only, and any other integer writes flag 0
                    // and also resets the loop count to 0. For example, a flag of 2 writes 0 and
                    // 0.
                    if (Int32.TryParse(readcode.GetValue().ToString(), out readReponseValue))
                    {
                        if (readReponseValue == 0)
                            writeSpecifiers.Add(new WriteSpecifier("diag_hold_flag", new UIntValue(1)));
                        else
                        {
                            writeSpecifiers.Add(new WriteSpecifier("diag_hold_flag", new UIntValue(0)));
                            writeSpecifiers.Add(new WriteSpecifier("diag_loop_count", new UIntValue(0)));
                        }
                    }
                    // The list is never null; it is empty only when the flag value did not parse
                    // as an integer, and then the failure is logged with no write.
                    if (writeSpecifiers == null || writeSpecifiers.Count <= 0)
                    {
                        _Log.Error("HoldMethod :: OnNext : Failed to TryParse diag_hold_flag.", LogType.FileOnly);
                        return;
                    }
                    else
                    {
                        // Failures are logged; a successful write leaves nothing else to do.
                        Controller.WriteAsync(new OperationContext() { OperationMode = OperationMode.Live }, writeSpecifiers, (writeResponse) =>
                        {
                            if (writeResponse == null)
                            {
                                _Log.Error("HoldMethod :: OnNext : writeResponse is Null.", LogType.FileOnly);
                                return;
                            }
                            if (writeResponse.Find(R => R.IsStatusBad()) != null)
                            {
                                _Log.Error("HoldMethod :: OnNext : Write Response is bad", LogType.FileOnly);
                                return;
                            }
                            if (writeResponse.Find(R => R.Name.Equals("diag_hold_flag")) == null)
                            {
                                _Log.Error("HoldMethod :: OnNext : Write is status is null", LogType.FileOnly);
                                return;
                            }
                        });
                    }
                    
                });
                return;
            }
            // Start skips the read and writes four values in one request: loopCurrent 4, loop
            // count 0, hold flag 0 and diag_current_value 4.
            if (Definition.Name == "Start")
            {
                if (Controller == null)
                {
                    _Log.Error("PVSourceMediator :: OnWidgetActivate : Controller is Null", LogType.FileOnly);
                    return;
                }
                DpiList<WriteSpecifier> writeSpecifiers = new DpiList<WriteSpecifier>();
                writeSpecifiers.Add(new WriteSpecifier("loopCurrent", new FloatValue(4)));
                writeSpecifiers.Add(new WriteSpecifier("diag_loop_count", new UIntValue(0)));
                writeSpecifiers.Add(new WriteSpecifier("diag_hold_flag", new FloatValue(0)));
                writeSpecifiers.Add(new WriteSpecifier("diag_current_value", new FloatValue(4)));
                // The write runs in Live mode like the other branches; the callback decides
                // whether the graph is marked as started.
                Controller.WriteAsync(new OperationContext() { OperationMode = OperationMode.Live }, writeSpecifiers, (writeResponse) =>
                {
                    if (writeResponse == null)
                    {
                        _Log.Error("PVSourceMediator :: OnWidgetActivate : writeResponse is Null.", LogType.FileOnly);
                        return;
                    }
                    if (writeResponse.Find(R => R.IsStatusBad()) != null)
                    {
                        _Log.Error("PVSourceMediator :: OnWidgetActivate : Write Response is bad", LogType.FileOnly);
                        return;
                    }
                    // The loopCurrent result must be present in the response before the start is
                    // recorded.
                    if (writeResponse.Find(R => R.Name.Equals("loopCurrent")) == null)
                    {
                        _Log.Error("PVSourceMediator :: OnWidgetActivate : Write is status is null", LogType.FileOnly);
                        return;
                    }
                    // A static flag shared with other code through PvGraphMethodHelper. It is set
                    // only when no result is bad and loopCurrent's result is present.
                    PvGraphMethodHelper.IsPvGraphStarted = true;
                });
            }
        }

        /// <summary>
        /// Applies the labels based upon what has been defined in the Control definition.
        /// The label specified in the parameter definition has higher priority.
        /// </summary>
        private void ApplyLabels()
        {
            // The guard needs Controller.ResourceProvider because both branches below resolve
            // strings through it.
            if (Controller == null ||
                Controller.ResourceProvider == null ||
                Definition == null)
            {
                _Log.Error("ButtonControl:: ApplyLabels : Failed to apply label. Controller or Definition is Null", LogType.FileOnly);
                return;
            }

            // Device is needed to reach the variable configuration; without it, no label is
            // applied at all.
            if (Device == null)
            {
                _Log.Error(String.Format("ButtonControl :: SetLabel : Failed to set label for definition {0}. Device is Null", this.Definition), LogType.FileOnly);
                return;
            }

            // When FDADeviceConfiguration is null, no variable is found and the definition's label is used.
            VariableDefinition variableDefinition = Device.FDADeviceConfiguration != null ? Device.FDADeviceConfiguration.GetVariableDefinition(Definition.Name) : null;

            // Label precedence is the reverse of the tooltip order: the variable's Label wins over
            // Definition.Label. A variable labelled "Set" beats a definition labelled "Apply".
            if (variableDefinition != null && !String.IsNullOrEmpty(variableDefinition.Label))
            {
                btn.Content = Controller.ResourceProvider.GetString(variableDefinition.Label);
            }
            else
            {
                // Definition.Label is passed to GetString even when it is empty.
                btn.Content = Controller.ResourceProvider.GetString(Definition.Label);
            }
        }

        /// <summary>
        /// Default dispose function. This perform the cleanup operations. Any member from
        /// the derived classes must perform a cleanup operations in this method.
        /// </summary>
        /// <param name="disposable">Parameter indicating if this is a disposable operation.</param>
        protected override void Dispose(bool disposable)
        {
            // Cleanup runs only on the disposing path; base.Dispose is called in both cases.
            if (disposable)
            {
                // Detaches the handler added in Initialize, so later clicks no longer start device
                // reads or writes.
                btn.Click -= OnClick;
                if (Device != null && Device.ResourceProvider != null)
                {
                    // Unsubscribes from the same Device provider used in Initialize. If Device has
                    // become null by now, the subscription stays in place.
                    Device.ResourceProvider.LanguageChanged -= OnLanguageChanged;
                }
                // After this, any later call to OnClick or ApplyLabels hits its null guard and
                // logs instead of acting.
                Controller = null;
                Definition = null;
            }
            // The base cleanup runs last, after this control's own handlers and references have
            // been released.
            base.Dispose(disposable);
        }

    }
}
