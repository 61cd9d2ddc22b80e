/*
 * Hosts a device's parameter screens in a WPF user control. The full constructor merges a theme
 * dictionary read from the device package and fills the language box, and Initialize then builds a
 * DeviceViewModel from a named menu group. Selections in the navigator tree reach
 * OnNavigatorBarMenuSelected through the MenuSelected event, and that method launches the chosen
 * menu's widgets. When the current launcher holds unsaved edits, the user is asked first whether
 * to write them, and PrepareToRelease asks the same on release. The mouse handlers set
 * _SelectedIndex, _CheckNavigation and _CheckTreeNavigation, and the selection handlers read them
 * to suppress, redirect or undo navigation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Windows.Markup;
using DeviceASDXXXX.Controls;
using uDPI.Log;
using uDPI.Common;
using uDPI.Core;
using uDPI.Device;
using uDPI.DataTypes;
using uDPI.UI;
using System.Windows.Threading;
using MessageBoxResult = uDPI.Common.MessageBoxResult;


namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Interaction logic for DeviceUIView.xaml
    /// </summary>
    public partial class DeviceUIView : UserControl, IDeviceUIView, IDisposable
    {
        /// <summary>
        /// Signature of MenuSelected; the argument is the menu entry whose widgets should be shown.
        /// </summary>
        public delegate void OutlookBarTreeView_Selected(MenuDefinitionData menuSelected);

        /// <summary>
        /// Navigator bar index captured on each preview mouse down, so it can be restored when the
        /// user declines to leave a dirty launcher.
        /// </summary>
        int _SelectedIndex;

        /// <summary>
        /// Set to true when the deferred dirty-check prompt runs; while it is true,
        /// OnTreeViewSelected and OnNavigatorBarSelectionChanged ignore selections.
        /// OnPreviewMouseLeftButtonDown resets it.
        /// </summary>
        private bool _CheckNavigation;

        /// <summary>
        /// Set by a left mouse down. The next selection of a group node then moves the launcher
        /// flag to that group's first child instead of raising MenuSelected, and the flag is
        /// cleared.
        /// </summary>
        private bool _CheckTreeNavigation;

        /// <summary>
        /// Supplies the package, UI configuration, resource strings, message boxes and writes; it
        /// is null after the parameterless constructor and after Dispose.
        /// </summary>
        private IClientDevice _Device;

        private ILogger _Log;

        private IDPIPackage _Package;

        /// <summary>
        /// Passed to LoadHeaderSection when Initialize builds the view model.
        /// </summary>
        private string dtmname;
        private string dtmversion;

        /// <summary>
        /// Backing delegate for Close, invoked only from OnCancel.
        /// </summary>
        private CloseEventDelegate _OnClose;

        /// <summary>
        /// Backing delegate for MenuSelected. The constructor subscribes
        /// OnNavigatorBarMenuSelected, and the tree handlers invoke it directly.
        /// </summary>
        private OutlookBarTreeView_Selected _MenuSelected;


        /// <summary>
        /// Close Event
        /// </summary>
        public event CloseEventDelegate Close { add { _OnClose += value; } remove { _OnClose -= value; } }

        /// <summary>
        /// Event for menu selected
        /// </summary>
        public event OutlookBarTreeView_Selected MenuSelected { add { _MenuSelected += value;} remove { _MenuSelected -= value; } }

        private DeviceViewModel _ViewModel;

        /// <summary>
        /// gets or sets the view model
        /// </summary>
        public DeviceViewModel ViewModel
        {
            get
            {
                return _ViewModel;
            }
            set
            {
                // A null value is ignored, so the current view model and both data contexts stay
                // as they were.
                if (value != null)
                {
                    _ViewModel = value;
                    this.DataContext = value;
                    // navigatorBar gets the view model as its DataContext explicitly, in addition
                    // to the control itself.
                    navigatorBar.DataContext = value;
                }
            }
        }


        private bool IsDirty
        {
            get
            {

                // False when no view model or launcher exists; otherwise it is the selected
                // launcher's own dirty state. PrepareToRelease uses this value to decide whether
                // to prompt.
                if (ViewModel == null || ViewModel.SelectedLauncher == null)
                {
                    return false;
                }
                IWidget widget = ViewModel.SelectedLauncher as IWidget;
                return widget.IsDirty;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public DeviceUIView()
        {
            // Must run first so the named elements exist before handlers and tab navigation are
            // set up.
            InitializeComponent();
            MenuSelected += OnNavigatorBarMenuSelected;
            // Cycle keeps Tab focus inside this control, wrapping from the last element back to
            // the first.
            KeyboardNavigation.SetTabNavigation(this,KeyboardNavigationMode.Cycle);
        }
        
        /// <summary>
        /// Constructor with initialization        
        /// </summary>
        public DeviceUIView(IClientDevice device, ILogger logger, string dtmName, string dtmVersion)
            : this()
        {
            _Log = logger;
            _Device = device;
            _Package = _Device.Package;
            dtmname = dtmName;
            dtmversion = dtmVersion;
            // Both calls read _Device, so they run only after the fields above are assigned.
            InitializeControlDictionary();
            InitializeLanguageComboBox();
        }

        /// <summary>
        /// True while the combo box is filled in code, so OnLanguageSelectionChanged does not treat
        /// those changes as user choices.
        /// </summary>
        private bool _IsUpdatingLanguage;

        /// <summary>
        /// Populate the language ComboBox with the available choices
        /// and select the current one.
        /// </summary>
        private void InitializeLanguageComboBox()
        {
            // Set before the items change so that any SelectionChanged raised by Clear or by
            // selecting the current item is ignored; finally resets it even if filling throws.
            _IsUpdatingLanguage = true;
            try
            {
                cbLanguage.Items.Clear();
                string current = LanguageSetting.Choice;
                // Each entry is a pair: index 0 is the stored key, kept in Tag, and index 1 is the
                // displayed text. The item whose key equals the current Choice is selected; if no
                // key matches, nothing is selected.
                foreach (string[] entry in LanguageSetting.Choices)
                {
                    ComboBoxItem item = new ComboBoxItem { Content = entry[1], Tag = entry[0] };
                    cbLanguage.Items.Add(item);
                    if (entry[0] == current)
                    {
                        cbLanguage.SelectedItem = item;
                    }
                }
            }
            finally
            {
                _IsUpdatingLanguage = false;
            }
        }

        /// <summary>
        /// User picked a language. Stores the choice and applies it
        /// to the device's resource provider.
        /// </summary>
        private void OnLanguageSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBoxItem selected = cbLanguage.SelectedItem as ComboBoxItem;
            // Skips programmatic changes, an empty selection, and a view built without a device.
            if (_IsUpdatingLanguage || selected == null || _Device == null)
            {
                return;
            }

            try
            {
                // The choice is stored first and then applied to the resource provider; the log
                // records the stored choice and EffectiveCulture as separate values.
                LanguageSetting.Choice = selected.Tag as string;
                LanguageSetting.Apply(_Device.ResourceProvider);
                if (_Log != null)
                {
                    _Log.Info(String.Format("DeviceUIView :: OnLanguageSelectionChanged : choice {0}, used {1}",
                        LanguageSetting.Choice, LanguageSetting.EffectiveCulture), LogType.FileOnly);
                }
            }
            catch (Exception ex)
            {
                if (_Log != null)
                {
                    _Log.Error("DeviceUIView :: OnLanguageSelectionChanged : " + ex.Message, LogType.FileOnly);
                }
            }
        }

        /// <summary>
        /// Called when the module is loaded through Application exceutable
        /// If failed executable might kill the module
        /// </summary>
        /// <param name="menuName">Name of the menu group to show</param>
        public bool Initialize(string menuName)
        {
            // Returns false without creating a view model when the device, its UI configuration or
            // the named menu group is missing; each case is logged.
            bool returnData = false;

            if (_Device == null)
            {
                _Log.Error("DeviceView::Initialize: Failed to initialize the view. Device Pinter is null", LogType.FileOnly);
                return returnData;
            }

            if (_Device.UIConfiguration == null)
            {
                _Log.Error("DeviceView::Initialize: Failed to initialize the view. UI Configuration Pinter is null", LogType.FileOnly);
                return returnData;
            }

            MenuGroupDefinition menuGroup = _Device.UIConfiguration.GetMenuGroupDefinition(menuName);
            if (menuGroup == null)
            {
                _Log.Error(String.Format("DeviceView::Initialize: Failed to initialize the view. MenuGroupDefinition is not found for the menu {0}", menuName), LogType.FileOnly);
                return returnData;
            }

            returnData = true;
            // Assigning through the property also sets both data contexts, and the header is
            // loaded only after that.
            ViewModel = new DeviceViewModel(menuGroup, _Device, _Log);
            ViewModel.LoadHeaderSection(dtmname, dtmversion);
            return returnData;
        }

        /// <summary>
        /// Refresh
        /// </summary>
        public void Refresh()
        {
            // Does nothing before Initialize has succeeded.
            if (ViewModel != null)
            {
                ViewModel.Refresh();
            }
        }

        /// <summary>
        /// Called before releasing the control.
        /// If TRUE then the container releases the module.
        /// If FALSE then the module is still alive in returning session
        /// </summary>
        public bool PrepareToRelease()
        {
            // Always returns true; the prompt only decides whether dirty values are written before
            // release.
            bool isPerformed = true;
            if (!IsDirty)
            {
                return isPerformed;
            }

            // Without a resource provider no prompt is shown, and dirty values are not written.
            if (_Device == null || _Device.ResourceProvider == null)
            {
                return isPerformed;
            }

            string content = _Device.ResourceProvider.GetString("res_ApplyMsgbox");
            string caption = _Device.ResourceProvider.GetString("res_ApplicationTitle");
            // Yes is the default button.
            MessageBoxResult res = _Device.ShowMessageBox(content, caption, MessageButtons.YesNo, MessageType.Warning, MessageBoxResult.Yes);

            if (res == MessageBoxResult.Yes && ViewModel != null && ViewModel.SelectedLauncher != null)
            {
                IWidget widget = ViewModel.SelectedLauncher as IWidget;
                // Only dirty child widgets are written. Each gets its own write with its
                // controller's hot items, its own mode and normal priority, and the empty callback
                // ignores the results.
                foreach (var item in widget.Widgets)
                {
                    if (item == null || item.IsDirty == false)
                        continue;

                    DpiList<WriteSpecifier> hotOperations = item.Controller.GetHotItems();
                    OperationContext context = new OperationContext { OperationMode = item.Mode, Priority = Priorities.Normal };

                    _Device.Write(context, hotOperations,
                    delegate(DpiList<WriteResult> writeResult)
                    {
                    }, null, null);
                }

            }

            return isPerformed;
        }

        /// <summary>
        /// Invoke when Online state change
        /// </summary>
        /// <param name="state">New Online state flag</param>
        public void OnOnlineStateChanged(bool state)
        {
            // The view model flags are set on the calling thread, while the widget updates below
            // are queued to this control's dispatcher.
            ViewModel.IsOnlineStateChangeFired = true;
            ViewModel.IsEnabled = state;
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                // ToArray iterates a copy of the map, so the loop does not enumerate the live
                // collection.
                Array.ForEach(ViewModel.WidgetSetLauncherMap.ToArray(), delegate(TabControlWidget widget)
                {
                    if (widget != null)
                    {
                        widget.SetControlState(state);
                    }
                });

                // Every controller's widget in the device collection is then enabled or disabled;
                // a widget that is not an IWidget is logged and skipped.
                if (_Device != null && _Device.WidgetCollection != null)
                {
                    foreach (IWidgetController widgetController in _Device.WidgetCollection)
                    {
                        if (widgetController != null && widgetController.Widget != null)
                        {
                            IWidget widget = widgetController.Widget as IWidget;
                            if (widget == null)
                            {
                                _Log.Error("DeviceView::OnOnlineStateChanged: Failed to typecast widget as IWidget. Widget is Null", LogType.FileOnly);
                                continue;
                            }
                            widget.SetEnableState(state);
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// Initialize control dictionary.
        /// </summary>
        private void InitializeControlDictionary()
        {
            // Loads the theme XAML named by the package info and merges it into this control's
            // resources so its styles apply to the view. A missing stream is logged, but a missing
            // prerequisite is passed over without a log entry.
            if (_Device != null && _Device.DeviceDefinition != null && _Device.Package != null &&
                _Device.DeviceDefinition.PacakgeInfo != null)
            {
                using (Stream stream = _Device.Package.GetFileStream(_Device.DeviceDefinition.PacakgeInfo.Theme))
                {
                    if (stream != null)
                    {
                        // The cast requires the theme file's root element to be a
                        // ResourceDictionary.
                        ResourceDictionary resourceDictionary = (ResourceDictionary)XamlReader.Load(stream);
                        this.Resources.MergedDictionaries.Add(resourceDictionary);
                        stream.Close();
                        return;
                    }
                }
                _Log.Error(String.Format("DeviceView:: InitializeControlDictionary : Failed to load Theme file."), LogType.FileOnly);
            }
        }


        /// <summary>
        /// A menu with children is a group. If the previous menu was also a group, the launcher
        /// flag moves to the new group's first child and nothing is launched here. A leaf menu is
        /// launched after the dirty check.
        /// </summary>
        private void OnNavigatorBarMenuSelected(MenuDefinitionData currentMenu)
        {
            if (currentMenu != null && currentMenu.Children != null && currentMenu.Children.Count > 0)
            {
                //to select the tree item by clicking group name
                if (ViewModel.SelectedMenu != null && ViewModel.SelectedMenu.Children != null && ViewModel.SelectedMenu.Children.Count > 0)
                {
                    currentMenu.Children[0].IsLauncher = true;
                    ViewModel.SelectedMenu.IsLauncher = false;
                }
            }
            else
            {
                ViewModel.SetTabItemIndex();
                try
                {
                    if (ViewModel.SelectedLauncher != null)
                    {
                        // When the launcher is dirty, the prompt runs later through the current
                        // thread's dispatcher, so this handler returns before the user answers.
                        // _CheckNavigation is set then so that selection changes made while
                        // restoring are ignored.
                        if ((ViewModel.SelectedLauncher as TabControlWidget).IsDirty)
                        {
                            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)
                            (() =>
                            {
                                _CheckNavigation = true;
                                if (_Device == null || _Device.ResourceProvider == null)
                                {
                                    return;
                                }

                                string content = _Device.ResourceProvider.GetString("res_ApplyMsgbox");
                                string caption = _Device.ResourceProvider.GetString("res_ApplicationTitle");
                                MessageBoxResult res = _Device.ShowMessageBox(content, caption, MessageButtons.YesNo, MessageType.Warning, MessageBoxResult.Yes);
                                // No restores the previous screen: it resets the launcher flags,
                                // restores the navigator index saved on mouse down, reselects the
                                // old menu in the tree, relaunches its widgets and refocuses the
                                // saved tab.
                                if (res == MessageBoxResult.No)
                                {
                                    // This is to handle the new Navigation
                                    currentMenu.IsLauncher = false;
                                    ViewModel.SelectedMenu.IsLauncher = true;
                                    // End of new Navigation

                                    navigatorBar.SelectedIndex = _SelectedIndex;
                                    ViewModel.TreeSelectedItem = ViewModel.SelectedMenu;
                                    (ViewModel.SelectedLauncher as TabControlWidget).RemoveAll();
                                    ViewModel.LaunchWidget(ViewModel.SelectedMenu);
                                    ViewModel.SetFocusedTabItem(ViewModel.TabSelectedIndex);
                                    viewHost.Focus();
                                    return;
                                }

                                // Yes writes every widget's items before switching. Any other
                                // result clears the hot items, and the hot style is removed only
                                // if the tab widget is no longer dirty.
                                if (res == MessageBoxResult.Yes)
                                {
                                    ViewModel.WriteAllWidgetItems();
                                }
                                else
                                {
                                    ViewModel.ClearHotItems();
                                    var tabWidget = ViewModel.SelectedLauncher as TabControlWidget;
                                    if (tabWidget != null && !tabWidget.IsDirty)
                                    {
                                        tabWidget.ClearTabControlHotStyle();
                                    }
                                }

                                (ViewModel.SelectedLauncher as TabControlWidget).RemoveAll();
                                ViewModel.LaunchWidget(currentMenu);
                                ViewModel.SetFocusedTabItem(0);
                            }));
                        }
                        else
                        {
                            (ViewModel.SelectedLauncher as TabControlWidget).RemoveAll();
                            ViewModel.LaunchWidget(currentMenu);
                            ViewModel.SetFocusedTabItem(0);
                        }
                    }
                    else
                    {
                        // On the first launch there is no launcher yet, so there is nothing to
                        // clear.
                        ViewModel.LaunchWidget(currentMenu);
                    }

                }
                catch (Exception ex)
                {
                    // Catches exceptions thrown synchronously in this method and logs the inner
                    // message when there is one; the deferred prompt runs outside this block.
                    _Log.Fatal("DeviceView :: NavigatorBar_MenuSelected : Exception while navigating " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message), LogType.FileOnly);
                }
            }
        }

        /// <summary>
        /// Clears the widget stack on every selection. An entry marked IsMenuItem raises
        /// MenuSelected directly. A group node selected right after a mouse down only moves the
        /// launcher flag: for children A and B, A becomes the launcher and B does not. Otherwise
        /// MenuSelected is raised for the group's first child.
        /// </summary>
        private void OnTreeViewSelected(object sender, RoutedEventArgs e) 
        {
            ViewModel.WidgetStack.Clear();
            if (_MenuSelected != null)
            {
                // The handler sits on the template's TreeView; Source stays the item inside it.
                TreeView selectedItem = sender as TreeView;
                if (selectedItem != null)
                {
                    if (selectedItem.SelectedItem != null && ViewModel != null && !_CheckNavigation)
                    {
                        if (selectedItem.SelectedItem is MenuDefinitionData)
                        {
                            var currentMenu = selectedItem.SelectedItem as MenuDefinitionData;
                            if (currentMenu.IsMenuItem)
                            {
                                _MenuSelected(currentMenu);
                            }
                            else
                            {
                                if (currentMenu.Children.Count > 0 && _CheckTreeNavigation)
                                {
                                    _CheckTreeNavigation = false;
                                    currentMenu.Children.ForEach(C => C.IsLauncher = false);
                                    currentMenu.Children[0].IsLauncher = true;
                                    ViewModel.SelectedMenu.IsLauncher = false;
                                }
                                else if (!currentMenu.IsMenuItem)
                                {
                                    _MenuSelected(currentMenu.Children[0]);
                                }
                            }
                        }
                    }
                }
            }
        }


        #region Header button event handling

        /// <summary>
        /// Invoke when Apply button is called
        /// </summary>
        private void OnApply(object sender, RoutedEventArgs e)
        {
            // Both apply buttons are disabled before the write starts; the active widget is the
            // only one written.
            ViewModel.ApplyEnable = ViewModel.ApplyAllEnable = false;
            ViewModel.WriteActiveWidgetItems();
        }

        /// <summary>
        /// Invoke when ReadFromDevice button is called
        /// </summary>
        private void OnReadFromDevice(object sender, RoutedEventArgs e)
        {
            ViewModel.ReadActiveWidgetFromDevice();
        }

        /// <summary>
        /// Invoke when Apply All button is called
        /// </summary>
        private void OnApplyAll(object sender, RoutedEventArgs e)
        {
            // Same as OnApply, except that the items of all widgets are written.
            ViewModel.ApplyEnable = ViewModel.ApplyAllEnable = false;
            ViewModel.WriteAllWidgetItems();
        }

        /// <summary>
        /// Invoke when Cancel button is called
        /// </summary>
        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // Close is raised only when a handler is attached.
            if (_OnClose == null)
            {
                return;
            }
            _OnClose();
        }
        #endregion
                
        /// <summary>
        /// Records the navigator index for a possible restore and re-enables selection handling.
        /// Clicking a tab that shows a MenuDefinitionData marks it IsMenuItem, so
        /// OnTreeViewSelected raises MenuSelected for it directly.
        /// </summary>
        private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {            
            _SelectedIndex = navigatorBar.SelectedIndex;
            _CheckNavigation = false;
            var tabControl = e.Source as TabControl;
            if (tabControl != null)
            {
                if (tabControl.SelectedContent != null && ViewModel != null && !_CheckNavigation)
                {
                    if (tabControl.SelectedContent is MenuDefinitionData)
                    {
                        var currentMenu = tabControl.SelectedContent as MenuDefinitionData;
                        currentMenu.IsMenuItem = true;
                    }
                }
            }
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e) 
        {
            // Arms the group redirection in OnTreeViewSelected for the next tree selection.
            _CheckTreeNavigation = true;
        }

        /// <summary>
        /// Ctrl+Tab and Ctrl+Shift+Tab are marked handled, so they never reach the tab controls;
        /// plain Tab still cycles.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e) 
        {
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Tab)
            {
                e.Handled = true;
            }
            else if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.Tab)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Clears IsMenuItem on the menu that the navigator tab control now shows, unless
        /// navigation is suppressed; this undoes the mark set in OnPreviewMouseLeftButtonDown.
        /// </summary>
        private void OnNavigatorBarSelectionChanged(object sender, SelectionChangedEventArgs e)
        {          
            var tabControl = e.Source as TabControl;
            if (tabControl != null)
            {
                if (tabControl.SelectedContent != null && ViewModel != null && !_CheckNavigation)
                {
                    if (tabControl.SelectedContent is MenuDefinitionData)
                    {
                        var currentMenu = tabControl.SelectedContent as MenuDefinitionData;
                        currentMenu.IsMenuItem = false;
                    }
                }
            }
        }

        /// <summary>
        /// Once the tree has loaded, this selects the first entry flagged IsFirstInGroup in
        /// depth-first order, searching at most three levels below the first root. Raising
        /// MenuSelected for that entry launches the initial widgets, and the search stops at the
        /// first hit.
        /// </summary>
        private void OntvNavigationLoaded(object sender, RoutedEventArgs e) 
        {
            TreeView tv = navigatorBar.Template.FindName("tvNavigation", navigatorBar) as TreeView;

            if (tv == null)
                return;

            TreeViewItem tvItem = ((TreeViewItem)(tv.ItemContainerGenerator.ContainerFromIndex(0)));

            if (tvItem == null)
            {
                return;
            }
            // Expanded and laid out, so the containers of its children exist.
            tvItem.IsExpanded = true;
            tvItem.UpdateLayout();

            foreach (object item in tvItem.Items)
            {
                // A child whose container has not been generated returns null and is skipped.
                TreeViewItem curContainer = (TreeViewItem)tvItem.ItemContainerGenerator.ContainerFromItem(item);
                if (curContainer != null)
                {
                    if ((item as MenuDefinitionData).IsFirstInGroup)
                    {
                        curContainer.IsSelected = true;
                        _MenuSelected(item as MenuDefinitionData);
                        return;
                    }
                    if (curContainer.Items.Count > 0)
                    {                        
                        foreach (object item1 in curContainer.Items)
                        {
                            TreeViewItem childContainer = (TreeViewItem)curContainer.ItemContainerGenerator.ContainerFromItem(item1);
                            if (childContainer != null)
                            {
                                if ((item1 as MenuDefinitionData).IsFirstInGroup)
                                {
                                    childContainer.IsSelected = true;
                                    _MenuSelected(item1 as MenuDefinitionData);
                                    return;
                                }
                                if (childContainer.Items.Count > 0)
                                {
                                    foreach (var item2 in childContainer.Items)
                                    {
                                        TreeViewItem curContainer2 = (TreeViewItem)childContainer.ItemContainerGenerator.ContainerFromItem(item2);
                                        if (curContainer2 != null && (item2 as MenuDefinitionData).IsFirstInGroup)
                                        {
                                            curContainer2.IsSelected = true;
                                            _MenuSelected(item2 as MenuDefinitionData);
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                    }                    
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Detaches handlers, removes the named elements from the grid and the name scope, disposes
        /// the view model and drops the device and package references.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        // Implementation of dispose pattern.
        private void Dispose(bool disposable)
        {
            if (disposable)
            {
                if (navigatorBar != null)
                {
                    TreeView tv = navigatorBar.Template.FindName("tvNavigation", navigatorBar) as TreeView;
                    if (tv != null)
                    {
                        // The Selected handler is removed only from the tree item for the
                        // collection's current item.
                        TreeViewItem tvItem = (TreeViewItem)tv.ItemContainerGenerator.ContainerFromItem(tv.Items.CurrentItem);
                        if (tvItem != null)
                        {
                            tvItem.Selected -= OnTreeViewSelected;
                        }
                    }

                    MenuSelected -= OnNavigatorBarMenuSelected;
                    navigatorBar.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
                    navigatorBar.PreviewKeyDown -= OnPreviewKeyDown;
                }

                if (gdParameter != null)
                {
                    // Each element leaves the grid and the name scope before its field is set to
                    // null.
                    gdParameter.Children.Remove(navigatorBar);
                    UnregisterName("navigatorBar");
                    navigatorBar = null;

                    gdParameter.Children.Remove(viewHost);
                    UnregisterName("viewHost");
                    viewHost = null;

                    UnregisterName("gdParameter");
                    gdParameter = null;
                }
                if (ViewModel != null) 
                {
                    ViewModel.Dispose();
                    ViewModel = null;
                }

                _Device = null;
                _Package = null;
            }
        }
            #endregion
    }
}
