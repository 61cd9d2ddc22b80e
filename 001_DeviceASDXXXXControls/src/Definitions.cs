/*
 * Declares the serializable definition classes that describe the device screen's controls,
 * layouts, widgets, grid rows and grid columns. Each class derives from ControlDefinition,
 * LayoutDefinition, WidgetDefinition, ContainerDefinition or
 * uDPI.Configuration.ConfigurationElement. Most classes add only constructor defaults, such as an
 * inherited TypeOf string, ShowUnit flag or size fields, so a new instance holds these values
 * until a property is assigned. Extra settings are exposed as properties tagged with
 * ConfigXMLFieldAttribute, each carrying a lower-camel key string. RowDefinition turns its
 * Children into a typed list of ColumnDefinition.
 */
using System;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;
using uDPI.Common;

namespace DeviceASDXXXX.Controls
{
    [Serializable]
    public class ContainerDefinition : ControlDefinition
    {
        public ContainerDefinition()
        {
        }
    }

    /// <summary>
    /// A widget definition with a minute window and a BackColor preset to a fixed hex string in the
    /// constructor.
    /// </summary>
    [Serializable]
    public class GraphControlDefinition : WidgetDefinition
    {
        /// <summary>
        /// Starts at 10, so an instance whose MinutesToShow is never assigned reports 10; the
        /// setter has no range check, so zero or negative values are stored as given.
        /// </summary>
        private int _MinutesToShow = 10;

        public GraphControlDefinition()
        {
            BackColor = "FF0000FF";
        }

        [uDPI.Configuration.ConfigXMLFieldAttribute("minutesToShow")]
        public int MinutesToShow
        {
            get
            {
                return _MinutesToShow;
            }
            set
            {
                _MinutesToShow = value;
            }
        }
        /// <summary>
        /// Unlike MinutesToShow, this property carries no ConfigXMLFieldAttribute, so it has no
        /// configuration key.
        /// </summary>
        public ChartDirector.WinChartViewer WinChartViewer { get; set; }
    }

    [Serializable]
    public class SpaceControlDefinition : ControlDefinition
    {
        public SpaceControlDefinition()
        {
        }
    }

    [Serializable]
    public class ChartItemDefinition : ControlDefinition
    {
        public ChartItemDefinition()
        {
        }
    }

    [Serializable]
    public class PropertyGridDefinition : LayoutDefinition
    {
        public PropertyGridDefinition()
        {
        }
    }

    [Serializable]
    public class GridDefinition : LayoutDefinition
    {
        /// <summary>
        /// No initializer, so a new GridDefinition reports a column count of 0 until assigned.
        /// </summary>
        [uDPI.Configuration.ConfigXMLFieldAttribute("columnCount")]
        public int ColumnCount { get; set; }
        public GridDefinition()
        {
        }
    }

    [Serializable]
    public class StackLayoutDefinition : LayoutDefinition
    {
        /// <summary>
        /// Alignment and orientation are kept as plain strings, so any text is accepted here and
        /// nothing is validated at assignment.
        /// </summary>
        public StackLayoutDefinition()
            : base()
        {
            Orientation = "Vertical";
            VerticalAlignment = "Top";
            HorizontalAlignment = "Left";
        }

        [uDPI.Configuration.ConfigXMLFieldAttribute("orientation")]
        public string Orientation { get; set; }

        [uDPI.Configuration.ConfigXMLFieldAttribute("verticalAlignment")]
        public string VerticalAlignment { get; set; }

        [uDPI.Configuration.ConfigXMLFieldAttribute("horizontalAlignment")]
        public string HorizontalAlignment { get; set; }
    }

    [Serializable]
    public class WrapLayoutDefinition : LayoutDefinition
    {
        /// <summary>
        /// Same three settings as StackLayoutDefinition; only the orientation default differs
        /// ("Horizontal" instead of "Vertical").
        /// </summary>
        public WrapLayoutDefinition()
            : base()
        {
            Orientation = "Horizontal";
            VerticalAlignment = "Top";
            HorizontalAlignment = "Left";
        }

        [uDPI.Configuration.ConfigXMLFieldAttribute("orientation")]
        public string Orientation { get; set; }

        [uDPI.Configuration.ConfigXMLFieldAttribute("verticalAlignment")]
        public string VerticalAlignment { get; set; }

        [uDPI.Configuration.ConfigXMLFieldAttribute("horizontalAlignment")]
        public string HorizontalAlignment { get; set; }
    }

