// Stand-in for the uDPI device package interpreter, server side (uDPI.Core, uDPI.Device): loads the device package
// assembly, holds its variable, enumeration, print and HART command definitions, and reads and writes variables
// offline (through the offline channel) or online (HART commands packed from the package, sent through the
// online channel); variables stored Local (kept by the DTM only) always offline, fixed units as their value.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using uDPI.Common;
using uDPI.Communication;
using uDPI.Configuration;
using uDPI.DataTypes;
using uDPI.DataTypes.Communication.HART;
using uDPI.DataTypes.DataValues;
using uDPI.Delegates;
using uDPI.Device;
using uDPI.HART;
using uDPI.Log;
using uDPI.Util;

namespace uDPI.Core
{
    public enum Priorities { Normal, High }

    public partial class AssemblyPackageInformation
    {
        public AssemblyPackageInformation(string assemblyName, string version, string publicKeyToken, string path)
        {
            AssemblyName = assemblyName;
            Version = version;
            PublicKeyToken = publicKeyToken;
            Path = path;
        }

        public string AssemblyName { get; private set; }
        public string Version { get; private set; }
        public string PublicKeyToken { get; private set; }
        public string Path { get; private set; }
    }

    public partial interface IDPIPackage
    {
        Stream GetFileStream(string name);
    }

    /// <summary>The device package: an assembly whose embedded files are found by their file name.</summary>
    public partial class Package : IDPIPackage
    {
        private readonly Assembly _Assembly;

        public Package(AssemblyPackageInformation information)
        {
            _Assembly = Assembly.LoadFrom(System.IO.Path.Combine(information.Path ?? string.Empty, information.AssemblyName + ".dll"));
        }

        public Stream GetFileStream(string name)
        {
            string resource = _Assembly.GetManifestResourceNames().FirstOrDefault(r => r == name || r.EndsWith("." + name, StringComparison.OrdinalIgnoreCase));
            return resource == null ? null : _Assembly.GetManifestResourceStream(resource);
        }
    }

    public static partial class DeviceFactory
    {
        /// <summary>The server device over the package; null when the package can't be loaded.</summary>
        public static IServerDevice CreateDevice(uint languageId, string dtmName, AssemblyPackageInformation packageInformation, IOfflineCommunicationChannel offlineChannel)
        {
            DeviceModel model = DeviceModel.Load(languageId, packageInformation);
            return model == null ? null : new ServerDevice(model, offlineChannel);
        }
    }
}

namespace uDPI.Device
{
    using uDPI.Core;

    public partial class DpiAsyncOperationCancelledException : Exception
    {
        public DpiAsyncOperationCancelledException(string message)
            : base(message)
        {
        }
    }

    public partial class LanguageDefinition : ConfigurationElement
    {
        public string Code { get; set; }
        public string Culture { get; set; }
    }

    public partial class StringDefinition : ConfigurationElement
    {
        public string Value { get; set; }
    }

    /// <summary>A feature is on when its variable holds its Value.</summary>
    public partial class FeatureDefinition : ConfigurationElement
    {
        public string Variable { get; set; }
        public string Value { get; set; }
    }

    public partial class SupportedLanguages
    {
        public List<LanguageDefinition> Lanuguages { get; set; }
    }

    public partial class DeviceDefinition : ConfigurationElement
    {
        public DeviceDefinition()
        {
            SupportedLanguages = new SupportedLanguages { Lanuguages = new List<LanguageDefinition>() };
        }

        /// <summary>Path of the device graphic.</summary>
        public string Path { get; set; }
        /// <summary>The device type the package is for, as the device reports it.</summary>
        public string DeviceType { get; set; }
        /// <summary>Vendor, description and FDT classification (5: positioner) of the device the package is for.</summary>
        public string Vendor { get; set; }
        public string Descriptor { get; set; }
        public int Classification { get; set; }
        public SupportedLanguages SupportedLanguages { get; set; }
    }

    public partial class ResourceProvider
    {
        private readonly DeviceModel _Model;
        private Dictionary<string, string> _Strings = new Dictionary<string, string>();

