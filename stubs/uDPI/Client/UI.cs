// Stand-in for the uDPI UI framework (uDPI.UI, uDPI.Controls): controls and widgets built from the package's UI
// definitions, and the widget controller that binds them to the device's data items and reads and writes them.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using uDPI.Common;
using uDPI.Core;
using uDPI.Data;
using uDPI.DataTypes;
using uDPI.Delegates;
using uDPI.Device;
using uDPI.Localization;
using uDPI.Log;

namespace uDPI.UI
{
    public delegate void WidgetHotStateChangeDelegate();

    public partial interface IControl : IDisposable
    {
        ControlDefinition Definition { get; set; }
        IWidgetController Controller { get; set; }
        IClientDevice Device { get; set; }
        ILogger Logger { get; set; }
        bool Enabled { get; set; }
        bool Visible { get; set; }
        void Initialize();
        event PropertyChangedEventHandler PropertyChanged;
    }

    public partial interface IWidget : IDisposable
    {
        UIWidgetCollection Widgets { get; set; }
        string Name { get; set; }
        ILogger Logger { get; set; }
        event WidgetHotStateChangeDelegate WidgetHotStateChanged;
        event PropertyChangedEventHandler PropertyChanged;
        bool EnableCloseWidget { get; set; }
        ControlDefinition Definition { get; set; }
        IWidgetController Controller { get; set; }
        IClientDevice Device { get; set; }
        bool Enabled { get; set; }
        bool Visible { get; set; }
        string WidgetName { get; set; }
        OperationMode Mode { get; set; }
        bool IsDirty { get; }
        void Initialize();
        void ActivateWidget();
        void DeactivateWidget();
        void CancelChanges();
        void OnWidgetHotStateChanged();
        void Close();
        void SetHeaderLabel(string label);
        void SetEnableState(bool state);
        void ClearHotItems();
        void Remove(string widgetName);
        void RemoveAll();
    }

    public partial class UIWidgetCollection : List<IWidget> { }

    public partial interface IWidgetMediator
    {
        void OnPreEditAction(object sender, DataItemEventArgs e);
    }

    public partial interface IMethodPage { }

    public partial interface IWidgetController : IDisposable
    {
        bool IsDirty { get; }
        bool IsHot { get; }
        bool IsActive { get; }
        bool IsSubscribable { get; set; }
        string Name { get; }
        IClientDevice Device { get; set; }
        IWidget Widget { get; set; }
        ControlDefinition Definition { get; set; }
        IResourceProvider ResourceProvider { get; }
        IEnumerable<IWidgetMediator> MediatorCollection { get; }
        BindableItemCollection BindableItemCollection { get; }
        event WidgetHotStateChangeDelegate WidgetHotStateChanged;
        void Initialize();
        void Activate();
        void Deactivate();
        void Subscribe();
        void CancelChanges();
        void Close();
        void ExecuteEvent(string eventName);
        IDataItem GetItem(string name);
        IDataItem GetOrCreateBindableDataItem(string name);
        WriteSpecifier GetItemValue(string name);
        DpiList<WriteSpecifier> GetHotItems();
        IAsyncResult ReadAsync(OperationContext context, DpiList<ReadSpecifier> specifiers, DeviceReadCallback callback);
        IAsyncResult WriteAsync(OperationContext context, DpiList<WriteSpecifier> specifiers, DeviceWriteCallback callback);
        void WriteHotItemsAsync(Priorities priority, DeviceWriteCallback callback);
        void ClearHotItems(DpiList<WriteResult> results);
        bool HandleErrorWarningMessages(DpiList<WriteResult> results);
        void RefreshWidgetItems();
        IControl GetControl(string name);
    }

    /// <summary>Holds a widget's data items and controls; reads and writes the items through the device.</summary>
    public partial class WidgetController : IWidgetController
    {
        protected readonly Dictionary<string, List<IControl>> _ControlDictionary = new Dictionary<string, List<IControl>>();
        private readonly Dictionary<string, DataItem> _Items = new Dictionary<string, DataItem>();
        private readonly ILogger _Log;
        private bool _Subscribed;

