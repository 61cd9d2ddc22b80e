/*
 * A WPF text box control that edits one device data item. It filters keystrokes and typed text by
 * the item's data type and runs the validators declared under the item's definition. Initialize
 * wires the control to its DataItem, Device and Definition, picks one of four grid layouts from
 * the definition's type, and sets tooltips, width and alignment. The key and text-input handlers
 * decide per keystroke whether to swallow input; the Validate helpers return true to reject. They
 * also set DataItem.IsHot when the user edits. IsHot steers OnTextChanged and OnLostFocus: a hot
 * item has its text validated and stored, while any other item only has its status refreshed.
 * Dispose undoes the subscriptions made in the constructor and in Initialize.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using uDPI.Common;
using uDPI.Configuration;
using uDPI.Data;
using uDPI.Log;
using uDPI.UI;
using uDPI.Device;
using uDPI.UI.Validators;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Interaction logic for GridTextControl.xaml
    /// </summary>
    public partial class GridTextControl : DataControl
    {
        #region Properstties

        /// <summary>
        /// Private property to hold the property value 
        /// </summary>
        private ToolTip _ToolTip;

        /// <summary>
        /// Gets or sets IsShiftKey 
        /// </summary>
        private bool IsShiftKey { get; set; }

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Gets or sets whether the control is enabled to interact with user (read/write)
        /// or not.
        /// </summary>
        /// <value></value>
        /// <returns>true, if the element is allowed to interact with the user; otherwise, false.
        /// This is a dependency property.</returns>
        public override bool Enabled
        {
            get
            {
                // Reads the enabled state of TextGrid, the grid holding the parts, rather than of
                // the text box itself.
                return TextGrid.IsEnabled;
            }
            set
            {
                // The setter may be called off the UI thread. Dispatcher.Invoke runs the
                // assignment synchronously on the UI thread, so the grid is already changed when
                // the setter returns. Disabling the grid also disables txtblk_Text inside it, and
                // OnKeyDown reads that state to swallow keys.
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.Invoke((Action)(() =>
                    {
                        TextGrid.IsEnabled = value;
                    }));
                }
                else
                {
                    TextGrid.IsEnabled = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether is control key down.
        /// </summary>
        public bool IsControlKeyDown { get; set; }

        #endregion Public Methods

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="GridTextControl"/> class.
        /// </summary>
        public GridTextControl()
        {
            // InitializeComponent must run first because it creates txtblk_Text and the other
            // named parts that these handlers attach to; Dispose detaches the same seven handlers.
            InitializeComponent();
            txtblk_Text.KeyUp += OnKeyUp;
            txtblk_Text.KeyDown += OnKeyDown;
            txtblk_Text.PreviewTextInput += OnPreviewTextInput;
            txtblk_Text.PreviewMouseDown += OnPreviewMouseDown;
            txtblk_Text.TextChanged += OnTextChanged;
            txtblk_Text.LostFocus += OnLostFocus;
            txtblk_Text.PreviewKeyDown += OnPreviewKeyDown;
        }

        /// <summary>
        /// This method is called when key is pressed and released
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnKeyUp(object sender, KeyEventArgs e)
        {
            // Paste, cut, Backspace and Delete change the text without a typed character, so they
            // mark the item hot here. Paste uses the Ctrl state that OnKeyDown recorded, while cut
            // checks the modifiers at key-up time, where Ctrl must be the only modifier held.
            if (!(sender as TextBox).IsReadOnly)
            {
                if (Key.V == e.Key && IsControlKeyDown)
                {
                    OnDataChanged();
                }
                if (Key.X == e.Key && Keyboard.Modifiers == ModifierKeys.Control)
                {
                    OnDataChanged();
                }
                if (e.Key == Key.Back || e.Key == Key.Delete)
                {
                    OnDataChanged();
                }
            }
        }

        /// <summary>
        /// This method is called when key is down
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // This holds whether Ctrl is held while the key is pressed.
            IsControlKeyDown = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            // The same edits are flagged on key down as in OnKeyUp. The hot flag is what makes
            // OnTextChanged and OnLostFocus validate and store the text.
            if (IsControlKeyDown && Key.V == e.Key)
            {
                OnDataChanged();
            }

            if (Key.X == e.Key && Keyboard.Modifiers == ModifierKeys.Control)
            {
                OnDataChanged();
            }

            if (e.Key == Key.Back || e.Key == Key.Delete)
            {
                OnDataChanged();
            }

            // The read-only or disabled check runs after the flags above, so those keys still mark
            // the item hot. Setting Handled hides the key from later handlers that do not ask for
            // handled events.
            TextBox text = (TextBox)sender;
            if (text != null)
            {
                if (text.IsReadOnly || !text.IsEnabled)
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// This method is called when there is preview text input
        /// </summary>
        /// <param name="sender">Indicates the source of the event.</param>
        /// <param name="e">Event args</param>
        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            TextBox text = sender as TextBox;
            if (!text.IsReadOnly)
            {
                // Before any typed character is judged, each registered mediator gets
                // OnPreEditAction with this control and its data item; null mediators are skipped.
                if (Controller != null && Controller.MediatorCollection != null)
                {
                    foreach (IWidgetMediator widgetMediator in Controller.MediatorCollection)
                    {
                        if (widgetMediator != null)
                        {
                            widgetMediator.OnPreEditAction(this, new DataItemEventArgs((IDataItem)DataItem));
                        }
                    }
                }

                // ValidateControlInput returns true to reject, so its result goes straight into
                // Handled, which drops the character. When the current selection contains a minus
                // sign, Handled is forced to false and the character is accepted whatever the
                // check said.
                bool isValid = ValidateControlInput(e.Text, text.CaretIndex);

                e.Handled = text.SelectedText.Contains("-") ? false : isValid;

                if (e.Handled)
                {
                    return;
                }

                // Only accepted characters mark the item hot.
                OnDataChanged();
            }
        }

        /// <summary>
        /// Preview Mouse down event
        /// </summary>
        /// <param name="sender">Indicates the source of the event.</param>
        /// <param name="e">Event args</param>
        private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A click count above two, that is a triple click or more, selects the whole text and
            // gives the box focus.
            if (e.ClickCount > 2)
            {
                txtblk_Text.SelectAll();
                txtblk_Text.Focus();
            }
        }

        /// <summary>
        /// This event is called when the Text is changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Every text change lands here, whether from typing or from code setting Text. Without
            // a data item or device nothing can be recorded, so the change is only logged.
            if (DataItem == null || Device == null)
            {
                Logger.Error(string.Concat(typeof(GridTextControl).Name, " :: OnTextChanged : OnText Changed event failed. DataItem or Device is Null"), LogType.File);
                return;
            }

            // The invalid flag is cleared up front and is set again below only when a validator
            // fails.
            DataItem.IsInvalidData = false;
            if (Device == null)
            {
                _Log.Error(string.Format("{0} :: OnTextChanged : OnText Changed event failed for definition {1}. Device is Null",typeof(GridTextControl).Name, Definition ), LogType.File );
                return;
            }

            // IsHot, set through OnDataChanged by the input handlers, marks a user edit. Such a
            // change clears the old error, sets status Changed and hands the raw text to
            // SetUserChangedValue before any validator runs. Text that then fails validation has
            // therefore already been stored as the changed value.
            if (DataItem.IsHot)
            {
                bool isSuccess = true;
                TextBox tb = sender as TextBox;
                if (tb == null)
                {
                    Logger.Error(string.Format("{0} :: OnTextChanged : Failed to typecast sender as TextBox for dataItem {1}. TextBox is Null", typeof(GridTextControl).Name, DataItem.Name ), LogType.File);
                    return;
                }

                DataItem.ValidationError = string.Empty;
                DataItem.Status = IOStatus.Changed;
                DataItem.SetUserChangedValue(tb.Text);

                // Each child of the item's definition is cast to a validator definition.
                // Device.GetValidator supplies the validator for its Type; the validator is given
                // that definition and checks the whole text.
                if (DataItem.Definition != null && DataItem.Definition.Children.Count > 0)
                {
                    foreach (IConfigurationElement node in DataItem.Definition.Children)
                    {
                        ValidatorDefinition validator = (ValidatorDefinition)node;
                        if (validator == null)
                        {
                            Logger.Error(string.Format("{0} :: OnTextChanged : Failed to get Validator definition from validators for dataItem {1}. TextBox is Null", typeof(GridTextControl).Name, DataItem.Name), LogType.File);
                            continue;
                        }

                        IValidator iValidator = Device.GetValidator(validator.Type);
                        if (iValidator != null)
                        {
                            iValidator.Definition = validator;
                            isSuccess = iValidator.IsValid(tb.Text);
                            // A failing validator, or text longer than a positive MaxLength, flags
                            // the item and sets the error text. If the validator has an
                            // ErrorDescription, its localized form becomes the status image
                            // tooltip, and the loop stops at this first failure. Example: with
                            // MaxLength 4, the text 12345 fails here even when the validator
                            // passes.
                            if (!isSuccess || (Definition.MaxLength > 0 && txtblk_Text.Text.Length > Definition.MaxLength))
                            {
                                DataItem.ValidationError = "Character does not match input mask.";
                                DataItem.IsInvalidData = true;

                                if (!string.IsNullOrEmpty(validator.ErrorDescription))
                                {
                                    StatusImage.ToolTip = Device.ResourceProvider.GetString(validator.ErrorDescription);
                                }

                                break;
                            }

                            // For the packedascii format the text is uppercased, and the caret is
                            // put at the end so typing continues after the last character.
                            // Assigning Text raises TextChanged again when the text actually
                            // changes, which reruns this method with the uppercased text.
                            if (validator is FormatValidatorDefinition && !String.IsNullOrEmpty((validator as FormatValidatorDefinition).Format) && (validator as FormatValidatorDefinition).Format == "packedascii")
                            {
                                txtblk_Text.Text = txtblk_Text.Text.ToUpper();
                                txtblk_Text.CaretIndex = txtblk_Text.Text.Length;
                            }

                            // A passing validator clears the flag, so after the loop the flag
                            // reflects the last validator run, or the one that stopped the loop.
                            DataItem.IsInvalidData = false;
                        }
                    }
                }

                // isSuccess holds the result of the last validator that ran, and stays true when
                // none ran.
                e.Handled = !isSuccess;
            }
            else
            {
                // For a change not made by the user, only the status is refreshed. No value means
                // ReadError, and Dynamic storage on a dynamic definition means
                // DynamicDataUnchanged. Anything else is Unchanged.
                if (DataItem.Value == null)
                {
                    DataItem.Status = IOStatus.ReadError;
                    return;
                }

                if (DataItem.Definition.StorageType == "Dynamic" && Definition.IsDynamic)
                {
                    DataItem.Status = IOStatus.DynamicDataUnchanged;
                    DataItem.IsDynamicData = true;
                    return;
                }
                DataItem.Status = IOStatus.Unchanged;
            }
        }

        /// <summary>
        /// This event is called when the control has lost focus
        /// </summary>
        /// <param name="sender">Indicates the source of the event.</param>
        /// <param name="e">Event args</param>
        private void OnLostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving the box is where the text is committed. The error state is reset first and
            // rebuilt by the checks below.
            if (DataItem == null || Device == null)
            {
                Logger.Error(string.Concat(typeof(GridTextControl).Name, " :: OnLostFocus : OnLostFocus event failed. DataItem or Device is Null"), LogType.File);
                return;
            }
            DataItem.IsInvalidData = false;
            DataItem.ValidationError = string.Empty;

            if (Device == null)
            {
                _Log.Error(string.Format("{0} :: OnLostFocus : OnLostFocus event failed for definition {1}. Device is Null",typeof(GridTextControl).Name, Definition ), LogType.File );
                return;
            }

            // Only a user-edited item is validated and committed. For each validator definition,
            // the path depends on whether the box is empty.
            if (DataItem.IsHot)
            {
                if (DataItem.Definition != null && DataItem.Definition.Children.Count > 0)
                {
                    foreach (IConfigurationElement node in DataItem.Definition.Children)
                    {
                        ValidatorDefinition validator = (ValidatorDefinition)node;
                        if (validator == null)
                        {
                            Logger.Error(string.Format("{0} :: OnLostFocus : Failed to get Validator definition from validators for dataItem {1}. TextBox is Null", typeof(GridTextControl).Name, DataItem.Name), LogType.File);
                            continue;
                        }

                        // With text present, the validator runs on the whole text. The first
                        // failure flags the item and ends the loop, but the native-type conversion
                        // after the loop still runs and may still store the text.
                        if (!String.IsNullOrEmpty(txtblk_Text.Text) && validator != null && validator.Type != null)
                        {
                            IValidator iValidator = Device.GetValidator(validator.Type);
                            if (iValidator == null)
                            {
                                continue;
                            }

                            iValidator.Definition = validator;
                            if (!iValidator.IsValid(txtblk_Text.Text))
                            {
                                DataItem.ValidationError = "Character does not match input mask.";
                                DataItem.IsInvalidData = true;
                                break;
                            }
                        }
                        else if (String.IsNullOrEmpty(txtblk_Text.Text) && DataItem.DeviceValue != null)
                        {
                            // An emptied box whose item has a device value reverts to that device
                            // value for types other than String and Packed. It clears the hot
                            // flag, sets status Unchanged and returns before the conversion.
                            // Example: a UInt16 item read as 50 and cleared by the user gets 50
                            // back as its user value.
                            if (DataItem.Definition.DataType != "String" && DataItem.Definition.DataType != "Packed")
                            {
                                DataItem.SetUserValue(DataItem.DeviceValue);
                                DataItem.IsHot = false;
                                DataItem.Status = IOStatus.Unchanged;
                                return;
                            }

                        }
                        else if (String.IsNullOrEmpty(txtblk_Text.Text))
                        {
                            if (DataItem.Definition.DataType != "String" || DataItem.Definition.DataType != "Packed")
                            {
                                // With no device value to fall back on, the empty text itself is
                                // stored as the user value.
                                DataItem.SetUserValue(txtblk_Text.Text);
                            }
                        }
                    }
                }

                // After the validators, non-empty text must also convert to the item's data type
                // when a device value exists. On success the text itself, not the converted value,
                // goes to SetUserValue; on failure the item is flagged. Example: a Byte item with
                // text 300 fails byte.TryParse and gets the error.
                if (!String.IsNullOrEmpty(txtblk_Text.Text) && DataItem.DeviceValue != null)
                {
                    object val = null;
                    if (ConvertValueToNativeType(DataItem.Definition.DataType, txtblk_Text.Text, out val))
                    {
                        DataItem.SetUserValue(txtblk_Text.Text);
                    }
                    else
                    {
                        DataItem.ValidationError = "Character does not match input mask.";
                        DataItem.IsInvalidData = true;
                    }
                }
            }
            else
            {
                // Without a user edit the status is refreshed as in OnTextChanged, except that a
                // value whose text is empty also counts as a read error.
                if (DataItem.Value == null || string.IsNullOrEmpty(DataItem.Value.ToString()) && (DataItem.Definition.DataType != "String" || DataItem.Definition.DataType != "Packed"))
                {
                        DataItem.Status = IOStatus.ReadError;
                        return;
                }
                if (DataItem.Definition.StorageType == "Dynamic" && Definition.IsDynamic)
                {
                    DataItem.Status = IOStatus.DynamicDataUnchanged;
                    DataItem.IsDynamicData = true;
                    return;
                }
                DataItem.Status = IOStatus.Unchanged;
            }
        }

        /// <summary>
        /// This event is called when a key is pressed but not released
        /// </summary>
        /// <param name="sender">Indicates the source of the event.</param>
        /// <param name="e">Event args</param>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // IsShiftKey is true only when Shift is the sole modifier, so Shift held with Ctrl or
            // Alt does not count for the key checks below.
            IsShiftKey = Keyboard.Modifiers == ModifierKeys.Shift;

            if (DataItem == null || Device == null)
            {
                Logger.Error(string.Concat(typeof(GridTextControl).Name, " :: OnPreviewKeyDown : OnPreviewKeyDown event failed. DataItem or Device is Null"), LogType.File);
                return;
            }

            // Space, Backspace and Delete mark the item hot and clear its changed value through
            // SetUserChangedValue(null). This happens before the box edits its text, and
            // OnTextChanged then stores the new text.
            if (((DataItem.Definition.DataType != "String" || DataItem.Definition.DataType != "Packed") && Key.Space == e.Key) || (Key.Back == e.Key || Key.Delete == e.Key))
            {
                OnDataChanged();
                DataItem.SetUserChangedValue(null);
            }
            else if (DataItem.Definition.DataType != "String" || DataItem.Definition.DataType != "Packed")
            {
                if (Key.Space == e.Key)
                {
                    e.Handled = true;
                }
            }

            // The blocking checks below sit inside the validator loop, so they take effect only
            // when the item's definition has validator children.
            if (DataItem.Definition != null && DataItem.Definition.Children.Count > 0)
            {
                foreach (IConfigurationElement node in DataItem.Definition.Children)
                {
                    ValidatorDefinition validator = (ValidatorDefinition)node;
                    if (validator == null)
                    {
                        Logger.Error(string.Format("{0} :: OnPreviewKeyDown : Failed to get Validator definition from validators for dataItem {1}. TextBox is Null", typeof(GridTextControl).Name, DataItem.Name), LogType.File);
                        continue;
                    }

                    // For a packedascii format validator, Oem3 alone and Oem4, Oem5 or Oem6 with
                    // Shift are swallowed, so those keys produce no character in the box.
                    if (
                        ((Key.Oem3 == e.Key || (IsShiftKey && Key.Oem4 == e.Key)) || (IsShiftKey && Key.Oem6 == e.Key)) || (IsShiftKey && Key.Oem5 == e.Key))
                    {
                        if (validator is FormatValidatorDefinition && (validator as FormatValidatorDefinition).Format == "packedascii")
                        {
                            e.Handled = true;
                            return;
                        }
                    }

                    if (DataItem.Definition != null && DataItem.Definition.DataType != null)
                    {
                        // Space is swallowed for every data type except String and Packed, and the
                        // handler returns at once.
                        if (Key.Space == e.Key && DataItem.Definition.DataType != "String" && Key.Space == e.Key && DataItem.Definition.DataType != "Packed")
                        {
                            e.Handled = true;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This event is called when text is pasted
        /// </summary>
        /// <param name="sender">Indicates the source of the event.</param>
        /// <param name="e">Event args</param>
        private void OnTextPasting(object sender, DataObjectPastingEventArgs e)
        {
            // Only string clipboard data is checked. The pasted text is judged as a whole by
            // ValidateControlInput at the caret, and a rejection cancels the paste command so
            // nothing is inserted.
            if (e.DataObject.GetDataPresent(typeof(String)))
            {
                String pastedText = e.DataObject.GetData(typeof(String)) as String;
                if (!string.IsNullOrEmpty(pastedText))
                {
                    TextBox text = sender as TextBox;
                    if (!text.IsReadOnly)
                    {
                        bool isValid = ValidateControlInput(pastedText, text.CaretIndex);

                        // As with typing, a selection containing a minus sign lets the paste
                        // through without the check's verdict.
                        e.Handled = text.SelectedText.Contains("-") ? false : isValid;

                        if (e.Handled)
                        {
                            e.CancelCommand();
                            return;
                        }
                    }
                    OnDataChanged();
                }
            }
        }

        /// <summary>
        /// Arrange the control parts (Line/Wave/Plain/TextUnit) based on type
        /// </summary>
        protected override void ApplyControlState()
        {
            // ControlType must already be set; Initialize does this through SetDefinitionType
            // before calling here. A style outside these four leaves the layout as the xaml
            // declares it.
            switch (ControlType)
            {
                case ControlStyle.Line:
                    SetLineStyle();
                    break;
                case ControlStyle.Wave:
                    SetWaveStyle();
                    break;
                case ControlStyle.Plain:
                    SetPlainStyle();
                    break;
                case ControlStyle.TextUnit:
                    SetTextUnitStyle();
                    break;
            }
        }

        /// <summary>
        /// SetWaveStyle
        /// </summary>
        private void SetWaveStyle()
        {
            // Wave puts the status image and text in row 2 and the unit one row lower, in row 3.
            // It is the only style that copies a positive Definition.MaxLength onto the box;
            // otherwise the box keeps its own limit.
            Grid.SetColumn(StatusImage, 0);
            Grid.SetRow(StatusImage, 2);
            Grid.SetColumn(txtblk_Text, 1);
            Grid.SetRow(txtblk_Text, 2);
            Grid.SetColumn(UnitLabel, 2);
            Grid.SetRow(UnitLabel, 3);
            txtblk_Text.MaxLength = Definition.MaxLength > 0 ? Definition.MaxLength : txtblk_Text.MaxLength;
        }

        /// <summary>
        /// SetLineStyle
        /// </summary>
        private void SetLineStyle()
        {
            // Line style shifts every part one column right, leaving column 0 to the label.
            Label.Visibility = Visibility.Visible;
            // All parts share row 0, so label, status, text and unit sit on one line.
            Grid.SetColumn(StatusImage, 1);
            Grid.SetRow(StatusImage, 0);
            Grid.SetColumn(txtblk_Text, 2);
            Grid.SetRow(txtblk_Text, 0);
            Grid.SetColumn(UnitLabel, 3);
            Grid.SetRow(UnitLabel, 0);
        }

        /// <summary>
        /// SetTextUnitStyle
        /// </summary>
        private void SetTextUnitStyle()
        {
            // The status image is collapsed, the text takes column 0 and the unit column 2, all in
            // row 0.
            StatusImage.Visibility = Visibility.Collapsed;
            Grid.SetColumn(txtblk_Text, 0);
            Grid.SetRow(txtblk_Text, 0); 
            Grid.SetColumn(UnitLabel, 2);
            Grid.SetRow(UnitLabel, 0);
        }

        /// <summary>
        /// SetPlainStyle 
        /// </summary>
        private void SetPlainStyle()
        {
            // The status image gets a 10-unit left margin, and status, text and unit take columns
            // 0 to 2 of row 0.
            StatusImage.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(txtblk_Text, 1);
            Grid.SetRow(txtblk_Text, 0);
            Grid.SetColumn(StatusImage, 0);
            Grid.SetRow(StatusImage, 0);
            Grid.SetColumn(UnitLabel, 2);
            Grid.SetRow(UnitLabel, 0);
        }

        /// <summary>
        /// This method Initializes the DataControl
        /// </summary>
        public override void Initialize()
        {
            // The checks below run after base.Initialize. When the device, its package, the
            // definition or the data item is missing, only the error is logged and the control is
            // left unwired.
            base.Initialize();
            if (Device == null || Device.Package == null || Definition == null)
            {
                Logger.Error(string.Concat(typeof(GridTextControl).Name, " :: Initialize : Failed to initialize. Device or Definition is Null"), LogType.File);
                return;
            }

            if (DataItem == null)
            {
                Logger.Error(string.Concat(typeof(GridTextControl).Name, " :: Initialize : Failed to initialize dataitem. DataItem is Null"), LogType.File);
                return;
            }

            // The status starts as ReadError until a value arrives. The property-changed handler
            // subscribed here is removed in Dispose.
            DataItem.Status = IOStatus.ReadError;
            DataItem.PropertyChanged += OnTextDataItemPropertyChanged;
            Enabled = Definition.Enabled;
            txtblk_Text.IsEnabled = Definition.Enabled;

            // _ToolTip is an empty, collapsed tooltip used as a placeholder when no description is
            // configured.
            _ToolTip = new ToolTip();
            _ToolTip.Visibility = System.Windows.Visibility.Collapsed;

            // Tooltip sources are tried in order: the control definition's description, then the
            // data item definition's description, both read through the controller's resource
            // provider. When neither applies, the text box gets the placeholder if the control has
            // no description. Otherwise the status image gets it if there is no error description.
            if (Controller != null && Controller.ResourceProvider != null && !string.IsNullOrEmpty(Definition.Description))
            {
                txtblk_Text.ToolTip = Controller.ResourceProvider.GetString(Definition.Description);
            }
            else if (Controller != null && Controller.ResourceProvider != null && !string.IsNullOrEmpty(DataItem.Definition.Description))
            {
                txtblk_Text.ToolTip = Controller.ResourceProvider.GetString(DataItem.Definition.Description);
            }
            else if (string.IsNullOrEmpty(Definition.Description))
            {
                txtblk_Text.ToolTip = _ToolTip;
            }
            else if (string.IsNullOrEmpty(Definition.ErrorDescription))
            {
                StatusImage.ToolTip = _ToolTip;
            }

            // Alignment, unit visibility, control style and background all come from the
            // definition; SetDefinitionType must run before ApplyControlState below.
            SetTextAlignment();
            SetHorizontalAlignment();
            UnitLabel.Visibility = Definition.ShowUnit ? UnitLabel.Visibility : Visibility.Collapsed;
            SetDefinitionType();
            SetBackGround();

            // A width of -1 means none is configured. The box is then 160 wide when the item has a
            // unit, and 220 without one.
            if (Definition.Width != -1)
            {
                txtblk_Text.Width = Definition.Width;
            }
            else
            {
                txtblk_Text.Width = !string.IsNullOrEmpty(DataItem.Definition.Unit) ? 160 : 220;
            }

            // Labels are reapplied on every language change; Dispose removes this handler.
            if (Device.ResourceProvider != null)
            {
                Device.ResourceProvider.LanguageChanged += OnLanguageChanged;
            }

            SetMargin(Definition);
            // ApplyControlState lays out the parts for the style that SetDefinitionType chose
            // above.
            ApplyControlState();
            // The value, the unit and the label that the bindings of the xaml show.
            SetUnitDataItem(DataItem.Definition.Unit);
            ApplyLabels();
            // DataContext is set to the control itself, after the unit and labels are set, so the
            // xaml bindings resolve against this control's properties.
            DataContext = this;
            txtblk_Text.IsTabStop = true;
        }

        /// <summary>
        /// On Language Changed to apply labels
        /// </summary>
        /// <param name="culture"> parameter to indicate the culture </param>
        private void OnLanguageChanged(string culture)
        {
            // ApplyLabels is rerun whenever the resource provider reports a new culture; the
            // culture argument itself is not read.
            ApplyLabels();
        }

        /// <summary>
        /// Called when property of the data item is changed.
        /// </summary>
        /// <param name="sender">Indicates the source of the event.</param>
        /// <param name="e">Event args</param>
        private void OnTextDataItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Data items can change off the UI thread. The handler then blocks on
            // Dispatcher.Invoke, so ProcessPropertyChanged always runs on the UI thread.
            if (Dispatcher.CheckAccess())
            {
                ProcessPropertyChanged(sender, e);
            }
            else
            {
            Dispatcher.Invoke((PropertyChangedEventHandler)ProcessPropertyChanged, sender, e);
        }
        }

        /// <summary>
        /// Process property bind with dataitem
        /// </summary>
        /// <param name="sender">Indicates the source of the event.</param>
        /// <param name="e">Event args</param>
        private void ProcessPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            DataItem dataItem = sender as DataItem;
            if (dataItem == null)
            {
                return;
            }

            // Only a UserValue change matters here: for String and Packed items an empty user
            // value sets status Unchanged.
            if (e.PropertyName == "UserValue" && dataItem.UserValue != null)
            {
                if (dataItem.Definition.DataType == "String" || dataItem.Definition.DataType == "Packed")
                {
                    if (dataItem.UserValue.ToString() == string.Empty)
                    {
                        this.DataItem.Status = IOStatus.Unchanged;
                    }
                }
            }
        }

        /// <summary>
        /// set Textboxtext according to definition type
        /// </summary>
        private void SetTextAlignment()
        {
            // Without a configured alignment, String and Packed text is left-aligned and numbers
            // are right-aligned. A configured value other than exactly Left gives right alignment.
            if (string.IsNullOrEmpty(Definition.TextAlignment))
            {
                txtblk_Text.TextAlignment = 
                    (this.DataItem.Definition.DataType == "String" || this.DataItem.Definition.DataType == "Packed") ? TextAlignment.Left : TextAlignment.Right;
            }
            else
            {
                 if (Definition.TextAlignment == "Left")
                 {
                     txtblk_Text.TextAlignment = TextAlignment.Left;
                 }
                 else
                 {
                     txtblk_Text.TextAlignment = TextAlignment.Right;
                 }
            }
        }


        /// <summary>
        /// to set Horizontal Alignment of the text box
        /// </summary>
        private void SetHorizontalAlignment()
        {
            // Only lowercase left and right are matched. Any other value, null included, gives
            // left alignment.
            switch (Definition.HorizontalAlignment)
            {
                case "left":
                    txtblk_Text.HorizontalAlignment = HorizontalAlignment.Left;
                    break;
                case "right":
                    txtblk_Text.HorizontalAlignment = HorizontalAlignment.Right;
                    break;
                default:
                    txtblk_Text.HorizontalAlignment = HorizontalAlignment.Left;
                    break;
            }
        }

        /// <summary>
        /// Set the contrl type based on its definition
        /// </summary>
        private void SetDefinitionType()
        {
            // An is-test also matches derived types, so these checks run in this order and the
            // first match decides. A definition matching none of the three gets TextUnit.
            if (Definition is WaveTextDefinition)
            {
                ControlType = ControlStyle.Wave;
            }
            else if (Definition is LineTextDefinition)
            {
                ControlType = ControlStyle.Line;
            }
            else if (Definition is TextDefinition)
            {
                ControlType = ControlStyle.Plain;
            }
            else
            {
                ControlType = ControlStyle.TextUnit;
            }
        }

        /// <summary>
        /// Set the textbox background
        /// </summary>
        private void SetBackGround()
        {
            if (Definition != null)
            {
                // Background may be any string BrushConverter can read, such as a color name or a
                // #RRGGBB value. A string it cannot parse makes ConvertFrom throw here, during
                // Initialize.
                if (!string.IsNullOrEmpty(Definition.Background))
                {
                    var converter = new BrushConverter();
                    Brush oBrush = (Brush)converter.ConvertFrom(Definition.Background);
                    txtblk_Text.Background = oBrush;
                }
            }
        }

        /// <summary>
        /// Marks the data item as edited by the user
        /// </summary>
        private void OnDataChanged()
        {
            // IsHot is the flag the handlers check to tell a user edit from a value set by code.
            // This control sets it here and clears it only in OnLostFocus, when an emptied box
            // reverts to the device value.
            if (DataItem != null)
            {
                DataItem.IsHot = true;
            }
        }

        /// <summary>
        /// Sets the visibility of the status control on the UI thread
        /// </summary>
        public void SetStatusVisibility(Visibility visibility)
        {
            // When called off the UI thread, the method reposts itself through Dispatcher.Invoke
            // and waits; the second call then takes the direct branch.
            if (Dispatcher.CheckAccess())
            {
                StatusImage.Visibility = visibility; 
            }
            else
            {
            Dispatcher.Invoke((Action)(() =>
            {
                SetStatusVisibility(visibility);
            }));
        }
        }

        /// <summary>
        /// When keyboard button is pressed it is validated whether the control input required to update the 
        /// </summary>
        /// <param name="text">text from text box</param>
        /// <param name="caretIndex">Caret index value</param>
        /// <returns>true if the input is to be rejected; false if it is accepted</returns>
        private bool ValidateControlInput(string text, int caretIndex)
        {
            // The result is inverted: true means reject. A missing data item, device, definition
            // or data type returns false, so the input is accepted unchecked.
            bool isValid = false;
            if (DataItem == null || Device == null)
            {
                Logger.Error(string.Concat(typeof(GridTextControl).Name, " :: ValidateControlInput : Failed to validate control input. DataItem or Device is Null"), LogType.File);
                return isValid;
            }

            if (DataItem.Definition == null || DataItem.Definition.DataType == null)
            {
                return isValid;
            }

            // Unsigned types and any unlisted type, UInt8 included, allow digits only. Only the
            // signed types also weigh the caret position and the current text.
            switch (DataItem.Definition.DataType)
            {
                case "Byte":
                case "UInt16":
                case "UInt24":
                case "UInt32":
                case "UInt64":
                    isValid = ValidateIntegerType(text);
                    break;

                case "HexDecimal":
                    isValid = ValidateHexDecimalType(text);
                    break;

                case "Double":
                case "Float":
                    isValid = ValidateFloatType(text);
                    break;

                case "String":
                case "Packed":
                    isValid = ValidateStringType(text);
                    break;

                case "Int8":
                case "Int16":
                case "Int24":
                case "Int32":
                case "Int64":
                    isValid = ValidateSignedIntergerType(text, caretIndex);
                    break;

                default:
                    isValid = ValidateIntegerType(text);
                    break;
            }

            return isValid;
        }

        /// <summary>
        /// When keyboard button is pressed and the control input is of string type,
        /// it is validated whether the string control input is in any of the following format
        /// input formats are, packedascii | ascii | number
        /// </summary>
        /// <param name="text">text from text box</param>
        /// <returns>true if the input is to be rejected; false if it is accepted</returns>
        private bool ValidateStringType(string text)
        {
            // Text starts out rejected and is accepted when it is all ASCII letters and digits.
            // Example: a is accepted, while # is rejected unless the ascii rule below applies.
            bool isValid = true;

            Regex alphanumericRegex = new Regex(@"^[A-Za-z0-9]+$");
            if (alphanumericRegex.IsMatch(text))
            {
                isValid = false;
            }
            
            if (DataItem.Definition != null && DataItem.Definition.Children.Count > 0)
            {
                foreach (IConfigurationElement node in DataItem.Definition.Children)
                {
                    ValidatorDefinition validator = (ValidatorDefinition)node;
                    if (validator == null)
                    {
                        Logger.Error(string.Format("{0} :: ValidateStringType : Failed to get Validator definition from validators for text {1}. TextBox is Null",typeof(GridTextControl).Name,  text ), LogType.File );
                        continue;
                    }

                    // For a packedascii or ascii format validator, a wider pattern also admits
                    // underscore, whitespace, dots and non-word characters, so # is accepted. A
                    // match only ever accepts, and nothing later rejects again.
                    if (validator is FormatValidatorDefinition && ((validator as FormatValidatorDefinition).Format == "packedascii" || (validator as FormatValidatorDefinition).Format == "ascii"))
                    {
                        Regex asciiRegex = new Regex(@"^[a-zA-Z0-9_\s\.\W+]*$");
                        if (asciiRegex.IsMatch(text))
                        {
                            isValid = false;
                        }
                    }
                }
            }
            return isValid;
        }

        /// <summary>
        /// To validate Double or Float type of control input value
        /// </summary>
        /// <param name="text">text from text box</param>
        /// <returns>true if the input is to be rejected; false if it is accepted</returns>
        private bool ValidateFloatType(string text)
        {
            bool isValid = true;
            // The decimal separator comes from the current culture. With a comma culture, 1,5 can
            // be typed and the dot in 1.5 is refused.
            string Symbol = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            // Once either the input or the box text starts with a minus sign, only a leading minus
            // fits the pattern. Example: box -3 with input 4 gives -34, which matches and is
            // accepted; a minus typed into an empty box matches on its own.
            if (text.StartsWith("-") || txtblk_Text.Text.StartsWith("-"))
            {
                Regex dFloat = new Regex(string.Format(@"^-[0-9]*(?:\{0}[0-9]*)?$", Symbol));
                isValid = text.StartsWith("-") && dFloat.IsMatch(text + txtblk_Text.Text) ? false : isValid;
                isValid = dFloat.IsMatch(txtblk_Text.Text + text) ? false : isValid;
            }
            else
            {
                // Without a sign, the input is appended to the end of the box text whatever the
                // caret position. It is accepted when the result is digits with at most one
                // separator, or when the input alone is. Example with separator '.': box 12 with
                // input '.' gives 12. and is accepted; input 'a' fails both and is rejected.
                Regex dFloat = new Regex(string.Format(@"^[0-9]*(?:\{0}[0-9]*)?$", Symbol));
                isValid = dFloat.IsMatch(txtblk_Text.Text + text) || dFloat.IsMatch(text) ? false : isValid;
            }
            return isValid;
        }

        /// <summary>
        /// To validate Integer type of control input value
        /// </summary>
        /// <param name="text">text from text box</param>
        /// <returns>true if the input is to be rejected; false if it is accepted</returns>
        private bool ValidateIntegerType(string text)
        {
            bool isValid = true;
            Regex textRegex = new Regex(@"^[0-9]*$");
            // The empty string also matches and is accepted; a minus sign or a letter is rejected.
            isValid = textRegex.IsMatch(text) ? false : isValid;
            return isValid;
        }

        /// <summary>
        /// To validate HexDecimal type of control input value
        /// </summary>
        /// <param name="text">text from text box</param>
        /// <returns>true if the input is to be rejected; false if it is accepted</returns>
        private bool ValidateHexDecimalType(string text)
        {
            bool isValid = true;
            Regex hexRegex = new Regex(@"^[A-Fa-f0-9]+$");
            // Hex digits of either case pass. Because of the +, empty text is rejected, unlike in
            // ValidateIntegerType.
            isValid = hexRegex.IsMatch(text) ? false : isValid;
            return isValid;
        }

        /// <summary>
        /// To validate signed integer type of control input value
        /// </summary>
        /// <param name="text">text from text box</param>
        /// <param name="caretIndex">Caret index value</param>
        /// <returns>true if the input is to be rejected; false if it is accepted</returns>
        private bool ValidateSignedIntergerType(string text, int caretIndex)
        {
            bool isValid;
            // An empty box accepts an optional leading minus followed by digits, so a lone minus
            // can start a number.
            if (string.IsNullOrEmpty(txtblk_Text.Text))
            {
                isValid = true;
                Regex textRegex = new Regex(@"^-?[0-9]*$");
                isValid = textRegex.IsMatch(text) ? false : isValid;
                return isValid;
            }

            int result = 0;
            // Otherwise the input is inserted at the caret and the whole result must parse as an
            // int. Example: box 12, caret 0, input '-' gives -12 and is accepted; caret 1 gives
            // 1-2 and is rejected. A result outside the int range fails the parse and is rejected
            // for every signed type routed here.
            bool success = int.TryParse(txtblk_Text.Text.Insert(caretIndex, text), out result);

            if (success)
            {
                // A zero result is refused when a minus is involved, so -0 cannot be typed.
                // Example: box 0, caret 0, input '-' parses to 0 and is rejected, as does box -
                // with input 0.
                if (result == 0)
                {
                    if (txtblk_Text.Text.Contains("-") || text.Equals("-"))
                    {
                        return true;
                    }
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// To convert the control input value to native datatype required
        /// </summary>
        /// <param name="dataType">Datatype</param>
        /// <param name="sourceData">Source data value</param>
        /// <param name="value">Converted value</param>
        /// <returns>Return a bool indicating whether its successfully converted to native format</returns>
        private bool ConvertValueToNativeType(string dataType, object sourceData, out object value)
        {
            // The result starts as success with the source passed through, so an unlisted data
            // type returns true with the value unchanged. The parsing cases below replace the
            // value only on success.
            bool isValid = true;
            value = sourceData;

           switch (dataType)
            {
                case "Bool":
                    // 0 and 1 map to false and true. Any other text goes to bool.TryParse, which
                    // takes True or False in any letter case.
                    if (sourceData.ToString() == "0" || sourceData.ToString() == "1")
                    {
                        value = !(sourceData.ToString() == "0");
                    }
                    else
                    {
                        bool boolvalue = false;
                        isValid = bool.TryParse(sourceData.ToString(), out boolvalue);
                        if (isValid)
                        {
                            value = boolvalue;
                        }
                    }

                    break;

                case "String":
                case "Packed":
                    // String and Packed always succeed and yield the text form of the source.
                    value = sourceData.ToString();
                    break;

                case "Byte":
                    byte bvalue;
                    // Byte accepts 0 to 255. For 300 the parse fails and the value stays the
                    // source text.
                    isValid = byte.TryParse(sourceData.ToString(), out bvalue);
                    if (!isValid)
                    {
                        break;
                    }

                    value = bvalue;
                    break;

                case "Double":
                    double dvalue;
                    isValid = double.TryParse(sourceData.ToString(), out dvalue);
                    if (isValid)
                    {
                        value = dvalue;
                    }
                    else
                    {
                        _Log.Info(string.Concat(typeof(GridTextControl).Name, " :: ConvertValueToNativeType : Value is not converted to double formate."), LogType.File);
                    }
                    break;

                case "Float":
                    float fvalue;
                    isValid = float.TryParse(sourceData.ToString(), out fvalue);
                    if (isValid)
                    {
                        value = fvalue;
                    }
                    else
                    {
                        _Log.Info(string.Concat(typeof(GridTextControl).Name, " :: ConvertValueToNativeType : Value is not converted to float formate."), LogType.File);
                    }
                    break;

                case "Int16":
                    short sValue;
                    isValid = short.TryParse(sourceData.ToString(), out sValue);
                    if (isValid)
                    {
                        value = sValue;
                    }
                    else
                    {
                        _Log.Info(string.Concat(typeof(GridTextControl).Name, " :: ConvertValueToNativeType : Value is not converted to Integer formate."), LogType.File);
                    }
                    break;
                // Int24 shares the Int32 parse, as UInt24 shares the UInt32 one below, so no
                // 24-bit range is enforced.
                case "Int24":
                case "Int32":
                    int iValue;
                    isValid = int.TryParse(sourceData.ToString(), out iValue);
                    if (isValid)
                    {
                        value = iValue;
                    }
                    else
                    {
                        _Log.Info(string.Concat(typeof(GridTextControl).Name, " :: ConvertValueToNativeType : Value is not converted to Integer formate."), LogType.File);
                    }
                    break;

                case "Int64":
                    long lValue;
                    isValid = long.TryParse(sourceData.ToString(), out lValue);
                    if (isValid)
                    {
                        value = lValue;
                    }
                    else
                    {
                        _Log.Info(string.Concat(typeof(GridTextControl).Name, " :: ConvertValueToNativeType : Value is not converted to Integer formate."), LogType.File);
                    }
                    break;

                case "UInt16":
                    ushort usValue;
                    isValid = ushort.TryParse(sourceData.ToString(), out usValue);
                    if (isValid)
                    {
                        value = usValue;
                    }
                    else
                    {
                        _Log.Info(string.Concat(typeof(GridTextControl).Name, " :: ConvertValueToNativeType : Value is not converted to Integer formate."), LogType.File);
                    }
                    break;
                case "UInt24":
                case "UInt32":
                    uint uValue;
                    isValid = uint.TryParse(sourceData.ToString(), out uValue);
                    if (!isValid)
                    {
                        break;
                    }

                    value = uValue;
                    break;

                case "UInt64":
                    ulong ulValue;
                    isValid = ulong.TryParse(sourceData.ToString(), out ulValue);
                    if (!isValid)
                    {
                        break;
                    }

                    value = ulValue;
                    break;

                // UInt8 is parsed as uint and limited to values up to 255.
                case "UInt8":
                    uint uiValue;
                    // Example: 255 passes, 256 parses as uint but fails the limit, and -1 fails
                    // the parse itself.
                    isValid = uint.TryParse(sourceData.ToString(), out uiValue) && uiValue <= byte.MaxValue;
                    if (!isValid)
                    {
                        break;
                    }

                    value = uiValue;
                    break;

                case "Int8":
                    sbyte sbValue;
                    isValid = sbyte.TryParse(sourceData.ToString(), out sbValue);
                    if (!isValid)
                    {
                        break;
                    }

                    value = sbValue;
                    break;

                case "Date":
                    // Date is passed through unparsed and always succeeds.
                    value = sourceData;
                    break;
            }

            return isValid;
        }

        /// <summary>
        /// Dispose the conrol
        /// </summary>
        /// <param name="disposable">Indicates whether to dispose.</param>
        protected override void Dispose(bool disposable)
        {
            // When disposing, the handlers attached in the constructor are detached and the text
            // binding is cleared. The named parts are then unregistered and released.
            if (disposable)
            {
                txtblk_Text.LostFocus -= OnLostFocus;
                txtblk_Text.PreviewKeyDown -= OnPreviewKeyDown;
                txtblk_Text.KeyUp -= OnKeyUp;
                txtblk_Text.KeyDown -= OnKeyDown;
                txtblk_Text.PreviewTextInput -= OnPreviewTextInput;
                txtblk_Text.PreviewMouseDown -= OnPreviewMouseDown;
                txtblk_Text.TextChanged -= OnTextChanged;
                BindingOperations.ClearBinding(txtblk_Text, TextBox.TextProperty);

                if (TextGrid != null)
                {
                    UnregisterName("StatusImage");
                    StatusImage = null;
                    UnregisterName("txtblk_Text");
                    Text = null;
                    UnregisterName("TextGrid");
                    TextGrid = null;
                }

                if (DataItem != null)
                {
                    // The handlers added in Initialize are removed too, so the data item and the
                    // resource provider no longer reach this control through them.
                    DataItem.PropertyChanged -= OnTextDataItemPropertyChanged;
                }

                if (Device != null && Device.ResourceProvider != null)
                {
                    Device.ResourceProvider.LanguageChanged -= OnLanguageChanged;
                }
            }

            // base.Dispose runs last, after this control's own cleanup.
            base.Dispose(disposable);
        }

        /// <summary>
        /// Delegate to set the visibility of the status control
        /// </summary>
        private delegate void SetStatusVisibilityDelegate(Visibility visibility);

        #endregion Constructor
    }
}
