 /*
  * Backs a device page: it builds a localized menu tree from a menu group configuration and turns
  * each selected menu into a tab widget set, cached by menu name. It shows popups either as
  * overlays stacked over the page or as one floating modal window, and method widgets as overlays
  * on the same stack. It also drives the Apply, Apply all and Read from device buttons. The
  * constructor subscribes to the device frame's ShowPopup and ShowMethod events and to language
  * changes, and Dispose removes them. Writes run asynchronously, and their callbacks return on the
  * widget's dispatcher, checking _IsDisposed first.
  */
 using System;
 using System.Collections.Generic;
 using System.Linq;
 using System.Text;
 using System.Windows;
 using System.Windows.Controls;
 using System.Windows.Documents;
 using System.Windows.Media;
 using System.Windows.Media.Animation;
 using System.Windows.Media.Imaging;
 using System.Windows.Media.Effects;
 using System.Windows.Threading;
 using DeviceASDXXXX.Controls;
using uDPI.Core;
 using uDPI.UI;
 using uDPI.Data;
 using uDPI.Configuration;
 using uDPI.Device;
using uDPI.Common;
using uDPI.Localization;
using System.Reflection;
using uDPI.DataTypes;
using uDPI.Log;
using System.IO;
using System.Collections;


namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// The logger goes to the DPIBase base as well as to _Log; the view binds to the properties
    /// below, most of which raise change notifications by name.
    /// </summary>
    public class DeviceViewModel : DPIBase
    {
        /// <summary>
        /// Holds the MethodOverlay on top of the stack, exposed as SelectedPopupLanucher;
        /// _SelectedMethodLanucher below holds the current Overlay instead.
        /// </summary>
        private object _SelectedPopupLanucher;
        private object _TreeSelectedItem;
        private object _SelectedMethodLanucher;
        private object _SelectedLauncher;
        /// <summary>
        /// Writing these public fields directly raises no change notification; only the ApplyEnable
        /// and ApplyAllEnable setters notify the view.
        /// </summary>
        public Boolean _ApplyEnable;
        public Boolean _ApplyAllEnable;
        private int _TabSelectedIndex;
        /// <summary>
        /// When true, LaunchWidget passes _IsEnabled to SetControlState of each widget set it
        /// builds new; sets taken from the cache are not touched there.
        /// </summary>
        private Boolean _IsOnlineStateChangeFired;
        private Boolean _IsEnabled;
        private Boolean _DeviceViewEnabled = true;
        private Boolean _OvelayEnable = true;
        /// <summary>
        /// Set first in Dispose so that work already queued on a dispatcher (write callbacks, popup
        /// window cleanup) can see it and do nothing.
        /// </summary>
        private Boolean _IsDisposed;
        private MenuDefinitionData _MenuList;
        private IClientDevice _Device;
        private IDPIPackage _Package;
        private uDPI.Localization.IResourceProvider _ResourceProvider;
        private Overlay _Overlay = null; 
             
        // Reference to the floating window Popup object. 
        private PopupWindow _PopupWindow = null; 
 
        // Define a stack to carry popups between DTMs and Windows. 
        private Stack _WidgetStack;
        /// <summary>
        /// Refers to the most recent method overlay only; earlier ones stay reachable through the
        /// stack.
        /// </summary>
        private MethodOverlay _MethodOverlay = null;
        /// <summary>
        /// Cache of built widget sets keyed by menu name, so returning to a menu reuses its set
        /// instead of building it again.
        /// </summary>
        private TabControlWidgetCollection _WidgetSetLauncherMap;
        private MenuDefinitionData _SelectedMenu;
        /// <summary>
        /// Mode string from the menu group; LaunchWidget maps exactly "Online" to
        /// OperationMode.Online and anything else to Offline, while overlays receive the string
        /// unchanged.
        /// </summary>
        private string _Mode;
        /// <summary>
        /// Name of the only widget set for which the Read from device button is visible.
        /// </summary>
        private const string ReadFromDeviceMenu = "DeviceSettingWidgetSet";

        public MenuDefinitionData SelectedMenu
        {
            get { return _SelectedMenu; }
            set { _SelectedMenu = value; }
        }

        /// <summary>
        /// Written by SetTabItemIndex and read by OnSelectionChanged; no change notification is
        /// raised.
        /// </summary>
        public int TabSelectedIndex
        {
            get { return _TabSelectedIndex; }
            set { _TabSelectedIndex = value; }
        }


        /// <summary>
        /// Stack to keep track of the popups
        /// </summary>
        public Stack WidgetStack
        {
            get { return _WidgetStack; }
            set { _WidgetStack = value; }
        }

        /// <summary>
        /// We change content of the overlay using this launcher object.
        /// </summary>
        public Object SelectedLauncher
        {
            get { return _SelectedLauncher; }
            set
            {
                // ReadFromDeviceVisibility is computed from this value, so its notification is
                // raised here too, or the button would keep its old visibility.
                _SelectedLauncher = value;
                OnPropertyChanged("SelectedLauncher");
                OnPropertyChanged("ReadFromDeviceVisibility");
            }
        }


        /// <summary>
        /// Selected method menu object=Overlay
        /// </summary>
        public Object SelectedMethodLanucher
        {
            get { return _SelectedMethodLanucher; }
            set
            {
                _SelectedMethodLanucher = value;
                OnPropertyChanged("SelectedMethodLanucher");
            }
        }

        /// <summary>
        /// Selected method menu object
        /// </summary>
        public Object SelectedPopupLanucher
        {
            get { return _SelectedPopupLanucher; }
            set
            {
                _SelectedPopupLanucher = value;
                OnPropertyChanged("SelectedPopupLanucher");
            }
        }
                
        public MenuDefinitionData MenuList
        {
            get { return _MenuList; }
            set
            {
                _MenuList = value;
                OnPropertyChanged("Layout");
            }
        }

        public Object TreeSelectedItem
        {
            get { return _TreeSelectedItem; }
            set
            {
                _TreeSelectedItem = value;
                OnPropertyChanged("TreeSelectedItem");
            }
        }

        /// <summary>
        /// Data item that determine the status if the left hand side panel is enable or not.
        /// </summary>
        public Boolean DeviceViewEnabled
        {
            // Set false while an overlay or method overlay is shown and back to true when the
            // stack no longer holds an overlay.
            get { return _DeviceViewEnabled; }
            set
            {
                _DeviceViewEnabled = value;
            }
        }

        /// <summary>
        /// Data item that determine the status if the left hand side panel is enable or not when Device state in change
        /// </summary>
        public Boolean IsOnlineStateChangeFired
        {
            get { return _IsOnlineStateChangeFired; }
            set
            {
                _IsOnlineStateChangeFired = value;
            }
        }

        /// <summary>
        /// Data item that determine the status if the left hand side panel is enable or not 
        /// </summary>
        public Boolean IsEnabled
        {
            get { return _IsEnabled; }
            set
            {
                _IsEnabled = value;
            }
        }

        /// <summary>
        /// Data item that determine the status if the left hand side panel is enable or not when Overlay is enable.
        /// </summary>
        public Boolean OvelayEnable
        {
            get { return _OvelayEnable; }
            set
            {
                _OvelayEnable = value;
            }
        }

        public Boolean ApplyEnable
        {
            get
            {
                return _ApplyEnable;
            }
            set
            {
                _ApplyEnable = value;
                OnPropertyChanged("ApplyEnable");
            }
        }

        public Boolean ApplyAllEnable
        {
            get
            {
                return _ApplyAllEnable;
            }
            set
            {
                _ApplyAllEnable = value;
                OnPropertyChanged("ApplyAllEnable");

            }
        }

        public string ApplyBtnContent { get; set; }

        public string ApplyAllBtnContent { get; set; }

        public string CancelBtnContent { get; set; }

        public string ReadFromDeviceBtnContent { get; set; }

        public string ReadFromDeviceToolTip { get; set; }

        /// <summary>
        /// Visible only when the selected launcher is a TabControlWidget whose Name equals
        /// ReadFromDeviceMenu; any other page, or a non-tab launcher, gives Collapsed.
        /// </summary>
        public Visibility ReadFromDeviceVisibility
        {
            get
            {
                TabControlWidget widgetSet = _SelectedLauncher as TabControlWidget;
                return widgetSet != null && widgetSet.Name == ReadFromDeviceMenu
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Walks from the selected widget set to its active Widget and that widget's
        /// WidgetController; a null anywhere on that path is logged and nothing is read. Any
        /// exception from the prompt or the refresh is logged and not rethrown.
        /// </summary>
        public void ReadActiveWidgetFromDevice()
        {
            TabControlWidget widgetSet = _SelectedLauncher as TabControlWidget;
            Widget widget = widgetSet == null ? null : widgetSet.ActiveWidget as Widget;
            WidgetController controller = widget == null ? null : widget.Controller as WidgetController;
            if (controller == null)
            {
                _Log.Error("DeviceViewModel :: ReadActiveWidgetFromDevice : Active widget or its controller is null", LogType.FileOnly);
                return;
            }

            try
            {
                // The prompt appears only when the controller IsHot (it holds unapplied edits);
                // its default answer is No, and any answer other than Yes stops the read.
                if (controller.IsHot && _Device.ShowMessageBox(
                    GetText("ReadFromDevice_confirm", "Changes that are not applied yet may be replaced by the device values. Read from the device?"),
                    GetText("ReadFromDevice_label", "Read from device"),
                    MessageButtons.YesNo,
                    MessageType.Question,
                    uDPI.Common.MessageBoxResult.No) != uDPI.Common.MessageBoxResult.Yes)
                {
                    return; // User cancelled read.
                }

                _Log.Info("DeviceViewModel :: ReadActiveWidgetFromDevice : Reading " + (widget.Controller.Widget == null ? "-" : widget.Controller.Widget.Name) + " from the device", LogType.FileOnly);
                // Reloads the active widget's items from the device, replacing unapplied values.
                controller.RefreshWidgetItems();
            }
            catch (Exception ex)
            {
                _Log.Error("DeviceViewModel :: ReadActiveWidgetFromDevice : " + ex.Message, LogType.FileOnly);
            }
        }

        /// <summary>
        /// Uses the localized string unless it is null, empty or equal to the key itself, which
        /// counts as missing. For example, if the lookup of "ReadFromDevice_label" returns
        /// "ReadFromDevice_label", the default "Read from device" is used. A null device or
        /// provider also gives the default.
        /// </summary>
        private string GetText(string key, string defaultText)
        {
            var resourceValue = _Device != null && _Device.ResourceProvider != null
                ? _Device.ResourceProvider.GetString(key)
                : null;

            return !string.IsNullOrEmpty(resourceValue) && resourceValue != key
                ? resourceValue
                : defaultText;
        }

        public TabControlWidgetCollection WidgetSetLauncherMap
        {
            get { return _WidgetSetLauncherMap; }
            set { _WidgetSetLauncherMap = value; }
        }

        public Object HeaderContent { get; set; }
        #region Internal methods

        /// <summary>
        /// device must not be null, since its ResourceProvider and Package are read at once. The
        /// order matters: _ResourceProvider and _Package must be set before AddSubElements, which
        /// labels items and loads icons through them, and the tree must exist before ApplyLabels
        /// relabels it.
        /// </summary>
        public DeviceViewModel(MenuGroupDefinition menuGroup, IClientDevice device, ILogger logger) : base(logger)
        {
            _Log = logger;
            _MenuList = new MenuDefinitionData();
            _Device = device;
            _ResourceProvider = device.ResourceProvider;
            _Mode = menuGroup.Mode;
            _Package = device.Package;
            AddSubElements(_MenuList, menuGroup.Children);
            ApplyLabels();
            _WidgetStack = new Stack();
            _WidgetSetLauncherMap = new TabControlWidgetCollection();
            // Dispose removes these handlers with new delegates of the same target and method,
            // which compare equal, so the removal matches.
            _Device.FrameUi.ShowPopup += new uDPI.Delegates.ShowPopupDelegate(ShowOverlay);
            _Device.FrameUi.ShowMethod += new uDPI.Delegates.ShowMethodDelegate(ShowMethodOverlay);
            this._Device.ResourceProvider.LanguageChanged += new uDPI.Localization.LanguageChangedDelegate(OnLanguageChanged);

        }

        /// <summary>
        /// Launches a WidgetPlaceHolderControl under the menu name formed by joining the two
        /// strings, e.g. "Sensor" and "1.2" give "Sensor1.2", and exposes it as HeaderContent;
        /// Dispose later disposes it through IWidgetLauncher.
        /// </summary>
        public void LoadHeaderSection(string dtmName, string dtmVersion)
        {
            IWidgetLauncher widgetLauncher =  new WidgetPlaceHolderControl();
            if (widgetLauncher == null)
            {
                _Log.Error("DeviceView::LoadHeaderSection: widgetLauncher is NULL.", LogType.FileOnly);
                return;
            }

            widgetLauncher.Device = _Device;
            string menuname = dtmName + dtmVersion;
            widgetLauncher.Launch(menuname, _Mode);
            HeaderContent = widgetLauncher;
       }
        
        /// <summary>
        /// Load a new widget in the page area of the DTM
        /// </summary>
        /// <param name="selectedMenu"></param>
        public void LaunchWidget(MenuDefinitionData selectedMenu)
        {
            TabControlWidget widgetSet = null;
            // A cached set is initialized again and its tab items refreshed rather than rebuilt;
            // selectedMenu must not be null, since its Name is read on both paths.
            if (_WidgetSetLauncherMap != null && _WidgetSetLauncherMap.Contains(selectedMenu.Name))
            {
                widgetSet = _WidgetSetLauncherMap[selectedMenu.Name];
                widgetSet.Initialize();
                widgetSet.RefreshTabItems();
            }
            else
            {
                // A new set is built, wired to the selection and hot-state events that keep the
                // action buttons current, and then cached under its name.
                widgetSet = new TabControlWidget() { Name = selectedMenu.Name, Logger = _Log };
                widgetSet.Device = _Device;
                widgetSet.Mode = _Mode == "Online" ? OperationMode.Online : OperationMode.Offline;
                widgetSet.BuildWidget(selectedMenu.Name);
                widgetSet.SelectionChanged += new SelectionChangedEventHandler(OnSelectionChanged);
                widgetSet.WidgetHotStateChanged += new uDPI.UI.WidgetHotStateChangeDelegate(OnWidgetHotStateChanged);
                _WidgetSetLauncherMap.Add(widgetSet);
                if (_IsOnlineStateChangeFired)
                {
                    widgetSet.SetControlState(_IsEnabled);
                }
            }
            // SetActionAreaStatus reads SelectedLauncher, so the new set must be selected before
            // the buttons are updated.
            SelectedLauncher = widgetSet;
            SetActionAreaStatus();
            _SelectedMenu = selectedMenu;
        }

        /// <summary>
        /// Load a new child widget in the overlay area of the DTM
        /// </summary>
        /// <param name="popupName"></param>
        private void ShowOverlay(String popupName)
        {
            // Check if this popup maps to an external window. 
            if (PopupWindow.IsWindowPopup(popupName))
            {
                // Window popups bypass the overlay stack, so they do not disable the left-hand
                // panel.
                ShowPopupWindow(popupName);
                return;
            }

            // Each request creates a new Overlay and pushes it; _Overlay keeps only the latest,
            // while earlier overlays remain on the stack below it.
            _Overlay = new Overlay(_Device, _Log);
            _Overlay.Launch(popupName, _Mode);
            _Overlay.CloseOverlayClicked += new CloseOverlayEventHandler(OnOverlayClosed);
            SelectedMethodLanucher = _Overlay;
            _WidgetStack.Push(_Overlay);
            DeviceViewEnabled = false;
        }

        /// <summary>
        /// Display this popup as a floating window. 
        /// </summary>
        /// <param name="popupName"></param> 
        private void ShowPopupWindow(String popupName)
        {
            // Check whether there is already a window open. 
            if (_PopupWindow != null)
            {
                // Only one popup window exists at a time; a further request, even for another
                // popup, brings the open one to the front.
                _PopupWindow.Activate();
                return;
            }

            // Ask for user confirmation before opening the popup, if configured to do so. 
            // The confirmation message is configured in the approriate resource file using 
            // the popup name that is suffixed with _confirm. If the message is not defined,
            // no confirmation is required: the popup is displayed without asking for 
            // confirmation. The label for the confirmation dialog is taken from the 
            // appropriate resource for the following key: res_Warning.
            string confirmKey = popupName + "_confirm";
            // A null provider means no confirmation is asked for.
            string confirmValue = _Device.ResourceProvider == null
                ? null
                : _Device.ResourceProvider.GetString(confirmKey);

            if (!string.IsNullOrEmpty(confirmValue) && confirmValue != confirmKey)
            {
                string warningTitle = _Device.ResourceProvider.GetString("res_Warning");
                if (!ConfirmWindow.Show(confirmValue, warningTitle))
                {
                    _Log.Info(string.Format("DeviceViewModel :: ShowPopupWindow : {0} cancelled by the user", popupName), LogType.FileOnly);
                    return;
                }
            }

            // IsWindowMode is set before Launch so the content is built for window display.
            Overlay overlayContent = new Overlay(_Device, _Log);
            overlayContent.IsWindowMode = true;
            overlayContent.Launch(popupName, _Mode);
            
            // A null SelectedLauncher after Launch is taken as a failed launch; the content is
            // disposed and no window is shown.
            if (overlayContent.SelectedLauncher == null)
            {
                _Log.Error(string.Format("DeviceViewModel :: ShowPopupWindow : Failed to launch the popup {0}", popupName), LogType.FileOnly);
                overlayContent.Dispose();
                return;
            }

            PopupWindow window = new PopupWindow(popupName, overlayContent, _Device, overlayContent.Title, overlayContent.Icon);
            // The content's close button closes the whole window.
            overlayContent.CloseOverlayClicked += sender => window.ForceClose();
            window.Closed += (sender, e) => 
            {
                // The reference is cleared right away so the next request opens a new window;
                // disposing the content and reactivating the page widget are queued on the
                // dispatcher, so they run after the Closed event has been handled.
                _PopupWindow = null;
                Dispatcher.CurrentDispatcher.BeginInvoke((Action)(() =>
                {
                    overlayContent.Dispose();
                    ActivateSelectedWidget();
                }));
            };

            // Keep a reference to the window and display it as a modal dialog. 
            _PopupWindow = window; 
            // ShowModal is queued, so this method returns before the window opens; because
            // _PopupWindow is already set, a request arriving in between only activates it. If
            // showing fails, the reference is cleared so that later requests can open a window
            // again.
            Dispatcher.CurrentDispatcher.BeginInvoke((Action)(() => 
            {
                try
                {
                    window.ShowModal();
                }
                catch (Exception error)
                {
                    _Log.Error("DeviceViewModel :: ShowPopupWindow : " + error.Message + Environment.NewLine + error.StackTrace, LogType.FileOnly);
                    _PopupWindow = null;
                }
            }));
        }

        private void ActivateSelectedWidget()
        {
            // Queued from the window's Closed handler, this can run after Dispose; it is skipped
            // then.
            if (_IsDisposed)
            {
                return;
            }

            // React only to tab widget content.
            TabControlWidget widget = SelectedLauncher as TabControlWidget;
            // Only a TabControlWidget page with an active widget and a controller is reactivated.
            if (widget != null && widget.ActiveWidget != null && widget.ActiveWidget.Controller != null)
            {
                widget.ActiveWidget.Controller.Activate();
            }
        }


        private void ShowMethodOverlay(String methodPopupName)
        {
            // All four device services must be present before a method widget is launched;
            // otherwise the request is only logged.
            if (_Device == null || _Device.ResourceProvider == null || _Device.UIConfiguration == null || _Device.ControlFactory == null)
            {
                _Log.Error(String.Format("DeviceViewModel :: ShowMethodOverlay : Failed to launch method widget for {0}. Device or Configuration is Null",methodPopupName), LogType.FileOnly);
                return;
            }
            _MethodOverlay = new MethodOverlay(_Device, _Log);
            _MethodOverlay.LaunchMethodWidget(methodPopupName, _Mode);
            _MethodOverlay.CloseMethodOverlayClicked += new CloseMethodOverlayEventHandler(OnCloseMethodOverlayClicked);
            SelectedPopupLanucher = _MethodOverlay;
            _WidgetStack.Push(_MethodOverlay);
            // Both the page and any overlay underneath are disabled while a method widget is
            // shown; OnCloseMethodOverlayClicked sets OvelayEnable back to true.
            this.DeviceViewEnabled = this.OvelayEnable = false;
        }

        /// <summary>
        /// Refresh the active widget (re-read from the Device) 
        /// </summary>
        public void Refresh()
        {
            if (SelectedLauncher == null || ((SelectedLauncher as TabControlWidget).ActiveWidget) == null)
            {
                _Log.Error("DeviceViewModel::RefreshActiveWidget:Parameterize View Model is null", LogType.FileOnly);
                return;
            }

            Widget widget = (SelectedLauncher as TabControlWidget).ActiveWidget as Widget;
            if (widget == null || widget.Controller == null)
            {
                _Log.Error("DeviceViewModel::RefreshActiveWidget:Parameterize Active Widget is null", LogType.FileOnly);
                return;
            }

            // Re-reads the active widget's items first, then asks the device to refresh its
            // widgets.
            widget.Controller.RefreshWidgetItems();
            if (_Device != null)
            {
                _Device.RefreshWidgets();
            }
        }
        #endregion

        #region Internal Methods
        protected ImageSource GetImageSource(string fileName)
        {
            if (_Package == null)
            {
                _Log.Error("DeviceViewModel::GetImageSource: _DtmUIApplication or _Package Pointer is NULL", LogType.FileOnly);
                return null;
            }
            BitmapImage imageSource = null;
            // With OnLoad caching the whole image is read during EndInit, so the stream can be
            // closed afterwards; Freeze makes the image read-only and usable from other threads. A
            // missing package or stream gives null.
            using (System.IO.Stream stream = _Package.GetFileStream(fileName))
            {
                if (stream != null)
                {
                    imageSource = new BitmapImage();
                    imageSource.BeginInit();
                    imageSource.CacheOption = BitmapCacheOption.OnLoad;
                    imageSource.StreamSource = stream;
                    imageSource.EndInit();
                    imageSource.Freeze();
                    stream.Close();
                    return imageSource;
                }
                else
                {
                    _Log.Error(String.Format("DeviceViewModel::GetImageSource:Failed to load Image Source. Unable to get stream object for the resource {0}", fileName), LogType.FileOnly);
                }
            }
            return imageSource;
        }

        /// <summary>
        /// Copies the configuration tree into menu data recursively, depth first, in configuration
        /// order, and returns the list it was given. Each element is cast to MenuItemDefinition.
        /// Labels are looked up now, and LabelKey keeps the key so that RelabelMenu can look them
        /// up again when the language changes.
        /// </summary>
        private MenuDefinitionData AddSubElements(MenuDefinitionData menuList, ReadOnlyObservableConfigurationElementCollection menuCollection)
        {
            foreach (IConfigurationElement menu in menuCollection)
            {
                MenuItemDefinition menuItem = (MenuItemDefinition)menu;
                MenuDefinitionData subMenu = new MenuDefinitionData();
                subMenu.Name = menuItem.Name;
                subMenu.Label = _ResourceProvider.GetString(menuItem.Label);
                subMenu.LabelKey = menuItem.Label;
                // Every node gets a child list, even a leaf, so RelabelMenu and the recursive Add
                // need no null handling.
                subMenu.Children = new List<MenuDefinitionData>();
                if (menuItem.SmallIconPath != null)
                {
                    // A missing icon is logged and the item is still added, without an image.
                    var imgSource = GetImageSource(menuItem.SmallIconPath);
                    if (imgSource != null)
                    {
                        subMenu.ImageSource = imgSource;
                    }
                    else
                    {
                        _Log.Error("DeviceViewModel::AddSubElements: Failed to load Method small icon path. Image source is Null", LogType.FileOnly);
                    }
                }
                // Elements whose TypeOf is "Menu" stay as groups; everything else becomes a menu
                // item and carries the launcher and first-in-group flags.
                if (menuItem != null && menuItem.TypeOf != "Menu")
                {
                    subMenu.IsLauncher = menuItem.IsLauncher;
                    subMenu.IsFirstInGroup = menuItem.IsFirstInGroup;
                    subMenu.IsMenuItem = true;
                }
                menuList.Children.Add(subMenu);

                // Only MenuDefinition elements are descended into, with the new node as the
                // parent.
                if (menuItem is MenuDefinition)
                    AddSubElements(subMenu, menuItem.Children);
            }

            return menuList;
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The buttons are updated first; then the active widget's position is stored and used
            // to set the tab selection.
            SetActionAreaStatus();
            SetTabItemIndex();
            SetFocusedTabItem(_TabSelectedIndex);
        }

        private void OnWidgetHotStateChanged()
        {
            SetActionAreaStatus();
        }

        private void OnLanguageChanged(string culture)
        {
            ApplyLabels();
        }

        /// <summary>
        /// Apply, Apply all and Close take the localized string as returned, while the two Read
        /// from device texts fall back to English through GetText. Each property is notified by
        /// hand because these auto-properties do not notify on their own.
        /// </summary>
        private void ApplyLabels()
        {
            this.ApplyBtnContent = _Device.ResourceProvider.GetString("res_Apply");
            this.ApplyAllBtnContent = _Device.ResourceProvider.GetString("res_ApplyAll");
            this.CancelBtnContent = _Device.ResourceProvider.GetString("res_Close");
            this.ReadFromDeviceBtnContent = GetText("ReadFromDevice_label", "Read from device");
            this.ReadFromDeviceToolTip = GetText("ReadFromDevice_description", "Reads all values of this page from the device again.");
            OnPropertyChanged("ApplyBtnContent");
            OnPropertyChanged("ApplyAllBtnContent");
            OnPropertyChanged("CancelBtnContent");
            OnPropertyChanged("ReadFromDeviceBtnContent");
            OnPropertyChanged("ReadFromDeviceToolTip");
            // The menu tree is relabeled last, from the LabelKey stored on each node.
            RelabelMenu(_MenuList);
        }

        private void RelabelMenu(MenuDefinitionData menu)
        {
            if (menu == null)
            {
                return;
            }

            // Nodes without a LabelKey, such as the root list, keep their current label.
            if (!string.IsNullOrEmpty(menu.LabelKey))
            {
                menu.Label = _Device.ResourceProvider.GetString(menu.LabelKey);
            }

            if (menu.Children != null)
            {
                foreach (MenuDefinitionData child in menu.Children)
                {
                    RelabelMenu(child);
                }
            }
        }

        public void ClearHotItems()
        {
            if (SelectedLauncher == null)
            {
                _Log.Error("DeviceViewModel :: LaunchMethodWidget : ViewModel Or ViewModel.SelectedLauncher is Null", LogType.FileOnly);
                return;
            }

            // Clears the hot items of every child widget of the selected launcher, not just the
            // active one.
            UIWidgetCollection uiWidgets = (SelectedLauncher as IWidget).Widgets;
            if (uiWidgets != null)
            {
                foreach (IWidget uiWidget in uiWidgets)
                {
                    if (uiWidget != null)
                    {
                        uiWidget.ClearHotItems();
                    }
                }
            }
        }

        public void SetActionAreaStatus()
        {
            // Both buttons start disabled on every call, so they stay disabled for an observer
            // device and when nothing is selected.
            ApplyAllEnable = false;
            ApplyEnable = false;
            
            if (_Device != null && _Device.IsObserver)
            {
                return;
            }

            if (SelectedLauncher == null)
            {
                return;
            }

            TabItem selectedTabItem = (SelectedLauncher as TabControl).SelectedItem as TabItem;

            if (selectedTabItem != null)
            {
                IWidget uiWidget = selectedTabItem.Content as IWidget;

                // Apply follows IsDirty of the selected tab's widget, and only when that widget
                // has a name.
                if (uiWidget != null && !String.IsNullOrEmpty(uiWidget.WidgetName))
                {
                    ApplyEnable = uiWidget.IsDirty;
                }
            }

            // Apply all is enabled only when there is more than one tab and at least one tab is
            // dirty. For example, with three tabs and only the second one dirty, the loop sets it
            // true at the second tab and returns; with a single dirty tab it stays false.
            if ((SelectedLauncher as TabControl).Items.Count > 1)
            {
                foreach (TabItem selItem in (SelectedLauncher as TabControl).Items)
                {
                    if (selItem != null)
                    {
                        IWidget uiWidget = selItem.Content as IWidget;
                        if (uiWidget != null && uiWidget.IsDirty == true)
                        {
                            ApplyAllEnable = uiWidget.IsDirty;
                            return;
                        }
                    }                    
                }
            }
        }

        public void SetTabItemIndex()
        {
            if (SelectedLauncher == null)
            {
                return;
            }

            // Nothing is stored for a page with one widget or fewer; TabSelectedIndex keeps its
            // previous value.
            if ((SelectedLauncher as TabControlWidget) == null || ((SelectedLauncher as TabControlWidget).Widgets == null) || ((SelectedLauncher as TabControlWidget).Widgets.Count <= 1))
            {
                return;
            }

            IWidget uiWidgetSelected = (SelectedLauncher as TabControlWidget).ActiveWidget;
            if (uiWidgetSelected == null)
                return;

            // Finds the position of the active widget in Widgets by reference, e.g. Widgets [A, B,
            // C] with B active gives 1. First throws if the active widget is not in the list.
            int tabSelectedIndex = (SelectedLauncher as TabControlWidget).Widgets.Select((item, index) => new { Item = item, Index = index }).First(i => i.Item == uiWidgetSelected).Index;
            _TabSelectedIndex = tabSelectedIndex;
        }

        public void SetFocusedTabItem(int tabSelectedIndex)
        {
            if (SelectedLauncher == null)
            {
                return;
            }

            // A single-tab page is left alone; otherwise the given index becomes the selected tab.
            if ((SelectedLauncher as TabControl) == null || ((SelectedLauncher as TabControl).Items == null) || ((SelectedLauncher as TabControl).Items.Count <= 1))
            {
                return;
            }
            (SelectedLauncher as TabControl).SelectedIndex = tabSelectedIndex;
        }

        private void OnOverlayClosed(object sender)
        {
            // The closing overlay is disposed and popped; the new top of the stack, if any,
            // becomes the shown item, and an empty stack re-enables the left-hand panel.
            if (SelectedMethodLanucher != null)
            {
                (SelectedMethodLanucher as Overlay).Dispose();
            }
            if (_WidgetStack != null && _WidgetStack.Count > 0)
            {
                _WidgetStack.Pop();
            }

            if (_WidgetStack.Count == 0)
            {
                SelectedMethodLanucher = null;
                this.DeviceViewEnabled = true;
            }
            else
            {
                SelectedMethodLanucher = _WidgetStack.Peek();
            }

            if (SelectedLauncher == null)
            {
                return;
            }

            // Keyboard and update focus go back to the overlay underneath when it has an active
            // widget controller; otherwise to the page's active widget.
            if ((SelectedMethodLanucher != null) && (SelectedMethodLanucher is Overlay) && (SelectedMethodLanucher as Overlay).SelectedLauncher != null &&
                (SelectedMethodLanucher as Overlay).SelectedLauncher.ActiveWidget != null && ((SelectedMethodLanucher as Overlay).SelectedLauncher.ActiveWidget).Controller != null)
            {
                ((SelectedMethodLanucher as Overlay).SelectedLauncher.ActiveWidget).Controller.Activate();
            }
            else if (SelectedLauncher is TabControlWidget && (SelectedLauncher as TabControlWidget).ActiveWidget != null && ((SelectedLauncher as TabControlWidget).ActiveWidget).Controller != null)
            {
                ((SelectedLauncher as TabControlWidget).ActiveWidget).Controller.Activate();
            }
        }

        private void OnCloseMethodOverlayClicked(object sender)
        {
            // After the pop, an empty stack or an Overlay on top means no method widget remains,
            // and the page is enabled only if no overlay is selected; otherwise the method overlay
            // below becomes the shown one.
            if (SelectedPopupLanucher != null)
            {
                (SelectedPopupLanucher as MethodOverlay).Dispose();
            }

            if(_WidgetStack !=null && _WidgetStack.Count >0)
            {
                _WidgetStack.Pop();
            }

            if (_WidgetStack.Count == 0 || _WidgetStack.Peek() is Overlay)
            {
                SelectedPopupLanucher = null;
                this.DeviceViewEnabled = SelectedMethodLanucher == null;
            }
            else
            {

                SelectedPopupLanucher = _WidgetStack.Peek();
            }

            if (SelectedMethodLanucher == null)
            {
                this.DeviceViewEnabled = true;
            }
            // Restored in every case, since ShowMethodOverlay disabled it.
            this.OvelayEnable = true;

            if (SelectedLauncher == null)
            {
                return;
            }

            // Same reactivation order as when an overlay closes: the overlay's active widget
            // first, the page's active widget otherwise.
            if ((SelectedMethodLanucher != null) && (SelectedMethodLanucher is Overlay) && (SelectedMethodLanucher as Overlay).SelectedLauncher != null &&
                (SelectedMethodLanucher as Overlay).SelectedLauncher.ActiveWidget != null && ((SelectedMethodLanucher as Overlay).SelectedLauncher.ActiveWidget).Controller != null)
            {
                ((SelectedMethodLanucher as Overlay).SelectedLauncher.ActiveWidget).Controller.Activate();
            }
            else if (SelectedLauncher is TabControlWidget && (SelectedLauncher as TabControlWidget).ActiveWidget != null && ((SelectedLauncher as TabControlWidget).ActiveWidget).Controller != null)
            {
                ((SelectedLauncher as TabControlWidget).ActiveWidget).Controller.Activate();
            }
        }

        public void WriteAllWidgetItems()
        {
            if (SelectedLauncher == null || (SelectedLauncher as TabControlWidget).Widgets == null)
            {
                _Log.Info("DeviceView :: WriteAllWidgetItems : View Model object is null.", LogType.FileOnly);
                return;
            }

            List<IWidget> widgets = (SelectedLauncher as TabControlWidget).Widgets;
            StringBuilder widgetItemInvalidGrid;

            // Invalid items are only reported in a message box; the dirty widgets below are
            // written all the same.
            if (IsInvalidHotItemsExist(widgets, out widgetItemInvalidGrid))
            {
                string invalidItems = widgetItemInvalidGrid.ToString();
                ShowInvalidItems(invalidItems);
            }

            // Each dirty widget starts its own asynchronous write, and the buttons are updated as
            // each callback arrives.
            foreach (IWidget widget in widgets)
            {
                if (widget != null && widget.IsDirty)
                {
                    this.WriteWidget(widget);
                }
            }
        }

        public void WriteActiveWidgetItems()
        {
            if (SelectedLauncher == null)
            {
                _Log.Error("DeviceView :: WriteActiveWidgetItems : ViewModel Or ViewModel.SelectedLauncher is Null.", LogType.FileOnly);
                return;
            }

            // The active widget is wrapped in a one-item list so the same invalid-item check as
            // Apply all can be used.
            List<IWidget> widgets = new List<IWidget>();
            IWidget widget = (SelectedLauncher as TabControlWidget).ActiveWidget;
            widgets.Add(widget);
            StringBuilder widgetItemInvalidGrid;
            if (widget != null)
            {
                if (IsInvalidHotItemsExist(widgets, out widgetItemInvalidGrid))
                {
                    string invalidItems = widgetItemInvalidGrid.ToString();
                    ShowInvalidItems(invalidItems);
                }
                this.WriteWidget(widget);
            }
        }
        private void ShowInvalidItems(string invalidItems)
        {
            // This variable ends up holding the localized message text, not the key; without a
            // device or provider nothing is shown.
            string resourceKey = "res_CharacterDoesNotMatchInputMask";
            
            if (_Device != null && _Device.ResourceProvider != null)
            {
                resourceKey = _Device.ResourceProvider.GetString("res_CharacterDoesNotMatchInputMask");
            }
            if (_Device == null || _Device.ResourceProvider == null)
            {
                return;
            }

            string title = _Device.ResourceProvider.GetString("res_ApplicationTitle");
            // The message is the text, a blank line, then the invalid item lines; the buttons are
            // updated afterwards.
            _Device.ShowMessageBox(string.Format("{0} \n\n {1}", resourceKey, invalidItems), title, MessageButtons.OK, MessageType.Warning, uDPI.Common.MessageBoxResult.OK);
            SetActionAreaStatus();
        }

        private void WriteWidget(IWidget widget)
        {
            Widget dtmWidget = widget as Widget;
            // Only dirty Widget instances are written; anything else is ignored.
            if ((dtmWidget == null || !dtmWidget.IsDirty))
            {
                return;
            }

            if (dtmWidget.Controller != null)
            {
                if (dtmWidget == null || dtmWidget.Controller == null)
                {
                    _Log.Error("DeviceView::WriteWidget: dtmWidget Or dtmWidget.Controller is Null.", LogType.FileOnly);
                    return;
                }

                // High priority, asynchronous write of the widget's hot items. The buttons are
                // updated only in the callback, which comes on a pool thread and is handed to the
                // widget's dispatcher, as it reads the tabs.
                dtmWidget.Controller.WriteHotItemsAsync(Priorities.High,
                    new uDPI.Delegates.DeviceWriteCallback((writeResponse) => dtmWidget.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The callback may arrive after this view model has been disposed, or with
                        // no response; both cases are ignored.
                        if (_IsDisposed)
                        {
                            return;
                        }

                        if (writeResponse == null)
                        {
                            return;
                        }

                        if (dtmWidget.Controller != null)
                        {
                            // Clears the hot items according to the response, then resets
                            // IsInvalidData on every bindable item so the next check starts clean.
                            dtmWidget.Controller.ClearHotItems(writeResponse);
                            if (dtmWidget.Controller.BindableItemCollection != null)
                            {
                                foreach (var item in dtmWidget.Controller.BindableItemCollection)
                                {
                                    if (item != null && item.IsInvalidData)
                                    {
                                        item.IsInvalidData = false;
                                    }
                                }
                            }
                        }

                        // A false result from HandleErrorWarningMessages also clears the hot style
                        // of this widget's tab on the current page; in both cases the buttons are
                        // updated afterwards.
                        if (!dtmWidget.Controller.HandleErrorWarningMessages(writeResponse))
                        {
                            (SelectedLauncher as TabControlWidget).ClearTabItemHotStyle(widget);
                            SetActionAreaStatus();
                            return;
                        }
                        SetActionAreaStatus();
                    }))
                ));
            }
        }

        private bool IsInvalidHotItemsExist(List<IWidget> widgets, out StringBuilder errorMsg)
        {
            bool isExist = false;
            // errorMsg is never null, even when widgets is null or nothing is invalid.
            errorMsg = new StringBuilder();

            if (widgets == null)
            {
                return isExist;
            }

            foreach (Widget widget in widgets)
            {
                if (widget != null && widget.Controller != null && widget.Controller.BindableItemCollection != null)
                {
                    // Each DataItem flagged IsInvalidData adds one line "parameter : item \n".
                    List<IDataItem> invalidDataItems = widget.Controller.BindableItemCollection.Where(D => D is DataItem && (D as DataItem).IsInvalidData).ToList();
                    if (invalidDataItems != null)
                    {
                        foreach (DataItem dataitem in invalidDataItems)
                        {
                            if (dataitem != null)
                            {
                                string parameterLabel = "res_Parameter";
                                // The item label comes from its definition, or its Name when there
                                // is none, and is then localized. For example, two invalid items
                                // "Tag" and "Range" give two lines, each starting with the
                                // localized parameter label, and the result is true.
                                string itemLabel = dataitem.Definition == null ? dataitem.Name : dataitem.Definition.Label;

                                if (_Device != null && _Device.ResourceProvider != null)
                                {
                                    parameterLabel = _Device.ResourceProvider.GetString(parameterLabel);
                                    itemLabel = _Device.ResourceProvider.GetString(itemLabel);
                                }

                                errorMsg.Append(String.Format("{0} : {1} \n", parameterLabel, itemLabel));
                                if (!isExist)
                                    isExist = true;
                            }
                        }
                    }
                }
            }
            return isExist;
        }

        #endregion Internal Methods
        protected override void Dispose(bool disposing)
        {
            // Set before anything else so that dispatcher callbacks already queued see it even
            // while teardown is still running.
            _IsDisposed = true;

            if (disposing)
            {
                if (_Device != null && _Device.FrameUi != null)
                {
                    // New delegates of the same method compare equal to the ones added in the
                    // constructor, so these removals take effect.
                    _Device.FrameUi.ShowPopup -= new uDPI.Delegates.ShowPopupDelegate(ShowOverlay);
                    _Device.FrameUi.ShowMethod -= new uDPI.Delegates.ShowMethodDelegate(ShowMethodOverlay);
                }

                if (_Device != null && _Device.ResourceProvider != null)
                {
                    _Device.ResourceProvider.LanguageChanged -= new LanguageChangedDelegate(OnLanguageChanged);
                }

                // Only the latest overlay and method overlay lose their close handlers here; the
                // stack, with any earlier ones, is just cleared below.
                if (_Overlay != null)
                {
                    _Overlay.CloseOverlayClicked -= new CloseOverlayEventHandler(OnOverlayClosed);
                    _Overlay = null;
                }
                if (_PopupWindow != null)
                {
                    // An open popup window is closed; its Closed handler then queues disposal,
                    // which ActivateSelectedWidget skips because _IsDisposed is set.
                    _PopupWindow.ForceClose();
                    _PopupWindow = null;
                }
                if (_MethodOverlay != null)
                {
                    _MethodOverlay.CloseMethodOverlayClicked -= new CloseMethodOverlayEventHandler(OnCloseMethodOverlayClicked);
                    _MethodOverlay = null;
                }
                // Only the selected widget set's handlers are removed here; the other cached sets
                // are reached only through the map's Dispose below.
                if (SelectedLauncher != null)
                {
                    (SelectedLauncher as TabControlWidget).SelectionChanged -= new SelectionChangedEventHandler(OnSelectionChanged);
                    (SelectedLauncher as TabControlWidget).WidgetHotStateChanged -= new uDPI.UI.WidgetHotStateChangeDelegate(OnWidgetHotStateChanged);
                }
                if (_SelectedMenu != null)
                {
                    _SelectedMenu.Dispose();
                    _SelectedMenu = null;
                }
                if (_WidgetStack != null)
                {
                    _WidgetStack.Clear();
                    _WidgetStack = null;
                }
                if (_MenuList != null)
                {
                    _MenuList.Dispose();
                    _MenuList = null;
                }
                if (_WidgetSetLauncherMap != null)
                {
                    _WidgetSetLauncherMap.Dispose();
                    _WidgetSetLauncherMap = null;
                }
                // The header launcher from LoadHeaderSection is disposed and released.
                IWidgetLauncher widgetLauncher = HeaderContent as IWidgetLauncher;
                if (widgetLauncher != null)
                {
                    widgetLauncher.Dispose();
                    widgetLauncher = null;
                    HeaderContent = null;
                }
                // References are dropped only after all the teardown above has used them; the base
                // class is disposed last.
                _Device = null;
                _Log = null;
                _Package = null;
                _ResourceProvider = null;
            }

            base.Dispose(disposing);
        }
    }
}
