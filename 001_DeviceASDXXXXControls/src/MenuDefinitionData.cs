/*
 * Defines a bindable menu item model and several configuration element types for views, method
 * page layouts, widget mediators and event subscriptions. MenuDefinitionData raises
 * PropertyChanged from most of its setters so bound UI sees changes, and it nests its own kind
 * through Children to form a menu tree. MethodPageLayoutDefinition asks GetElement for View and
 * finds Subscriptions and Mediators by scanning Children for an exact runtime type.
 * ViewDefinition's constructor sets the same View string as its Name.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using uDPI.Common;
using uDPI.Configuration;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// A menu node with change notification; each notifying setter assigns the field first and then
    /// raises PropertyChanged with the property's name, so handlers read the new value.
    /// </summary>
    public class MenuDefinitionData : INotifyPropertyChanged, IDisposable 
    {
        public string Name
        {
            get { return _Name; }
            set
            {
                _Name = value;
                OnPropertyChanged("Name");
            }
        }

        public string Label
        {
            get { return _Label; }
            set
            {
                _Label = value;
                OnPropertyChanged("Label");
            }
        }

        /// <summary>
        /// LabelKey, IsLauncher, IsMenuItem and IsFirstInGroup are plain properties that raise no
        /// PropertyChanged, so bindings will not see later changes to them.
        /// </summary>
        public string LabelKey
        {
            get;
            set;
        }

        public string CanPrint
        {
            get { return _CanPrint; }
            set
            {
                _CanPrint = value;
                OnPropertyChanged("CanPrint");
            }
        }

        public bool Enabled
        {
            get { return _Enabled; }
            set
            {
                _Enabled = value;
                OnPropertyChanged("Enabled");
            }
        }

        public string CommandName
        {
            get { return _CommandName; }
            set
            {
                _CommandName = value;
                OnPropertyChanged("CommandName");
            }
        }

        public string LicensedIf
        {
            get { return _LicensedIf; }
            set
            {
                _LicensedIf = value;
                OnPropertyChanged("LicensedIf");
            }
        }
        public string IncludeIf
        {
            get { return _IncludeIf; }
            set
            {
                _IncludeIf = value;
                OnPropertyChanged("IncludeIf");
            }
        }
        public string LaunchModeIf
        {
            get { return _LaunchModeIf; }
            set
            {
                _LaunchModeIf = value;
                OnPropertyChanged("LaunchModeIf");
            }
        }
        public string PrivilegeIf
        {
            get { return _PrivilegeIf; }
            set
            {
                _PrivilegeIf = value;
                OnPropertyChanged("PrivilegeIf");
            }
        }
        public string Source
        {
            get { return _Source; }
            set
            {
                _Source = value;
                OnPropertyChanged("Source");
            }
        }

        public string SmallIconPath
        {
            get { return _SmallIconPath; }
            set
            {
                _SmallIconPath = value;
                OnPropertyChanged("SmallIconPath");
            }
        }

        public string ShortCutKey
        {
            get { return _ShortCutKey; }
            set
            {
                _ShortCutKey = value;
                OnPropertyChanged("ShortCutKey");
            }
        }

        /// <summary>
        /// The constructor starts this as an empty list, but the setter accepts null, so code
        /// walking the tree should not assume it is non-null after an assignment.
        /// </summary>
        public List<MenuDefinitionData> Children
        {
            get { return _Children; }
            set
            {
                _Children = value;
                OnPropertyChanged("Children");
            }
        }
        public ICommand Command
        {
            get { return _Command; }
            set
            {
                _Command = value;
                OnPropertyChanged("Command");
            }
        }

        public bool Action
        {
            get { return _Action; }
            set
            {
                _Action = value;
                OnPropertyChanged("Action");
            }
        }

        public object ObjectInfo
        {
            get { return _ObjectInfo; }
            set
            {
                _ObjectInfo = value;
                OnPropertyChanged("ObjectInfo");
            }
        }

        public ImageSource ImageSource
        {
            get { return _ImageSource; }
            set
            {
                _ImageSource = value;
                OnPropertyChanged("ImageSource");
            }
        }

        public  bool IsLauncher
        { get { return _IsLauncher; }
        set { _IsLauncher = value; }
        }

        public bool IsMenuItem
        {
            get;
            set;
        }

        /// <summary>
        /// Builds a new one-element list holding this node on every read, so each call returns a
        /// different list, and adding to that list does not change the node.
        /// </summary>
        public List< MenuDefinitionData> SelfList
        {
            get
            {
                return new List<MenuDefinitionData>() { this };
            }
        }


        public bool IsFirstInGroup { get; set; }
        private string _Name = string.Empty;
        private string _Label = string.Empty;
        private string _CanPrint = string.Empty;
        private bool _Enabled;
        private string _CommandName = string.Empty;
        private List<MenuDefinitionData> _Children;
        private ICommand _Command;
        private bool _Action;
        private ImageSource _ImageSource;
        private string _LicensedIf = string.Empty;
        private string _IncludeIf = string.Empty;
        private string _LaunchModeIf = string.Empty;
        private string _PrivilegeIf = string.Empty;
        private string _Source = string.Empty;
        private string _SmallIconPath = string.Empty;
        private string _ShortCutKey = string.Empty;
        /// <summary>
        /// Starts as a boxed false rather than null, so a null check on ObjectInfo finds a value
        /// before anything is assigned.
        /// </summary>
        private object _ObjectInfo = false;
        /// <summary>
        /// IsLauncher defaults to true, while Enabled and IsMenuItem start false.
        /// </summary>
        private bool _IsLauncher = true;
        #region PropertyChangeThings
        /// <summary>
        /// The event is stored in this protected field through explicit add and remove accessors,
        /// which lets subclasses read or raise it directly.
        /// </summary>
        protected System.ComponentModel.PropertyChangedEventHandler _PropertyChanged;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                this._PropertyChanged += value;
            }
            remove
            {
                this._PropertyChanged -= value;
            }
        }

        protected void OnPropertyChanged(string info)
        {
            // Returns without raising anything when no handler is attached.
            if (_PropertyChanged != null)
            {
                _PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(info));
            }
        }
        #endregion

        #region Constructor

        public MenuDefinitionData()
        {
            IsMenuItem = false;
            _Children = new  List<MenuDefinitionData>();
        }

        #endregion


        #region IDisposable

        /// <summary>
        /// Calls the protected overload with true and suppresses finalization; the overload does
        /// nothing here and is virtual so a subclass can release its own resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {

        }

        #endregion
    }
    /// <summary>
    /// A layout element whose constructor names it View, the same string that WidgetDefinition.View
    /// and MethodPageLayoutDefinition.View pass to GetElement.
    /// </summary>
    [Serializable]
    public class ViewDefinition : LayoutDefinition
    {
        #region Constructors
        public ViewDefinition()
            : base()
        {
            Name = "View";
        }
        #endregion
    }
    [Serializable]
    public class MethodPageLayoutDefinition :
        LayoutDefinition
    {
        public ViewDefinition View
        {
            get
            {
                // Returns null when GetElement yields nothing or an element that is not a
                // ViewDefinition.
                return (GetElement("View") as ViewDefinition);
            }
        }

        public SubscriptionCollctionDefinition Subscriptions
        {
            get
            {
                SubscriptionCollctionDefinition retVal = null;

                // Matches the exact runtime type, so a subclass of SubscriptionCollctionDefinition
                // would be skipped; with several matches the first in Children wins, and with none
                // the property returns null.
                var result = Children.Where(C => C.GetType() == typeof(SubscriptionCollctionDefinition)).FirstOrDefault();

                if (result != null)
                {
                    retVal = result as SubscriptionCollctionDefinition;
                }

                return retVal;
            }
        }

        public WidgetMediatorsDefinition Mediators
        {
            get
            {
                WidgetMediatorsDefinition retVal = null;

                // Uses the same exact-type scan as Subscriptions, so a child that is only a
                // WidgetMediatorDefinition, the base of WidgetMediatorsDefinition, is not
                // returned.
                var result = this.Children.Where(M => M.GetType() == typeof(WidgetMediatorsDefinition)).FirstOrDefault();

                if (result != null)
                {
                    retVal = result as WidgetMediatorsDefinition;
                }

                return retVal;
            }
        }
    }
    /// <summary>
    /// A mediator collection type that inherits IncludeIf from WidgetMediatorDefinition and adds
    /// nothing else.
    /// </summary>
    [Serializable]
    public class WidgetMediatorsDefinition : WidgetMediatorDefinition
    {
        #region Constructors
        public WidgetMediatorsDefinition()
        {
        }
        #endregion
    }
    [Serializable]
    public class WidgetMediatorDefinition : ConfigurationElement
    {
        #region Constructors
        public WidgetMediatorDefinition()
        {
        }
        #endregion

        /// <summary>
        /// IncludeIf here, on EventDefinition and on MenuDefinitionData is an uninterpreted string;
        /// nothing in these classes evaluates it.
        /// </summary>
        [ConfigXMLField("includeIf")]
        public string IncludeIf
        {
            get;
            set;
        }
    }

    /// <summary>
    /// EventSubscriptionDefinition and SubscriptionCollctionDefinition add no members; they exist
    /// as distinct types, and the latter is what the Subscriptions lookup matches.
    /// </summary>
    [Serializable]
    public class EventSubscriptionDefinition : ConfigurationElement
    {
        #region Constructors
        public EventSubscriptionDefinition()
        {
        }
        #endregion
    }
    [Serializable]
    public class EventDefinition : ConfigurationElement
    {
        #region Constructors
        public EventDefinition()
        {
        }
        #endregion
        [ConfigXMLField("includeIf")]
        public string IncludeIf
        {
            get;
            set;
        }
    }
    [Serializable]
    public class SubscriptionCollctionDefinition : ConfigurationElement
    {
        #region Constructors
        public SubscriptionCollctionDefinition()
        {
        }
        #endregion
    }


}