        internal ResourceProvider(DeviceModel model, uint languageId)
        {
            _Model = model;
            LanguageDefinition language = model.Languages.FirstOrDefault(l => l.Code == languageId.ToString(CultureInfo.InvariantCulture)) ?? model.Languages.FirstOrDefault();
            if (language != null)
            {
                LoadLanguageCulture(language.Culture);
            }
        }

        public string Culture { get; private set; }

        /// <summary>The string of the key in the current language; the key itself when there is none.</summary>
        public string GetString(string key)
        {
            string text;
            return key != null && _Strings.TryGetValue(key, out text) ? text : key;
        }

        public bool LoadLanguageCulture(string culture)
        {
            LanguageDefinition language = _Model.Languages.FirstOrDefault(l => string.Equals(l.Culture, culture, StringComparison.OrdinalIgnoreCase));
            if (language == null)
            {
                return false;
            }
            _Strings = language.Children.OfType<StringDefinition>().GroupBy(s => s.Name).ToDictionary(g => g.Key, g => g.First().Value);
            Culture = language.Culture;
            return true;
        }
    }

    public partial class FDADeviceConfiguration
    {
        private readonly ConfigurationElement _Root;
        private readonly Dictionary<string, VariableDefinition> _Variables;

        internal FDADeviceConfiguration(ConfigurationElement root)
        {
            _Root = root;
            _Variables = root.Descendants<VariableDefinition>().GroupBy(v => v.Name).ToDictionary(g => g.Key, g => g.First());
        }

        public IEnumerable<VariableDefinition> Variables
        {
            get { return _Variables.Values; }
        }

        public VariableDefinition GetVariableDefinition(string name)
        {
            VariableDefinition definition;
            return name != null && _Variables.TryGetValue(name, out definition) ? definition : null;
        }

        public EnumerationDefinition GetEnumeration(string name)
        {
            return _Root.Descendants<EnumerationDefinition>().FirstOrDefault(e => e.Name == name);
        }

        public PrintDefinition GetPrintDefinition(string name)
        {
            return _Root.Descendants<PrintDefinition>().FirstOrDefault(p => p.Name == name);
        }

        /// <summary>The items an upload reads from the device: the children of the group named UploadItems.</summary>
        public DpiList<ReadSpecifier> GetUploadItems()
        {
            GroupDefinition group = _Root.Descendants<GroupDefinition>().FirstOrDefault(g => g.Name == "UploadItems");
            return new DpiList<ReadSpecifier>(group == null ? Enumerable.Empty<ReadSpecifier>() : group.Children.Select(c => new ReadSpecifier(c.Name)));
        }

        public IEnumerable<HartCommandDefinition> Commands
        {
            get { return _Root.Descendants<HartCommandDefinition>(); }
        }

        public IEnumerable<FeatureDefinition> Features
        {
            get { return _Root.Descendants<FeatureDefinition>(); }
        }

