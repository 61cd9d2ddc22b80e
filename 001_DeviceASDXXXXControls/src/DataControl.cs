/*
 * Binds a control to one data item and an optional unit item taken from the controller, and turns
 * their value changes into Text and UnitText updates on the control's dispatcher thread. After
 * each update it raises a property change notice so bindings refresh. Initialize picks the item
 * from the definition, SetUnitDataItem resolves the unit, and ApplyLabels fills the tooltip, text
 * and translated label. A value change runs from the item's PropertyChanged through
 * OnDataItemPropertyChanged to UpdateText, then to the OnDataItemRead hook that derived controls
 * override. The layout setters parse strings from the definition and leave the property as it was
 * when parsing fails.
 */
using System;
using System.ComponentModel;
using System.Windows;
using uDPI.Common;
using uDPI.Data;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Base of the controls that show one data item (and its unit item) of the widget's controller.
    /// </summary>
    public class DataControl : uDPI.Controls.Control
    {
        public DataItem DataItem { get; set; }

        public DataItem UnitDataItem { get; set; }

        public string UnitText { get; set; }

        public string Text { get; set; }

        public string LabelText { get; set; }

        public ControlStyle ControlType { get; set; }

        /// <summary>
        /// Binds the definition's DataItem (else the item of the control's name) before the control sets itself up.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            // Binds only when no item was set earlier, so a DataItem assigned before Initialize is
            // kept. The name falls back to the definition's Name when its DataItem is null.
            if (DataItem == null && Definition != null) SetDataItem(Definition.DataItem ?? Definition.Name);
        }

        public void SetDataItem(string name)
        {
            // Detaching from the old item first means a rebinding never leaves the handler on two
            // items, so only the new item drives Text.
            if (DataItem != null) DataItem.PropertyChanged -= OnDataItemPropertyChanged;
            // Without a controller, or when the lookup does not return a DataItem, DataItem
            // becomes null and no handler is attached.
            DataItem = Controller == null ? null : Controller.GetOrCreateBindableDataItem(name) as DataItem;
            if (DataItem != null)
            {
                DataItem.PropertyChanged += OnDataItemPropertyChanged;
            }
        }

        /// <summary>
        /// The unit is either the name of a unit item (its value is the unit text) or the unit text itself.
        /// </summary>
        public void SetUnitDataItem(string unit)
        {
            // An empty unit or a missing controller skips the lookup. When the lookup gives no
            // DataItem, the unit string itself becomes UnitText, so "bar" shows as "bar".
            UnitDataItem = string.IsNullOrEmpty(unit) || Controller == null ? null : Controller.GetOrCreateBindableDataItem(unit) as DataItem;
            UnitText = UnitDataItem != null ? GetUnitText(UnitDataItem) : unit;
            if (UnitDataItem != null)
            {
                UnitDataItem.PropertyChanged += OnUnitDataItemPropertyChanged;
            }
        }

        /// <summary>
        /// An enumerated unit item shows the label of its value ("57" gives "%"), a fixed unit its value or default.
        /// </summary>
        private static string GetUnitText(DataItem unit)
        {
            EnumDataItem enumerated = unit as EnumDataItem;
            if (enumerated != null)
            {
                // An enumerated value with no matching enumeration item shows an empty unit.
                return enumerated.CurrentEnumDataValue == null ? string.Empty : enumerated.CurrentEnumDataValue.EnumItemDefinition.Label;
            }
            // Falls back to the definition's default while the item has no value; Convert.ToString
            // turns a null default into an empty string.
            return Convert.ToString(unit.Value ?? unit.Definition.Default);
        }

        private void OnUnitDataItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value")
            {
                // The text is computed on the thread that raised the event, and only the
                // assignment is posted to the dispatcher.
                string text = GetUnitText((DataItem)sender);
                Dispatcher.BeginInvoke(new Action(() => SetUnitText(text)));
            }
        }

        protected virtual void OnDataItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value")
            {
                return;
            }
            // Events raised off the UI thread re-post the same call to the dispatcher, so
            // UpdateText and OnDataItemRead always run on the control's thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnDataItemPropertyChanged(sender, e)));
                return;
            }
            UpdateText();
            // Derived controls see Text already updated when this hook runs.
            OnDataItemRead();
        }

        protected virtual void OnDataItemRead()
        {
        }

        protected virtual void LowerLimitDataItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        protected virtual void UpperLimitDataItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        protected virtual void ApplyControlState()
        {
            IsEnabled = Enabled;
        }

        public void SetUnitText(string unitText)
        {
            UnitText = unitText;
            OnPropertyChanged("UnitText");
        }

        public void UpdateText()
        {
            // A null item or a null value shows as empty text.
            Text = DataItem == null || DataItem.Value == null ? string.Empty : DataItem.Value.ToString();
            OnPropertyChanged("Text");
        }

        /// <summary>
        /// Margin given as "left,top,right,bottom".
        /// </summary>
        public void SetMargin(ControlDefinition definition)
        {
            // Needs exactly four comma-separated numbers that all parse. "5,2,5,2" sets the
            // margin, while "5,2" or "5,x,5,2" leaves it as it was.
            string[] parts = definition == null || definition.Margin == null ? new string[0] : definition.Margin.Split(',');
            double left, top, right, bottom;
            if (parts.Length == 4 && double.TryParse(parts[0], out left) && double.TryParse(parts[1], out top) && double.TryParse(parts[2], out right) && double.TryParse(parts[3], out bottom))
            {
                Margin = new Thickness(left, top, right, bottom);
            }
        }

        public void SetHorizontalAlignment(string alignment)
        {
            HorizontalAlignment value;
            // Parsing ignores case, so "center" sets Center; an unknown word leaves the alignment
            // unchanged. SetVerticalAlignment below works the same way.
            if (Enum.TryParse(alignment, true, out value))
            {
                HorizontalAlignment = value;
            }
        }

        public void SetVerticalAlignment(string alignment)
        {
            VerticalAlignment value;
            if (Enum.TryParse(alignment, true, out value))
            {
                VerticalAlignment = value;
            }
        }

        public void SetToolTip()
        {
            // The description is a resource key. Nothing is set when it or the resource provider
            // is missing, so any existing tooltip stays.
            if (Definition != null && !string.IsNullOrEmpty(Definition.Description) && Controller != null && Controller.ResourceProvider != null)
            {
                ToolTip = Controller.ResourceProvider.GetString(Definition.Description);
            }
        }

        protected void ApplyLabels()
        {
            SetToolTip();
            UpdateText();
            // The definition's label, else its item's (as StatusIcon takes it).
            string label = Definition == null ? null : string.IsNullOrEmpty(Definition.Label) && DataItem != null ? DataItem.Definition.Label : Definition.Label;
            // The chosen label is a resource key. LabelText stays null without a provider, and the
            // notice is raised either way.
            LabelText = label == null || Controller == null || Controller.ResourceProvider == null ? null : Controller.ResourceProvider.GetString(label);
            OnPropertyChanged("LabelText");
        }
    }
}
