// Stand-in for the client side of the uDPI device (uDPI.Device): the members of IClientDevice that the controls call,
// the frame's UI requests (and the popups and methods the UI asks the frame to open), the package's UI configuration
// (menu groups and widgets by name) and the package information of the device definition.
using System;
using System.Collections.Generic;
using System.Linq;
using uDPI.Common;
using uDPI.Configuration;
using uDPI.Core;
using uDPI.DataTypes;
using uDPI.Delegates;
using uDPI.Localization;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Validators;

namespace uDPI.Device
{
    public partial interface IClientDevice
    {
        IDPIPackage Package { get; }
        IResourceProvider ResourceProvider { get; }
        ILogger Logger { get; }
        ControlFactory ControlFactory { get; }
        UIConfiguration UIConfiguration { get; }
        DeviceDefinition DeviceDefinition { get; }
        FDADeviceConfiguration FDADeviceConfiguration { get; }
        FrameUi FrameUi { get; }
        IEnumerable<IWidgetController> WidgetCollection { get; }
        bool IsObserver { get; }
        event OnlineStateChangeEventDelegate OnlineStateChangedEvent;
        bool IsFeatureEnabled(string includeIf);
        MessageBoxResult ShowMessageBox(string text, string caption, MessageButtons buttons, MessageType type, MessageBoxResult defaultResult);
        IAsyncResult Read(OperationContext context, DpiList<ReadSpecifier> specifiers, DeviceReadCallback callback, AsyncCallback asyncCallback, object asyncState);
        IAsyncResult Write(OperationContext context, DpiList<WriteSpecifier> specifiers, DeviceWriteCallback callback, AsyncCallback asyncCallback, object asyncState);
        IValidator GetValidator(string type);
        void RefreshWidgets();
    }

    /// <summary>What the frame asks the UI to show: a popup widget or a method, by name.</summary>
    public partial class FrameUi
    {
        public event ShowPopupDelegate ShowPopup;
        public event ShowMethodDelegate ShowMethod;
    }

    /// <summary>The package's UI definitions: menu groups and widgets found by name.</summary>
    public partial class UIConfiguration
    {
        private readonly ConfigurationElement _Root;
        public UIConfiguration(ConfigurationElement root) { _Root = root; }

        public MenuGroupDefinition GetMenuGroupDefinition(string name)
        {
            return _Root.Descendants<MenuGroupDefinition>().FirstOrDefault(m => m.Name == name);
        }

        /// <summary>A widget at the top of the configuration, else any control definition of that name.</summary>
        public ControlDefinition GetWidgetDefinition(string name)
        {
            return _Root.Children.OfType<ControlDefinition>().FirstOrDefault(w => w.Name == name) ?? _Root.Descendants<ControlDefinition>().FirstOrDefault(w => w.Name == name);
        }
    }

    public partial class PackageInformation
    {
        /// <summary>Package file name of the theme (a XAML resource dictionary).</summary>
        public string Theme { get; set; }
    }

    public partial class DeviceDefinition
    {
        public PackageInformation PacakgeInfo { get; set; } = new PackageInformation();
    }
}

namespace uDPI.Device
{
    public partial class ClientDevice
    {
        public void RemoveWidget(IWidgetController controller)
        {
            _Widgets.Remove(controller);
        }

        /// <summary>Asks the frame to open a package widget: as a method (wizard) or as a popup.</summary>
        public void Launch(string widgetName, bool asMethod)
        {
            if (asMethod) _FrameUi.LaunchMethod(widgetName);
            else _FrameUi.LaunchPopup(widgetName);
        }
    }
}