        /// <summary>
        /// True when any of the named features (separated by '|') is on: a feature with a class asks byClass, any
        /// other is on when valueOf gives its variable's Value.
        /// </summary>
        public bool IsFeatureSetMatch(string includeIf, Func<FeatureDefinition, bool> byClass, Func<string, object> valueOf)
        {
            foreach (string name in includeIf.Split('|').Select(n => n.Trim()))
            {
                FeatureDefinition feature = Features.FirstOrDefault(f => f.Name == name);
                if (feature != null && (feature.Type != null ? byClass(feature)
                    : string.Equals(Convert.ToString(valueOf(feature.Variable), CultureInfo.InvariantCulture), feature.Value, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
            return false;
        }
    }

    public partial class DeviceContainer
    {
        private readonly Dictionary<Type, object> _Instances = new Dictionary<Type, object>();

        public void RegisterInstanceWithLifetimeManager<T>(T instance)
        {
            lock (_Instances)
            {
                _Instances[typeof(T)] = instance;
            }
        }

        public T Resolve<T>() where T : class
        {
            object instance;
            lock (_Instances)
            {
                return _Instances.TryGetValue(typeof(T), out instance) ? instance as T : null;
            }
        }
    }

    public delegate void AllReadCompleteDelegate();

    /// <summary>Reads the variables the features depend on and tells when it is done.</summary>
    public partial class FeatureManager
    {
        private readonly DeviceAccess _Access;

        internal FeatureManager(DeviceAccess access)
        {
            _Access = access;
        }

        public event AllReadCompleteDelegate FeaturesReadComplete;

        public void SubscribeAll(OperationMode mode)
        {
            _Access.Read(new OperationContext { OperationMode = mode }, new DpiList<ReadSpecifier>(_Access.Configuration.Features.Select(f => new ReadSpecifier(f.Variable))));
            AllReadCompleteDelegate handler = FeaturesReadComplete;
            if (handler != null)
            {
                handler();
            }
        }
    }

    /// <summary>Formatters need no device data here: subscribing completes at once.</summary>
    public partial class FormatterManager
    {
        public event AllReadCompleteDelegate FormattersReadComplete;

        public void SubscribeAll(OperationMode mode)
        {
            AllReadCompleteDelegate handler = FormattersReadComplete;
            if (handler != null)
            {
                handler();
            }
        }
    }

    /// <summary>What a device created from a package holds: its configuration files.</summary>
    public partial class DeviceModel
    {
        public Package Package { get; private set; }
        public ConfigurationElement Root { get; private set; }
        public FDADeviceConfiguration Configuration { get; private set; }
        public DeviceDefinition DeviceDefinition { get; private set; }
        public List<LanguageDefinition> Languages { get; private set; }
        public uint LanguageId { get; private set; }

        public static DeviceModel Load(uint languageId, AssemblyPackageInformation information)
        {
            try
            {
                Package package = new Package(information);
                DeviceModel model = new DeviceModel { Package = package, LanguageId = languageId };
                using (Stream stream = package.GetFileStream("Configuration.xml"))
                {
                    model.Root = ConfigurationReader.Read(stream);
                }
                using (Stream stream = package.GetFileStream("Strings.xml"))
                {
                    model.Languages = ConfigurationReader.Read(stream).Descendants<LanguageDefinition>().ToList();
                }
                model.Configuration = new FDADeviceConfiguration(model.Root);
                model.DeviceDefinition = model.Root.Descendants<DeviceDefinition>().FirstOrDefault() ?? new DeviceDefinition();
                model.DeviceDefinition.SupportedLanguages.Lanuguages.AddRange(model.Languages);
                return model;
            }
            catch (Exception e) when (e is IOException || e is BadImageFormatException || e is System.Xml.XmlException || e is ArgumentNullException)
            {
                return null;
            }
        }
    }

    /// <summary>Reads and writes variables offline (offline channel) or online (HART commands through the online channel).</summary>
    public partial class DeviceAccess
    {
        private readonly DeviceModel _Model;
        private readonly HartCommandConfiguration _Commands;

        public DeviceAccess(DeviceModel model)
        {
            _Model = model;
            _Commands = new HartCommandConfiguration(model.Configuration.GetVariableDefinition);
        }

        public FDADeviceConfiguration Configuration
        {
            get { return _Model.Configuration; }
        }

        public IOfflineCommunicationChannel OfflineChannel { get; set; }
        public IOnlineCommunicationChannel OnlineChannel { get; set; }

        /// <summary>Last value of each variable this access read or wrote.</summary>
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();

        public DpiList<ReadResult> Read(OperationContext context, DpiList<ReadSpecifier> specifiers)
        {
            DpiList<ReadResult> results = new DpiList<ReadResult>();
            List<ReadSpecifier> known = new List<ReadSpecifier>();
            foreach (ReadSpecifier specifier in specifiers.Where(s => s != null))
            {
                VariableDefinition definition = Configuration.GetVariableDefinition(specifier.Name);
                if (definition == null)
                {
                    results.Add(BadRead(specifier.Name, StatusCode.BadNotFound, "Unknown item"));
                }
                else if (definition is FixedUnitVariableDefinition)
                {
                    // A fixed unit holds its text in the package: it is read as its value in every mode.
                    results.Add(GoodRead(specifier.Name, DataValue.GetDataValue(DPIUtility.GetDataType(definition.DataType), definition.Value)));
                }
                else
                {
                    known.Add(specifier);
                }
            }
            // A variable stored Local lives in the offline dataset only: it is read there in every mode.
            bool offline = context != null && context.IsOffline;
            results.AddRange(known.Where(s => offline || IsLocal(s.Name)).Select(ReadOffline));
            results.AddRange(offline ? new ReadResult[0] : ReadOnline(known.Where(s => !IsLocal(s.Name)).Select(s => s.Name).ToList()));
            lock (Values)
            {
                foreach (ReadResult result in results.Where(r => r.IsStatusGood()))
                {
                    Values[result.Name] = result.GetValue();
                }
            }
            return results;
        }

        public DpiList<WriteResult> Write(OperationContext context, DpiList<WriteSpecifier> specifiers)
        {
            DpiList<WriteResult> results = new DpiList<WriteResult>();
            List<WriteSpecifier> valid = new List<WriteSpecifier>();
            foreach (WriteSpecifier specifier in specifiers.Where(s => s != null))
            {
                string error = Validate(specifier);
                if (error != null)
                {
                    results.Add(new WriteResult(specifier.Name, StatusCode.BadOutOfRange, new DiagnosticInformation(new LocalizedText("en", error))));
                }
                else
                {
                    valid.Add(specifier);
                }
            }
            bool offline = context != null && context.IsOffline;
            results.AddRange(valid.Where(s => offline || IsLocal(s.Name)).Select(WriteOffline));
            results.AddRange(offline ? new WriteResult[0] : WriteOnline(valid.Where(s => !IsLocal(s.Name)).ToList()));
            lock (Values)
            {
                foreach (WriteResult result in results.Where(r => !r.IsStatusBad()))
                {
                    Values[result.Name] = valid.First(v => v.Name == result.Name).GetValue();
                }
            }
            return results;
        }

        /// <summary>True for a variable that only the DTM keeps (StorageType Local): no HART command carries it.</summary>
        private bool IsLocal(string name)
        {
            VariableDefinition definition = Configuration.GetVariableDefinition(name);
            return definition != null && definition.StorageType == "Local";
        }

        /// <summary>Null when the value may be written; else why not.</summary>
        private string Validate(WriteSpecifier specifier)
        {
            VariableDefinition definition = Configuration.GetVariableDefinition(specifier.Name);
            if (definition == null)
            {
                return "Unknown item " + specifier.Name;
            }
            if (definition.ReadOnly)
            {
                return specifier.Name + " is read only";
            }
            object value = specifier.GetValue();
            double number;
            if (value == null)
            {
                return "No value for " + specifier.Name;
            }
            DataValue typed;
            if (!DataValue.TryGetDataValue(DPIUtility.GetDataType(definition.DataType), value, out typed))
            {
                return string.Format(CultureInfo.InvariantCulture, "{0} is not a value of type {1}", value, definition.DataType);
            }
            if (!string.IsNullOrEmpty(definition.Enum))
            {
                EnumerationDefinition enumeration = Configuration.GetEnumeration(definition.Enum);
                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                if (enumeration != null && !enumeration.Descendants<EnumItemDefinition>().Any(i => i.Value == text))
                {
                    return text + " is not a value of " + definition.Enum;
                }
            }
            else if (double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                double limit;
                if ((double.TryParse(definition.LowerLimit, NumberStyles.Float, CultureInfo.InvariantCulture, out limit) && number < limit)
                    || (double.TryParse(definition.UpperLimit, NumberStyles.Float, CultureInfo.InvariantCulture, out limit) && number > limit))
                {
                    return string.Format(CultureInfo.InvariantCulture, "{0} is outside {1}..{2}", number, definition.LowerLimit, definition.UpperLimit);
                }
            }
            return null;
        }

        private ReadResult ReadOffline(ReadSpecifier specifier)
        {
            VariableDefinition definition = Configuration.GetVariableDefinition(specifier.Name);
            IAsyncResult asyncResult = OfflineChannel == null ? null : OfflineChannel.BeginRead(specifier, null, null);
            ReadResult result = asyncResult == null ? null : OfflineChannel.EndRead(asyncResult);
            if (result == null || result.StatusCode == StatusCode.BadNotFound)
            {
                // An item never written to the offline dataset holds the package default.
                return GoodRead(specifier.Name, DataValue.GetDataValue(DPIUtility.GetDataType(definition.DataType), definition.Default ?? "0"));
            }
            return result;
        }

        private WriteResult WriteOffline(WriteSpecifier specifier)
        {
            VariableDefinition definition = Configuration.GetVariableDefinition(specifier.Name);
            WriteSpecifier typed = new WriteSpecifier(specifier.Name, DataValue.GetDataValue(DPIUtility.GetDataType(definition.DataType), specifier.GetValue()));
            IAsyncResult asyncResult = OfflineChannel == null ? null : OfflineChannel.BeginWrite(typed, null, null);
            WriteResult result = asyncResult == null ? null : OfflineChannel.EndWrite(asyncResult);
            return result ?? new WriteResult(specifier.Name, StatusCode.BadCommunication, new DiagnosticInformation(new LocalizedText("en", "Offline dataset not available")));
        }

        private IEnumerable<ReadResult> ReadOnline(List<string> names)
        {
            List<ReadResult> results = new List<ReadResult>();
            List<string> pending = new List<string>(names);
            while (pending.Count > 0)
            {
                string name = pending[0];
                HartCommandDefinition command = Configuration.Commands.FirstOrDefault(c => _Commands.GetReplyParameters(c).Any(p => p.Name == name && !p.IsConstant) && !_Commands.GetRequestParameters(c).Any(p => !p.IsConstant));
                if (command == null)
                {
                    results.Add(BadRead(name, StatusCode.BadNotFound, "No HART command reads " + name));
                    pending.RemoveAt(0);
                    continue;
                }
                DpiList<Parameter> reply = _Commands.GetReplyParameters(command);
                string error = Send(command, _Commands.GetRequestParameters(command), reply);
                foreach (string served in pending.Where(n => reply.Any(p => p.Name == n)).ToList())
                {
                    VariableDefinition definition = Configuration.GetVariableDefinition(served);
                    results.Add(error != null ? BadRead(served, StatusCode.BadCommunication, error)
                        : GoodRead(served, DataValue.GetDataValue(DPIUtility.GetDataType(definition.DataType), reply.First(p => p.Name == served).Value)));
                    pending.Remove(served);
                }
            }
            return results;
        }

        private IEnumerable<WriteResult> WriteOnline(List<WriteSpecifier> specifiers)
        {
            List<WriteResult> results = new List<WriteResult>();
            List<WriteSpecifier> pending = new List<WriteSpecifier>(specifiers);
            while (pending.Count > 0)
            {
                WriteSpecifier first = pending[0];
                HartCommandDefinition command = Configuration.Commands.FirstOrDefault(c => _Commands.GetRequestParameters(c).Any(p => p.Name == first.Name && !p.IsConstant));
                if (command == null)
                {
                    results.Add(new WriteResult(first.Name, StatusCode.BadNotWritable, new DiagnosticInformation(new LocalizedText("en", "No HART command writes " + first.Name))));
                    pending.RemoveAt(0);
                    continue;
                }
                DpiList<Parameter> request = _Commands.GetRequestParameters(command);
                List<WriteSpecifier> served = pending.Where(s => request.Any(p => p.Name == s.Name && !p.IsConstant)).ToList();
                // The other fields of the command keep their device values: read them first.
                List<string> missing = request.Where(p => !p.IsConstant && !served.Any(s => s.Name == p.Name)).Select(p => p.Name).ToList();
                List<ReadResult> current = missing.Count > 0 ? ReadOnline(missing).ToList() : new List<ReadResult>();
                string error = current.Where(r => r.IsStatusBad()).Select(r => r.DiagnosticInfo.ErrorText.Text).FirstOrDefault();
                foreach (Parameter parameter in request.Where(p => !p.IsConstant))
                {
                    WriteSpecifier specifier = served.FirstOrDefault(s => s.Name == parameter.Name);
                    parameter.Value = specifier != null ? specifier.GetValue() : current.First(r => r.Name == parameter.Name).GetValue();
                }
                error = error ?? Send(command, request, _Commands.GetReplyParameters(command));
                foreach (WriteSpecifier specifier in served)
                {
                    results.Add(new WriteResult(specifier.Name, error == null ? StatusCode.Good : StatusCode.BadCommunication, error == null ? null : new DiagnosticInformation(new LocalizedText("en", error))));
                    pending.Remove(specifier);
                }
            }
            return results;
        }

        /// <summary>Sends one HART command; null on success, else the error.</summary>
        public string Send(HartCommandDefinition command, DpiList<Parameter> request, DpiList<Parameter> reply)
        {
            IOnlineCommunicationChannel channel = OnlineChannel;
            if (channel == null)
            {
                return "Device is not connected";
            }
            HartTransactionRequest transaction = new HartTransactionRequest { Id = Guid.NewGuid(), CommandNumber = command.Number, CommunicationData = HartCodec.Pack(request) };
            IAsyncResult asyncResult = channel.BeginTransaction(transaction, null, null);
            HartTransactionResponse response = asyncResult == null ? null : channel.EndTransaction(asyncResult) as HartTransactionResponse;
            if (response == null || (response.ErrorInformation != null && response.ErrorInformation.Error != 0))
            {
                return string.Format("Command {0}: no response", command.Number);
            }
            if (response.Status != null && response.Status.CommandStatus != 0 && response.Status.CommandStatus != 8)
            {
                return string.Format("Command {0}: response code {1}", command.Number, response.Status.CommandStatus);
            }
            return HartCodec.Unpack(response.CommunicationData, reply) ? null : string.Format("Command {0}: reply too short", command.Number);
        }

        private static ReadResult GoodRead(string name, DataValue value)
        {
            return new ReadResult { Name = name, Value = value, StatusCode = StatusCode.Good, ServerTimestamp = DateTime.Now, SourceTimestamp = DateTime.Now };
        }

        private static ReadResult BadRead(string name, StatusCode code, string error)
        {
            return new ReadResult { Name = name, StatusCode = code, ServerTimestamp = DateTime.Now, DiagnosticInfo = new DiagnosticInformation(new LocalizedText("en", error)) };
        }
    }

    /// <summary>The result of the device's asynchronous calls: signalled after the caller's callback has run.</summary>
    public partial class DeviceAsyncResult : IAsyncResult
    {
        private readonly ManualResetEvent _Done = new ManualResetEvent(false);

        public DeviceAsyncResult(object asyncState)
        {
            AsyncState = asyncState;
        }

        public object AsyncState { get; private set; }
        public WaitHandle AsyncWaitHandle { get { return _Done; } }
        public bool CompletedSynchronously { get { return false; } }
        public bool IsCompleted { get; private set; }
        public bool Cancelled { get; set; }
        public object Result { get; set; }
        public Exception Error { get; set; }

        public static DeviceAsyncResult Run(Func<DeviceAsyncResult, object> work, AsyncCallback asyncCallback, object asyncState)
        {
            DeviceAsyncResult asyncResult = new DeviceAsyncResult(asyncState);
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    asyncResult.Result = work(asyncResult);
                }
                catch (Exception e)
                {
                    asyncResult.Error = e;
                }
                asyncResult.IsCompleted = true;
                asyncResult._Done.Set();
                if (asyncCallback != null)
                {
                    asyncCallback(asyncResult);
                }
            });
            return asyncResult;
        }
    }