    [Serializable]
    public class ParameterTableDefinition : LayoutDefinition
    {
		public ParameterTableDefinition()
        {
		}
    }
    
    [Serializable]
    public class ParameterGroupDefinition : LayoutDefinition
    {
        [uDPI.Configuration.ConfigXMLFieldAttribute("manualRef")]
        public string ManualRef { get; set; }

        public ParameterGroupDefinition() 
        {
		}
    }
    
    /// <summary>
    /// All four texts are strings with no defaults, so each is null until assigned; DefaultValue is
    /// held as text, not as a number.
    /// </summary>
    [Serializable]
    public class ParameterRowDefinition : LayoutDefinition
    {
        [uDPI.Configuration.ConfigXMLFieldAttribute("manualRef")]
        public string ManualRef { get; set; }
        [uDPI.Configuration.ConfigXMLFieldAttribute("rangeText")]
        public string RangeText { get; set; }
        [uDPI.Configuration.ConfigXMLFieldAttribute("defaultText")]
        public string DefaultText { get; set; }
        [uDPI.Configuration.ConfigXMLFieldAttribute("defaultValue")]
        public string DefaultValue { get; set; }

        public ParameterRowDefinition()
        { 
        }
    }

    [Serializable]
    public class GroupLayoutDefinition : LayoutDefinition
    {
        /// <summary>
        /// Only sets the inherited TypeOf string; BorderLayoutDefinition below follows the same
        /// pattern with its own value.
        /// </summary>
        public GroupLayoutDefinition()
        {
            TypeOf = "GroupLayout";
        }
    }

    [Serializable]
    public class BorderLayoutDefinition : LayoutDefinition
    {
        public BorderLayoutDefinition()
        {
            TypeOf = "DPIBorder";
        }
    }

    [Serializable]
    public class GroupControlDefinition: LayoutDefinition
    {
        [uDPI.Configuration.ConfigXMLFieldAttribute("unitLabel")]
        public string UnitLabel { get; set; }
        public GroupControlDefinition()
        {
            // Set to an empty string rather than left null, so reading UnitLabel on a new instance
            // yields "" and not null.
            UnitLabel = string.Empty;
        }
    }

    [Serializable]
    public class DockLayoutDefinition : LayoutDefinition
    {
        [uDPI.Configuration.ConfigXMLFieldAttribute("isLastChildFill")]
        public bool IsLastChildFill { get; set; }
        public DockLayoutDefinition()
        {
            // Defaults to true; a bool property can't be null, so an instance whose value is never
            // assigned keeps true.
            IsLastChildFill = true;
        }

    }
    [Serializable]
    public class DateDefinition : ControlDefinition
    {
        public DateDefinition()
        {
            TypeOf = "Date";
        }
    }

    [Serializable]
    public class TextDefinition : ControlDefinition
    {
        public TextDefinition()
        {
            TypeOf = "Text";
        }
    }

    [Serializable]
    public class ValueTextDefinition : ControlDefinition
    {
        /// <summary>
        /// Uses the same TypeOf value "Text" as TextDefinition, so TypeOf alone does not tell these
        /// two classes apart.
        /// </summary>
        public ValueTextDefinition()
        {
            TypeOf = "Text";
        }
    }

    [Serializable]
    public class WaveControlDefinition : ControlDefinition
    {
        public WaveControlDefinition()
        {
        }
    }

    [Serializable]
    public class WaveLabelDefinition : WaveControlDefinition
    {
        /// <summary>
        /// Wave label, text and PV text definitions all switch the inherited ShowUnit on;
        /// WaveSelectDefinition sets only TypeOf.
        /// </summary>
        public WaveLabelDefinition()
        {
            ShowUnit = true;
        }
    }

    [Serializable]
    public class WaveTextDefinition : WaveControlDefinition
    {
        public WaveTextDefinition()
        {
            TypeOf = "Text";
            ShowUnit = true;
        }
    }

    [Serializable]
    public class WaveSelectDefinition : WaveControlDefinition
    {
        public WaveSelectDefinition()
        {
            TypeOf = "WaveSelect";
        }
    }

    [Serializable]
    public class PVWaveTextDefinition : WaveControlDefinition
    {
        public PVWaveTextDefinition()
        {
            ShowUnit = true;
        }
    }

    [Serializable]
    public class LineControlDefinition : ControlDefinition
    {
        public LineControlDefinition()
        {
            TypeOf = "LineControl";
        }
    }

