/*
 * Provides shared static styling state for the step-response chart, plus a factory that replaces a
 * command ButtonControl with a styled WPF header button. CreateHeaderButton builds the button and
 * applies the template from CreateHeaderButtonTemplate. The new button forwards clicks to the
 * control's controller and mirrors the control's enabled state. FindVisualAncestor walks up the
 * parent chains to find an enclosing element of a requested type. All dictionaries, brushes,
 * palettes and legend entries here are static, so every chart instance in the process shares them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using uDPI;
using uDPI.Configuration;
using Microsoft.Win32;

namespace DeviceASDXXXX.Controls
{
    public partial class StepResponseChart : uDPI.Controls.Control
    {
        /// <summary>
        /// Static, so heights stored under a key by one chart are visible to every other chart
        /// instance.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, int> _UserHeights = new System.Collections.Generic.Dictionary<string, int>();

        /// <summary>
        /// Keys use ordinal case-insensitive comparison, so "Tag" and "TAG" address the same entry.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, string> _SessionBaselines =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Colors and dash style are kept as ints, matching the packed integer form used by
        /// RunColors, rather than as brushes.
        /// </summary>
        private class ExtraCompared
        {
            public StepTestResult Result;
            public string Name;
            public string Time;
            public int RisingColor;
            public int FallingColor;
            public int DashStyle;
        }

        static readonly Brush ReportCharcoal = new SolidColorBrush(Color.FromRgb(47, 59, 76));
        static readonly Brush ReportCurrentBlue = new SolidColorBrush(Color.FromRgb(31, 95, 191));
        static readonly Brush ReportPreviousGray = new SolidColorBrush(Color.FromRgb(122, 140, 168));
        static readonly Brush Compared2Brush = new SolidColorBrush(Color.FromRgb(58, 154, 106));
        static readonly Brush Compared3Brush = new SolidColorBrush(Color.FromRgb(139, 90, 43));
        static readonly Brush DiagnosisWarningBrush = new SolidColorBrush(Color.FromRgb(194, 90, 0));
        static readonly Brush ReportRowFill = new SolidColorBrush(Color.FromRgb(248, 250, 252));
        static readonly Brush ReportLineBrush = new SolidColorBrush(Color.FromRgb(210, 214, 220));
        static readonly Brush ReportTextBrush = new SolidColorBrush(Color.FromRgb(47, 59, 76));
        /// <summary>
        /// The eight names are kept in this fixed order.
        /// </summary>
        static readonly string[] ReportItems =
        {
            "Tag",
            "LongTag",
            "Descriptor",
            "Device_Id",
            "universal_revision",
            "transmitter_revision",
            "software_revision",
            "hardware_revision"
        };

        private class LegendKey
        {
            public string Text;
            public int Color;
            public int Width;
            public bool IsCompared;
            public bool IsReference;
        }

        /// <summary>
        /// Shared by all instances and never replaced, only mutated, because the field is static
        /// readonly.
        /// </summary>
        static readonly List<LegendKey> _LegendKeys = new List<LegendKey>();

        static readonly Brush TabBorderBrush = new SolidColorBrush(Color.FromRgb(169, 179, 193));
        static readonly Brush TabInactiveFill = new SolidColorBrush(Color.FromRgb(236, 239, 243));
        static readonly Brush AnalyzedRowFill = new SolidColorBrush(Color.FromRgb(246, 248, 250));

        /// <summary>
        /// Starts at 1. StandaloneFeatures.MaxRepeatCount (99) is the separate upper constant.
        /// </summary>
        static int _RepeatCountSetting = 1;

        /// <summary>
        /// Twelve colors packed as 0xRRGGBB. For example, 0x1F5FBF splits into 0x1F=31, 0x5F=95 and
        /// 0xBF=191, the same color as ReportCurrentBlue.
        /// </summary>
        static readonly int[] RunColors = new int[] {
            0x1F5FBF, 0xE07020, 0x2E9E44, 0xC62828,
            0x7B4FB0, 0x8B5A2B, 0xD63384, 0x5F6B7A,
            0xB8A000, 0x00A0B0, 0x3A3AC0, 0x9A3A00
        };

        /// <summary>
        /// An alpha of 204 out of 255 makes the idle button about 80% opaque. The hover brush is
        /// fully opaque.
        /// </summary>
        static readonly Brush HeaderButtonBrush = new SolidColorBrush(Color.FromArgb(204, 17, 158, 218));
        static readonly Brush HeaderButtonHotBrush = new SolidColorBrush(Color.FromRgb(14, 134, 186));
        static readonly Brush HeaderButtonBorderBrush = new SolidColorBrush(Color.FromRgb(203, 209, 214));

        /// <summary>
        /// Requires control.Definition to be a ButtonDefinition, otherwise the cast throws. The
        /// returned button is not yet parented, so the caller must place it in the visual tree.
        /// </summary>
        System.Windows.Controls.Button CreateHeaderButton(ButtonControl control)
        {
            var definition = (ButtonDefinition)control.Definition;
            bool stop = IsStopButton(control);
            // When the definition's label resolves to nothing, the text falls back to "Stop" or
            // "Start", depending on IsStopButton.
            string text = stop
                ? GetString(control.Definition.Label, "Stop")
                : GetString(control.Definition.Label, "Start");

            var button = new System.Windows.Controls.Button
            {
                Content = text,
                MinWidth = 120,
                Height = 35,
                Margin = new Thickness(4, 0, 0, 0),
                Padding = new Thickness(10, 1, 10, 1),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = Brushes.White,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = GetString(definition.Description, text),
                Template = CreateHeaderButtonTemplate()
            };

            // A click does nothing unless the control has a controller and the definition names a
            // non-empty action.
            button.Click += (s, e) =>
            {
                if (control.Controller != null && !String.IsNullOrEmpty(definition.Action))
                {
                    control.Controller.ExecuteEvent(definition.Action);
                }
            };

            Action sync = () =>
            {
                // Enabled only when both the ButtonControl and its inner btn are enabled. If btn
                // is null, only the control's own state counts.
                button.IsEnabled = control.IsEnabled && (control.btn == null || control.btn.IsEnabled);
            };

            control.IsEnabledChanged += (s, e) => sync();
            if (control.btn != null)
            {
                // Both sources are subscribed, so disabling either one greys out the header
                // button.
                control.btn.IsEnabledChanged += (s, e) => sync();
            }
            // Runs once immediately, so the initial state is correct before any change event
            // fires.
            sync();

            // The ButtonControl remains the command/status source but is not rendered.
            control.Visibility = Visibility.Collapsed;

            return button;
        }

        static ControlTemplate CreateHeaderButtonTemplate()
        {
            var template = new ControlTemplate(typeof(System.Windows.Controls.Button));
            // The border is named "Bd" so that the hover trigger's setter can target its
            // Background.
            var border = new FrameworkElementFactory(typeof(Border), "Bd");
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(0.5));
            border.SetValue(Border.BorderBrushProperty, HeaderButtonBorderBrush);
            border.SetValue(Border.BackgroundProperty, HeaderButtonBrush);
            // This TemplateBinding makes the Padding set on the button (10,1,10,1) apply inside
            // the border.
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(System.Windows.Controls.Control.PaddingProperty));
            border.SetValue(FrameworkElement.SnapsToDevicePixelsProperty, true);

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            border.AppendChild(content);
            template.VisualTree = border;

            var hot = new Trigger { Property = System.Windows.Controls.Button.IsMouseOverProperty, Value = true };
            hot.Setters.Add(new Setter(Border.BackgroundProperty, HeaderButtonHotBrush, "Bd"));
            template.Triggers.Add(hot);

            // This setter has no target name, so it fades the whole templated button to 40%
            // opacity while disabled.
            var disabled = new Trigger { Property = System.Windows.Controls.Control.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4));
            template.Triggers.Add(disabled);

            return template;
        }

        /// <summary>
        /// Checks the element's parents, never the element itself. Returns null when no ancestor of
        /// type T exists.
        /// </summary>
        static T FindVisualAncestor<T>(DependencyObject element) where T : DependencyObject
        {
            DependencyObject current = element;
            while (current != null)
            {
                // Falls back to the logical parent when there is no visual parent, which lets the
                // walk continue through content elements such as those in documents.
                current = VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current);
                T typed = current as T;
                if (typed != null)
                {
                    return typed;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Enabled is a plain auto-property that defaults to false until something sets it.
    /// </summary>
    public static class StandaloneFeatures
    {
        public const int MaxRepeatCount = 99;

        public static bool Enabled
        {
            get;
            set;
        }
    }
}
