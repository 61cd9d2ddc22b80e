/*
 * Declares configuration element types for method widgets and their pages, alerts and alert links,
 * menu items, a dated wave control and the general widget base. Each is a serializable class whose
 * settable properties carry ConfigXMLField keys, and defaults come from field initializers or
 * constructors. MenuItemDefinition records whether Enabled and Visible were ever assigned.
 * WidgetDefinition sets defaults for subscribing, syncing, target and header display, and it
 * exposes its View child through GetElement.
 */
using System;
using uDPI.Configuration;
using uDPI.Common;
using System.ComponentModel;
using uDPI.DataTypes;
using System.ComponentModel.Design.Serialization;
using System.ComponentModel.Design;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// A widget definition that adds the name of its default method page and an abort method type,
    /// both stored as plain strings.
    /// </summary>
    [Serializable]
    public class MethodWidgetDefinition : WidgetDefinition
    {
        #region Constructors
        public MethodWidgetDefinition()
        {
        }

        [ConfigXMLField("defaultMethodPage")]
        public string DefaultMethodPage { get; set; }

        [ConfigXMLField("abortMethodType")]
        public string AbortMethodType { get; set; }
        #endregion

    }
    /// <summary>
    /// Page navigation uses string names in NextPage and PreviousPage; this class checks neither
    /// that they exist nor that the chain ends at a page with IsLast set.
    /// </summary>
    [Serializable]
    public class MethodPageDefinition : ConfigurationElement
    {
        [ConfigXMLField("nextPage")]
        public string NextPage { get; set; }

        [ConfigXMLField("previousPage")]
        public string PreviousPage { get; set; }

        [ConfigXMLField("isLast")]
        public bool IsLast { get; set; }

        [ConfigXMLField("isCancelPage")]
        public bool IsCancelPage { get; set; }

        [ConfigXMLField("isConditionPage")]
        public bool IsConditionPage { get; set; }

    }

    [Serializable]
    public class MethodPagesDefinition : ConfigurationElement
    {
        #region Constructors
        public MethodPagesDefinition()
        {
        }
        #endregion
    }

    /// <summary>
    /// The alert text fields start as empty strings, so unset values read as empty rather than
    /// null; IncludeIf alone is an auto-property and starts as null.
    /// </summary>
    [Serializable]
    public class AlertDefinition : ConfigurationElement
    {
        private string _alertCode = string.Empty;
        private string _resolution = string.Empty;
        private string _imageSource = string.Empty;
        private string _additionalInfoWidget = string.Empty;
        private string _severity = string.Empty;
        private string _Description = string.Empty;

        [ConfigXMLField("description")]
        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }
        [ConfigXMLField("alertCode")]
        public string AlertCode
        {
            get { return _alertCode; }
            set { _alertCode = value; }
        }
        [ConfigXMLField("resolution")]
        public string Resolution
        {
            get { return _resolution; }
            set { _resolution = value; }

        }
        [ConfigXMLField("additionalInfoWidget")]
        public string AdditionalInfoWidget
        {
            get { return _additionalInfoWidget; }
            set { _additionalInfoWidget = value; }
        }

        /// <summary>
        /// The configuration key for ImageSource is imgSource, not imageSource as in
        /// ImageStateInfoDefinition.
        /// </summary>
        [ConfigXMLField("imgSource")]
        public string ImageSource
        {
            get { return _imageSource; }
            set { _imageSource = value; }
        }

        [ConfigXMLField("severity")]
        public string Severity
        {
            get { return _severity; }
            set { _severity = value; }
        }

        [ConfigXMLField("includeIf")]
        public string IncludeIf
        {
            get;
            set;
        }





    }
    /// <summary>
    /// Pairs a link string, stored in WidgetLink under the key link, with a description.
    /// </summary>
    [Serializable]
    public class AlertLinkDefinition : ConfigurationElement
    {
        [ConfigXMLField("link")]
        public string WidgetLink { get; set; }
        [ConfigXMLField("description")]
        public string Description { get; set; }

    }
    [Serializable]
    public class AlertConditionsDefinition : ConfigurationElement
    {
        #region Constructors
        public AlertConditionsDefinition()
        {
        }
        #endregion
    }
    /// <summary>
    /// An alert condition carries every AlertDefinition field unchanged; AlertConditionsDefinition
    /// above is a separate type with no members.
    /// </summary>
    [Serializable]
    public class AlertConditionDefinition : AlertDefinition
    {
        #region Constructors
        public AlertConditionDefinition()
        {
        }
        #endregion
    }


    /// <summary>
    /// A configured menu item. Enabled defaults to true and Visible to false, and each setter also
    /// sets a Mentioned flag, so consumers can tell an explicit value from the default. For
    /// example, a file that sets enabled to true leaves Enabled unchanged but makes
    /// IsEnableMentioned true.
    /// </summary>
    [Serializable]
    public class MenuItemDefinition : ConfigurationElement
    {
        private bool _Visible;
        private bool _isLauncher;
        private string _Action = string.Empty;
        private string _ActionType = string.Empty;
        private bool _Enabled = true;
        public MenuItemDefinition()
        {
            // IsFirstInGroup would be false by default anyway; this assignment makes that
            // explicit.
            IsFirstInGroup = false;
        }

        [ConfigXMLField("isLauncher")]
        public bool IsLauncher
        {
            get { return _isLauncher; }
            set { _isLauncher = value; }
        }


        [ConfigXMLField("smallIconPath")]
        public string SmallIconPath { get; set; }

        [ConfigXMLField("commandName")]
        public string CommandName { get; set; }

        [ConfigXMLField("shortCutKey")]
        public string ShortCutKey { get; set; }

        [ConfigXMLField("isFirstInGroup")]
        public bool IsFirstInGroup
        { get; set; }

        [ConfigXMLField("launcher")]
        public string Launcher
        { get; set; }
        [ConfigXMLField("action")]
        public string Action
        {
            get { return _Action; }
            set { _Action = value; }

        }

        [ConfigXMLField("actionType")]
        public string ActionType
        {
            get { return _ActionType; }
            set { _ActionType = value; }

        }
        [ConfigXMLField("enabled")]
        public bool Enabled
        {
            get { return _Enabled; }
            set
            {
                // The flag is set before the value is stored, so it becomes true even when the
                // assigned value equals the default.
                IsEnableMentioned = true;
                _Enabled = value;
            }
        }
        /// <summary>
        /// Carries no configuration key; it turns true only through the Enabled setter or a direct
        /// assignment.
        /// </summary>
        public bool IsEnableMentioned { get; set; }
        [ConfigXMLField("visible")]
        public bool Visible
        {
            get { return _Visible; }
            set
            {
                _Visible = value;
                // Visible records its flag after storing the value; either order gives the same
                // result because neither step can fail.
                IsVisibleMentioned = true;
            }
        }
        public bool IsVisibleMentioned { get; set; }

        [ConfigXMLField("printSectionName")]
        public string PrintSectionName { get; set; }

        [ConfigXMLField("canPrint")]
        public string CanPrint { get; set; }

        [ConfigXMLField("source")]
        public string Source { get; set; }

        [ConfigXMLField("visibleIf")]
        public string VisibleIf { get; set; }

        [ConfigXMLField("placeHolder")]
        public string PlaceHolder { get; set; }



    }

    /// <summary>
    /// A menu definition is a MenuItemDefinition with no extra members.
    /// </summary>
    [Serializable]
    public class MenuDefinition : MenuItemDefinition
    {
        #region Constructors
        public MenuDefinition()
        {
        }
        #endregion
    }

    [Serializable]
    public class WaveDateDefinition : WaveControlDefinition
    {
        public WaveDateDefinition()
        {
            // Sets ShowUnit and TypeOf after the base constructor has run, overriding whatever
            // WaveControlDefinition assigns to them.
            ShowUnit = true;
            TypeOf = "WaveDate";
        }
    }
    /// <summary>
    /// The base widget definition, with runtime profile dictionaries and configured display and
    /// update options.
    /// </summary>
    [Serializable]
    public class WidgetDefinition : ContainerDefinition
    {
        #region Fields

        /// <summary>
        /// StopButtonClick, ProfileData and PSTProfileData have no configuration key and are not
        /// initialized, so the dictionaries stay null until code assigns them.
        /// </summary>
        public bool StopButtonClick
        {
            get;
            set;
        }

        #endregion
        public System.Collections.Generic.Dictionary<string, double> ProfileData
        {
            get;
            set;
        }

        public System.Collections.Generic.Dictionary<string, string> PSTProfileData
        {
            get;
            set;
        }

        #region Constructors
        /// <summary>
        /// Sets the defaults for every widget: subscribing allowed, syncing on load, searchable,
        /// header shown, help hidden, Target set to ContentHolderWidget and Value set to 0;
        /// LoadOnStartup is left false.
        /// </summary>
        public WidgetDefinition()
        {
            CanSubscribe = true;
            UpdateInterval = 0;
            SyncDataOnLoad = true;
            LoadAckAll = false;
            Target = "ContentHolderWidget";
            IsSearch = true;
            ShowHeader = true;
            ShowHelp = false;
            Value = "0";
            Style = false;
        }
        #endregion

        [ConfigXMLField("target")]
        public string Target
        {
            get;
            set;
        }
        [ConfigXMLField("style")]
        public bool Style { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [show widget help].
        /// </summary>
        /// <value><c>true</c> if [show widget help]; otherwise, <c>false</c>.</value>
        [ConfigXMLField("showHelp")]
        public bool ShowHelp
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets a value indicating whether [show header].
        /// </summary>
        /// <value><c>true</c> if [show header]; otherwise, <c>false</c>.</value>
        [ConfigXMLField("showHeader")]
        public bool ShowHeader
        {
            get;
            set;
        }

        [ConfigXMLField("loadAckAll")]
        public bool LoadAckAll
        {
            get;
            set;
        }

        [ConfigXMLField("isSearch")]
        public bool IsSearch
        {
            get;
            set;
        }


        [ConfigXMLField("loadOnStartup")]
        public bool LoadOnStartup
        {
            get;
            set;
        }

        [ConfigXMLField("canSubscribe")]
        public bool CanSubscribe
        {
            get;
            set;
        }

        [ConfigXMLField("updateInterval")]
        public int UpdateInterval
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets a value indicating whether [sync data on load].
        /// </summary>
        /// <value><c>true</c> if [sync data on load]; otherwise, <c>false</c>.</value>
        [ConfigXMLField("syncDataOnLoad")]
        public bool SyncDataOnLoad
        {
            get;
            set;
        }
        /// <summary>
        /// Gets the view.
        /// </summary>
        /// <value>The view.</value>
        public ViewDefinition View
        {
            get
            {
                // Yields null when no element comes back for View or the element is not a
                // ViewDefinition, so callers must check before use.
                return (GetElement("View") as ViewDefinition);
            }
        }
        /// <summary>
        /// WidgetType is an uninterpreted string with no default.
        /// </summary>
        [ConfigXMLField("widgetType")]
        public string WidgetType { get; set; }
    }
}
