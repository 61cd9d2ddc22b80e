using System.ComponentModel;
using uDPI.Common;
using uDPI.Configuration;
using uDPI.Device;
using uDPI.Log;
using uDPI.UI;
using WidgetCollection = uDPI.UI.UIWidgetCollection;
using System;
using System.Windows;
using System.Windows.Controls;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Base panel tied to one device through its controller. Set Device and Definition, then call
    /// Initialize before using the controller-backed members.
    /// </summary>
    public class WidgetControl : UserControl, IWidget
    {
        /// <summary>
        /// Closed
        /// </summary>
        private bool _Closed = false;

        /// <summary>
        /// PropertyChange event
        /// </summary>
        protected PropertyChangedEventHandler _PropertyChanged;

        /// <summary>
        /// Hot state changed
        /// </summary>
        private WidgetHotStateChangeDelegate _WidgetHotStateChanged;

        /// <summary>
        /// Enabled state
        /// </summary>
        public bool _Enabled;

        /// <summary>
        /// Visibility state
        /// </summary>
        public bool _Visible;

        public event SelectionChangedEventHandler SelectionChanged;

        public bool IsDirty
        {
            get
            {
                // Needs a controller; without a Device, Initialize leaves Controller null.
                return Controller.IsDirty;
            }
        }

        #region IWidget Members

        public WidgetCollection Widgets { get; set; }

        public ILogger Logger { get; set; }

        public event WidgetHotStateChangeDelegate WidgetHotStateChanged
        {
            add
            {
                _WidgetHotStateChanged += value;
            }
            remove
            {
                _WidgetHotStateChanged -= value;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                _PropertyChanged += value;
            }
            remove
            {
                _PropertyChanged -= value;
            }
        }

        protected void OnPropertyChanged(string info)
        {
            if(_PropertyChanged != null)
            {
                _PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        /// <summary>
        /// Determines whether to show the close widget button.
        /// </summary>
        public virtual bool EnableCloseWidget
        {
            get; set;
        }

        /// <summary>
        /// This control's definition.
        /// </summary>
        public ControlDefinition Definition { get; set; }

        /// <summary>
        /// The control controller.
        /// </summary>
        public IWidgetController Controller { get; set; }

        /// <summary>
        /// This controls device.
        /// </summary>
        public IClientDevice Device { get; set; }

        /// <summary>
        /// Enabled state for this control.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return _Enabled;
            }
            set
            {
                this._Enabled = value;
                // WPF properties may only be touched on the dispatcher thread. Callers on other
                // threads block here until the change has been applied.
                if(!this.Dispatcher.CheckAccess())
                {
                    this.Dispatcher.Invoke(new Action(() => 
                    {
                        this.IsEnabled = this._Enabled;
                    }));
                }
                else
                {
                    this.IsEnabled = this._Enabled;
                }
            }
        }

        /// <summary>
        /// Visiblity state for this control.
        /// </summary>
        public bool Visible
        {
            get
            {
                return _Visible;
            }
            set
            {
                this._Visible = value;
                if (!this.Dispatcher.CheckAccess())
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        // Hidden widgets collapse, so they take no layout space.
                        this.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                    }));
                }
                else
                {
                    this.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Name of the current widget.
        /// </summary>
        public string WidgetName { get; set; }

        /// <summary>
        /// Gets or sets the mode.
        /// </summary>
        /// <value>The mode.</value>
        public OperationMode Mode { get; set; }

        #endregion

        #region Constructor
        public WidgetControl()
        {
        }
        #endregion

        #region IWidgetControl methods

        /// <summary>
        /// Create a new widget.
        /// </summary>
        protected virtual IWidgetController CreateDeviceWidget()
        {
            // Without a device no controller is made. Activate, Deactivate, CancelChanges and
            // Close then do nothing.
            if(Device == null)
            {
                return null;
            }

            return new WidgetController(Device, Device.Logger);
        }

        /// <summary>
        /// Initialize the control, we are not calling this in the contructor because
        /// some controls rely on data stored in its definition. The Definition must be
        /// set before calling this.
        /// </summary>
        public virtual void Initialize()
        {
            // Create the controller for this control.
            Controller = CreateDeviceWidget();

            if (Controller != null)
            {
                // Hot-state changes raised by the controller are passed on to this widget's own
                // WidgetHotStateChanged subscribers.
                Controller.WidgetHotStateChanged += new WidgetHotStateChangeDelegate(OnWidgetHotStateChanged);
            }

            // Set the widget.
            if(Controller != null && Device != null)
            {
                // Definition must be a WidgetDefinition here. Otherwise `as` yields null and
                // reading CanSubscribe fails.
                Controller.Definition = (Definition as WidgetDefinition);
                Controller.IsSubscribable = (Definition as WidgetDefinition).CanSubscribe;
                Controller.Device = Device;
                Controller.Widget = this;
            }
        }

        private void OnWidgetHotStateChanged(object source, EventArgs ev)
        {
            OnWidgetHotStateChanged();
        }

        /// <summary>
        /// Activate this widget. Remember to deactivate before disposing
        /// this widget.
        /// </summary>
        public virtual void ActivateWidget()
        {
            if (Controller == null)
            {
                return;
            }

            // Activate this device.
            Controller.Activate();
        }

        /// <summary>
        /// Deactive this widget. Remember to close this widget before through
        /// out the App.
        /// </summary>
        public virtual void DeactivateWidget()
        {
            if (Controller == null)
            {
                return;
            }

            Controller.Deactivate();
        }

        /// <summary>
        /// Cancel any changes user make.
        /// </summary>
        public void CancelChanges()
        {
            if (Controller == null)
            {
                return;
            }

            Controller.CancelChanges();
        }

        /// <summary>
        /// Notify hot state changed.
        /// </summary>
        public void OnWidgetHotStateChanged()
        {
            // With no subscribers, a hot-state change is simply dropped.
            if (_WidgetHotStateChanged == null)
            {
                return;
            }

            _WidgetHotStateChanged();
        }

        /// <summary>
        /// Close the widget.
        /// </summary>
        public virtual void Close()
        {
            if (_Closed && this == null)
            {
                return;
            }

            // Close leaves the controller attached; only Dispose unhooks and releases it.
            if (Controller != null)
            {
                Controller.Close();
            }

            _Closed = true;
        }

        public override string ToString()
        {
            string str = string.Empty;
            // Returns the definition's name, or an empty string when no definition or name is set.
            if (Definition != null && Definition.Name != null)
            {
                str += Definition.Name;
            }

            return str;
        }

        /// <summary>
        /// These interface members do nothing in this base class. Only SetEnableState can be
        /// overridden.
        /// </summary>
        public void SetHeaderLabel(string str) { }
        public virtual void SetEnableState(bool state) { }
        public void ClearHotItems() { }
        public void Remove(string widgetName) { }
        public void RemoveAll() { }
        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool isDisposable)
        {
            if (Device != null)
            {
                // Only the reference is dropped; the device itself is not closed here.
                Device = null;
            }

            if (Controller != null)
            {
                // Unhook before disposing so the controller can no longer call into this widget. A
                // new delegate over the same method and target removes the earlier subscription,
                // because delegates compare equal on both.
                Controller.WidgetHotStateChanged -= new WidgetHotStateChangeDelegate(OnWidgetHotStateChanged);
                Controller.Dispose();
                // Clearing the reference makes a repeated Dispose skip this block. Later
                // controller-backed calls then return early.
                Controller = null;
            }

            Definition = null;
        }
        #endregion
    }
}