    /// <summary>The device as the user interface sees it (members in the client part of the stand-in).</summary>
    public partial interface IClientDevice : IDisposable
    {
    }

    public partial interface IServerDevice : IDisposable
    {
        DeviceContainer Container { get; }
        FDADeviceConfiguration FDADeviceConfiguration { get; }
        ResourceProvider ResourceProvider { get; }
        DeviceDefinition DeviceDefinition { get; }
        FormatterManager FormatterManager { get; }
        FeatureManager FeatureManager { get; }
        bool Initialize();
        bool IsFeatureSetMatch(string includeIf);
        string GetFormattedText(string formatter, string value, string displayFormat);
        IAsyncResult Read(OperationContext context, DpiList<ReadSpecifier> specifiers, DeviceReadCallback callback);
        IAsyncResult Read(OperationContext context, DpiList<ReadSpecifier> specifiers, DeviceReadCallback callback, AsyncCallback asyncCallback, object asyncState);
        IAsyncResult Write(OperationContext context, DpiList<WriteSpecifier> specifiers, DeviceWriteCallback callback);
        IAsyncResult Write(OperationContext context, DpiList<WriteSpecifier> specifiers, DeviceWriteCallback callback, AsyncCallback asyncCallback, object asyncState);
        IAsyncResult BeginUpload(Guid transactionId, Action<ProgressInfo> progress, Action<AbortMessage> abort, Action<string> error, AsyncCallback asyncCallback, object asyncState);
        bool EndUpload(IAsyncResult asyncResult);
        IAsyncResult BeginDownload(Guid transactionId, Action<ProgressInfo> progress, Action<AbortMessage> abort, Action<string> error, AsyncCallback asyncCallback, object asyncState);
        bool EndDownload(IAsyncResult asyncResult);
        void CancelUploadDownload(IAsyncResult asyncResult);
        bool EnableCommunication(IOnlineCommunicationChannel channel);
        void DisableCommunication();
    }

