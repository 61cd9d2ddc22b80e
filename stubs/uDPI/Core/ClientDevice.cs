// Stand-in for the uDPI device package interpreter, client side (uDPI.Device, uDPI.Interfaces): the device as the
// user interface sees it. It loads the same package as the server device; its reads and writes go through the
// frame's IFrameUi, which carries them to the business object.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using uDPI.Common;
using uDPI.Configuration;
using uDPI.Core;
using uDPI.DataTypes;
using uDPI.Delegates;
using uDPI.Interfaces;
using uDPI.Localization;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Validators;

namespace uDPI.Interfaces
{
    /// <summary>What the frame does for the client device: dialogs, progress, popups, methods, audit trail, reads and writes.</summary>
    public partial interface IFrameUi
    {
        event ShowPopupDelegate ShowPopup;
        event ShowMethodDelegate ShowMethod;
        void NotifyAuditTrailEvents(DpiList<AuditTrailNotification> auditTrailNotifications, string additionalDescription, bool isOnlineNotification);
        MessageBoxResult ShowMessageBox(string messageBoxText);
        MessageBoxResult ShowMessageBox(string messageBoxText, string caption);
        MessageBoxResult ShowMessageBox(string messageBoxText, string caption, MessageButtons button);
        MessageBoxResult ShowMessageBox(string messageBoxText, string caption, MessageButtons button, MessageType messageType);
        MessageBoxResult ShowMessageBox(string messageBoxText, string caption, MessageButtons button, MessageType messageType, MessageBoxResult defaultResult);
        Guid ShowProgress(string message, CancelEventHandler cancelCallback);
        void UpdateProgress(ProgressInfo progressInfo);
        void EndShowProgress(ProgressInfo progressInfo);
        void LaunchPopup(string popupName);
        void LaunchMethod(string methodName);
        void Read(OperationContext context, DpiList<ReadSpecifier> itemsToRead, out DpiList<ReadResult> readResults);
        void Write(OperationContext context, DpiList<WriteSpecifier> itemsToWrite, out DpiList<WriteResult> resultCollection);
        bool IsObserver();
    }
}

namespace uDPI.Core
{
    using uDPI.Device;

    public static partial class DeviceFactory
    {
        /// <summary>The client device over the package; null when the package can't be loaded.</summary>
        public static IClientDevice CreateDevice(uint languageId, string dtmName, AssemblyPackageInformation packageInformation, IFrameUi frameUi)
        {
            DeviceModel model = DeviceModel.Load(languageId, packageInformation);
            return model == null ? null : new ClientDevice(model, frameUi);
        }
    }
}

namespace uDPI.UI.Validators
{
    /// <summary>Accepts text that matches the definition's Format (a regular expression).</summary>
    public partial class FormatValidator : IValidator
    {
        public ValidatorDefinition Definition { get; set; }

        public bool IsValid(string text)
        {
            FormatValidatorDefinition format = Definition as FormatValidatorDefinition;
            return format == null || string.IsNullOrEmpty(format.Format) || Regex.IsMatch(text ?? string.Empty, "^(?:" + format.Format + ")$");
        }
    }
}

namespace uDPI.Device
{
    public partial interface IClientDevice
    {
        bool Initialize();
        void OnOnlineStateChange(bool isOnline);
        MessageBoxResult ShowMessageBox(string text);
        MessageBoxResult ShowMessageBox(string text, string caption, MessageButtons buttons);
        MessageBoxResult ShowMessageBox(string text, string caption, MessageButtons buttons, MessageType type);
    }

    public partial class FrameUi
    {
        internal void OnShowPopup(string name)
        {
            ShowPopupDelegate handler = ShowPopup;
            if (handler != null)
            {
                handler(name);
            }
        }

        internal void OnShowMethod(string name)
        {
            ShowMethodDelegate handler = ShowMethod;
            if (handler != null)
            {
                handler(name);
            }
        }
    }

    public partial class ClientDevice : IClientDevice
    {
        private readonly DeviceModel _Model;
        private IFrameUi _FrameUi;
        private readonly ResourceProvider _ResourceProvider;
        private readonly List<IWidgetController> _Widgets = new List<IWidgetController>();
        private bool _IsOnline;

        public ClientDevice(DeviceModel model, IFrameUi frameUi)
        {
            _Model = model;
            _FrameUi = frameUi;
            _ResourceProvider = new ResourceProvider(model, model.LanguageId);
            Logger = new Logger("uDPI.Client", Path.Combine(Path.GetTempPath(), "DTMASDXXXX"));
            ControlFactory = new ControlFactory(Logger);
            FrameUi = new FrameUi();
            _FrameUi.ShowPopup += FrameUi.OnShowPopup;
            _FrameUi.ShowMethod += FrameUi.OnShowMethod;
        }

