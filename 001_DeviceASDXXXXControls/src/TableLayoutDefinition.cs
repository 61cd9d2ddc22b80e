/*
 * Defines the configuration types for table and tab controls: the table layout, header, body,
 * column and row, and the tab widget, control, item, header and body. The header and body types
 * name themselves Header and Body in their constructors, so each instance starts with that Name
 * until configuration or code changes it.
 */
using System;
using uDPI.Common;
using uDPI.Configuration;
namespace DeviceASDXXXX.Controls
{
    [Serializable]
    public class TableLayoutDefinition : ControlDefinition
    {
        public TableLayoutDefinition()
        {
            // User column reordering stays off unless configuration sets canUserReorderColumns.
            CanUserReorderColumns = false;

        }


        [ConfigXMLField("canUserReorderColumns")]
        public bool CanUserReorderColumns { get; set; }

    }

    [Serializable]
    public class TableHeaderDefinition : ControlDefinition
    {
        public TableHeaderDefinition()
        {
            Name = "Header";
        }
    }

    [Serializable]
    public class TableBodyDefinition : ControlDefinition
    {
        public TableBodyDefinition()
        {
            Name = "Body";
        }
    }
    [Serializable]
    public class TableColumnDefinition : ControlDefinition
    {
        /// <summary>
        /// Style and WidthType are strings with no default, and this class does not interpret a
        /// width type.
        /// </summary>
        [ConfigXMLField("style")]
        public string Style
        { get; set; }

        [ConfigXMLField("widthType")]
        public string WidthType { get; set; }
        #region ctor
        public TableColumnDefinition()
            : base()
        {
        }
        #endregion
    }
    [Serializable]
    public class TableRowDefinition : ControlDefinition
    {
        #region ctor
        public TableRowDefinition()
            : base()
        {

        }
        #endregion
    }
    /// <summary>
    /// A tab widget takes every WidgetDefinition default, including the ContentHolderWidget target.
    /// </summary>
    [Serializable]
    public class TabWidgetDefinition : WidgetDefinition
    {
        public TabWidgetDefinition()
        {
        }
    }
    [Serializable]
    public class TabControlDefinition : ControlDefinition
    {
        public TabControlDefinition()
        {
        }
    }
    [Serializable]
    public class TabItemDefinition : ControlDefinition
    {
        public TabItemDefinition()
        {
            // Starts false, so the header template style applies only when configuration turns it
            // on.
            HeaderTemplateStyle = false;
        }
        [ConfigXMLField("headerTemplateStyle")]
        public bool HeaderTemplateStyle { get; set; }
    }

    [Serializable]
    public class TabHeaderDefinition : ControlDefinition
    {
        public TabHeaderDefinition()
        {
            Name = "Header";
        }
    }

    [Serializable]
    public class TabBodyDefinition : ControlDefinition
    {
        public TabBodyDefinition()
        {
            Name = "Body";
        }

    }
}
