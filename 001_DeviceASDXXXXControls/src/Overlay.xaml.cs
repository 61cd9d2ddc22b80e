/*
 * Hosts a tab-based launcher of device widgets and lets the user apply edited ("hot") values to
 * the device, either for the active widget or for all widgets, and close with an unsaved-changes
 * prompt. Launch must be called first: it builds the widget from the device's UI configuration,
 * wraps it in a TabControlWidget if needed, subscribes to launcher events, and sets the title and
 * button state. Both apply paths first report invalid items and then call WriteWidgetItem.
 * WriteWidgetItem starts asynchronous writes and counts the pending ones in
 * _NoOfWidgetsBeingWritten. When a close has been requested and that count returns to zero, the
 * close delegate fires on the UI thread. Button enable flags are recomputed on the UI thread
 * whenever the selection or hot state changes or a write completes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using uDPI.Common;
using uDPI.Data;
using uDPI.Delegates;
using uDPI.Device;
using uDPI.Log;
using uDPI.UI;
using MessageBoxResult = uDPI.Common.MessageBoxResult;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Interaction logic for Overlay.xaml
    /// </summary>
    public partial class Overlay : UserControl, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Signature of the handlers for the CloseOverlay event; they are invoked with no arguments
        /// when the overlay should close.
        /// </summary>
        public delegate void CloseOverlayDelegate();

        /// <summary>
        /// Raised by OnCloseWindow, with this overlay as sender, after the launcher's content has
        /// been removed.
        /// </summary>
        public event CloseOverlayEventHandler CloseOverlayClicked
        {
            add
            {
                _CloseOverlayClicked += value;
            }
            remove
            {
                _CloseOverlayClicked -= value;
            }
        }

        private CloseOverlayEventHandler _CloseOverlayClicked;

        private string _ApplyLabel = string.Empty;
        private string _ApplyAllLabel = string.Empty;
        private string _CloseLabel = string.Empty;
        private string _Title = string.Empty;
        private bool _IsApplyButtonEnabled;
        private bool _IsApplyAllButtonEnabled;
        private BitmapFrame _Icon;
        private ILogger _Log;
        private IClientDevice _Device;
        private TabControlWidget _SelectedLauncher;
        /// <summary>
        /// Count of asynchronous writes started by WriteWidgetItem whose callbacks have not yet
        /// run. It is reset to zero at the start of each apply pass and used to delay closing until
        /// all writes finish.
        /// </summary>
        private int _NoOfWidgetsBeingWritten;
        /// <summary>
        /// Raised instead of the dirty-check close when Cancel is pressed in window mode.
        /// </summary>
        public event Action WindowCloseRequested;
        /// <summary>
        /// Set when a close has been requested. It makes IsInvalidHotItemsExist revert invalid
        /// items and makes write callbacks close the overlay once no writes remain. It is cleared
        /// only when the user cancels the save prompt.
        /// </summary>
        private bool _IsCloseRequestFired;

        protected PropertyChangedEventHandler _PropertyChanged;

        /// <summary>
        /// Handlers added through the CloseOverlay event; Launch adds OnCloseWindow here.
        /// </summary>
        private CloseOverlayDelegate _CloseOverlay;

        /// <summary>
        /// Re-read from the resource provider on every get when one exists, so the cached field is
        /// returned as is only when there is no device or provider.
        /// </summary>
        public string ApplyLabel
        {
            get
            {
                if (_Device != null && _Device.ResourceProvider != null)
                {
                    _ApplyLabel = _Device.ResourceProvider.GetString("res_Apply");
                }
                return _ApplyLabel;
            }
        }

        public string ApplyAllLabel
        {
            get
            {
                if (_Device != null && _Device.ResourceProvider != null)
                {
                    _ApplyAllLabel = _Device.ResourceProvider.GetString("res_ApplyAll");
                }
                return _ApplyAllLabel;
            }
        }

        public string CloseLabel
        {
            get
            {
                if (_Device != null && _Device.ResourceProvider != null)
                {
                    _CloseLabel = _Device.ResourceProvider.GetString("res_Close");
                }
                return _CloseLabel;
            }
        }

        /// <summary>
        /// Bound by the view; the setter raises PropertyChanged on every assignment, even when the
        /// value is unchanged.
        /// </summary>
        public bool IsApplyButtonEnabled
        {
            get
            {
                return _IsApplyButtonEnabled;
            }

            set
            {
                _IsApplyButtonEnabled = value;
                OnPropertyChanged("IsApplyButtonEnabled");
            }
        }

        public bool IsApplyAllButtonEnabled
        {
            get
            {
                return _IsApplyAllButtonEnabled;
            }

            set
            {
                _IsApplyAllButtonEnabled = value;
                OnPropertyChanged("IsApplyAllButtonEnabled");
            }
        }

        public string Title
        {
            get
            {
                return _Title;
            }
        }

        public BitmapFrame Icon
        {
            get
            {
                return _Icon;
            }
        }

        /// <summary>
        /// Same object as SelectedLauncher, exposed as a FrameworkElement so it can be bound as
        /// displayed content.
        /// </summary>
        public FrameworkElement Launcher
        {
            get
            {
                return _SelectedLauncher;
            }
        }

        public TabControlWidget SelectedLauncher
        {
            get
            {
                return _SelectedLauncher;
            }
            set
            {
                _SelectedLauncher = value;
            }
        }

        /// <summary>
        /// When true before Launch, ApplyWindowMode strips the overlay chrome and Apply buttons. In
        /// that mode, Cancel raises WindowCloseRequested if any handler is attached.
        /// </summary>
        public bool IsWindowMode { get; set; }

        /// <summary>
        /// Requires a non-null device with a resource provider, because LanguageChanged is
        /// subscribed to without checks; Dispose unsubscribes.
        /// </summary>
        public Overlay(IClientDevice device, ILogger log)
        {
            InitializeComponent();
            _Log = log;
            _Device = device;
            svOverlay.PreviewMouseWheel += OnPreviewMouseWheel;
            _Device.ResourceProvider.LanguageChanged += OnLanguageChanged;
        }

        /// <summary>
        /// Refreshes the cached labels only; no PropertyChanged is raised, so bound labels change
        /// only when they are read again.
        /// </summary>
        private void OnLanguageChanged(string culture)
        {
            _ApplyLabel = _Device.ResourceProvider.GetString("res_Apply");
            _ApplyAllLabel = _Device.ResourceProvider.GetString("res_ApplyAll");
            _CloseLabel = _Device.ResourceProvider.GetString("res_Close");
        }

        /// <summary>
        /// Redirects wheel scrolling to svOverlay while some element holds mouse capture, except
        /// when that element is a ComboBox, so an open combo list can still scroll itself.
        /// </summary>
        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.MouseDevice != null && e.MouseDevice.Captured != null)
            {
                // Compares exact types, so a subclass of ComboBox is not excluded.
                Type ctrlType = e.MouseDevice.Captured.GetType();
                if (ctrlType != null && !ctrlType.Equals(typeof(ComboBox)))
                {
                    // Marking the original event handled stops the captured control from consuming
                    // it. A new MouseWheel event with the same device, timestamp and delta is then
                    // raised directly on the scroll viewer.
                    e.Handled = true;
                    MouseWheelEventArgs eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
                    eventArg.RoutedEvent = UIElement.MouseWheelEvent;
                    svOverlay.RaiseEvent(eventArg);
                }
            }
        }

        /// <summary>
        /// Writes only the active widget. Invalid items are reported first but do not stop the
        /// write, and WriteWidgetItem skips the widget if it is not dirty.
        /// </summary>
        private void OnApply(object sender, RoutedEventArgs e)
        {
            _NoOfWidgetsBeingWritten = 0;
            if (_SelectedLauncher == null)
            {
                _Log.Error("Overlay::OnApply: Failed to write widget items. Select launcher is Null", LogType.ASD);
                return;
            }
            if (_SelectedLauncher.ActiveWidget == null)
            {
                _Log.Error("Overlay::OnApply: Failed to write widget items. Active Widget is Null", LogType.ASD);
                return;
            }
            // Wrapped in a list because IsInvalidHotItemsExist takes a list.
            List<IWidget> widgets = new List<IWidget>();
            widgets.Add(_SelectedLauncher.ActiveWidget);
            StringBuilder invalidItems = null;
            if (IsInvalidHotItemsExist(widgets, out invalidItems))
            {
                string msg = invalidItems.ToString();
                ShowInvalidItems(msg);
            }
            WriteWidgetItem(_SelectedLauncher.ActiveWidget);
        }

        private void OnApplyAll(object sender, RoutedEventArgs e)
        {
            OnApplyAll();
        }

        /// <summary>
        /// In window mode with a handler attached, the host window decides how to close; otherwise
        /// the dirty check runs.
        /// </summary>
        private void OnCancel(object sender, RoutedEventArgs e)
        {
            if (IsWindowMode && WindowCloseRequested != null)
            {
                WindowCloseRequested.Invoke();
                return;
            }

            CloseWithDirtyCheck();            
        }

        /// <summary>
        /// Closes the overlay, asking first when the launcher has unsaved changes. Yes applies all
        /// widgets and closes at once only if nothing is dirty when OnApplyAll returns; otherwise
        /// write callbacks close it when the pending count reaches zero. No closes without writing.
        /// Cancel keeps the overlay open and clears the close request.
        /// </summary>
        public void CloseWithDirtyCheck()
        {
            if (_SelectedLauncher == null)
            {
                _Log.Error("PopupWindow::OnCancel: Failed to close popup window. Select launcher is Null", LogType.ASD);
                return;
            }
            // Set before OnApplyAll runs, so IsInvalidHotItemsExist reverts invalid items to
            // device values and write callbacks know to close.
            _IsCloseRequestFired = true;
            if (_SelectedLauncher.IsDirty)
            {
                string title = _Device.ResourceProvider.GetString("res_ApplicationTitle");
                string msg = _Device.ResourceProvider.GetString("res_ApplyMsgbox");
                // The prompt offers Yes, No and Cancel, with Yes as the default button.
                MessageBoxResult returnVal = _Device.ShowMessageBox(msg, title, MessageButtons.YesNoCancel, MessageType.Question, MessageBoxResult.Yes);
                if (returnVal == MessageBoxResult.Yes)
                {
                    OnApplyAll();
                    if (!_SelectedLauncher.IsDirty && _CloseOverlay != null)
                    {
                        _CloseOverlay();
                    }
                }
                else if (returnVal == MessageBoxResult.Cancel)
                {
                    _IsCloseRequestFired = false;
                    return;
                }
                else if (_CloseOverlay != null)
                {
                    _CloseOverlay();
                }
            }
            else if (_CloseOverlay != null)
            {
                _CloseOverlay();
            }
        }

        /// <summary>
        /// Must be called after construction to build the content. A mode of "Online" selects
        /// Runtime; any other value, including null, selects Offline.
        /// </summary>
        public void Launch(string widgetName, string mode)
        {
            if (string.IsNullOrEmpty(widgetName))
            {
                _Log.Error("OverLayPopup::Launch :Failed to launch widget, Widget name is Null or Empty", LogType.ASD);
                return;
            }
            // The overlay is its own binding context, so the XAML binds to its labels, title, icon
            // and Launcher.
            DataContext = this;
            InitializeIcon();
            if (string.IsNullOrEmpty(widgetName))
            {
                _Log.Error("Overlay :: Launch : Failed to launch widget. Widget name is null or Empty.", LogType.ASD);
                return;
            }

            if (_Device == null)
            {
                _Log.Error("Overlay :: Launch : Failed to launch widget. Device object is null.", LogType.ASD);
                return;
            }

            if (_Device.UIConfiguration == null)
            {
                _Log.Error("Overlay :: Launch : Failed to launch widget. UI Configuration is null.", LogType.ASD);
                return;
            }

            WidgetDefinition widgetDefinition = _Device.UIConfiguration.GetWidgetDefinition(widgetName) as WidgetDefinition;
            if (widgetDefinition == null)
            {
                _Log.Error("Overlay :: Launch : Failed to get widget definition. WidgetDefinition is null.", LogType.ASD);
                return;
            }

            OperationMode devMode = mode == "Online" ? OperationMode.Runtime : OperationMode.Offline;
            IWidget widget = _Device.ControlFactory.CreateWidget(_Device, widgetDefinition, devMode);
            if (widget == null)
            {
                _Log.Error("Overlay :: Launch : Failed to Create widget. widget is null.", LogType.ASD);
                return;
            }
            widget.Logger = _Log;
            // A tab control widget from the factory builds its own tabs from the widget name. Any
            // other widget is wrapped in a new TabControlWidget as its single tab.
            if (widget is TabControlWidget)
            {
                _SelectedLauncher = widget as TabControlWidget;
                _SelectedLauncher.BuildWidget(widgetName);
            }
            else
            {
                _SelectedLauncher = new TabControlWidget();
                _SelectedLauncher.Device = _Device;
                _SelectedLauncher.AddWidget(widget);
            }
            // These subscriptions keep the Apply buttons in sync with the launcher;
            // DisposeTabControlWidget removes them.
            _SelectedLauncher.SelectionChanged += OnWidgetSelectionChanged;
            _SelectedLauncher.WidgetHotStateChanged += OnWidgetHotStateChanged;
            
            InitializeTitle(widgetDefinition.Label);
            SetButtonEnableStatus();
            txtTitle.Text = Title;

            // OnCloseWindow then runs whenever _CloseOverlay is invoked. Each call to Launch
            // attaches it again.
            this.CloseOverlay += OnCloseWindow;

            if (IsWindowMode)
            {
                ApplyWindowMode();
            }
        }

        /// <summary>
        /// Removes the overlay background, shadow, size limits, title row, secondary border and
        /// both Apply buttons, so the content fills a host window.
        /// </summary>
        private void ApplyWindowMode()
        {
            bdBackground.Background = null;
            bdShadow.BitmapEffect = null;
            gridFrame.MaxHeight = double.PositiveInfinity;
            gridFrame.MaxWidth = double.PositiveInfinity;
            gridFrame.MinHeight = 0;
            gridFrame.MinWidth = 0;
            rowTitle.Height = new GridLength(0);
            SecBorder.Visibility = Visibility.Collapsed;
            btnApply.Visibility = Visibility.Collapsed;
            btnApplyAll.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Loads ASD.jpg from the device package, leaving _Icon null if anything is missing.
        /// BitmapCacheOption.OnLoad decodes the image fully at creation, so the stream can be
        /// closed right after.
        /// </summary>
        private void InitializeIcon()
        {
            _Icon = null;

            if (_Device == null)
            {
                _Log.Error("Overlay::InitializeIcon: Failed to initialize Icon. Device object is Null", LogType.ASD);
                return;
            }

            if (_Device.DeviceDefinition == null)
            {
                _Log.Error("Overlay::InitializeIcon: Failed to initialize Icon. device definition is Null", LogType.ASD);
                return;
            }

            const string iconImage = "ASD.jpg";
            using (Stream imageSourceStream = _Device.Package.GetFileStream(iconImage))
            {
                if (imageSourceStream != null)
                {
                    _Icon = BitmapFrame.Create(imageSourceStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    imageSourceStream.Close();
                }
                else
                {
                    _Log.Error("Overlay::InitializeIcon:" + string.Format("Failed to load Image Source. Unable to get stream object for the resource {0}", iconImage), LogType.ASD);
                }
            }
        }

        /// <summary>
        /// Uses windowName as a resource key when a provider exists, and prefixes the device
        /// definition name when it is non-empty. For example, name "ASD" and localized label
        /// "Setup" give "ASD - Setup".
        /// </summary>
        private void InitializeTitle(string windowName)
        {
            _Title = _Device == null || _Device.ResourceProvider == null ? windowName : _Device.ResourceProvider.GetString(windowName);
            if (_Device != null && _Device.DeviceDefinition != null)
            {
                if (!string.IsNullOrEmpty(_Device.DeviceDefinition?.Name))
                {
                    _Title = string.Format("{0} - {1}", _Device.DeviceDefinition?.Name, _Title);
                }
            }
        }

        /// <summary>
        /// Writes every dirty widget in the launcher after reporting invalid items across all
        /// widgets in one message. CloseWithDirtyCheck also calls it when the user chooses Yes.
        /// </summary>
        public virtual void OnApplyAll()
        {
            bool isInvalidItem = false;
            if (_SelectedLauncher == null)
            {
                _Log.Error("Overlay::OnApplyAll: Failed to write all widget items. Select launcher is Null", LogType.ASD);
                return;
            }

            if (_SelectedLauncher.Widgets == null)
            {
                _Log.Error("Overlay::OnApplyAll: Failed to write all widget items. Widgets is Null", LogType.ASD);
                return;
            }

            List<IWidget> widgetsToWrite = _SelectedLauncher.Widgets;
            StringBuilder invalidItems = null;
            // Reset before any write starts, so the count covers only this pass.
            _NoOfWidgetsBeingWritten = 0;
            if (widgetsToWrite != null)
                isInvalidItem = IsInvalidHotItemsExist(widgetsToWrite, out invalidItems);
            if (isInvalidItem)
            {
                string msg = invalidItems.ToString();
                ShowInvalidItems(msg);
            }

            // Null entries are logged and skipped; clean widgets are skipped inside
            // WriteWidgetItem.
            foreach (IWidget widget in widgetsToWrite)
            {
                if (widget == null)
                {
                    _Log.Error("Overlay::OnApplyAll: Failed to get widget from widgetSet. Widget is Null", LogType.ASD);
                    continue;
                }

                WriteWidgetItem(widget);
            }
        }

        /// <summary>
        /// Starts an asynchronous write of a dirty widget's hot items through its controller and
        /// counts it as pending. The callback may run off the UI thread, so UI updates are
        /// marshalled through the Dispatcher.
        /// </summary>
        private void WriteWidgetItem(IWidget widget)
        {
            if (widget == null)
            {
                _Log.Error("Overlay::WriteWidgetItem: Failed to write the parameters. Widget object is Null", LogType.ASD);
                return;
            }
            if (!widget.IsDirty)
            {
                return;
            }
            if (widget.Controller == null)
            {
                _Log.Error("Overlay::WriteWidgetItem: Failed to write the parameters. Widget Controller object is Null", LogType.ASD);
                return;
            }
            if (_Device == null)
            {
                _Log.Error("Overlay::WriteWidgetItem: Failed to write the parameters. Device object is Null", LogType.ASD);
                return;
            }
            _NoOfWidgetsBeingWritten++;
            widget.Controller.WriteHotItemsAsync(0, delegate (uDPI.DataTypes.DpiList<uDPI.DataTypes.WriteResult> writeResponse)
            {
                // A null response returns before the pending count is decremented, so this
                // callback never triggers the deferred close.
                if (writeResponse == null)
                {
                    _Log.Error(string.Format("Overlay::WriteWidgetItem: Failed to write widget items for {0}. Write response is Null", widget), LogType.ASD);
                    return;
                }
                _NoOfWidgetsBeingWritten--;
                widget.Controller.HandleErrorWarningMessages(writeResponse);
                // Once the write leaves the widget clean, its tab's hot styling is removed and the
                // buttons are recomputed, either directly on the UI thread or queued to it.
                if (Dispatcher.CheckAccess())
                {
                    if (!widget.IsDirty && _SelectedLauncher != null)
                    {
                        _SelectedLauncher.ClearTabItemHotStyle(widget);
                        SetButtonEnableStatus();
                    }
                }
                else
                {
                    Dispatcher.BeginInvoke(
                       new Action(() =>
                       {
                           if (!widget.IsDirty && _SelectedLauncher != null)
                           {
                               _SelectedLauncher.ClearTabItemHotStyle(widget);
                               SetButtonEnableStatus();
                           }
                       }));
                }
                // On a pending close, the last completing write queues the close after its style
                // update. Example: two dirty widgets raise the count to 2; the first callback
                // drops it to 1 and does nothing, and the second drops it to 0 and queues the
                // close.
                if(_IsCloseRequestFired && _NoOfWidgetsBeingWritten == 0)
                {
                    Dispatcher.BeginInvoke(new Action(() => _CloseOverlay?.Invoke()));
                }
                if (widget != null && widget.Controller != null)
                {
                    widget.Controller.ClearHotItems(writeResponse);
                }
            });
        }

        /// <summary>
        /// Collects every DataItem marked IsInvalidData into errorMsg, one "Parameter : name" line
        /// each, and returns true if any were found; errorMsg is always a new builder. During a
        /// close request, each invalid item is also reverted to its device value when one exists,
        /// marked not hot, and has its validation error cleared.
        /// </summary>
        private bool IsInvalidHotItemsExist(List<IWidget> widgets, out StringBuilder errorMsg)
        {
            bool isInvalidItem = false;
            errorMsg = new StringBuilder();
            if (widgets == null)
            {
                return isInvalidItem;
            }
            foreach (Widget widget in widgets)
            {
                if (widget == null || widget.Controller == null || widget.Controller.BindableItemCollection == null)
                {
                    _Log.Error("Overlay::IsInvalidHotItemsExist: Failed to get widget from widgetSet. Widget is Null", LogType.ASD);
                    continue;
                }
                // Only items that are DataItem instances are considered.
                List<IDataItem> invalidItems = widget.Controller.BindableItemCollection.Where(D => D is DataItem && (D as DataItem).IsInvalidData).ToList();
                if (invalidItems == null)
                {
                    _Log.Error(string.Format("Overlay::IsInvalidHotItemsExist: Failed to get invalid items from widget {0}. Invalid Items is Null", widget), LogType.ASD);
                    continue;
                }
                foreach (DataItem dataItem in invalidItems)
                {
                    if (dataItem == null)
                    {
                        _Log.Error(string.Format("Overlay::IsInvalidHotItemsExist: Failed to get invalid item from invalid items for widget {0}. Invalid Item is Null", widget), LogType.ASD);
                        continue;
                    }

                    string res_ermsg_parameter = "res_Parameter";
                    // The definition label is preferred over the item name, and either one is then
                    // used as a resource key for localization.
                    string itemName = (dataItem.Definition == null) ? dataItem.Name : dataItem.Definition.Label;
                    if (_Device != null && _Device.ResourceProvider != null)
                    {
                        res_ermsg_parameter = _Device.ResourceProvider.GetString(res_ermsg_parameter);
                        itemName = _Device.ResourceProvider.GetString(itemName);

                    }
                    errorMsg.Append(string.Format("{0} : {1} \n", res_ermsg_parameter, itemName));
                    if (!isInvalidItem)
                    {
                        isInvalidItem = true;
                    }
                    if (_IsCloseRequestFired)
                    {
                        if (dataItem.DeviceValue != null)
                        {
                            dataItem.Value = dataItem.DeviceValue;
                        }

                        dataItem.IsHot = false;
                        dataItem.ValidationError = null;
                    }
                }
            }
            return isInvalidItem;
        }

        /// <summary>
        /// Shows the invalid-item list beneath the localized input-mask message; without a device
        /// or resource provider, nothing is shown.
        /// </summary>
        private void ShowInvalidItems(string invalidItems)
        {
            string msg = "res_CharacterDoesNotMatchInputMask";
            if (_Device != null && _Device.ResourceProvider != null)
            {
                msg = _Device.ResourceProvider.GetString("res_CharacterDoesNotMatchInputMask");
                string title = _Device.ResourceProvider.GetString("res_ApplicationTitle");
                _Device.ShowMessageBox(string.Format("{0} \n\n {1}", msg, invalidItems),
                    title, MessageButtons.Ok, MessageType.Information, MessageBoxResult.Ok);
            }
        }

        /// <summary>
        /// Disables both flags first and leaves them disabled for observer devices. Apply then
        /// follows the active widget's dirty state, and Apply All is enabled if any widget is
        /// dirty. Called off the UI thread, it re-queues itself on the Dispatcher after the initial
        /// false assignments have already run.
        /// </summary>
        private void SetButtonEnableStatus()
        {
            IsApplyButtonEnabled = false;
            IsApplyAllButtonEnabled = false;
            if (_Device != null && _Device.IsObserver)
            {
                return;
            }

            if (Dispatcher.CheckAccess())
            {
                if (_SelectedLauncher != null)
                {
                    if (_SelectedLauncher.ActiveWidget != null)
                    {
                        IWidget activeWidget = _SelectedLauncher.ActiveWidget;
                        if (activeWidget != null || !string.IsNullOrEmpty(activeWidget.WidgetName))
                        {
                            IsApplyButtonEnabled = activeWidget.IsDirty;
                        }
                    }

                    if (_SelectedLauncher.Widgets != null && _SelectedLauncher.Widgets.Count > 0)
                    {
                        foreach (IWidget widget in _SelectedLauncher.Widgets)
                        {
                            if (widget != null && widget.IsDirty)
                            {
                                IsApplyAllButtonEnabled = widget.IsDirty;
                                break;
                            }
                        }
                    }
                }
            }
            else
            {
                Dispatcher.BeginInvoke(
                   new Action(() =>
                   {
                       this.SetButtonEnableStatus();
                   }));
            }
        }

        /// <summary>
        /// Raised by the launcher when a widget's hot state changes.
        /// </summary>
        private void OnWidgetHotStateChanged()
        {
            this.SetButtonEnableStatus();
        }

        private void OnWidgetSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.SetButtonEnableStatus();
        }
        
        #region Dispose 

        /// <summary>
        /// Detaches the launcher's event handlers before disposing it and dropping the reference,
        /// so later apply or close calls log a null launcher and return.
        /// </summary>
        public void DisposeTabControlWidget()
        {
            if (_SelectedLauncher != null)
            {
                _SelectedLauncher.SelectionChanged -= OnWidgetSelectionChanged;
                _SelectedLauncher.WidgetHotStateChanged -= OnWidgetHotStateChanged;
                _SelectedLauncher.Dispose();
                _SelectedLauncher = null;
            }
        }
        /// <summary>
        /// Runs the managed cleanup and then forces a full garbage collection.
        /// </summary>
        public void Dispose() // protocol of the IDisposable
        {
            this.Dispose(true);
            GC.Collect();
            GC.WaitForFullGCComplete();
        }
        /// <summary>
        /// Unhooks the mouse-wheel, close and language handlers and disposes the launcher. It then
        /// clears the content binding and unregisters popupContent and svOverlay. Because svOverlay
        /// is set to null, a second call skips the unregistering.
        /// </summary>
        private void Dispose(bool isDisposable)
        {
            if (isDisposable)
            {
                if (svOverlay != null)
                    svOverlay.PreviewMouseWheel -= this.OnPreviewMouseWheel;
                this.CloseOverlay -= OnCloseWindow;
                this.DisposeTabControlWidget();
                if (_Device != null && _Device.ResourceProvider != null)
                {
                    _Device.ResourceProvider.LanguageChanged -= OnLanguageChanged;
                }
                if (svOverlay != null)
                {
                    BindingOperations.ClearBinding(popupContent, ContentControl.ContentProperty);
                    this.UnregisterName("popupContent");
                    popupContent = null;
                    this.UnregisterName("svOverlay");
                    svOverlay = null;
                }
            }
        }
        #endregion
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged
        {
            add { _PropertyChanged += value; }
            remove { _PropertyChanged -= value; }
        }

        /// <summary>
        /// Raises PropertyChanged for the named property on the calling thread.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            _PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        /// <summary>
        /// Attached by Launch to CloseOverlay. It removes all launcher content before notifying
        /// CloseOverlayClicked subscribers.
        /// </summary>
        private void OnCloseWindow()
        {
            if (_SelectedLauncher != null)
            {
                _SelectedLauncher.RemoveAll();
            }
            _CloseOverlayClicked?.Invoke(this);
        }

        /// <summary>
        /// Invoked directly by CloseWithDirtyCheck, and by write callbacks once pending writes
        /// reach zero.
        /// </summary>
        public event CloseOverlayDelegate CloseOverlay
        {
            add
            {
                _CloseOverlay += value;
            }
            remove
            {
                _CloseOverlay -= value;
            }
        }
    }
}
