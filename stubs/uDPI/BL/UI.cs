// Stand-in for the uDPI UI framework's bases of the business logic (uDPI.UI, uDPI.UI.Operations, uDPI.UI.Mediators):
// operations, widget mediators and their read/write hooks, method pages (made by class name) and the wizard that shows them, and the
// members of the widget controller and data items that the business logic calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using uDPI.Common;
using uDPI.Data;
using uDPI.DataTypes;
using uDPI.Device;
using uDPI.Localization;
using uDPI.Log;

namespace uDPI.UI
{
    /// <summary>A mediator of a widget: the framework calls its hooks around the widget's edits, reads and writes.</summary>
    public partial interface IWidgetMediator : IDisposable
    {
        string Name { get; }
    }

    public partial interface IWidgetController
    {
        void SetValue(string itemName, string value);
    }

    /// <summary>The widget's bound data items, by name.</summary>
    public partial class BindableItemCollection : IEnumerable<IDataItem>
    {
        private readonly IDictionary<string, DataItem> _Items;
        public BindableItemCollection(IDictionary<string, DataItem> items) { _Items = items; }
        public IDataItem this[string name] { get { DataItem item; return name != null && _Items.TryGetValue(name, out item) ? item : null; } }
        public bool Contains(string name) { return name != null && _Items.ContainsKey(name); }
        public IEnumerator<IDataItem> GetEnumerator() { return _Items.Values.Cast<IDataItem>().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public partial class WidgetController
    {
        /// <summary>Sets the item's value as if read from the device (not hot).</summary>
        public void SetValue(string itemName, string value)
        {
            IDataItem item = GetItem(itemName);
            if (item != null) item.SetValue(value);
        }

        /// <summary>Takes values read elsewhere (e.g. a shared live read) into the bound items.</summary>
        public void UpdateReadItemsValue(DpiList<ReadResult> results)
        {
            foreach (ReadResult result in results.Where(r => !r.IsStatusBad()))
            {
                IDataItem item = GetItem(result.Name);
                if (item != null) item.Value = result.GetValue();
            }
        }
    }

    public partial class ReadResultItemsEventArgs : EventArgs
    {
        public ReadResultItemsEventArgs(DpiList<ReadResult> response) { Response = response; }
        public DpiList<ReadResult> Response { get; private set; }
    }

    public partial class WriteItemsEventArgs : EventArgs
    {
        public WriteItemsEventArgs(DpiList<WriteSpecifier> itemsToWrite) { ItemsToWrite = itemsToWrite; }
        public DpiList<WriteSpecifier> ItemsToWrite { get; private set; }
    }

    public partial class WriteResultItemsEventArgs : EventArgs
    {
        public WriteResultItemsEventArgs(DpiList<WriteResult> writeResults) { WriteResults = writeResults; }
        public DpiList<WriteResult> WriteResults { get; private set; }
    }

    public delegate void LoadNextCallback();

    public delegate void LoadCancelCallback();

    public enum MethodPageButtonState { DEFAULT, NEXT, PREVIOUS, CANCEL, LAST, DEACTIVATED_NEXT, DEACTIVATED_PREVIOUS, Back, Busy, Cancel, Next }

    /// <summary>The method widget that shows method pages one after the other.</summary>
    public partial interface IWizard
    {
        void AddMethodPage(string pageName);
        void SetActionButtonState(MethodPageButtonState state);
        void LoadAbortOrErrorPageAfterWriteFail(DpiList<WriteResult> results, string title, string message, string pageName, LoadNextCallback callback);
        void LoadAbortOrErrorPageAfterReadFail(DpiList<ReadResult> results, string title, string message, string pageName, LoadNextCallback callback);
    }

    /// <summary>A page of a method: the wizard enters it, and asks it to go on (Next) or to cancel.</summary>
    public partial class MethodPage : IMethodPage, IDisposable
    {
        protected ILogger _Log;
        public MethodPage(ILogger logger) { _Log = logger; }
        public IWidgetController Controller { get; set; }
        public IWizard Wizard { get; set; }
        public virtual void Enter() { }
        public virtual void ReEnter() { }
        public virtual void OnNext(LoadNextCallback callback) { if (callback != null) callback(); }
        public virtual void OnCancel(LoadCancelCallback callback) { if (callback != null) callback(); }
        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool disposable) { }
    }

    public partial class ControlFactory
    {
        /// <summary>A page of a method by its class (ctor (ILogger)); without a class, a page with no logic of its own.</summary>
        public MethodPage CreateMethodPage(string typeName, IWidgetController controller, IWizard wizard)
        {
            MethodPage page = string.IsNullOrEmpty(typeName) ? new MethodPage(_Log) : CreateInstance(typeName, _Log, _Log) as MethodPage;
            if (page != null)
            {
                page.Controller = controller;
                page.Wizard = wizard;
            }
            return page;
        }
    }
}

namespace uDPI.UI.Operations
{
    /// <summary>An operation of a widget (a button's action), made by the framework from its definition's Type.</summary>
    public abstract partial class OperationBase
    {
        protected IWidgetController _WidgetController;
        protected IClientDevice _Device;
        protected ILogger _Log;

        protected OperationBase(OperationDefinition definition, IWidgetController widgetController, ILogger logger)
        {
            _WidgetController = widgetController;
            _Device = widgetController == null ? null : widgetController.Device;
            _Log = logger;
        }

        public abstract bool Execute();
    }
}

namespace uDPI.UI.Mediators
{
    /// <summary>Base of the widget mediators: empty hooks the framework calls around the widget's edits, reads and writes.</summary>
    public partial class WidgetMediatorBase : IWidgetMediator
    {
        protected IWidgetController _WidgetController;
        protected IClientDevice _Device;
        protected IResourceProvider _ResourceProvider;
        protected ILogger _Log;

        public WidgetMediatorBase(string name, IWidgetController widgetController, ILogger logger)
        {
            Name = name;
            _WidgetController = widgetController;
            _Device = widgetController == null ? null : widgetController.Device;
            _ResourceProvider = widgetController == null ? null : widgetController.ResourceProvider;
            _Log = logger;
        }

        public string Name { get; private set; }
        public virtual void Initialize() { }
        public virtual void OnWidgetActivate() { }
        public virtual void OnWidgetDeactivate() { }
        public virtual void OnPreEditAction(object sender, DataItemEventArgs eventArgs) { }
        public virtual void OnPostEditAction(object sender, DataItemEventArgs eventArgs) { }
        public virtual void OnDeviceValueChanged(object sender, DataItemEventArgs eventArgs) { }
        public virtual void OnPostReadAction(object source, ReadResultItemsEventArgs eventArgs) { }
        public virtual void OnPreWriteAction(object source, WriteItemsEventArgs eventArgs) { }
        public virtual void OnPostWriteAction(object source, WriteResultItemsEventArgs eventArgs) { }
        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool disposable) { }
    }
}

namespace uDPI.Data
{
    public partial interface IDataItem
    {
        bool Enabled { set; }
        void SetValue(string value);
    }

    public partial class DataItem
    {
        private bool _Enabled = true;

        public bool Enabled
        {
            get { return _Enabled; }
            set { _Enabled = value; OnPropertyChanged("Enabled"); }
        }

        /// <summary>Sets the value as if read from the device.</summary>
        public void SetValue(string value) { Value = value; }
    }
}