    public partial class ServerDevice : IServerDevice
    {
        private readonly DeviceModel _Model;
        private readonly DeviceAccess _Access;

        public ServerDevice(DeviceModel model, IOfflineCommunicationChannel offlineChannel)
        {
            _Model = model;
            _Access = new DeviceAccess(model) { OfflineChannel = offlineChannel };
            Container = new DeviceContainer();
            ResourceProvider = new ResourceProvider(model, model.LanguageId);
            FeatureManager = new FeatureManager(_Access);
            FormatterManager = new FormatterManager();
        }

        public DeviceContainer Container { get; private set; }
        public FDADeviceConfiguration FDADeviceConfiguration { get { return _Model.Configuration; } }
        public ResourceProvider ResourceProvider { get; private set; }
        public DeviceDefinition DeviceDefinition { get { return _Model.DeviceDefinition; } }
        public FormatterManager FormatterManager { get; private set; }
        public FeatureManager FeatureManager { get; private set; }

        public bool Initialize()
        {
            return _Model.Configuration.Variables.Any();
        }

        /// <summary>True when any of the named features (separated by '|') is on.</summary>
        public bool IsFeatureSetMatch(string includeIf)
        {
            // A feature class decides (FeatureDefinition.IsEnabled) from its items in the offline dataset; a feature
            // variable is taken as last read, else from the offline dataset.
            Func<DpiList<ReadSpecifier>, DpiList<ReadResult>> readOffline = items => _Access.Read(new OperationContext { OperationMode = OperationMode.Offline }, items);
            return _Model.Configuration.IsFeatureSetMatch(includeIf, feature => feature.IsEnabled(null, null, readOffline), variable =>
            {
                object value;
                lock (_Access.Values)
                {
                    _Access.Values.TryGetValue(variable, out value);
                }
                return value ?? readOffline(new DpiList<ReadSpecifier>(new ReadSpecifier(variable))).First().GetValue();
            });
        }