    [Serializable]
    public class LineLabelDefinition : LineControlDefinition
    {
        /// <summary>
        /// The base LineControlDefinition constructor runs first and sets TypeOf to "LineControl";
        /// this body then overwrites it with "LineLabel". LineTextDefinition sets no TypeOf, so it
        /// keeps "LineControl".
        /// </summary>
        public LineLabelDefinition()
        {
            ShowUnit = true;
            TypeOf = "LineLabel";
        }
    }

    [Serializable]
    public class LineDateDefinition : LineControlDefinition
    {
        public LineDateDefinition()
        {
            // ShowUnit is set to false explicitly, and TypeOf replaces the base "LineControl"
            // value with "LineDate".
            ShowUnit = false;
            TypeOf = "LineDate";
        }
    }

    [Serializable]
    public class LineTextDefinition : LineControlDefinition
    {
        public LineTextDefinition()
        {
            ShowUnit = true;
        }
    }

    /// <summary>
    /// Derives from SelectDefinition rather than LineControlDefinition, so it does not receive the
    /// "LineControl" TypeOf from that constructor. IsEditable defaults to false.
    /// </summary>
    [Serializable]
    public class LineSelectDefinition : SelectDefinition
    {
        public LineSelectDefinition()
        {
        }

        [uDPI.Configuration.ConfigXMLFieldAttribute("labelMargin")]
        public string LabelMargin { get; set; }

        [uDPI.Configuration.ConfigXMLFieldAttribute("fontWeight")]
        public string FontWeight { get; set; }

        [uDPI.Configuration.ConfigXMLFieldAttribute("isEditable")]
        public bool IsEditable { get; set; }
    }

    [Serializable]
    public class LineListDefinition : LineControlDefinition
    {
        public LineListDefinition()
        {
        }
    }

    [Serializable]
    public class LineListBoxDefinition : LineControlDefinition
    {
        public LineListBoxDefinition()
        {
        }
    }

    [Serializable]
    public class SelectDefinition : ControlDefinition
    {
        public SelectDefinition()
        {
        }
    }

    [Serializable]
    public class ListBoxDefinition : ControlDefinition
    {
        public ListBoxDefinition()
        {
        }
    }

    [Serializable]
    public class ListDefinition : ControlDefinition
    {
        public ListDefinition()
        {
        }
    }

    [Serializable]
    public class LabelDefinition : ControlDefinition
    {
        public LabelDefinition()
        {
        }
    }

    [Serializable]
    public class CheckBoxDefinition : ControlDefinition
    {
        public CheckBoxDefinition()
        {
        }
    }

    [Serializable]
    public class RadioButtonDefinition : ControlDefinition
    {
        /// <summary>
        /// Backing field for ImageSource; null until assigned, as are both margin strings.
        /// </summary>
        private string _ImageSource;
        public RadioButtonDefinition()
        {
        }

        [uDPI.Configuration.ConfigXMLFieldAttribute("imageSource")]
        public string ImageSource
        {
            get { return _ImageSource; }
            set { _ImageSource = value; }
        }

        [uDPI.Configuration.ConfigXMLFieldAttribute("imageMargin")]
        public string ImageMargin { get; set; }


        [uDPI.Configuration.ConfigXMLFieldAttribute("radiobuttonMargin")]
        public string RadiobuttonMargin { get; set; }
    }

    [Serializable]
    public class ButtonDefinition : ControlDefinition
    {
        private string _ActionType;
        private string _Action;
        private string _HorizontalAlignment;
        private int _minwidth;
        private int _minheight;
        private string _tag;

        /// <summary>
        /// Only ActionType and HorizontalAlignment get defaults; MinWidth and MinHeight start at 0,
        /// and Style and Tag start null.
        /// </summary>
        public ButtonDefinition()
        {
            _ActionType = "Event";
            _HorizontalAlignment = "Stretch";
        }

        [uDPI.Configuration.ConfigXMLFieldAttribute("action")]
        public string Action
        {
            get
            {
                // A null action falls back to the inherited Name, so a button named "Save" with no
                // action set reports "Save". An empty string is not null, so it is returned as ""
                // rather than replaced by the name.
                if (_Action == null)
                {
                    return this.Name;
                }
                else
                {
                    return _Action;
                }
            }
            set { _Action = value; }
        }

        [uDPI.Configuration.ConfigXMLFieldAttribute("actionType")]
        public string ActionType
        {
            get { return _ActionType; }
            set { _ActionType = value; }
        }

