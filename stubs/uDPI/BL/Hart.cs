// Stand-in for the uDPI parts the business logic's HART commands and features build on (uDPI.HART, uDPI.DataAccess,
// uDPI.Feature, uDPI.Device.IDeviceBase): a package HART command that packs its request from write or read
// specifiers, the data source it reads missing request values through, and a device feature fed by read results
// (made by the class that the package's feature definition names).
using System.Linq;
using uDPI.Common;
using uDPI.Configuration;
using uDPI.Core;
using uDPI.DataAccess;
using uDPI.DataTypes;
using uDPI.Device;
using uDPI.Localization;
using uDPI.Log;

namespace uDPI.DataAccess
{
    /// <summary>Where a command gets the values of its request fields that the request itself does not carry.</summary>
    public partial interface IDataSource { }
}

namespace uDPI.HART
{
    /// <summary>Reads variables from the connected device (online, by the package's HART commands).</summary>
    public partial class HartDataSource : IDataSource
    {
        private readonly DeviceAccess _Access;
        public HartDataSource(DeviceAccess access) { _Access = access; }

        public DpiList<ReadResult> Read(DpiList<ReadSpecifier> readSpecifiers)
        {
            return _Access.Read(new OperationContext { OperationMode = OperationMode.Online }, readSpecifiers);
        }
    }

    /// <summary>A HART command of the package (tag); Pack gives the request's data bytes, or null when the command is not asked for.</summary>
    public partial class HartCommand
    {
        protected IDataSource _DataSource;
        protected HartCommandDefinition _Definition;
        protected HartCommandConfiguration _Configuration;
        protected ILogger _Log;
        protected DpiList<Parameter> _Requests = new DpiList<Parameter>();
        protected DpiList<Parameter> _Responses = new DpiList<Parameter>();

        public HartCommand(IDataSource dataSource, HartCommandDefinition tag, HartCommandConfiguration config, ILogger logger)
        {
            _DataSource = dataSource;
            _Definition = tag;
            _Configuration = config;
            _Log = logger;
        }

        public byte CommandNumber { get { return _Definition.Number; } }

        /// <summary>The request with the written values (fields not written keep the package's value).</summary>
        public virtual byte[] Pack(IConfigurationElement transaction, DpiList<WriteSpecifier> writeSpecifiers)
        {
            if (!IsWriteTransactionRequested(transaction, writeSpecifiers)) return null;
            _Requests = _Configuration.GetRequestParameters(transaction);
            foreach (Parameter parameter in _Requests)
            {
                WriteSpecifier specifier = writeSpecifiers.Find(w => w.Name == parameter.Name);
                if (specifier != null) parameter.Value = specifier.GetValue();
            }
            _Responses = _Configuration.GetReplyParameters(transaction);
            return PackData();
        }

        public virtual byte[] Pack(IConfigurationElement transaction, DpiList<ReadSpecifier> readSpecifiers)
        {
            if (!IsReadTransactionRequested(transaction, readSpecifiers)) return null;
            _Requests = _Configuration.GetRequestParameters(transaction);
            _Responses = _Configuration.GetReplyParameters(transaction);
            return PackData();
        }

        /// <summary>True when a specifier writes a field of the transaction's request.</summary>
        protected bool IsWriteTransactionRequested(IConfigurationElement transaction, DpiList<WriteSpecifier> writeSpecifiers)
        {
            return writeSpecifiers != null && _Configuration.GetRequestParameters(transaction).Any(p => !p.IsConstant && writeSpecifiers.Any(w => w != null && w.Name == p.Name));
        }

        /// <summary>True when a specifier reads a field of the transaction's reply.</summary>
        protected bool IsReadTransactionRequested(IConfigurationElement transaction, DpiList<ReadSpecifier> readSpecifiers)
        {
            return readSpecifiers != null && _Configuration.GetReplyParameters(transaction).Any(p => !p.IsConstant && readSpecifiers.Any(r => r != null && r.Name == p.Name));
        }

        protected byte[] PackData()
        {
            return HartCodec.Pack(_Requests);
        }
    }
}

namespace uDPI.Device
{
    public partial interface IDeviceBase
    {
        IResourceProvider ResourceProvider { get; }
    }

    public partial interface IClientDevice : IDeviceBase { }
}

namespace uDPI.Device
{
    using System;
    using uDPI.Feature;
    using uDPI.UI;

    public partial class FeatureDefinition
    {
        private FeatureBase _Feature;

        /// <summary>Class of the feature (a FeatureBase, ctor (name, value, device, logger)) when code decides whether it is on, instead of Variable and Value.</summary>
        public string Type { get; set; }

        /// <summary>Made once from Type: reads the items the feature asks for through read, and asks it whether it is on.</summary>
        public bool IsEnabled(IDeviceBase device, ILogger logger, Func<DpiList<ReadSpecifier>, DpiList<ReadResult>> read)
        {
            _Feature = _Feature ?? ControlFactory.CreateInstance(Type, logger, Name, Value, device, logger) as FeatureBase;
            if (_Feature == null) return false;
            _Feature.UpdateFeatureValues(read(_Feature.GetFeatureItems()));
            return _Feature.IsFeatureEnabled(Name);
        }
    }
}

namespace uDPI.Feature
{
    public delegate void FeatureValueChangedDelegate(string featureName);

    /// <summary>A feature of the device: on or off by the values of the items it reads.</summary>
    public partial class FeatureBase
    {
        protected string _Name;
        protected IDeviceBase _Device;
        protected ILogger _Log;

        public FeatureBase(string name, IDeviceBase device, ILogger logger)
        {
            _Name = name;
            _Device = device;
            _Log = logger;
        }

        /// <summary>Raised when a read changes what the feature depends on.</summary>
        public event FeatureValueChangedDelegate FeatureValueChanged;

        public virtual DpiList<ReadSpecifier> GetFeatureItems() { return new DpiList<ReadSpecifier>(); }
        public virtual bool IsFeatureEnabled(string name) { return false; }
        public virtual void UpdateFeatureValues(DpiList<ReadResult> readResults) { }

        protected void _FeatureValueChanged(string name)
        {
            FeatureValueChangedDelegate handler = FeatureValueChanged;
            if (handler != null) handler(name);
        }
    }
}

namespace uDPI.DataTypes
{
    public partial class ReadResult
    {
        public StatusCode TransactionStatus { get { return StatusCode; } }
    }

    public partial class WriteResult
    {
        public StatusCode TransactionStatus { get { return StatusCode; } }
    }
}

namespace uDPI.Log
{
    public partial interface ILogger
    {
        void Warning(string message, LogType logType);
    }

    public partial class Logger
    {
        public void Warning(string message, LogType logType) { Write("WARN", message); }
    }
}