        /// <summary>A number in its display format (e.g. 0.00); anything else as it is.</summary>
        public string GetFormattedText(string formatter, string value, string displayFormat)
        {
            double number;
            if (string.IsNullOrEmpty(displayFormat) || !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return value;
            }
            return number.ToString(displayFormat, CultureInfo.InvariantCulture);
        }

        public IAsyncResult Read(OperationContext context, DpiList<ReadSpecifier> specifiers, DeviceReadCallback callback)
        {
            return Read(context, specifiers, callback, null, null);
        }

        public IAsyncResult Read(OperationContext context, DpiList<ReadSpecifier> specifiers, DeviceReadCallback callback, AsyncCallback asyncCallback, object asyncState)
        {
            return DeviceAsyncResult.Run(ar =>
            {
                DpiList<ReadResult> results = _Access.Read(context, specifiers ?? new DpiList<ReadSpecifier>());
                if (callback != null)
                {
                    callback(results);
                }
                return results;
            }, asyncCallback, asyncState);
        }

        public IAsyncResult Write(OperationContext context, DpiList<WriteSpecifier> specifiers, DeviceWriteCallback callback)
        {
            return Write(context, specifiers, callback, null, null);
        }

        public IAsyncResult Write(OperationContext context, DpiList<WriteSpecifier> specifiers, DeviceWriteCallback callback, AsyncCallback asyncCallback, object asyncState)
        {
            return DeviceAsyncResult.Run(ar =>
            {
                DpiList<WriteResult> results = _Access.Write(context, specifiers ?? new DpiList<WriteSpecifier>());
                if (callback != null)
                {
                    callback(results);
                }
                return results;
            }, asyncCallback, asyncState);
        }