        public WidgetController(IClientDevice device, ILogger logger)
        {
            Device = device;
            _Log = logger;
            ClientDevice client = device as ClientDevice;
            if (client != null) client.AddWidget(this);
        }

        public event WidgetHotStateChangeDelegate WidgetHotStateChanged;
        public bool IsDirty { get { return IsHot; } }
        public bool IsHot { get { return _Items.Values.Any(i => i.IsHot); } }
        public bool IsActive { get; private set; }
        public bool IsSubscribable { get; set; }
        public string Name { get { return Definition == null ? null : Definition.Name; } }
        public IClientDevice Device { get; set; }
        public IWidget Widget { get; set; }
        public ControlDefinition Definition { get; set; }
        public IResourceProvider ResourceProvider { get { return Device == null ? null : Device.ResourceProvider; } }
        public IEnumerable<IWidgetMediator> MediatorCollection { get; } = new List<IWidgetMediator>();
        public BindableItemCollection BindableItemCollection { get { return new BindableItemCollection(_Items); } }

        public void Register(IControl control)
        {
            string name = control.Definition == null ? string.Empty : control.Definition.Name ?? string.Empty;
            if (!_ControlDictionary.ContainsKey(name)) _ControlDictionary[name] = new List<IControl>();
            _ControlDictionary[name].Add(control);
        }

        public virtual IControl GetControl(string name)
        {
            return name != null && _ControlDictionary.ContainsKey(name) ? _ControlDictionary[name].LastOrDefault() : null;
        }

        public virtual void CancelRequests() { }
        public void Initialize() { }

        public void Activate()
        {
            IsActive = true;
            Subscribe();
        }

        public void Deactivate()
        {
            IsActive = false;
            UnSubscribe();
        }

        /// <summary>Reads every bound item from the device once.</summary>
        public void Subscribe()
        {
            _Subscribed = true;
            RefreshWidgetItems();
        }

        public void UnSubscribe() { _Subscribed = false; }

        public void RefreshWidgetItems()
        {
            ReadAsync(new OperationContext { OperationMode = OperationMode.Online }, new DpiList<ReadSpecifier>(_Items.Keys.Select(k => new ReadSpecifier(k))), null);
        }

        public void CancelChanges()
        {
            foreach (DataItem item in _Items.Values.Where(i => i.IsHot)) item.Value = item.DeviceValue;
            OnHotStateChanged();
        }

        public void Close() { UnSubscribe(); }

        public void Dispose()
        {
            UnSubscribe();
            foreach (IControl control in _ControlDictionary.Values.SelectMany(c => c).ToList()) control.Dispose();
            _ControlDictionary.Clear();
        }

        /// <summary>Raised by ExecuteEvent: the name of a widget event for the mediators and operations that listen.</summary>
        public event Action<string> EventExecuted;

        public void ExecuteEvent(string eventName)
        {
            if (EventExecuted != null) EventExecuted(eventName);
        }

        public IDataItem GetItem(string name)
        {
            DataItem item;
            return name != null && _Items.TryGetValue(name, out item) ? item : GetOrCreateBindableDataItem(name);
        }

        public IDataItem GetOrCreateBindableDataItem(string name)
        {
            DataItem item;
            if (name == null || _Items.TryGetValue(name, out item)) return name == null ? null : _Items[name];
            VariableDefinition definition = Device == null ? null : Device.FDADeviceConfiguration.GetVariableDefinition(name);
            if (definition == null) return null;
            item = new DataItem(definition);
            item.PropertyChanged += delegate(object s, PropertyChangedEventArgs e) { if (e.PropertyName == "UserValue") OnHotStateChanged(); };
            _Items[name] = item;
            return item;
        }

