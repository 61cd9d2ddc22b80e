// Stand-in for the uDPI client data model (uDPI.Data, uDPI.Localization, uDPI.Core.DPIBase, uDPI.UI.Validators): the
// bindable data item of a package variable (device value, user value, hot state), the string provider and its
// language change, the notifying base class, and the input validator.
using System;
using System.ComponentModel;
using uDPI.Common;
using uDPI.Configuration;
using uDPI.Log;

namespace uDPI.Data
{
    public partial interface IDataItem : INotifyPropertyChanged
    {
        string Name { get; }
        object Value { get; set; }
        bool IsHot { get; set; }
        bool IsInvalidData { get; set; }
    }

    public partial class DataItemEventArgs : EventArgs
    {
        public DataItemEventArgs(IDataItem item) { Item = item; }
        public IDataItem Item { get; private set; }
    }

    /// <summary>A variable as the UI holds it: the value read from the device and the value the user typed (hot until written).</summary>
    public partial class DataItem : IDataItem
    {
        private object _DeviceValue, _UserValue;
        private IOStatus _Status;
        private bool _IsHot;

        public DataItem(VariableDefinition definition) { Definition = definition; }

        public event PropertyChangedEventHandler PropertyChanged;
        public VariableDefinition Definition { get; private set; }
        public string Name { get { return Definition.Name; } }
        /// <summary>Tells its listeners when it changes, as when a control gives an emptied box its device value back.</summary>
        public bool IsHot
        {
            get { return _IsHot; }
            set { if (_IsHot == value) return; _IsHot = value; OnPropertyChanged("IsHot"); }
        }

        public bool IsInvalidData { get; set; }
        public bool IsDynamicData { get; set; }
        public string ValidationError { get; set; }
        public object DeviceValue { get { return _DeviceValue; } }
        public object UserValue { get { return _UserValue; } }

        public IOStatus Status
        {
            get { return _Status; }
            set { _Status = value; OnPropertyChanged("Status"); }
        }

        /// <summary>The user's value while hot, else the device's; setting it stores a value read from the device.</summary>
        public object Value
        {
            get { return IsHot ? _UserValue : _DeviceValue; }
            set
            {
                _DeviceValue = _UserValue = value;
                IsHot = false;
                OnPropertyChanged("Value");
            }
        }

        /// <summary>Raised when a control commits the user's value (SetUserValue, as it does when the user leaves the box), not on each keystroke.</summary>
        internal event EventHandler UserValueCommitted;

        public void SetUserValue(object value)
        {
            StoreUserValue(value);
            // The committed value is the one the item shows (a control's box takes it back).
            OnPropertyChanged("Value");
            if (UserValueCommitted != null) UserValueCommitted(this, EventArgs.Empty);
        }

        /// <summary>A keystroke: the value and the hot state follow it, the edit is not committed yet.</summary>
        public void SetUserChangedValue(object value)
        {
            IsHot = !Equals(Convert.ToString(value), Convert.ToString(_DeviceValue));
            StoreUserValue(value);
        }

        private void StoreUserValue(object value)
        {
            _UserValue = value;
            OnPropertyChanged("UserValue");
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }
    }
}

namespace uDPI.Localization
{
    public delegate void LanguageChangedDelegate(string culture);

    public partial interface IResourceProvider
    {
        string GetString(string key);
        event LanguageChangedDelegate LanguageChanged;
        bool ChangeLanguage(string culture);
    }
}

namespace uDPI.Device
{
    public partial class ResourceProvider : uDPI.Localization.IResourceProvider
    {
        public event uDPI.Localization.LanguageChangedDelegate LanguageChanged;

        /// <summary>Loads the culture's strings and tells the listeners.</summary>
        public bool ChangeLanguage(string culture)
        {
            bool loaded = LoadLanguageCulture(culture);
            if (loaded && LanguageChanged != null) LanguageChanged(culture);
            return loaded;
        }
    }
}

namespace uDPI.Core
{
    public partial class DPIBase : INotifyPropertyChanged, IDisposable
    {
        protected ILogger _Log;
        public DPIBase(ILogger logger) { _Log = logger; }
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }

        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool disposing) { PropertyChanged = null; }
    }
}

namespace uDPI.UI.Validators
{
    public partial interface IValidator
    {
        ValidatorDefinition Definition { set; }
        bool IsValid(string text);
    }
}