        public IAsyncResult BeginUpload(Guid transactionId, Action<ProgressInfo> progress, Action<AbortMessage> abort, Action<string> error, AsyncCallback asyncCallback, object asyncState)
        {
            return Transfer(transactionId, OperationMode.Online, OperationMode.Offline, progress, abort, error, asyncCallback, asyncState);
        }

        public bool EndUpload(IAsyncResult asyncResult)
        {
            return EndTransfer(asyncResult);
        }

        public IAsyncResult BeginDownload(Guid transactionId, Action<ProgressInfo> progress, Action<AbortMessage> abort, Action<string> error, AsyncCallback asyncCallback, object asyncState)
        {
            return Transfer(transactionId, OperationMode.Offline, OperationMode.Online, progress, abort, error, asyncCallback, asyncState);
        }

        public bool EndDownload(IAsyncResult asyncResult)
        {
            return EndTransfer(asyncResult);
        }

        public void CancelUploadDownload(IAsyncResult asyncResult)
        {
            DeviceAsyncResult transfer = asyncResult as DeviceAsyncResult;
            if (transfer != null)
            {
                transfer.Cancelled = true;
            }
        }

        /// <summary>Copies the upload items item by item from one side to the other, with progress.</summary>
        private IAsyncResult Transfer(Guid transactionId, OperationMode from, OperationMode to, Action<ProgressInfo> progress, Action<AbortMessage> abort, Action<string> error, AsyncCallback asyncCallback, object asyncState)
        {
            return DeviceAsyncResult.Run(ar =>
            {
                DpiList<ReadSpecifier> items = _Model.Configuration.GetUploadItems();
                bool success = true;
                for (int i = 0; i < items.Count; i++)
                {
                    if (ar.Cancelled)
                    {
                        if (abort != null)
                        {
                            abort(new AbortMessage { Details = "Cancelled by the user" });
                        }
                        throw new DpiAsyncOperationCancelledException("Transfer cancelled");
                    }
                    ReadResult read = _Access.Read(new OperationContext { OperationMode = from }, new DpiList<ReadSpecifier>(items[i])).First();
                    WriteResult written = read.IsStatusBad() ? null : _Access.Write(new OperationContext { OperationMode = to }, new DpiList<WriteSpecifier>(new WriteSpecifier(read.Name, read.Value))).First();
                    if (written == null || written.IsStatusBad())
                    {
                        success = false;
                        DiagnosticInformation diagnostic = written == null ? read.DiagnosticInfo : written.DiagnosticInfo;
                        if (error != null)
                        {
                            error(items[i].Name + ": " + (diagnostic == null ? "failed" : diagnostic.ErrorText.Text));
                        }
                    }
                    if (progress != null)
                    {
                        progress(new ProgressInfo { PercentComplete = (i + 1) * 100 / items.Count, TransactionId = transactionId, Message = items[i].Name });
                    }
                }
                return success;
            }, asyncCallback, asyncState);
        }

        private static bool EndTransfer(IAsyncResult asyncResult)
        {
            DeviceAsyncResult transfer = (DeviceAsyncResult)asyncResult;
            transfer.AsyncWaitHandle.WaitOne();
            if (transfer.Error != null)
            {
                throw transfer.Error;
            }
            return (bool)transfer.Result;
        }

        public bool EnableCommunication(IOnlineCommunicationChannel channel)
        {
            _Access.OnlineChannel = channel;
            return channel != null;
        }

        public void DisableCommunication()
        {
            _Access.OnlineChannel = null;
        }

        public void Dispose()
        {
            _Access.OnlineChannel = null;
            _Access.OfflineChannel = null;
        }
    }
}