        private void OnHotStateChanged()
        {
            if (WidgetHotStateChanged != null) WidgetHotStateChanged();
        }

        public WriteSpecifier GetItemValue(string name)
        {
            DataItem item = GetItem(name) as DataItem;
            return item == null ? null : new WriteSpecifier(name, DataTypes.DataValues.DataValue.GetDataValue(Type(item), item.Value));
        }

        private static DataTypes.DataValues.DataType Type(DataItem item)
        {
            DataTypes.DataValues.DataType type;
            return Enum.TryParse(item.Definition.DataType, true, out type) ? type : DataTypes.DataValues.DataType.String;
        }

        public DpiList<WriteSpecifier> GetHotItems()
        {
            return new DpiList<WriteSpecifier>(_Items.Values.Where(i => i.IsHot).Select(i => GetItemValue(i.Name)));
        }

        public IAsyncResult ReadAsync(OperationContext context, DpiList<ReadSpecifier> specifiers, DeviceReadCallback callback)
        {
            return Device.Read(context, specifiers, delegate(DpiList<ReadResult> results)
            {
                foreach (ReadResult result in results.Where(r => !r.IsStatusBad()))
                {
                    DataItem item;
                    if (_Items.TryGetValue(result.Name, out item) && !item.IsHot) item.Value = result.GetValue();
                }
                if (callback != null) callback(results);
            }, null, null);
        }

        public IAsyncResult WriteAsync(OperationContext context, DpiList<WriteSpecifier> specifiers, DeviceWriteCallback callback)
        {
            return Device.Write(context, specifiers, delegate(DpiList<WriteResult> results) { if (callback != null) callback(results); }, null, null);
        }

        public void WriteHotItemsAsync(Priorities priority, DeviceWriteCallback callback)
        {
            Device.Write(new OperationContext { OperationMode = OperationMode.Online, Priority = priority }, GetHotItems(), callback, null, null);
        }

        /// <summary>Items written well take the written value as the device's.</summary>
        public void ClearHotItems(DpiList<WriteResult> results)
        {
            foreach (WriteResult result in results.Where(r => !r.IsStatusBad()))
            {
                DataItem item;
                if (_Items.TryGetValue(result.Name, out item)) item.Value = item.UserValue;
            }
            OnHotStateChanged();
        }

        /// <summary>Shows the failed writes; true when there were any.</summary>
        public bool HandleErrorWarningMessages(DpiList<WriteResult> results)
        {
            List<WriteResult> bad = results.Where(r => r.IsStatusBad()).ToList();
            if (bad.Count > 0 && Device != null)
            {
                string text = string.Join(Environment.NewLine, bad.Select(r => r.Name + ": " + (r.DiagnosticInfo == null ? r.StatusCode.ToString() : r.DiagnosticInfo.ErrorText.Text)));
                Device.ShowMessageBox(text, Name, MessageButtons.OK, MessageType.Warning, Common.MessageBoxResult.OK);
            }
            return bad.Count > 0;
        }
    }

    /// <summary>The widget the factory builds: its definition's children as controls, stacked.</summary>
    public partial class Widget : UserControl, IWidget
    {
        public event WidgetHotStateChangeDelegate WidgetHotStateChanged;
        public UIWidgetCollection Widgets { get; set; }
        public ILogger Logger { get; set; }
        public bool EnableCloseWidget { get; set; }
        public ControlDefinition Definition { get; set; }
        public IWidgetController Controller { get; set; }
        public IClientDevice Device { get; set; }
        public bool Enabled { get { return IsEnabled; } set { IsEnabled = value; } }
        public bool Visible { get { return Visibility == Visibility.Visible; } set { Visibility = value ? Visibility.Visible : Visibility.Collapsed; } }
        public string WidgetName { get; set; }
        public OperationMode Mode { get; set; }
        public bool IsDirty { get { return Controller != null && Controller.IsDirty; } }

        public event PropertyChangedEventHandler PropertyChanged;