        public event OnlineStateChangeEventDelegate OnlineStateChangedEvent;

        public IDPIPackage Package { get { return _Model.Package; } }
        public IResourceProvider ResourceProvider { get { return _ResourceProvider; } }
        public ILogger Logger { get; private set; }
        public ControlFactory ControlFactory { get; private set; }
        public UIConfiguration UIConfiguration { get; private set; }
        public DeviceDefinition DeviceDefinition { get { return _Model.DeviceDefinition; } }
        public FDADeviceConfiguration FDADeviceConfiguration { get { return _Model.Configuration; } }
        public FrameUi FrameUi { get; private set; }
        public bool IsObserver { get { return _FrameUi.IsObserver(); } }

        /// <summary>The widget controllers of the open view.</summary>
        public IEnumerable<IWidgetController> WidgetCollection { get { return _Widgets; } }

        public void AddWidget(IWidgetController controller)
        {
            _Widgets.Add(controller);
        }

        /// <summary>Loads the package's UI definitions (UI.xml, else the configuration itself).</summary>
        public bool Initialize()
        {
            using (Stream stream = _Model.Package.GetFileStream("UI.xml"))
            {
                UIConfiguration = new UIConfiguration(stream == null ? _Model.Root : ConfigurationReader.Read(stream));
            }
            return _Model.Configuration.Variables.Any();
        }

        public void OnOnlineStateChange(bool isOnline)
        {
            _IsOnline = isOnline;
            OnlineStateChangeEventDelegate handler = OnlineStateChangedEvent;
            if (handler != null)
            {
                handler(isOnline);
            }
        }

        /// <summary>True when any of the named features (separated by '|') is on in the device (offline: in the dataset).</summary>
        public bool IsFeatureEnabled(string includeIf)
        {
            OperationContext context = new OperationContext { OperationMode = _IsOnline ? OperationMode.Online : OperationMode.Offline };
            Func<DpiList<ReadSpecifier>, DpiList<ReadResult>> read = items => { DpiList<ReadResult> results; _FrameUi.Read(context, items, out results); return results; };
            return _Model.Configuration.IsFeatureSetMatch(includeIf, feature => feature.IsEnabled(this, Logger, read), variable =>
            {
                DpiList<ReadResult> results = read(new DpiList<ReadSpecifier>(new ReadSpecifier(variable)));
                ReadResult result = results == null ? null : results.Find(r => r.Name == variable);
                return result == null || result.IsStatusBad() ? null : result.GetValue();
            });
        }

        public MessageBoxResult ShowMessageBox(string text)
        {
            return _FrameUi.ShowMessageBox(text);
        }

        public MessageBoxResult ShowMessageBox(string text, string caption, MessageButtons buttons)
        {
            return _FrameUi.ShowMessageBox(text, caption, buttons);
        }

        public MessageBoxResult ShowMessageBox(string text, string caption, MessageButtons buttons, MessageType type)
        {
            return _FrameUi.ShowMessageBox(text, caption, buttons, type);
        }

        public MessageBoxResult ShowMessageBox(string text, string caption, MessageButtons buttons, MessageType type, MessageBoxResult defaultResult)
        {
            return _FrameUi.ShowMessageBox(text, caption, buttons, type, defaultResult);
        }

        public IAsyncResult Read(OperationContext context, DpiList<ReadSpecifier> specifiers, DeviceReadCallback callback, AsyncCallback asyncCallback, object asyncState)
        {
            return DeviceAsyncResult.Run(ar =>
            {
                DpiList<ReadResult> results;
                _FrameUi.Read(context, specifiers, out results);
                if (callback != null)
                {
                    callback(results);
                }
                return results;
            }, asyncCallback, asyncState);
        }

        public IAsyncResult Write(OperationContext context, DpiList<WriteSpecifier> specifiers, DeviceWriteCallback callback, AsyncCallback asyncCallback, object asyncState)
        {
            return DeviceAsyncResult.Run(ar =>
            {
                DpiList<WriteResult> results;
                _FrameUi.Write(context, specifiers, out results);
                if (callback != null)
                {
                    callback(results);
                }
                return results;
            }, asyncCallback, asyncState);
        }

        public IValidator GetValidator(string type)
        {
            return type == "FormatValidator" ? new FormatValidator() : null;
        }

        public void RefreshWidgets()
        {
            _Widgets.ForEach(w => w.RefreshWidgetItems());
        }

        /// <summary>Forgets the widgets; the frame stays, so the writes the view makes when it is disposed after the
        /// device (leaving fixed current mode) still reach the device.</summary>
        public void Dispose()
        {
            _Widgets.Clear();
        }
    }
}
