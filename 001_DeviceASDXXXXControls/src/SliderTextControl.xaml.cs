/*
 * Edits one device data item through a WPF text box, filters keystrokes and pasted text by the
 * item's data type, and tracks whether the item holds a user edit. Initialize reads the definition
 * to pick one of four grid layouts, widths, alignments and tooltips, and subscribes to the item
 * and to language changes. Key, text-input and paste handlers mark the item hot through
 * OnDataChanged. Once the item is hot, TextChanged stores the text as the user-changed value and
 * runs the definition's validators, and LostFocus validates again and then commits or restores the
 * value. The item's Status and invalid flag are shared state that these handlers rewrite, and
 * Dispose removes the handlers the constructor and Initialize added.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Globalization;

using uDPI.UI;
using uDPI.Configuration;
using uDPI.Common;
using uDPI.Data;
using uDPI.Log;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Interaction logic for SliderTextControl.xaml
    /// </summary>
    public partial class SliderTextControl: DataControl
    {
        /// <summary>
        /// Whether Shift alone was held at the latest PreviewKeyDown. OnPreviewKeyDown sets it and
        /// reads it in the same call to block shifted keys for packedascii formats.
        /// </summary>
        private bool IsShiftKey { get; set; }

        /// <summary>
        /// Empty tooltip created in Initialize and kept collapsed, so an element it is assigned to
        /// shows nothing when the definition gives no description.
        /// </summary>
        private ToolTip _ToolTip;

        /// <summary>
        /// Enabling goes through TextGrid, so the whole grid greys out and not only the text box. A
        /// caller on a worker thread is marshalled with a synchronous Dispatcher.Invoke and blocks
        /// until the UI thread has applied the value.
        /// </summary>
        public override bool Enabled { 
            get { return TextGrid.IsEnabled; }
            set
            {
                if (!this.Dispatcher.CheckAccess())
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        this.TextGrid.IsEnabled = value;
                    }));
                }
                else
                {
                    this.TextGrid.IsEnabled = value;
                }
            }
        }

        /// <summary>
        /// Flag to check if Control key is pressed or not.
        /// </summary>
        public bool IsControlKeyDown { get; set; }
      
        /// <summary>
        /// Hooks every text box handler once per instance. Dispose removes each of them, so any
        /// handler added here needs a matching removal there.
        /// </summary>
        public SliderTextControl()
        {
            InitializeComponent();
            
            //Handle the key events
            this.txtblk_Text.KeyUp += new KeyEventHandler(OnKeyUp);
            this.txtblk_Text.KeyDown += new KeyEventHandler(OnKeyDown);
            this.txtblk_Text.PreviewTextInput += OnPreviewTextInput;            
            this.txtblk_Text.PreviewMouseDown += OnPreviewMouseDown;
            this.txtblk_Text.TextChanged += OnTextChanged;
            this.txtblk_Text.LostFocus += OnLostFocus;
            this.txtblk_Text.PreviewKeyDown += OnPreviewKeyDown;
            this.txtblk_Text.GotKeyboardFocus += OnGotKeyboardFocus;
        }

        /// <summary>
        /// Selecting everything on keyboard focus makes a value typed after tabbing in replace the
        /// old one instead of being appended to it.
        /// </summary>
        protected void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            this.txtblk_Text.SelectAll();
            this.txtblk_Text.Focus();
        }

        /// <summary>
        /// Handle the key up event of the text box.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnKeyUp(object sender, KeyEventArgs e)
        {
            // Marks the item hot after Ctrl+V, Ctrl+X, Backspace or Delete on an editable box, so
            // edits that raise no text input still move OnTextChanged into its validation path.
            // Ctrl+V is read from the flag OnKeyDown set with a bitmask test, so Ctrl+Shift+V
            // counts. Ctrl+X needs Control to be the only modifier held.
            TextBox textBox = sender as TextBox;

            if (!textBox.IsReadOnly)
            {
                //Is "V" key pressed while control key is pressed
                if (Key.V == e.Key && this.IsControlKeyDown)
                {
                    this.OnDataChanged();
                }

                //Is "X" key pressed while control key is pressed
                if (Key.X == e.Key && Keyboard.Modifiers == ModifierKeys.Control)
                {
                    this.OnDataChanged();
                }

                //Is Delete key or Backspace key pressed
                if (e.Key == Key.Back || e.Key == Key.Delete)
                {
                    this.OnDataChanged();
                }
            }
        }

        /// <summary>
        /// The flag stored here is what OnKeyUp reads for the V key. These shortcuts mark the item
        /// hot before the read-only test below runs, and again on key-up.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            //Set the control key flag if control key is pressed
            this.IsControlKeyDown = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

            //Is "V" key pressed while control key is pressed
            if (this.IsControlKeyDown && Key.V == e.Key)
            {
                this.OnDataChanged();
            }

            //Is "X" key pressed while control key is pressed
            if (Key.X == e.Key && Keyboard.Modifiers == ModifierKeys.Control)
            {
                this.OnDataChanged();
            }

            //Is Delete key or Backspace key pressed
            if (e.Key == Key.Back || e.Key == Key.Delete)
            {
                this.OnDataChanged();
            }

            //If the control is read only then we stop processing the key press.
            TextBox txt = (TextBox)sender;
            if (txt != null)
            {
                // Marks the key handled for a read-only or disabled box, so later handlers on the
                // route see it as handled. By this point the shortcuts above have already marked
                // the item hot.
                if (txt.IsReadOnly || !txt.IsEnabled)
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Handles the preview text input event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Every character typed into an editable box first notifies each mediator of the
            // controller, then asks ValidateControlInput whether to reject it. A true result sets
            // Handled, which keeps the character out of the box. An accepted character marks the
            // item hot.
            TextBox txtBox = sender as TextBox;

            //Don't allow if the control is read only
            if (!txtBox.IsReadOnly)
            {
                //Calling the pre edit event of the mediator
                if (this.Controller != null && this.Controller.MediatorCollection != null)
                {
                    foreach (IWidgetMediator mediator in this.Controller.MediatorCollection)
                    {
                        if (mediator != null)
                        {
                            // Mediators are notified before validation, so they hear of the edit
                            // even when the character is then rejected.
                            mediator.OnPreEditAction(this, new DataItemEventArgs(this.DataItem as IDataItem));
                        }
                    }
                }

                //Validate and update the dataitem
                var validateControlInput = this.ValidateControlInput(e.Text, txtBox.CaretIndex);

                // the input is allowed when the selected text contains -
                e.Handled = txtBox.SelectedText.Contains("-") ? false : validateControlInput;
                

                // Because a selection containing a minus sign skips the type rules, typing "5"
                // over a selected "-12" is accepted whatever the data type says.
                if (e.Handled)
                {
                    return;
                }

                this.OnDataChanged();                
            }
        }

        /// <summary>
        /// Handles the preview mouse down event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // ClickCount above 2 means a triple click. A double click keeps the text box's own
            // word selection.
            if (e.ClickCount > 2)
            {
                this.txtblk_Text.SelectAll();
                this.txtblk_Text.Focus();
            }
        }

        /// <summary>
        /// Handles the text changed event of the text box.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Runs for every text change, including ones made in code. When the item is not hot,
            // only Status is derived from the item's value. When it is hot, the text becomes the
            // user-changed value and each validator child of the item definition is applied in
            // order until the first failure.
            if (this.DataItem == null || this.Device == null)
            {
                Logger.Error(string.Format("SliderTextControl :: OnTextChanged : OnText Changed event failed. DataItem or Device is Null"), LogType.DATAPROCESSING);
                return;
            }

            // Cleared before either branch so an earlier failure does not linger. The hot branch
            // sets it again if a validator fails.
            this.DataItem.IsInvalidData = false;

            if (this.Device == null)
            {
                _Log.Error(string.Format("SliderTextControl :: OnTextChanged : OnText Changed event failed for definition {0}. Device is Null", this.Definition), LogType.DATAPROCESSING);
                return;
            }

            // IsHot is set by OnDataChanged from the key, text-input and paste handlers, and only
            // then is the text treated as a user edit.
            if (this.DataItem.IsHot)
            {
                // Stays true when there are no validators or none resolves, so Handled below is
                // then false.
                bool result = true;
                TextBox textBox = sender as TextBox;

                if (textBox == null)
                {
                    Logger.Error(string.Format("SliderTextControl :: OnTextChanged : Failed to typecast sender as TextBox for dataItem {0}. TextBox is Null", this.DataItem.Name), LogType.DATAPROCESSING);
                    return;
                }
                this.DataItem.ValidationError = string.Empty;
                this.DataItem.Status = IOStatus.HOT;
                // The raw text is stored before validation, so an invalid entry is still recorded
                // on the item and only flagged through IsInvalidData.
                this.DataItem.SetUserChangedValue(textBox.Text);

                if (this.DataItem.Definition != null && this.DataItem.Definition.Children.Count > 0)
                {
                    foreach (IConfigurationElement configurationItem in this.DataItem.Definition.Children)
                    {
                        // Every child is expected to be a ValidatorDefinition. The direct cast
                        // throws InvalidCastException for any other type, and the null test only
                        // skips null children.
                        ValidatorDefinition validatorDefinition = (ValidatorDefinition)configurationItem;

                        if (validatorDefinition == null)
                        {
                            Logger.Error(string.Format("SliderTextControl :: OnTextChanged : Failed to get Validator definition from validators for dataItem {0}. TextBox is Null", this.DataItem.Name), LogType.DATAPROCESSING);
                            continue;
                        }

                        // The device maps the definition's Type to a validator. An unknown type
                        // yields null, and that child is skipped without failing the text.
                        uDPI.UI.Validators.IValidator validator = this.Device.GetValidator(validatorDefinition.Type);

                        if (validator != null)
                        {
                            // The validator instance comes from the device and is reconfigured for
                            // each definition, so Definition must be assigned before IsValid is
                            // called.
                            validator.Definition = validatorDefinition;
                            result = validator.IsValid(textBox.Text);

                            // A positive MaxLength on the control definition also fails the text.
                            // Example: with MaxLength 4, the text "12345" has length 5, which is
                            // more than 4, so the item is flagged even when the validator passes.
                            // A MaxLength of 0 turns the length check off.
                            if (!result || (Definition.MaxLength > 0 && txtblk_Text.Text.Length > Definition.MaxLength))
                            {
                                this.DataItem.ValidationError = "Character does not match input mask.";
                                this.DataItem.IsInvalidData = true;

                                if (!string.IsNullOrEmpty(validatorDefinition.ErrorDescription))
                                {
                                    // The error text is a resource key resolved through the
                                    // device's resource provider, so it follows the current
                                    // language.
                                    StatusImage.ToolTip = this.Device.ResourceProvider.GetString(validatorDefinition.ErrorDescription);
                                }
                                // The first failing validator ends the loop and leaves
                                // IsInvalidData set, so later validators do not run.
                                break;
                            }                            

                            // For a packedascii format, lower-case input is forced to upper case
                            // as the user types.
                            if (validatorDefinition is FormatValidatorDefinition &&
                                !string.IsNullOrEmpty((validatorDefinition as FormatValidatorDefinition).Format) &&
                                (validatorDefinition as FormatValidatorDefinition).Format == "packedascii")
                            {
                                this.txtblk_Text.Text = this.txtblk_Text.Text.ToUpper();
                                // Replacing Text moves the caret, so it is put back at the end and
                                // typing continues after the last character.
                                this.txtblk_Text.CaretIndex = this.txtblk_Text.Text.Length;
                            }

                            // A passing validator clears the flag, so the outcome comes from the
                            // first failing validator or, if none fails, from the last one
                            // checked.
                            this.DataItem.IsInvalidData = false;
                        }
                    }
                }

                // Setting Handled on TextChanged does not undo the change. It only marks the event
                // for later handlers on the route.
                e.Handled = !result;
            }
            else
            {
                // A non-hot item with no value shows no status.
                if (this.DataItem.Value == null)
                {
                    this.DataItem.Status = IOStatus.NONE;
                    return;
                }

                // DYNAMIC needs both the item's storage type and the control definition to be
                // dynamic. Either one alone gives READ.
                if (this.DataItem.Definition.StorageType == "Dynamic" && this.Definition.IsDynamic)
                {
                    this.DataItem.Status = IOStatus.DYNAMIC;
                    DataItem.IsDynamicData = true;
                }
                else
                {
                    this.DataItem.Status = IOStatus.READ;
                }
            }
        }

        /// <summary>
        /// Handles the LostFocus event of the text box.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnLostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving the box commits the edit. Validators run again on the final text, an emptied
            // numeric box is reset to the device value, and non-empty text is checked by
            // converting it to the item's native type before it is stored as the user value.
            if (this.DataItem == null || this.Device == null)
            {
                Logger.Error(string.Format("SliderTextControl :: OnLostFocus : OnLostFocus event failed. DataItem or Device is Null"), LogType.DATAPROCESSING);
                return;
            }

            // Error state is cleared first, so a value that now passes shows no leftover error.
            this.DataItem.IsInvalidData = false;
            this.DataItem.ValidationError = string.Empty;

            if (this.Device == null)
            {
                _Log.Error(string.Format("SliderTextControl :: OnLostFocus : OnLostFocus event failed for definition {0}. Device is Null", this.Definition), LogType.DATAPROCESSING);
                return;
            }

            // A non-hot item only has its Status recomputed, in the else branch.
            if (this.DataItem.IsHot)
            {
                if (this.DataItem.Definition != null && this.DataItem.Definition.Children.Count > 0)
                {
                    foreach (IConfigurationElement configurationItem in this.DataItem.Definition.Children)
                    {
                        ValidatorDefinition validatorDefinition = (ValidatorDefinition)configurationItem;

                        if (validatorDefinition == null)
                        {
                            Logger.Error(string.Format("SliderTextControl :: OnLostFocus : Failed to get Validator definition from validators for dataItem {0}. TextBox is Null", this.DataItem.Name), LogType.DATAPROCESSING);
                            continue;
                        }

                        // Validators only run on non-empty text. An empty box goes to the branches
                        // below instead.
                        if (!string.IsNullOrEmpty(this.txtblk_Text.Text) && validatorDefinition != null && validatorDefinition.Type != null)
                        {
                            uDPI.UI.Validators.IValidator validator = this.Device.GetValidator(validatorDefinition.Type);

                            if (validator == null)
                            {
                                continue;
                            }

                            validator.Definition = validatorDefinition;

                            // A passing validator moves on to the next child. The first failing
                            // one sets the error and ends the loop.
                            if (validator.IsValid(this.txtblk_Text.Text))
                            {
                                continue;
                            }

                            this.DataItem.ValidationError = "Character does not match input mask.";
                            this.DataItem.IsInvalidData = true;
                            break;
                        }
                        else if (string.IsNullOrEmpty(this.txtblk_Text.Text) && this.DataItem.DeviceValue != null)
                        {
                            // An emptied numeric box falls back to the device value: it is written
                            // back as the user value, the item stops being hot, its status returns
                            // to READ, and the method returns before the conversion below. String
                            // and Packed items skip this because they may be empty.
                            if (this.DataItem.Definition.DataType != "String" && this.DataItem.Definition.DataType != "Packed")
                            {
                                this.DataItem.SetUserValue(this.DataItem.DeviceValue);
                                this.DataItem.IsHot = false;
                                this.DataItem.Status = IOStatus.READ;
                                return;
                            }
                        }

                        //For handling string data type.
                        if (string.IsNullOrEmpty(this.txtblk_Text.Text))
                        {
                            if (this.DataItem.Definition.DataType != "String" || this.DataItem.Definition.DataType != "Packed")
                            {
                                // An empty box that was not restored above is stored as an empty
                                // user value.
                                this.DataItem.SetUserValue(this.txtblk_Text.Text);
                            }
                            continue;
                        }
                    }
                }

                // The conversion only runs when the text is non-empty and the item has a device
                // value. It checks that the text fits the data type, and the text itself is what
                // SetUserValue receives. Example: a Byte item with text "300" fails byte.TryParse
                // and is flagged invalid.
                if (!string.IsNullOrEmpty(this.txtblk_Text.Text) && DataItem.DeviceValue != null)
                {
                    object value = null;
                    if (this.ConvertValueToNativeType(this.DataItem.Definition.DataType, this.txtblk_Text.Text, out value))
                    {
                        this.DataItem.SetUserValue(this.txtblk_Text.Text);
                    }
                    else
                    {
                        this.DataItem.ValidationError = "Character does not match input mask.";
                        this.DataItem.IsInvalidData = true;
                        if (!string.IsNullOrEmpty(this.Definition.ErrorDescription))
                        {
                            // This branch uses the control definition's ErrorDescription, whereas
                            // OnTextChanged uses the failing validator's.
                            StatusImage.ToolTip = this.Device.ResourceProvider.GetString(this.Definition.ErrorDescription);
                        }
                    }
                }
            }
            else
            {
                // An empty value clears the status for numeric items. String and Packed items fall
                // through, since an empty string is a valid value for them.
                if ((this.DataItem.Value == null || string.IsNullOrEmpty(this.DataItem.Value.ToString())) && (this.DataItem.Definition.DataType !="String" && this.DataItem.Definition.DataType != "Packed"))
                {
                    this.DataItem.Status = IOStatus.NONE;
                    return;
                }

                if ((this.DataItem.Definition.StorageType == "Dynamic" && this.Definition.IsDynamic))
                {
                    this.DataItem.Status = IOStatus.DYNAMIC;
                    DataItem.IsDynamicData = true;
                }
                else
                {
                    this.DataItem.Status = IOStatus.READ;
                }
            }
        }


        /// <summary>
        /// Handles the previewkeydown event of the text box
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Runs before the text box acts on the key, so setting Handled here suppresses the
            // key. Shift is recorded first because the key checks below depend on it.
            IsShiftKey = Keyboard.Modifiers == ModifierKeys.Shift;

            if (this.DataItem == null || this.Device == null)
            {
                Logger.Error(string.Format("SliderTextControl :: OnPreviewKeyDown : OnPreviewKeyDown event failed. DataItem or Device is Null"), LogType.DATAPROCESSING);
                return;
            }

            if ((this.DataItem.Definition.DataType != "String" || this.DataItem.Definition.DataType != "Packed") &&
                (Key.Space == e.Key || Key.Back == e.Key || Key.Delete == e.Key))
            {
                // Space, Backspace and Delete mark the item hot and clear its user-changed value
                // before the key changes the text. OnTextChanged then stores the new text.
                this.OnDataChanged();
                this.DataItem.SetUserChangedValue(null);
            }
            else if (this.DataItem.Definition.DataType != "String" || this.DataItem.Definition.DataType != "Packed")
            {
                if (Key.Space == e.Key)
                {
                    e.Handled = true;
                }
            }

            if (this.DataItem.Definition != null && this.DataItem.Definition.Children.Count > 0)
            {
                foreach (IConfigurationElement configurationItem in this.DataItem.Definition.Children)
                {
                    ValidatorDefinition validatorDefinition = (ValidatorDefinition)configurationItem;

                    if (validatorDefinition == null)
                    {
                        Logger.Error(string.Format("SliderTextControl :: OnPreviewKeyDown : Failed to get Validator definition from validators for dataItem {0}. TextBox is Null", this.DataItem.Name), LogType.DATAPROCESSING);
                        continue;
                    }

                    // For a packedascii format, the Oem3 key is swallowed, and so are the Oem4,
                    // Oem5 and Oem6 keys while Shift alone is held. The method then returns at
                    // once.
                    if (
                        (Key.Oem3 == e.Key || (IsShiftKey && (Key.Oem4 == e.Key || Key.Oem6 == e.Key || Key.Oem5 == e.Key))) &&
                        (validatorDefinition is FormatValidatorDefinition && (validatorDefinition as FormatValidatorDefinition).Format == "packedascii")
                        )
                    {
                        e.Handled = true;
                        return;
                    }

                    // Stop the space key for data types other than string and packed
                    if (this.DataItem.Definition != null && this.DataItem.Definition.DataType != null
                        && (Key.Space == e.Key && this.DataItem.Definition.DataType != "String" && Key.Space == e.Key && this.DataItem.Definition.DataType != "Packed"))
                    {
                        e.Handled = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Applies the typed-input rules to a whole pasted string checked at the caret, and cancels
        /// a rejected paste with CancelCommand. Only string clipboard data is checked, and empty
        /// strings pass. Example: pasting "12a" into a UInt16 item fails the digits-only pattern
        /// and the paste is cancelled.
        /// </summary>
        void OnTextPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(System.String)))
            {
                string pastedText = e.DataObject.GetData(typeof(System.String)) as String;
                if (!string.IsNullOrEmpty(pastedText))
                {
                    TextBox textBox = sender as TextBox;

                    //Don't allow if the control is read only
                    if (!textBox.IsReadOnly)
                    {
                        //Validate and update the dataitem
                        var validateControlInput = this.ValidateControlInput(pastedText, textBox.CaretIndex);

                        // the input is allowed when the selected text contains -
                        e.Handled = textBox.SelectedText.Contains("-") ? false : validateControlInput;                        

                        if (e.Handled)
                        {
                            e.CancelCommand();
                            return;
                        }
                    }

                    // Reached for accepted pastes and also when the box is read-only, so the item
                    // is marked hot in both cases.
                    this.OnDataChanged();
                }

            }
        }

        #region Selector Logic
        /// <summary>
        /// Applies the layout style for the control.
        /// </summary>
        protected override void ApplyControlState()
        {
            // ControlType is set by SetDefinitionType, which Initialize calls before this. A style
            // with no case leaves the layout from the XAML unchanged.
            switch (this.ControlType)
            {
                default:
                    break;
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
        /// Sets the label and the status image in the Wave control aligned with the wave style.
        /// </summary>
        private void SetWaveStyle()
        {
            // Wave layout puts the label across three columns of the top row, the status image and
            // text box in row 2, and the unit in column 2 of row 3.
            this.Label.Margin = new Thickness(4, 0, 0, 0);
            Grid.SetColumn(this.Label, 1);
            Grid.SetRow(this.Label, 0);
            Grid.SetColumnSpan(this.Label, 3);
            Grid.SetColumn(this.StatusImage, 0);
            Grid.SetRow(this.StatusImage, 2);
            Grid.SetColumn(this.txtblk_Text, 1);
            Grid.SetRow(this.txtblk_Text, 2);
            Grid.SetColumn(this.UnitLabel, 2);
            Grid.SetRow(this.UnitLabel, 3);
            // Non-positive definition limits leave the text box MaxLength and the label width as
            // they were. Initialize has already set the label width before this runs.
            this.txtblk_Text.MaxLength = this.Definition.MaxLength > 0 ? this.Definition.MaxLength : this.txtblk_Text.MaxLength;
            this.Label.Width = this.Definition.MaxWidth > 0 ? this.Definition.MaxWidth : this.Label.Width;
        }

        /// <summary>
        /// Sets the label and the status image in the Line control aligned with the line style.
        /// </summary>
        private void SetLineStyle()
        {
            // This fixed width overrides the label width chosen in Initialize, because
            // ApplyControlState runs afterwards. Label, status image, text box and unit all sit
            // side by side in row 0.
            this.Label.Width = 230;
            Grid.SetColumn(this.Label, 0);
            Grid.SetRow(this.Label, 0);
            Grid.SetColumn(this.StatusImage, 1);
            Grid.SetRow(this.StatusImage, 0);
            Grid.SetColumn(this.txtblk_Text, 2);
            Grid.SetRow(this.txtblk_Text, 0);
            Grid.SetColumn(this.UnitLabel, 3);
            Grid.SetRow(this.UnitLabel, 0);
        }

        /// <summary>
        /// Sets the label and status image in Text & Unit style alignment.
        /// </summary>
        private void SetTextUnitStyle()
        {            
            // With the label and status image collapsed, only the text box in column 0 and the
            // unit in column 2 are shown.
            this.Label.Visibility = System.Windows.Visibility.Collapsed;
            this.StatusImage.Visibility = System.Windows.Visibility.Collapsed;            
            Grid.SetColumn(this.txtblk_Text, 0);
            Grid.SetRow(this.txtblk_Text, 0);          
            Grid.SetColumn(this.UnitLabel, 2);
            Grid.SetRow(this.UnitLabel, 0);
        }

        /// <summary>
        /// Sets the label and status image in Plain style alignment.
        /// </summary>
        private void SetPlainStyle()
        {
            // Only the label is hidden. The status image stays in column 0 with a 10-unit left
            // margin, followed by the text box and the unit.
            this.Label.Visibility = System.Windows.Visibility.Collapsed;
            this.StatusImage.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(this.txtblk_Text, 1);
            Grid.SetRow(this.txtblk_Text, 0);
            Grid.SetColumn(this.StatusImage, 0);
            Grid.SetRow(this.StatusImage, 0);
            Grid.SetColumn(this.UnitLabel, 2);
            Grid.SetRow(this.UnitLabel, 0);
        }
        #endregion


        /// <summary>
        /// Order matters here. The base call supplies Device, Definition and DataItem before
        /// anything reads them, SetDefinitionType picks the style before ApplyControlState uses it,
        /// and DataContext is set last so the XAML bindings see the finished state. A missing
        /// Device, package, Definition or DataItem logs an error and leaves the control without
        /// subscriptions.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            if (this.Device == null || this.Device.Package == null || this.Definition == null)
            {
                Logger.Error(string.Format("SliderTextControl :: Initialize : Failed to initialize. Device or Definition is Null"), LogType.DATAPROCESSING);
                return;
            }

            if (this.DataItem == null)
            {
                Logger.Error(string.Format("SliderTextControl :: Initialize : Failed to initialize dataitem. DataItem is Null"), LogType.DATAPROCESSING);
                return;
            }

            this.DataItem.Status = IOStatus.NONE;                               // When initializing to set a value to display, prevents false error indications
            // Dispose removes this subscription. ProcessPropertyChanged reacts to UserValue
            // changes.
            this.DataItem.PropertyChanged += this.OnTextDataItemPropertyChanged;

            this.Enabled = Definition.Enabled;
            this.txtblk_Text.IsEnabled = Definition.Enabled;

            this._ToolTip = new ToolTip();
            _ToolTip.Visibility = System.Windows.Visibility.Collapsed;

            // The tooltip comes from the control definition's description, or else from the data
            // item definition's description, both resolved through the controller's resource
            // provider. If the control description is empty, the text box gets the empty tooltip.
            // If it is set but no provider is available, the status image gets the empty tooltip
            // when the error description is empty.
            if (this.Controller != null && this.Controller.ResourceProvider != null && !string.IsNullOrEmpty(Definition.Description))
            {
                this.txtblk_Text.ToolTip = this.Controller.ResourceProvider.GetString(Definition.Description);
            }
            else if (this.Controller != null && this.Controller.ResourceProvider != null && !string.IsNullOrEmpty(this.DataItem.Definition.Description))
            {
                this.txtblk_Text.ToolTip = this.Controller.ResourceProvider.GetString(this.DataItem.Definition.Description);
            }
            else if (string.IsNullOrEmpty(Definition.Description))
            {
                this.txtblk_Text.ToolTip = this._ToolTip;
            }
            else if (string.IsNullOrEmpty(Definition.ErrorDescription))
            {
                this.StatusImage.ToolTip = this._ToolTip;
            }

            this.SetTextAlignment();
            this.SetHorizontalAlignment();

            if (!Definition.ShowUnit)
            {
                this.UnitLabel.Visibility = System.Windows.Visibility.Collapsed;
            }

            this.SetDefinitionType();

            this.SetBackGround();

            // A width of -1 means unset. The text box then gets 135 when the item has a unit to
            // show beside it, and 200 otherwise.
            if (Definition.Width != -1)
            {
                this.txtblk_Text.Width = Definition.Width;
            }
            else
            {
                this.txtblk_Text.Width = !string.IsNullOrEmpty(DataItem.Definition.Unit) ? 135 : 200;
            }

            // A LabelWidth of -1 defaults to 150, and the default is written back into the
            // definition as well as onto the label.
            if (Definition.LabelWidth != -1)
            {
                this.Label.Width = Definition.LabelWidth;
            }
            else { this.Label.Width = Definition.LabelWidth = 150; }

            // Language changes re-run ApplyLabels. Dispose removes this handler from the device's
            // provider.
            if (this.Device.ResourceProvider != null)
            {
                this.Device.ResourceProvider.LanguageChanged += OnLanguageChanged;
            }

            SetMargin(Definition);

            // Controls draw everything outside of the device initialization to improve performance
            this.ApplyControlState();
            // The value, the unit and the label that the bindings of the xaml show.
            this.SetUnitDataItem(this.DataItem.Definition.Unit);
            this.ApplyLabels();
            this.DataContext = this;

            this.txtblk_Text.IsTabStop = true;
        }

        private void OnLanguageChanged(string culture)
        {
            // The culture argument is ignored, and the labels are simply applied again.
            this.ApplyLabels();
        }

        /// <summary>
        /// Handles the property changed event of the data item.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTextDataItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Item property changes may be raised on other threads. They are handled on the UI
            // thread, and the synchronous Invoke makes the raising thread wait until handling has
            // finished.
            if (this.Dispatcher.CheckAccess())
            {
                this.ProcessPropertyChanged(sender, e);
            }
            else
            {
                this.Dispatcher.Invoke(new PropertyChangedEventHandler(this.ProcessPropertyChanged), new object[] { sender, e });
            }
        }

        private void ProcessPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a UserValue change to an empty string on a String or Packed item is acted on.
            // The status then becomes READ, since an empty string is a valid value for these
            // types.
            DataItem dataItem = sender as DataItem;

            if (dataItem == null)
            {
                return;
            }

            if (e.PropertyName == "UserValue" && dataItem.UserValue != null)
            {
                // Only string data items are handled here
                if ((dataItem.Definition.DataType == "String" || dataItem.Definition.DataType == "Packed"))
                {
                    // For handling string data type.
                    if (dataItem.UserValue.ToString() == string.Empty)
                    {
                        this.DataItem.Status = IOStatus.READ;
                    }
                }
            }

        }

        /// <summary>
        /// Sets the alignment for the Text box.
        /// </summary>
        private void SetTextAlignment()
        {
            // An unset alignment depends on the data type: String and Packed text is left-aligned
            // and numbers are right-aligned. The comparison with "Left" is exact, so any other
            // value, including "left", gives Right.
            if (string.IsNullOrEmpty(Definition.TextAlignment))
            {
                this.txtblk_Text.TextAlignment = this.DataItem.Definition.DataType == "String" || this.DataItem.Definition.DataType == "Packed" ? TextAlignment.Left : TextAlignment.Right;
            }
            else if (Definition.TextAlignment == "Left")
            {
                this.txtblk_Text.TextAlignment = TextAlignment.Left;
            }
            else
            {
                this.txtblk_Text.TextAlignment = TextAlignment.Right;
            }
        }

        /// <summary>
        /// Sets the alignment for the Text box.
        /// </summary>
        private void SetHorizontalAlignment()
        {
            // Unlike SetTextAlignment, these values are lower case. "Left" or any unknown value
            // falls to the default, Left.
            switch (Definition.HorizontalAlignment)
            {
                case "left":
                    this.txtblk_Text.HorizontalAlignment = HorizontalAlignment.Left;
                    break;
                case "right":
                    this.txtblk_Text.HorizontalAlignment = HorizontalAlignment.Right;
                    break;
                default:
                    this.txtblk_Text.HorizontalAlignment = HorizontalAlignment.Left;
                    break;
            }
        }

        /// <summary>
        /// Sets the Definition Type.
        /// </summary>
        private void SetDefinitionType()
        {
            // The first matching type wins, so a definition type that derives from another in this
            // list has to be tested before its base. A definition of none of these types gets
            // TextUnit.
            if (this.Definition is WaveTextDefinition)
            {
                this.ControlType = ControlStyle.Wave;
            }

            else if (this.Definition is LineTextDefinition)
            {
                this.ControlType = ControlStyle.Line;
            }

            else if (this.Definition is TextDefinition)
            {
                this.ControlType = ControlStyle.Plain;
            }

            else
            {
                this.ControlType = ControlStyle.TextUnit;
            }
        }

        /// <summary>
        /// Changes the Back color of the Textbox
        /// </summary>
        private void SetBackGround()
        {
            // The background string goes through BrushConverter, so it can be any brush text that
            // converter accepts, such as a named color or a hex value.
            if (this.Definition != null && !string.IsNullOrEmpty(this.Definition.Background))
            {
                var colorConverter = new BrushConverter();
                Brush color = (Brush)colorConverter.ConvertFrom(this.Definition.Background);
                this.txtblk_Text.Background = color;
            }
        }

        public void SetTextBoxColor(bool isEnable)
        {
            // Always dispatches synchronously, so it can be called from any thread. Disabling also
            // empties the text box, which raises TextChanged.
            this.Dispatcher.Invoke(new Action(() =>
            {
                Brush brushColor = Brushes.LightGray;

                if (!isEnable)
                {
                    this.txtblk_Text.Text = string.Empty;
                    var colorConverter = new BrushConverter();
                    brushColor = Brushes.DarkSlateGray;
                }

                this.txtblk_Text.Background = brushColor;
            }));
        }

        /// <summary>
        /// Marking the item hot switches OnTextChanged and OnLostFocus from refreshing the status
        /// to handling a user edit. A null item is ignored.
        /// </summary>
        private void OnDataChanged()
        {            
            if (this.DataItem != null)
            {
                this.DataItem.IsHot = true;                
            }
        }

        private delegate void SetStatusVisibilityDelegate(System.Windows.Visibility visibility);

        /// <summary>
        /// Sets the status visibility.
        /// </summary>
        /// <param name="visibility"></param>
        public void SetStatusVisibility(Visibility visibility)
        {
            // On a worker thread the method re-enters itself through the dispatcher, so the
            // assignment always happens on the UI thread.
            if (this.Dispatcher.CheckAccess())
            {
                this.StatusImage.Visibility = visibility;
            }
            else
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.SetStatusVisibility(visibility);
                }));
            }
        }

        /// <summary>
        /// Validate the typed input to the control.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="caretIndex"></param>
        private bool ValidateControlInput(string text, int caretIndex)
        {
            // Returns true to reject the input and false to accept it, matching how callers assign
            // the result to Handled. A missing item or device, or a definition without a data
            // type, accepts the input.
            bool result = false;

            if (this.DataItem == null || this.Device == null)
            {
                Logger.Error(string.Format("SliderTextControl :: ValidateControlInput : Failed to validate control input. DataItem or Device is Null"), LogType.DATAPROCESSING);
                return result;
            }

            if (this.DataItem.Definition != null && this.DataItem.Definition.DataType != null)
            {
                // Types without a case, such as Bool or UInt8, fall to the unsigned integer rule,
                // so only digits get through for them.
                switch (this.DataItem.Definition.DataType)
                {
                    case "Byte":
                    case "UInt16":
                    case "UInt24":
                    case "UInt32":
                    case "UInt64":
                        result = this.ValidateIntegerType(text);
                        break;
                    case "HexDecimal":
                        result = this.ValidateHexDecimalType(text);
                        break;
                    case "Double":
                    case "Float":
                        result = this.ValidateFloatType(text);
                        break;
                    case "String":
                    case "Packed":
                        result = this.ValidateStringType(text);
                        break;
                    case "Int8":
                    case "Int16":
                    case "Int24":
                    case "Int32":
                    case "Int64":
                        result = this.ValidateSignedIntergerType(text, caretIndex);
                        break;
                    default:
                        result = this.ValidateIntegerType(text);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Validate Input for String Datatype        
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private bool ValidateStringType(string text)
        {
            // Starts from rejection. A purely alphanumeric string is accepted, and other
            // characters are rejected unless a format validator child uses ascii or packedascii,
            // whose pattern also admits whitespace, underscore, dot and any non-word character.
            // Example: typing "#" is rejected for a plain string item but accepted with an ascii
            // format.
            bool result = true;
            Regex sExclude = new Regex("^[A-Za-z0-9]+$");

            if (sExclude.IsMatch(text))
            {
                result = false;
            }

            if (this.DataItem.Definition != null && this.DataItem.Definition.Children.Count > 0)
            {
                foreach (IConfigurationElement configurationItem in this.DataItem.Definition.Children)
                {
                    ValidatorDefinition validatorDefinition = (ValidatorDefinition)configurationItem;

                    if (validatorDefinition == null)
                    {
                        Logger.Error(string.Format("SliderTextControl :: ValidateStringType : Failed to get Validator definition from validators for text {0}. TextBox is Null", text), LogType.DATAPROCESSING);
                        continue;
                    }

                    if (validatorDefinition is FormatValidatorDefinition )
                    {
                        if ((validatorDefinition as FormatValidatorDefinition).Format == "packedascii" || (validatorDefinition as FormatValidatorDefinition).Format == "ascii")
                        {
                            Regex AllowedCharformatterKeys = new Regex("^[a-zA-Z0-9_\\s\\.\\W+]*$");

                            if (AllowedCharformatterKeys.IsMatch(text))
                            {
                                    result = false;                             
                            }                            
                        }                        
                    }                      
                }
            }

            return result;
        }

        /// <summary>
        /// Validate Input for Float Datatype        
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private bool ValidateFloatType(string text)
        {
            bool result = true;

            // The decimal separator comes from the current culture, so one culture accepts ","
            // where another accepts ".". The separator is escaped with a backslash inside the
            // patterns.
            string decimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

            // The patterns test the typed text appended to the end of the box text, not inserted
            // at the caret. Typed text that matches on its own is accepted as well. Examples: box
            // "12" and typed "-" gives "-12" and is accepted, while box "12" and typed "a" matches
            // neither "12a" nor "a" and is rejected.
            if (text.StartsWith("-") || this.txtblk_Text.Text.StartsWith("-"))
            {
                Regex Negative = new Regex("^-[0-9]*(?:\\" + decimalSeparator + "[0-9]*)?$");
                result = (text.StartsWith("-") && Negative.IsMatch(text + this.txtblk_Text.Text)) ? false : result;

                result = Negative.IsMatch(this.txtblk_Text.Text + text) ? false : result;
            }
            else
            {
                Regex Positive = new Regex("^[0-9]*(?:\\" + decimalSeparator + "[0-9]*)?$");
                result = (Positive.IsMatch(this.txtblk_Text.Text + text) || Positive.IsMatch(text)) ? false : result;
            }

            return result;
        }

        /// <summary>
        /// Validate Input for Byte, UInt8, UInt16, UInt24, Uint32, UInt64 Datatype
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private bool ValidateIntegerType(string text)
        {
            // Accepts digits only, and an empty string also matches. Example: "7" is accepted,
            // while "-" or "7a" is rejected.
            bool result = true;
            Regex sAllowOnly = new Regex("^[0-9]*$");

            result = sAllowOnly.IsMatch(text) ? false : result;
            return result;
        }

        /// <summary>
        /// Validate Hexadecimal Represenation for the Datatype 'HexDecimal'        
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private bool ValidateHexDecimalType(string text)
        {
            // Accepts one or more hex digits in either case. An empty string is rejected because
            // of the + quantifier.
            bool result = true;
            Regex sAllowOnly = new Regex("^[A-Fa-f0-9]+$");

            result = sAllowOnly.IsMatch(text) ? false : result;

            return result;
        }

        /// <summary>
        /// Validate Input for Int8, Int16, Int24, Int32, Int64 datatype.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private bool ValidateSignedIntergerType(string text, int caretIndex)
        {
            // With an empty box the text may be digits with an optional leading minus. Otherwise
            // the text is inserted at the caret and the result must parse as int, and a zero
            // result is rejected when a minus sign is involved. Examples: box "12", caret 0, typed
            // "-" gives "-12" and is accepted. Box "0", caret 0, typed "-" gives "-0", which
            // parses to 0 and is rejected. Box "5", caret 1, typed "-" gives "5-", which fails to
            // parse and is rejected.
            if (string.IsNullOrEmpty(this.txtblk_Text.Text))
            {
                bool result = true;
                Regex sAllowOnly = new Regex("^-?[0-9]*$");
                result = sAllowOnly.IsMatch(text) ? false : result;
                return result;
            }
            else
            {
                int leftValue;
                // The parse uses int, so a result outside the Int32 range fails and is rejected,
                // for Int64 items too.
                if (int.TryParse(this.txtblk_Text.Text.Insert(caretIndex, text), out leftValue))
                {
                    if (leftValue == 0)
                    {
                        if (this.txtblk_Text.Text.Contains("-") || text.Equals("-"))
                        {
                            return true;
                        }
                    }

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Converts the Value to meet the type defined and returns false if the conversion is not successful
        /// </summary>
        /// <param name="dataType"></param>
        /// <param name="sourceData"></param>
        /// <param name="value"></param>
        private bool ConvertValueToNativeType(string dataType, object sourceData, out object value)
        {
            // Returns whether the text parses as the named data type and outputs the parsed value.
            // On failure, value keeps the source data. Types without a case, such as HexDecimal,
            // and Date succeed with the source unchanged. Numbers and times are parsed with the
            // current culture.
            bool result = true;
            value = sourceData;

            switch (dataType)
            {
                case "Bool":
                    // Bool accepts "0" and "1" directly, and otherwise whatever bool.TryParse
                    // accepts, such as "true" or "False".
                    if (sourceData.ToString() == "0" || sourceData.ToString() == "1")
                    {
                        value = sourceData.ToString() == "0" ? false : true;
                        break;
                    }
                    bool retValueBoolean = false;
                    result = bool.TryParse(sourceData.ToString(), out retValueBoolean);
                    if (!result)
                    {
                        break;
                    }
                    value = retValueBoolean;
                    break;
                case "String":
                case "Packed":
                    value = sourceData.ToString();
                    break;
                case "Byte":
                    byte retValueUInt8;
                    result = byte.TryParse(sourceData.ToString(), out retValueUInt8);
                    if (!result)
                    {
                        break;
                    }
                    value = retValueUInt8;
                    break;
                case "Double":
                    double retValueDouble;
                    // The Double, Float, Int16, Int24/Int32, Int64 and UInt16 cases log an info
                    // line on failure. The other cases fail without logging.
                    result = double.TryParse(sourceData.ToString(), out retValueDouble);
                    if (!result)
                    {
                        _Log.Info(string.Format("SliderTextControl :: ConvertValueToNativeType : Value is not converted to double formate."), LogType.DATAPROCESSING);
                    }
                    else
                    {
                        value = retValueDouble;
                    }
                    break;
                case "Float":
                    float retValueFloat;

                    result = float.TryParse(sourceData.ToString(), out retValueFloat);
                    if (!result)
                    {
                        _Log.Info(string.Format("SliderTextControl :: ConvertValueToNativeType : Value is not converted to float formate."), LogType.DATAPROCESSING);
                    }
                    else
                    {
                        value = retValueFloat;
                    }
                    break;
                case "Int16":
                    short retValueInt16;

                    result = short.TryParse(sourceData.ToString(), out retValueInt16);
                    if (!result)
                    {
                        _Log.Info(string.Format("SliderTextControl :: ConvertValueToNativeType : Value is not converted to Integer formate."), LogType.DATAPROCESSING);
                    }
                    else
                    {
                        value = retValueInt16;
                    }
                    break;

                // Int24 shares int parsing with Int32, so an Int24 item accepts any Int32 value
                // here. UInt24 shares uint parsing with UInt32 in the same way.
                case "Int24":
                case "Int32":
                    int retValueInt32;

                    result = int.TryParse(sourceData.ToString(), out retValueInt32);
                    if (!result)
                    {
                        _Log.Info(string.Format("SliderTextControl :: ConvertValueToNativeType : Value is not converted to Integer formate."), LogType.DATAPROCESSING);
                    }
                    else
                    {
                        value = retValueInt32;
                    }
                    break;
                case "Int64":
                    long retValueInt64;

                    result = long.TryParse(sourceData.ToString(), out retValueInt64);
                    if (!result)
                    {
                        _Log.Info(string.Format("SliderTextControl :: ConvertValueToNativeType : Value is not converted to Integer formate."), LogType.DATAPROCESSING);
                    }
                    else
                    {
                        value = retValueInt64;
                    }
                    break;
                case "UInt16":
                    ushort retValueUInt16;

                    result = ushort.TryParse(sourceData.ToString(), out retValueUInt16);
                    if (!result)
                    {
                        _Log.Info(string.Format("SliderTextControl :: ConvertValueToNativeType : Value is not converted to Integer formate."), LogType.DATAPROCESSING);
                    }
                    else
                    {
                        value = retValueUInt16;
                    }
                    break;
                case "UInt24":
                case "UInt32":
                    uint retValueUInt32;
                    result = uint.TryParse(sourceData.ToString(), out retValueUInt32);
                    if (!result)
                    {
                        break;
                    }

                    value = retValueUInt32;
                    break;
                case "UInt64":
                    ulong retValueUInt64;

                    result = ulong.TryParse(sourceData.ToString(), out retValueUInt64);
                    if (!result)
                    {
                        break;
                    }

                    value = retValueUInt64;
                    break;
                // UInt8 is parsed as UInt32 and limited to 0–255, as the "Byte" case is.
                case "UInt8":
                    UInt32 retValue;
                    result = UInt32.TryParse(sourceData.ToString(), out retValue) && retValue <= byte.MaxValue;
                    if (!result)
                    {
                        break;
                    }

                    value = retValue;
                    break;
                case "Int8":
                    SByte retValueSByte;
                    result = SByte.TryParse(sourceData.ToString(), out retValueSByte);
                    if (!result)
                    {
                        break;
                    }
                    value = retValueSByte;
                    break;
                case "Date":
                    value = sourceData;
                    break;
                case "Time":
                    DateTime retValueDate = DateTime.MinValue;
                    // Time text is parsed with the current culture and returned as the culture's
                    // long time string, dropping any date part.
                    result = DateTime.TryParse(sourceData.ToString(), out retValueDate);
                    if (result)
                    {
                        value = retValueDate.ToLongTimeString();
                    }
                    break;
            }

            return result;
        }

        /// <summary>
        /// Reverses the constructor and Initialize. Each text box handler is removed, the Text
        /// binding is cleared, named elements are unregistered and their references set to null,
        /// and the item and language subscriptions are dropped before the base class disposes.
        /// Removing with a new KeyEventHandler works because delegates compare equal by target and
        /// method.
        /// </summary>
        protected override void Dispose(bool disposable)
        {
            if (disposable)
            {
                this.txtblk_Text.LostFocus -= this.OnLostFocus;
                this.txtblk_Text.PreviewKeyDown -= this.OnPreviewKeyDown;
                this.txtblk_Text.KeyUp -= new KeyEventHandler(OnKeyUp);
                this.txtblk_Text.KeyDown -= new KeyEventHandler(OnKeyDown);
                this.txtblk_Text.PreviewTextInput -= this.OnPreviewTextInput;
                this.txtblk_Text.PreviewMouseDown -= this.OnPreviewMouseDown;
                this.txtblk_Text.TextChanged -= this.OnTextChanged;
                this.txtblk_Text.GotKeyboardFocus -= OnGotKeyboardFocus;
                BindingOperations.ClearBinding(this.txtblk_Text, TextBox.TextProperty);

                if (this.TextGrid != null)
                {
                    // The names are unregistered from the control's name scope only while TextGrid
                    // is still set.
                    UnregisterName("StatusImage");
                    this.StatusImage = null;
                    UnregisterName("txtblk_Text");
                    this.Text = null;
                    UnregisterName("TextGrid");
                    this.TextGrid = null;
                }

                if (this.DataItem != null)
                {
                    this.DataItem.PropertyChanged -= this.OnTextDataItemPropertyChanged;
                }

                if (this.Device != null && this.Device.ResourceProvider != null)
                {
                    this.Device.ResourceProvider.LanguageChanged -= OnLanguageChanged;
                }
            }

            base.Dispose(disposable);
        }
    }
}