        public void Initialize()
        {
            Controller = new WidgetController(Device, Logger) { Definition = Definition, Widget = this };
            Controller.WidgetHotStateChanged += OnWidgetHotStateChanged;
            StackPanel panel = new StackPanel();
            foreach (ControlDefinition child in Definition.Children.OfType<ControlDefinition>())
            {
                UIElement element = Device.ControlFactory.CreateControl(Controller, child) as UIElement;
                if (element != null) panel.Children.Add(element);
            }
            Content = panel;
        }

        public void ActivateWidget() { Controller.Activate(); }
        public void DeactivateWidget() { Controller.Deactivate(); }
        public void CancelChanges() { Controller.CancelChanges(); }

        public void OnWidgetHotStateChanged()
        {
            if (WidgetHotStateChanged != null) WidgetHotStateChanged();
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsDirty"));
        }

        public void Close() { Controller.Close(); }
        public void SetHeaderLabel(string label) { Tag = label; }
        public void SetEnableState(bool state) { Enabled = state; }
        public void ClearHotItems() { Controller.CancelChanges(); }
        public void Remove(string widgetName) { if (Widgets != null) Widgets.RemoveAll(w => w.WidgetName == widgetName); }
        public void RemoveAll() { if (Widgets != null) Widgets.Clear(); }
        public void Dispose() { if (Controller != null) Controller.Dispose(); }
    }

    /// <summary>Makes the control or widget that a definition's Type names (a type name, assembly-qualified if need be).</summary>
    public partial class ControlFactory
    {
        private readonly ILogger _Log;
        public ControlFactory(ILogger logger) { _Log = logger; }

        private object Create(ControlDefinition definition)
        {
            Type type = definition == null || definition.Type == null ? null : Configuration.ConfigurationReader.FindType(definition.Type) ?? System.Type.GetType(definition.Type, false);
            if (type == null && _Log != null) _Log.Error("ControlFactory: no type for " + (definition == null ? "null" : definition.Name + " (" + definition.Type + ")"));
            return type == null ? null : Activator.CreateInstance(type);
        }

        public IControl CreateControl(IWidgetController controller, ControlDefinition definition)
        {
            IControl control = Create(definition) as IControl;
            if (control == null) return null;
            control.Definition = definition;
            control.Controller = controller;
            control.Device = controller.Device;
            control.Logger = _Log;
            control.Initialize();
            WidgetController owner = controller as WidgetController;
            if (owner != null) owner.Register(control);
            return control;
        }

        public IWidget CreateWidget(IClientDevice device, ControlDefinition definition, OperationMode mode)
        {
            IWidget widget = (Create(definition) as IWidget) ?? new Widget();
            widget.Device = device;
            widget.Definition = definition;
            widget.WidgetName = definition.Name;
            widget.Mode = mode;
            widget.Logger = _Log;
            widget.Initialize();
            return widget;
        }
    }
}

namespace uDPI.Controls
{
    using uDPI.UI;

    /// <summary>Base of the framework's controls: a content element bound to a controller and a device.</summary>
    public partial class Control : UserControl, IControl
    {
        public ControlDefinition Definition { get; set; }
        public IWidgetController Controller { get; set; }
        public IClientDevice Device { get; set; }
        public ILogger Logger { get; set; }
        protected ILogger _Log { get { return Logger; } set { Logger = value; } }
        public virtual bool Enabled { get { return IsEnabled; } set { IsEnabled = value; } }
        public bool Visible { get { return Visibility == Visibility.Visible; } set { Visibility = value ? Visibility.Visible : Visibility.Collapsed; } }
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void Initialize()
        {
            if (Logger == null && Device != null) Logger = Device.Logger;
            if (Definition != null)
            {
                Enabled = Definition.Enabled;
                Visible = Definition.Visible;
            }
        }

        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        public void Dispose() { Dispose(true); }

        protected virtual void Dispose(bool disposing)
        {
            Controller = null;
            Device = null;
        }
    }
}