        [uDPI.Configuration.ConfigXMLFieldAttribute("horizontalAlignment")]
        public string HorizontalAlignment
        {
            get { return _HorizontalAlignment; }
            set { _HorizontalAlignment = value; }
        }

        [uDPI.Configuration.ConfigXMLFieldAttribute("minwidth")]
        public int MinWidth
        {
            get { return _minwidth; }
            set { _minwidth = value; }
        }

        [uDPI.Configuration.ConfigXMLFieldAttribute("minheight")]
        public int MinHeight
        {
            get { return _minheight; }
            set { _minheight = value; }
        }

        [uDPI.Configuration.ConfigXMLFieldAttribute("style")]
        public string Style { get; set; }

        [uDPI.Configuration.ConfigXMLFieldAttribute("tag")]
        public string Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }
    }

    [Serializable]
    public class StaticTextBlockDefinition : ControlDefinition
    {
        private string _FontWeight;
        /// <summary>
        /// FontSize has no default, so it reads 0 until assigned; FontWeight starts as "Normal".
        /// </summary>
        private int _FontSize;
        private string _FieldWidth;

        public StaticTextBlockDefinition()
        {
            _FontWeight = "Normal";
        }

        [uDPI.Configuration.ConfigXMLFieldAttribute("fontWeight")]
        public string FontWeight
        {
            get { return _FontWeight; }
            set { _FontWeight = value; }
        }

        [uDPI.Configuration.ConfigXMLFieldAttribute("fontSize")]
        public int FontSize
        {
            get { return _FontSize; }
            set { _FontSize = value; }
        }

        // Defaults to 600 when no width is set.
        [uDPI.Configuration.ConfigXMLFieldAttribute("fieldWidth")]
        public string FieldWidth
        {
            get
            {
                // Both null and "" map to "600", so assigning an empty string reads back as "600",
                // while "250" is returned unchanged. The value is a string and is not checked to
                // be numeric.
                if (string.IsNullOrEmpty(_FieldWidth))
                {
                    return "600";
                }
                else
                {
                    return _FieldWidth;
                }
            }
            set { _FieldWidth = value; }
        }

        [uDPI.Configuration.ConfigXMLFieldAttribute("textWrapping")]
        public string TextWrapping { get; set; }
    }

    [Serializable]
    public class ProgressBarDefinition : ControlDefinition
    {
        /// <summary>
        /// Minimum and Maximum both start at 0, and nothing here checks that Minimum is at most
        /// Maximum.
        /// </summary>
        [uDPI.Configuration.ConfigXMLFieldAttribute("minimum")]
        public int Minimum { get; set; }

        [uDPI.Configuration.ConfigXMLFieldAttribute("maximum")]
        public int Maximum { get; set; }

        [uDPI.Configuration.ConfigXMLFieldAttribute("foreground")]
        public string Foreground { get; set; }

        [uDPI.Configuration.ConfigXMLFieldAttribute("progressBarType")]
        public string ProgressBarType { get; set; }

        public ProgressBarDefinition()
        {
        }
    }

    [Serializable]
    public class ImageDefinition : ControlDefinition
    {
        public ImageDefinition()
        {
            // Switches the inherited NavigationEvent flag off for images.
            NavigationEvent = false;
        }

        [uDPI.Configuration.ConfigXMLFieldAttribute("imageSource")]
        public string ImageSource { get; set; }
    }

    [Serializable]
    public class ImageStateDefinition : ControlDefinition
    {
        [uDPI.Configuration.ConfigXMLFieldAttribute("defaultState")]
        public string DefaultState { get; set; }
        [uDPI.Configuration.ConfigXMLFieldAttribute("windowType")]
        public string WindowType { get; set; }
        public ImageStateDefinition()
        {
            // Sets the inherited Type property, not TypeOf, to "image"; DefaultState starts as
            // "Active".
            DefaultState = "Active";
            Type = "image";
        }
    }

    [Serializable]
    public class PDQControlDefinition : ControlDefinition
    {
        public PDQControlDefinition()
        {
        }
    }

    [Serializable]
    public class GroupBoxLayoutDefinition : ContainerDefinition
    {

        /// <summary>
        /// Writes the inherited protected size and position fields directly, giving a 1000-wide,
        /// 200-high box at left 0, top 0.
        /// </summary>
        public GroupBoxLayoutDefinition()
        {
            _Height = 200;
            _Width = 1000;
            _left = 0;
            _top = 0;
        }
    }

    /// <summary>
    /// Derives from ConfigurationElement rather than ControlDefinition, so it has only the members
    /// declared here and those of ConfigurationElement.
    /// </summary>
    [Serializable]
    public class RowDefinition : uDPI.Configuration.ConfigurationElement
    {
        public List<ColumnDefinition> Columns 
        {
            get
            {
                // Builds a new list on every read, so adding to or removing from the returned list
                // does not change Children. A child that is not a ColumnDefinition makes the cast
                // throw InvalidCastException. No children yields an empty list.
                List<ColumnDefinition> columnDefinitions = new List<ColumnDefinition>();

                foreach (var child in this.Children)
                {
                    ColumnDefinition columnDefinition = (ColumnDefinition)child;
                    columnDefinitions.Add(columnDefinition);
                }

                return columnDefinitions;
            }
        }

        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        private string _enableIf = string.Empty;
        [uDPI.Configuration.ConfigXMLFieldAttribute("enableIf")]
        public string EnableIf
        {
            get { return _enableIf; }
            set { _enableIf = value; }
        }

        /// <summary>
        /// The field initializer -1 runs before the constructor body, which then sets 500, so a new
        /// RowDefinition reports a height of 500.
        /// </summary>
        protected int _Height = -1;
        [uDPI.Configuration.ConfigXMLFieldAttribute("height")]
        public int Height
        {
            get
            {
                return _Height;
            }
            set
            {
                _Height = value;
            }
        }

        public RowDefinition()
        {
            _Height = 500;
        }
    }

    [Serializable]
    public class ColumnDefinition : uDPI.Configuration.ConfigurationElement
    {
        [uDPI.Configuration.ConfigXMLFieldAttribute("width")]
        public int Width { get; set; }

        /// <summary>
        /// A new column reports a width of 800 until the Width property is assigned.
        /// </summary>
        public ColumnDefinition()
        {
            Width = 800;
        }
    }

    [Serializable]
    public class AlertWidgetDefinition : WidgetDefinition
    {
        public AlertWidgetDefinition()
        {
        }
    }

    [Serializable]
    public class GridControlDefinition : ControlDefinition
    {
        /// <summary>
        /// Same direct field writes as GroupBoxLayoutDefinition, but 800 wide instead of 1000;
        /// height 200 at left 0, top 0.
        /// </summary>
        public GridControlDefinition()
        {
            _Height = 200;
            _Width = 800;
            _left = 0;
            _top = 0;
        }
    }

    [Serializable]
    public class TextBlockDefinition : WaveControlDefinition
    {
        public TextBlockDefinition()
        {
        }
    }

    [Serializable]
    public class PVAssignmentDefinition : ControlDefinition
    {
        /// <summary>
        /// Unlike the string HorizontalAlignment of the layout and button definitions, this one is
        /// a bool and defaults to false.
        /// </summary>
        private bool _horizontalAlignment;
        [uDPI.Configuration.ConfigXMLFieldAttribute("controltype")]
        public string ControlType { get; set; }

        [uDPI.Configuration.ConfigXMLFieldAttribute("horizontalAlignment")]
        public bool HorizontalAlignment
        {
            get { return _horizontalAlignment; }
            set { _horizontalAlignment = value; }
        }

        [uDPI.Configuration.ConfigXMLFieldAttribute("constantItemName")]
        public string ConstantItemName { get; set; }

        public PVAssignmentDefinition()
        {
        }
    }

    [Serializable]
    public class WaveListBoxDefinition : WaveControlDefinition
    {
        public WaveListBoxDefinition()
        {
        }
    }

    [Serializable]
    public class WaveOptionSetDefinition : WaveControlDefinition
    {
        public WaveOptionSetDefinition()
        {
        }
    }

    [Serializable]
    public class SubscribeItemDefinition : uDPI.Configuration.ConfigurationElement
    {
        public SubscribeItemDefinition()
        {
        }
    }

    [Serializable]
    public class AlertGroupDefinition : WidgetDefinition
    {
        /// <summary>
        /// Both image sources are null until assigned; the constructor sets no defaults.
        /// </summary>
        [uDPI.Configuration.ConfigXMLFieldAttribute("activeImageSource")]
        public string ActiveImageSource { get; set; }
        [uDPI.Configuration.ConfigXMLFieldAttribute("inActiveImageSource")]
        public string InActiveImageSource { get; set; }
        
        public AlertGroupDefinition()
        {
        }
    }

}
