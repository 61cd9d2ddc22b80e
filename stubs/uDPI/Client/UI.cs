// Stand-in for the uDPI UI framework (uDPI.UI, uDPI.Controls): controls and widgets built from the package's UI
// definitions, and the widget controller that binds them to the device's data items and reads and writes them,
// makes the mediators its widget names and calls their hooks, and runs the operations of the widget's events.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using uDPI.Common;
using uDPI.Configuration;
using uDPI.Core;
using uDPI.Data;
using uDPI.DataTypes;
using uDPI.Delegates;
using uDPI.Device;
using uDPI.Localization;
using uDPI.Log;
using uDPI.UI.Mediators;
using uDPI.UI.Operations;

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
        private readonly List<IWidgetMediator> _Mediators = new List<IWidgetMediator>();
        private bool _Subscribed;
        private Timer _Timer;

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
        public IEnumerable<IWidgetMediator> MediatorCollection { get { return _Mediators; } }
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

        /// <summary>Binds the items the definition subscribes to (SubscribeItemDefinition) and makes the mediators it names
        /// (WidgetMediatorDefinition: Name is the mediator's type, and its name), honouring IncludeIf.</summary>
        public void Initialize()
        {
            if (Definition == null || _Mediators.Count > 0) return;
            foreach (IConfigurationElement item in Elements("SubscribeItemDefinition")) GetOrCreateBindableDataItem(item.Name);
            foreach (IConfigurationElement definition in Elements("WidgetMediatorDefinition").Where(Included).ToList())
            {
                IWidgetMediator mediator = ControlFactory.CreateInstance(definition.Name, _Log, definition.Name, this, _Log) as IWidgetMediator;
                if (mediator != null) _Mediators.Add(mediator);
            }
            Each(m => m.Initialize());
        }

        /// <summary>The elements of the widget's definition (at any depth) whose class has the name.</summary>
        private IEnumerable<IConfigurationElement> Elements(string className)
        {
            return Definition.Descendants<IConfigurationElement>().Where(e => e.GetType().Name == className);
        }

        private static object Property(object element, string name)
        {
            PropertyInfo property = element == null ? null : element.GetType().GetProperty(name);
            return property == null ? null : property.GetValue(element, null);
        }

        /// <summary>An element without IncludeIf, or whose IncludeIf names a feature that is on.</summary>
        private bool Included(IConfigurationElement element)
        {
            string includeIf = Property(element, "IncludeIf") as string;
            return string.IsNullOrEmpty(includeIf) || (Device != null && Device.IsFeatureEnabled(includeIf));
        }

        /// <summary>Calls a hook of every mediator; a mediator that fails is logged and the others still run.</summary>
        private void Each(Action<WidgetMediatorBase> hook)
        {
            foreach (WidgetMediatorBase mediator in _Mediators.OfType<WidgetMediatorBase>().ToList())
            {
                try { hook(mediator); }
                catch (Exception e) { if (_Log != null) _Log.Error("WidgetController " + Name + ": mediator " + mediator.Name + ": " + e); }
            }
        }

        private OperationContext Context()
        {
            return new OperationContext { OperationMode = Widget != null && Widget.Mode == OperationMode.Offline ? OperationMode.Offline : OperationMode.Online };
        }

        public void Activate()
        {
            IsActive = true;
            Each(m => m.OnWidgetActivate());
            Subscribe();
        }

        public void Deactivate()
        {
            IsActive = false;
            UnSubscribe();
            Each(m => m.OnWidgetDeactivate());
        }

        /// <summary>Reads every bound item from the device, again every UpdateInterval ms of the widget definition if it has one.</summary>
        public void Subscribe()
        {
            _Subscribed = true;
            RefreshWidgetItems();
            int interval = Convert.ToInt32(Property(Definition, "UpdateInterval") ?? 0);
            if (interval > 0 && _Timer == null) _Timer = new Timer(s => { if (_Subscribed) RefreshWidgetItems(); }, null, interval, interval);
        }

        public void UnSubscribe()
        {
            _Subscribed = false;
            if (_Timer != null) _Timer.Dispose();
            _Timer = null;
        }

        /// <summary>Reads the bound items; the mediators see the results (OnPostReadAction).</summary>
        public void RefreshWidgetItems()
        {
            ReadAsync(Context(), new DpiList<ReadSpecifier>(_Items.Keys.ToList().Select(k => new ReadSpecifier(k))), results =>
            {
                if (results != null) Each(m => m.OnPostReadAction(this, new ReadResultItemsEventArgs(results)));
            });
        }

        public void CancelChanges()
        {
            foreach (DataItem item in _Items.Values.Where(i => i.IsHot)) item.Value = item.DeviceValue;
            OnHotStateChanged();
        }

        /// <summary>A closed widget leaves the device's open widgets.</summary>
        public void Close()
        {
            UnSubscribe();
            ClientDevice client = Device as ClientDevice;
            if (client != null) client.RemoveWidget(this);
        }

        public void Dispose()
        {
            UnSubscribe();
            Each(m => m.Dispose());
            _Mediators.Clear();
            foreach (IControl control in _ControlDictionary.Values.SelectMany(c => c).ToList()) control.Dispose();
            _ControlDictionary.Clear();
            ClientDevice client = Device as ClientDevice;
            if (client != null) client.RemoveWidget(this);
        }

        /// <summary>Raised by ExecuteEvent: the name of a widget event for the mediators and operations that listen.</summary>
        public event Action<string> EventExecuted;

        /// <summary>Runs the operations (their definition's Type, ctor (definition, controller, logger)) of the widget's
        /// EventDefinition of that name, when its IncludeIf allows; a name with no event but a package widget of that name
        /// opens the widget through the frame: a method widget as a method, any other as a popup.</summary>
        public void ExecuteEvent(string eventName)
        {
            if (EventExecuted != null) EventExecuted(eventName);
            IConfigurationElement definition = Definition == null ? null : Elements("EventDefinition").FirstOrDefault(e => e.Name == eventName);
            if (definition == null)
            {
                ControlDefinition widget = Device == null || Device.UIConfiguration == null ? null : Device.UIConfiguration.GetWidgetDefinition(eventName);
                ClientDevice client = Device as ClientDevice;
                if (widget != null && client != null) client.Launch(eventName, widget.GetType().Name == "MethodWidgetDefinition");
                else if (_Log != null) _Log.Error("WidgetController " + Name + ": no event or widget " + eventName);
                return;
            }
            if (!Included(definition)) return;
            foreach (OperationDefinition operation in definition.Children.OfType<OperationDefinition>().ToList())
            {
                OperationBase instance = ControlFactory.CreateInstance(operation.Type, _Log, operation, this, _Log) as OperationBase;
                if (instance != null) instance.Execute();
            }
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
            item = NewItem(definition);
            item.PropertyChanged += delegate(object s, PropertyChangedEventArgs e) { if (e.PropertyName == "UserValue" || e.PropertyName == "IsHot") OnHotStateChanged(); };
            item.UserValueCommitted += delegate { Each(m => m.OnPostEditAction(this, new DataItemEventArgs(item))); };
            _Items[name] = item;
            return item;
        }

        private static Type _EnumItemType;

        /// <summary>The item of a variable; of an enumerated variable, the data item class of the loaded assemblies that
        /// takes the enumeration (ctor (VariableDefinition, EnumerationDefinition)), so its value is an enumeration item.</summary>
        private DataItem NewItem(VariableDefinition definition)
        {
            EnumerationDefinition enumeration = string.IsNullOrEmpty(definition.Enum) ? null : Device.FDADeviceConfiguration.GetEnumeration(definition.Enum);
            Type[] signature = { typeof(VariableDefinition), typeof(EnumerationDefinition) };
            if (enumeration != null && _EnumItemType == null)
            {
                _EnumItemType = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                    .FirstOrDefault(t => t.IsSubclassOf(typeof(DataItem)) && !t.IsAbstract && t.GetConstructor(signature) != null);
            }
            return enumeration != null && _EnumItemType != null ? (DataItem)Activator.CreateInstance(_EnumItemType, definition, enumeration) : new DataItem(definition);
        }

        private void OnHotStateChanged()
        {
            if (WidgetHotStateChanged != null) WidgetHotStateChanged();
        }

        public WriteSpecifier GetItemValue(string name)
        {
            DataItem item = GetItem(name) as DataItem;
            if (item == null) return null;
            // Text that doesn't convert to the item's type goes as it stands, for the device to refuse.
            DataTypes.DataValues.DataValue value;
            return new WriteSpecifier(name, DataTypes.DataValues.DataValue.TryGetDataValue(Type(item), item.Value, out value) ? value : new DataTypes.DataValues.DataValue(Type(item), item.Value));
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
                foreach (ReadResult result in results == null ? new ReadResult[0] : results.Where(r => !r.IsStatusBad()).ToArray())
                {
                    DataItem item;
                    if (!_Items.TryGetValue(result.Name, out item) || item.IsHot) continue;
                    bool changed = !Equals(Convert.ToString(item.Value), Convert.ToString(result.GetValue()));
                    item.Value = result.GetValue();
                    if (changed) Each(m => m.OnDeviceValueChanged(this, new DataItemEventArgs(item)));
                }
                if (callback != null) callback(results);
            }, null, null);
        }

        public IAsyncResult WriteAsync(OperationContext context, DpiList<WriteSpecifier> specifiers, DeviceWriteCallback callback)
        {
            return Device.Write(context, specifiers, delegate(DpiList<WriteResult> results) { if (callback != null) callback(results); }, null, null);
        }

        /// <summary>Writes the changed items; the mediators may add to them first (OnPreWriteAction) and see the results (OnPostWriteAction).</summary>
        public void WriteHotItemsAsync(Priorities priority, DeviceWriteCallback callback)
        {
            OperationContext context = Context();
            context.Priority = priority;
            WriteItemsEventArgs items = new WriteItemsEventArgs(GetHotItems());
            Each(m => m.OnPreWriteAction(this, items));
            Device.Write(context, items.ItemsToWrite, delegate(DpiList<WriteResult> results)
            {
                if (results != null) Each(m => m.OnPostWriteAction(this, new WriteResultItemsEventArgs(results)));
                if (callback != null) callback(results);
            }, null, null);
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

    /// <summary>The widget the factory builds: its definition's children as controls (a layout builds its own children), stacked.</summary>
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

        /// <summary>Builds the controls, then the controller's mediators; again from the start when called again.</summary>
        public void Initialize()
        {
            if (Controller != null) Controller.Dispose();
            Controller = new WidgetController(Device, Logger) { Definition = Definition, Widget = this };
            Controller.WidgetHotStateChanged += OnWidgetHotStateChanged;
            StackPanel panel = new StackPanel();
            foreach (ControlDefinition child in Definition.Children.OfType<ControlDefinition>())
            {
                UIElement element = Device.ControlFactory.CreateControl(Controller, child) as UIElement;
                if (element != null) panel.Children.Add(element);
            }
            Content = panel;
            Controller.Initialize();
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
        /// <summary>The definition's name, as the framework's widgets name themselves.</summary>
        public override string ToString() { return Definition == null || Definition.Name == null ? string.Empty : Definition.Name; }
    }

    /// <summary>Makes the control or widget that a definition's Type names (a type name, assembly-qualified if need be),
    /// and the other classes the package names: mediators, operations, method pages, features.</summary>
    public partial class ControlFactory
    {
        private readonly ILogger _Log;
        public ControlFactory(ILogger logger) { _Log = logger; }

        /// <summary>The type a package names: a configuration element or a type by name, else a type of the named
        /// assembly beside uDPI's (a host such as the frame may probe elsewhere).</summary>
        public static Type FindType(string name)
        {
            Type type = string.IsNullOrEmpty(name) ? null : ConfigurationReader.FindType(name) ?? System.Type.GetType(name, false);
            string[] parts = type == null && name != null ? name.Split(',') : new string[0];
            string file = parts.Length > 1 ? Path.Combine(Path.GetDirectoryName(typeof(ControlFactory).Assembly.Location), parts[1].Trim() + ".dll") : null;
            return file != null && File.Exists(file) ? Assembly.LoadFrom(file).GetType(parts[0].Trim(), false) : type;
        }

        /// <summary>An instance of the named type made with these constructor arguments; null (and logged) when there is no such type or constructor.</summary>
        public static object CreateInstance(string typeName, ILogger logger, params object[] args)
        {
            Type type = FindType(typeName);
            try
            {
                if (type != null) return Activator.CreateInstance(type, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, args, null);
            }
            catch (Exception e) when (e is MissingMethodException || e is TargetInvocationException)
            {
                if (logger != null) logger.Error("ControlFactory: " + typeName + ": " + (e.InnerException ?? e).Message);
                return null;
            }
            if (logger != null) logger.Error("ControlFactory: no type " + typeName);
            return null;
        }

        private object Create(ControlDefinition definition)
        {
            return definition == null || definition.Type == null ? null : CreateInstance(definition.Type, _Log);
        }

        /// <summary>The control of the definition's Type, unless its IncludeIf names a feature that is off.</summary>
        public IControl CreateControl(IWidgetController controller, ControlDefinition definition)
        {
            if (definition != null && !string.IsNullOrEmpty(definition.IncludeIf) && controller.Device != null && !controller.Device.IsFeatureEnabled(definition.IncludeIf)) return null;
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
    public partial class Control : UserControl, IControl, INotifyPropertyChanged
    {
        public ControlDefinition Definition { get; set; }
        public IWidgetController Controller { get; set; }
        public IClientDevice Device { get; set; }
        public ILogger Logger { get; set; }
        protected ILogger _Log { get { return Logger; } set { Logger = value; } }
        /// <summary>Taken from any thread, as the framework's controls do: handed to the control's dispatcher.</summary>
        public virtual bool Enabled { get { return Dispatcher.Invoke(() => IsEnabled); } set { Dispatcher.Invoke(() => IsEnabled = value); } }
        public bool Visible { get { return Dispatcher.Invoke(() => Visibility == Visibility.Visible); } set { Dispatcher.Invoke(() => Visibility = value ? Visibility.Visible : Visibility.Collapsed); } }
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
