/*
 * Holds the small building blocks of the device widgets: a button, a text block, a stack panel, a
 * WinForms host, a dial gauge, a widget placeholder and an enumerated data item. Each control
 * reads its settings from its definition in Initialize and sets its Content there. The stack panel
 * builds its children through the control factory, and the placeholder launches widgets into tabs.
 * Visible text changes go through the dispatcher: synchronously in SetButtonControlDisable and
 * SetLabelText, and asynchronously on language changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using System.Windows.Shapes;
using uDPI.Common;
using uDPI.Configuration;
using uDPI.Data;
using uDPI.Device;
using uDPI.Log;
using uDPI.UI;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Button of a widget: a click executes the definition's action on the controller.
    /// </summary>
    public class ButtonControl : uDPI.Controls.Control
    {
        public Button btn;

        public override void Initialize()
        {
            base.Initialize();
            ButtonDefinition definition = Definition as ButtonDefinition;
            btn = new Button();
            // The label is resolved through the resource provider now and again on every language
            // change, when ApplyLabel is posted to the dispatcher.
            ApplyLabel();
            if (Controller != null && Controller.ResourceProvider != null) Controller.ResourceProvider.LanguageChanged += OnLanguageChanged;
            // Zero or negative sizes from the definition leave the button's default minimums.
            if (definition != null && definition.MinWidth > 0) btn.MinWidth = definition.MinWidth;
            if (definition != null && definition.MinHeight > 0) btn.MinHeight = definition.MinHeight;
            btn.Click += (s, e) =>
            {
                // The definition is captured at Initialize; a click with no action or no
                // controller does nothing.
                if (Controller != null && definition != null && !string.IsNullOrEmpty(definition.Action)) Controller.ExecuteEvent(definition.Action);
            };
            Content = btn;
        }

        private void ApplyLabel()
        {
            string label = Definition == null ? string.Empty : Definition.Label;
            // Without a resource provider the raw label is shown; a missing definition gives an
            // empty label.
            btn.Content = Controller != null && Controller.ResourceProvider != null ? Controller.ResourceProvider.GetString(label) : label;
        }

        private void OnLanguageChanged(string culture)
        {
            Dispatcher.BeginInvoke(new Action(ApplyLabel));
        }

        protected override void Dispose(bool disposing)
        {
            // Detaches the language handler so the provider stops calling into a disposed button.
            if (Controller != null && Controller.ResourceProvider != null) Controller.ResourceProvider.LanguageChanged -= OnLanguageChanged;
            base.Dispose(disposing);
        }

        public void SetButtonControlDisable(bool isEnabled)
        {
            // Invoke blocks the caller until the dispatcher has applied the state.
            Dispatcher.Invoke(new Action(() => btn.IsEnabled = isEnabled));
        }
    }

    /// <summary>
    /// Text of a method page.
    /// </summary>
    public class StaticTextBlock : uDPI.Controls.Control
    {
        private readonly TextBlock _Text = new TextBlock { TextWrapping = TextWrapping.Wrap };

        public override void Initialize()
        {
            base.Initialize();
            StaticTextBlockDefinition definition = Definition as StaticTextBlockDefinition;
            double width;
            // FieldWidth is text; a value that does not parse leaves the width automatic.
            if (definition != null && double.TryParse(definition.FieldWidth, out width)) _Text.Width = width;
            if (definition != null && definition.FontSize > 0) _Text.FontSize = definition.FontSize;
            // Only the exact string "Bold" changes the weight.
            if (definition != null && definition.FontWeight == "Bold") _Text.FontWeight = System.Windows.FontWeights.Bold;
            SetLabelText(Definition == null || Controller == null || Controller.ResourceProvider == null ? null : Controller.ResourceProvider.GetString(Definition.Label));
            Content = _Text;
        }

        public void SetLabelText(string text)
        {
            Dispatcher.Invoke(new Action(() => _Text.Text = text));
        }
    }

    /// <summary>
    /// Panel of the controls of its definition's children, stacked.
    /// </summary>
    public class StackLayout : uDPI.Controls.Control
    {
        public override void Initialize()
        {
            base.Initialize();
            StackLayoutDefinition definition = Definition as StackLayoutDefinition;
            // Only "Horizontal", in that case, stacks sideways. Anything else, or a definition of
            // another type, stacks vertically.
            StackPanel panel = new StackPanel { Orientation = definition != null && definition.Orientation == "Horizontal" ? Orientation.Horizontal : Orientation.Vertical };
            foreach (ControlDefinition child in Definition.Children.OfType<ControlDefinition>())
            {
                UIElement element = Device.ControlFactory.CreateControl(Controller, child) as UIElement;
                // Children the factory does not return as a UIElement are skipped.
                if (element != null) panel.Children.Add(element);
            }
            Content = panel;
        }
    }

    /// <summary>
    /// WinForms host whose hosted control is hidden with it (a hosted control is drawn above WPF content otherwise).
    /// </summary>
    public class WindowsFormsHostExtended : WindowsFormsHost
    {
        public WindowsFormsHostExtended()
        {
            IsVisibleChanged += (s, e) =>
            {
                if (Child != null) Child.Visible = IsVisible;
            };
        }
    }

    /// <summary>
    /// Round dial: a needle over the arc from MinValue to MaxValue and the current value as text.
    /// </summary>
    public class CircularGaugeControl : UserControl
    {
        public bool _CanApplyScale;
        private double _CurrentValue;
        /// <summary>
        /// The needle runs from the centre (100,100) straight up and turns about that centre; -135
        /// degrees is the start of the 270 degree sweep.
        /// </summary>
        private readonly RotateTransform _Needle = new RotateTransform(-135, 100, 100);
        private readonly TextBlock _Value = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, FontSize = 16 };
        private readonly TextBlock _Scale = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontSize = 10 };

        public CircularGaugeControl()
        {
            MaxValue = 100;
            Grid grid = new Grid { Width = 200, Height = 200 };
            grid.Children.Add(new Ellipse { Stroke = Brushes.Gray, StrokeThickness = 6 });
            grid.Children.Add(new Line { X1 = 100, Y1 = 100, X2 = 100, Y2 = 20, Stroke = Brushes.Red, StrokeThickness = 3, RenderTransform = _Needle });
            grid.Children.Add(_Scale);
            grid.Children.Add(_Value);
            Content = grid;
        }

        public double MinValue { get; set; }
        public double MaxValue { get; set; }
        public bool IsFixedLimit { get; set; }
        public bool IsWaitingForCallback { get; set; }

        public Color DialTextColor
        {
            get { return ((SolidColorBrush)_Value.Foreground).Color; }
            set { _Value.Foreground = _Scale.Foreground = new SolidColorBrush(value); }
        }

        public double CurrentValue
        {
            get { return _CurrentValue; }
            set
            {
                _CurrentValue = value;
                double span = MaxValue - MinValue;
                // The value becomes a 0 to 1 position clamped to the range. With 0 to 100, 25
                // gives a ratio of 0.25 and an angle of -67.5, and 150 pins the needle at +135.
                // NaN, or an empty or inverted range, puts it at -135.
                double ratio = double.IsNaN(value) || span <= 0 ? 0 : Math.Max(0, Math.Min(1, (value - MinValue) / span));
                _Needle.Angle = -135 + 270 * ratio;
                // NaN shows "-" while the needle goes to the start.
                _Value.Text = double.IsNaN(value) ? "-" : value.ToString("0.0");
            }
        }

        /// <summary>
        /// Shows the range once _CanApplyScale is set, then clears the flag.
        /// </summary>
        public void SetGuageScale()
        {
            // Changing MinValue or MaxValue moves nothing by itself. This call redraws the scale
            // text and re-applies the stored value to the new range; 0 and 7.5 show "0 ~ 7.5".
            if (!_CanApplyScale) return;
            _Scale.Text = MinValue.ToString("0.##") + " ~ " + MaxValue.ToString("0.##");
            CurrentValue = _CurrentValue;
            _CanApplyScale = false;
        }
    }

    /// <summary>
    /// Place of the header widgets: launches each named widget in a tab.
    /// </summary>
    public class WidgetPlaceHolderControl : UserControl, IWidgetLauncher
    {
        private readonly TabControlWidget _Widgets = new TabControlWidget();

        public WidgetPlaceHolderControl()
        {
            Content = _Widgets;
        }

        public IClientDevice Device { get; set; }

        public void Launch(string widgetName, string mode)
        {
            _Widgets.Device = Device;
            // Only "Online", exactly, selects online mode; any other text opens the widget
            // offline.
            _Widgets.Mode = mode == "Online" ? OperationMode.Online : OperationMode.Offline;
            _Widgets.BuildWidget(widgetName);
        }

        public void Remove(string widgetName) { _Widgets.Remove(widgetName); }
        public void RemoveAll() { _Widgets.RemoveAll(); }
        public void Dispose() { _Widgets.Dispose(); }
    }

    /// <summary>
    /// Data item of an enumerated variable: its current value is one of the enumeration's items.
    /// </summary>
    public class EnumDataItem : DataItem
    {
        private readonly EnumerationDefinition _Enumeration;

        public EnumDataItem(VariableDefinition definition, EnumerationDefinition enumeration) : base(definition)
        {
            _Enumeration = enumeration;
            EnumDataValue current = null;
            // current starts null and follows the value through this handler. After the first
            // change OldValue is still null; after the second it holds the value set by the first.
            PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Value" || e.PropertyName == "UserValue")
                {
                    OldValue = current;
                    current = CurrentEnumDataValue;
                }
            };
        }

        /// <summary>The value before the last change; null until the value has changed once.</summary>
        public EnumDataValue OldValue { get; private set; }

        public EnumDataValue CurrentEnumDataValue
        {
            get
            {
                // Items match when their Value string equals Value.ToString(). Each read builds a
                // new EnumDataValue, so two reads never return the same object.
                EnumItemDefinition item = Value == null || _Enumeration == null ? null : _Enumeration.Descendants<EnumItemDefinition>().FirstOrDefault(i => i.Value == Value.ToString());
                return item == null ? null : new EnumDataValue(item);
            }
        }
    }

    public class EnumDataValue
    {
        public EnumDataValue(EnumItemDefinition item) { EnumItemDefinition = item; }
        public EnumItemDefinition EnumItemDefinition { get; private set; }
    }
}
