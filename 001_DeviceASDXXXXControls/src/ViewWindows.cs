/*
 * Builds the WPF pieces a device view hosts: tab sets of widgets per menu, a method wizard, an
 * overlay and a popup window that run methods, and a form for the valve specification. A
 * TabControlWidget asks the device's UI configuration for a menu group's children, has the
 * device's control factory create each widget and wraps it in a TabItem whose header comes from
 * the resource provider. TabControlWidgetCollection keeps such sets by name and disposes them
 * together. MethodWidget keeps a queue of pages requested by the current page and a stack of shown
 * page names, so Next, Back and Cancel walk through the pages its definition lists.
 * ValveInformationPrompt opens a ValveInformationEditor in a modal window the first time a device
 * without a saved valve specification is seen, and saves the entry into that device's diagnostics
 * directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using uDPI.Common;
using uDPI.Configuration;
using uDPI.Device;
using uDPI.Log;
using uDPI.UI;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Modal Yes/No question.
    /// </summary>
    public static class ConfirmWindow
    {
        /// <summary>
        /// Returns true only when the answer is Yes; every other result gives false.
        /// </summary>
        public static bool Show(string message, string title)
        {
            return System.Windows.MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes;
        }
    }

    /// <summary>
    /// Widgets of one menu as tabs.
    /// </summary>
    public class TabControlWidget : TabControl, IWidget
    {
        /// <summary>
        /// Raised after a child widget reports a hot-state change, once the bold refresh of the
        /// headers has been queued.
        /// </summary>
        public event WidgetHotStateChangeDelegate WidgetHotStateChanged;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public TabControlWidget()
        {
            Widgets = new UIWidgetCollection();
            // Tab switches deactivate the widgets that lost the selection and activate the new
            // one, so only the visible tab's widget is active.
            SelectionChanged += (s, e) =>
            {
                // SelectionChanged is a routed event, so a selector inside a tab's content, such
                // as a ComboBox, raises it here too; only this control's own selection changes are
                // handled.
                if (e.OriginalSource != this) return;
                foreach (IWidget widget in e.RemovedItems.OfType<TabItem>().Select(t => t.Content).OfType<IWidget>()) widget.DeactivateWidget();
                if (ActiveWidget != null) ActiveWidget.ActivateWidget();
            };
        }

        public UIWidgetCollection Widgets { get; set; }
        public ILogger Logger { get; set; }
        public bool EnableCloseWidget { get; set; }
        public ControlDefinition Definition { get; set; }
        public IWidgetController Controller { get; set; }
        public IClientDevice Device { get; set; }
        public bool Enabled { get { return IsEnabled; } set { IsEnabled = value; } }
        public bool Visible { get { return Visibility == Visibility.Visible; } set { Visibility = value ? Visibility.Visible : Visibility.Collapsed; } }
        public string WidgetName { get { return Name; } set { Name = value; } }
        public OperationMode Mode { get; set; }
        /// <summary>
        /// A set is dirty as soon as any one of its widgets is; an empty set is never dirty.
        /// </summary>
        public bool IsDirty { get { return Widgets.Any(w => w.IsDirty); } }

        public IWidget ActiveWidget
        {
            // The content of the selected tab, or null when nothing is selected or the tab holds
            // something that is not a widget.
            get { return SelectedItem is TabItem ? ((TabItem)SelectedItem).Content as IWidget : null; }
        }

        /// <summary>
        /// One tab for each widget that the menu group of the name lists, else for the widget of the name; an online
        /// set runs its widgets in Runtime, the mode the view's mediators act in.
        /// </summary>
        public void BuildWidget(string name)
        {
            MenuGroupDefinition group = Device.UIConfiguration.GetMenuGroupDefinition(name);
            // A name that is not a menu group is taken as the name of a single widget, which gives
            // at most one tab.
            IEnumerable<string> names = group == null ? new[] { name } : group.Children.Select(c => c.Name);
            // Names without a widget definition are skipped without a log entry.
            foreach (ControlDefinition definition in names.Select(n => Device.UIConfiguration.GetWidgetDefinition(n)).Where(d => d != null))
            {
                // AddWidget ignores a null result from the factory, so a widget that cannot be
                // created leaves no tab.
                AddWidget(Device.ControlFactory.CreateWidget(Device, definition, Mode == OperationMode.Online ? OperationMode.Runtime : Mode));
            }
            // An earlier selection is kept; only a set without one gets its first tab selected,
            // which raises SelectionChanged and so activates that widget.
            if (SelectedIndex < 0 && Items.Count > 0) SelectedIndex = 0;
        }

        public void AddWidget(IWidget widget)
        {
            if (widget == null) return;
            // The set relays each child's hot-state change: OnWidgetHotStateChanged re-weights all
            // headers and raises this set's own event.
            widget.WidgetHotStateChanged += OnWidgetHotStateChanged;
            if (Device != null && Device.ResourceProvider != null)
            {
                // Once for the set, however many tabs it has: the headers follow the language.
                Device.ResourceProvider.LanguageChanged -= OnLanguageChanged;
                Device.ResourceProvider.LanguageChanged += OnLanguageChanged;
            }
            Widgets.Add(widget);
            // The header key is the definition's label; a widget without a definition falls back
            // to its name, so a widget named X with no definition gets the text the provider
            // returns for X.
            string label = widget.Definition == null ? widget.WidgetName : widget.Definition.Label;
            // Without a resource provider the raw label is shown as the header.
            Items.Add(new TabItem { Header = Device != null && Device.ResourceProvider != null ? Device.ResourceProvider.GetString(label) : label, Content = widget });
            // The first tab added becomes selected; later additions leave the selection alone.
            if (SelectedIndex < 0) SelectedIndex = 0;
        }

        /// <summary>
        /// A set emptied by RemoveAll builds its widgets again, in the online state it was last given.
        /// </summary>
        public void Initialize()
        {
            if (Widgets.Count == 0)
            {
                // The set's own Name is the menu name it was built from, so the rebuild uses it
                // again.
                BuildWidget(Name);
                // _State is null until SetControlState was first called; only then is the enable
                // state reapplied to the rebuilt widgets.
                if (_State.HasValue) SetControlState(_State.Value);
            }
            else foreach (IWidget widget in Widgets) widget.Initialize();
        }

        public void RefreshTabItems()
        {
            // Rereads every header from its widget's definition label in the current language;
            // tabs whose widget has no definition keep the header they had.
            foreach (TabItem item in Items.OfType<TabItem>())
            {
                IWidget widget = item.Content as IWidget;
                string label = widget == null || widget.Definition == null ? null : widget.Definition.Label;
                if (label != null && Device != null && Device.ResourceProvider != null) item.Header = Device.ResourceProvider.GetString(label);
            }
        }

        private void OnLanguageChanged(string culture)
        {
            // Queued to this control's dispatcher, so the headers are changed on the UI thread
            // whichever thread raises the event.
            Dispatcher.BeginInvoke(new Action(RefreshTabItems));
        }

        /// <summary>
        /// Last enable state given to the set, kept so Initialize can reapply it after a rebuild;
        /// null until SetControlState is called.
        /// </summary>
        private bool? _State;

        public void SetControlState(bool state)
        {
            _State = state;
            foreach (IWidget widget in Widgets) widget.SetEnableState(state);
        }

        /// <summary>
        /// Tabs with changed values are shown bold.
        /// </summary>
        public void OnWidgetHotStateChanged()
        {
            // Queued to the dispatcher so widgets may report from any thread; every tab is
            // re-weighted, not only the one that changed.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (TabItem item in Items.OfType<TabItem>())
                {
                    IWidget widget = item.Content as IWidget;
                    item.FontWeight = widget != null && widget.IsDirty ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
                }
            }));
            // Raised at once, before the queued header update has run.
            if (WidgetHotStateChanged != null) WidgetHotStateChanged();
        }

        /// <summary>
        /// Only the header style is reset; the widgets' dirty state is left as it is, so the next
        /// hot-state change makes dirty tabs bold again.
        /// </summary>
        public void ClearTabControlHotStyle()
        {
            foreach (TabItem item in Items.OfType<TabItem>()) item.FontWeight = System.Windows.FontWeights.Normal;
        }

        public void ClearTabItemHotStyle(IWidget widget)
        {
            // Matched by reference to the tab's content; a widget that is not in the set changes
            // nothing.
            TabItem item = Items.OfType<TabItem>().FirstOrDefault(t => t.Content == widget);
            if (item != null) item.FontWeight = System.Windows.FontWeights.Normal;
        }

        public void ActivateWidget() { if (ActiveWidget != null) ActiveWidget.ActivateWidget(); }
        public void DeactivateWidget() { if (ActiveWidget != null) ActiveWidget.DeactivateWidget(); }
        public void CancelChanges() { foreach (IWidget widget in Widgets) widget.CancelChanges(); }
        public void Close() { foreach (IWidget widget in Widgets) widget.Close(); }
        /// <summary>
        /// The label is only stored in Tag; the tab headers are not changed.
        /// </summary>
        public void SetHeaderLabel(string label) { Tag = label; }
        public void SetEnableState(bool state) { SetControlState(state); }
        public void ClearHotItems() { foreach (IWidget widget in Widgets) widget.ClearHotItems(); }

        /// <summary>
        /// Every widget with the given name loses its tab and its entry in Widgets and is then
        /// disposed.
        /// </summary>
        public void Remove(string widgetName)
        {
            // ToList copies the matches first, since Widgets is changed inside the loop.
            foreach (IWidget widget in Widgets.Where(w => w.WidgetName == widgetName).ToList())
            {
                // First throws when a widget in Widgets has no tab; AddWidget adds the widget and
                // its tab together.
                Items.Remove(Items.OfType<TabItem>().First(t => t.Content == widget));
                Widgets.Remove(widget);
                widget.Dispose();
            }
        }

        public void RemoveAll()
        {
            // Removes by name through Remove, so widgets sharing a name all go in the first pass
            // and later entries with that name find nothing left.
            foreach (IWidget widget in Widgets.ToList()) Remove(widget.WidgetName);
        }

        /// <summary>
        /// Unsubscribes first, so a language change can no longer reach a disposed set, then
        /// removes and disposes every widget.
        /// </summary>
        public void Dispose()
        {
            if (Device != null && Device.ResourceProvider != null) Device.ResourceProvider.LanguageChanged -= OnLanguageChanged;
            RemoveAll();
        }
    }

    /// <summary>
    /// Widget sets by menu name.
    /// </summary>
    public class TabControlWidgetCollection
    {
        /// <summary>
        /// Add does not check names, so with two sets of one name the indexer and Contains only see
        /// the first added.
        /// </summary>
        private readonly List<TabControlWidget> _Items = new List<TabControlWidget>();

        public bool Contains(string name) { return _Items.Any(w => w.Name == name); }
        /// <summary>
        /// Null when no set has the name.
        /// </summary>
        public TabControlWidget this[string name] { get { return _Items.FirstOrDefault(w => w.Name == name); } }
        public void Add(TabControlWidget widget) { _Items.Add(widget); }
        public TabControlWidget[] ToArray() { return _Items.ToArray(); }

        public void Dispose()
        {
            // Each set unsubscribes and disposes its widgets before the list is emptied.
            foreach (TabControlWidget widget in _Items) widget.Dispose();
            _Items.Clear();
        }
    }

    /// <summary>
    /// Widget of a method: the wizard that shows its pages (MethodPageDefinition children of its MethodWidgetDefinition,
    /// the first the defaultMethodPage) one after the other. A page's class is its TypeOf (a page without one has no logic),
    /// its controls its layout children; a page added by AddMethodPage is shown when the page calls back, else nextPage.
    /// Its controller is a MethodWidgetController.
    /// </summary>
    public class MethodWidget : WidgetControl, IWizard
    {
        /// <summary>
        /// Page names requested since the last page was shown; ShowNext takes the first and drops
        /// the rest. Every access locks the queue itself.
        /// </summary>
        private readonly Queue<string> _Added = new Queue<string>();
        /// <summary>
        /// Names of the pages shown, newest on top; Back pops the current one and shows the one
        /// beneath. Pushed and popped only from dispatcher callbacks and button clicks.
        /// </summary>
        private readonly Stack<string> _Shown = new Stack<string>();
        /// <summary>
        /// Holds the current page's controls, between the message line and the buttons.
        /// </summary>
        private readonly ContentControl _Page = new ContentControl();
        /// <summary>
        /// Red line of error text written by LoadErrorPage.
        /// </summary>
        private readonly TextBlock _Message = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.Red };
        private readonly Button _Previous = new Button { Content = "< Back", Width = 80 }, _Next = new Button { Content = "Next >", Width = 80 }, _Cancel = new Button { Content = "Cancel", Width = 80 };
        /// <summary>
        /// Logic object of the shown page; null before the first page is shown or when the factory
        /// gives none for the page's type.
        /// </summary>
        private MethodPage _Current;
        /// <summary>
        /// Definition of the shown page; its NextPage is the fallback when no page was queued.
        /// </summary>
        private MethodPageDefinition _CurrentDefinition;

        protected override IWidgetController CreateDeviceWidget()
        {
            // Without a device there is no controller, and Initialize then builds nothing.
            return Device == null ? null : new DeviceASDXXXX.MethodWidgetController(Device, Device.Logger);
        }

        public override void SetEnableState(bool state)
        {
            // Only the widget's Enabled flag is set; the wizard buttons keep their own states.
            Enabled = state;
        }

        public override void Initialize()
        {
            base.Initialize();
            MethodWidgetDefinition definition = Definition as MethodWidgetDefinition;
            // Without a controller or a method definition nothing is built and the widget stays
            // empty.
            if (Controller == null || definition == null) return;
            // Initialized before any page is created, since pages and their controls are built
            // against this controller.
            Controller.Initialize();
            // The page decides whether to move on: it gets ShowNext as its callback and calls it
            // when Next may proceed.
            _Next.Click += (s, e) => { if (_Current != null) _Current.OnNext(ShowNext); };
            // Cancel goes to the abort page only when the page queued no page of its own; with
            // AbortMethodType unset, ShowNext falls back to the current page's NextPage.
            _Cancel.Click += (s, e) => { if (_Current != null) _Current.OnCancel(() => { if (_Added.Count == 0 && definition.AbortMethodType != null) AddMethodPage(definition.AbortMethodType); ShowNext(); }); };
            // Back re-enters the page beneath with ReEnter; the first page cannot be left
            // backwards because the stack must hold at least two names.
            _Previous.Click += (s, e) => { if (_Shown.Count > 1) { _Shown.Pop(); Show(_Shown.Peek(), true); } };
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(_Previous);
            buttons.Children.Add(_Next);
            buttons.Children.Add(_Cancel);
            // The last child of a DockPanel fills the rest, so _Page is added after the docked
            // buttons and message.
            DockPanel panel = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Bottom);
            DockPanel.SetDock(_Message, Dock.Top);
            panel.Children.Add(buttons);
            panel.Children.Add(_Message);
            panel.Children.Add(_Page);
            Content = panel;
            // The first page goes through the same queue as every later one.
            AddMethodPage(definition.DefaultMethodPage);
            ShowNext();
        }

        public void AddMethodPage(string pageName)
        {
            // Only queues the name; the page appears at the next ShowNext.
            lock (_Added) _Added.Enqueue(pageName);
        }

        /// <summary>
        /// Busy disables every button, LAST Previous and Next (Cancel keeps its state, so a running method can be stopped); Back and DEACTIVATED_* disable one; NEXT, PREVIOUS and CANCEL enable one; DEFAULT enables all.
        /// </summary>
        public void SetActionButtonState(MethodPageButtonState state)
        {
            // Queued to the dispatcher, so pages may call it from a worker thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                bool all = state == MethodPageButtonState.DEFAULT;
                // Busy and DEFAULT both set all three buttons at once: false for Busy, true for
                // DEFAULT.
                if (all || state == MethodPageButtonState.Busy) _Previous.IsEnabled = _Next.IsEnabled = _Cancel.IsEnabled = all;
                if (state == MethodPageButtonState.LAST) _Previous.IsEnabled = _Next.IsEnabled = false;
                if (state == MethodPageButtonState.Back || state == MethodPageButtonState.DEACTIVATED_PREVIOUS) _Previous.IsEnabled = false;
                if (state == MethodPageButtonState.DEACTIVATED_NEXT) _Next.IsEnabled = false;
                // The upper-case and mixed-case members of Next and Cancel are handled alike.
                if (state == MethodPageButtonState.NEXT || state == MethodPageButtonState.Next) _Next.IsEnabled = true;
                if (state == MethodPageButtonState.PREVIOUS) _Previous.IsEnabled = true;
                if (state == MethodPageButtonState.CANCEL || state == MethodPageButtonState.Cancel) _Cancel.IsEnabled = true;
            }));
        }

        public void LoadAbortOrErrorPageAfterWriteFail(uDPI.DataTypes.DpiList<uDPI.DataTypes.WriteResult> results, string title, string message, string pageName, LoadNextCallback callback)
        {
            // The names of the items whose write status is bad follow the title and message; null
            // results give just those two.
            LoadErrorPage(results == null ? null : results.Where(r => r.IsStatusBad()).Select(r => r.Name), title, message, pageName, callback);
        }

        public void LoadAbortOrErrorPageAfterReadFail(uDPI.DataTypes.DpiList<uDPI.DataTypes.ReadResult> results, string title, string message, string pageName, LoadNextCallback callback)
        {
            LoadErrorPage(results == null ? null : results.Where(r => r.IsStatusBad()).Select(r => r.Name), title, message, pageName, callback);
        }

        private void LoadErrorPage(IEnumerable<string> failed, string title, string message, string pageName, LoadNextCallback callback)
        {
            // Empty parts are dropped before joining, so title "Write failed", no message and
            // failed items A and B give "Write failed A, B".
            string text = string.Join(" ", new[] { title, message, failed == null ? null : string.Join(", ", failed) }.Where(t => !string.IsNullOrEmpty(t)));
            Dispatcher.BeginInvoke(new Action(() => _Message.Text = text));
            // The error page is queued before the callback runs, so a callback that calls ShowNext
            // moves to it.
            AddMethodPage(pageName);
            if (callback != null) callback();
        }

        /// <summary>
        /// Shows the page added since the last one was shown (else the current page's nextPage); callable from any thread.
        /// </summary>
        private void ShowNext()
        {
            string name;
            // The first queued name wins; with nothing queued and no current page the name is null
            // and nothing is shown.
            lock (_Added) name = _Added.Count > 0 ? _Added.Dequeue() : (_CurrentDefinition == null ? null : _CurrentDefinition.NextPage);
            // Any further queued names are dropped, so one step never shows more than one page.
            lock (_Added) _Added.Clear();
            // Pushing and showing run on the UI thread; an empty name, such as an empty NextPage,
            // leaves the current page in place.
            if (!string.IsNullOrEmpty(name)) Dispatcher.BeginInvoke(new Action(() => { _Shown.Push(name); Show(name, false); }));
        }

        private void Show(string name, bool again)
        {
            // Pages are looked up by name anywhere under the widget definition; the first match
            // wins.
            MethodPageDefinition page = Definition == null ? null : Definition.Descendants<MethodPageDefinition>().FirstOrDefault(p => p.Name == name);
            // An unknown page name, or a missing controller, is only logged and the current page
            // stays shown.
            if (page == null || Controller == null)
            {
                Logger.Error("MethodWidget :: Show : no page " + name, LogType.FileOnly);
                return;
            }
            // The old page's logic is disposed before the new one is built, and the definition is
            // replaced even if no new logic is created.
            if (_Current != null) _Current.Dispose();
            _CurrentDefinition = page;
            // The page's TypeOf selects the logic class; this widget is passed along with the
            // controller.
            _Current = Device.ControlFactory.CreateMethodPage(page.TypeOf, Controller, this);
            StackPanel controls = new StackPanel();
            foreach (ControlDefinition child in page.Children.OfType<ControlDefinition>())
            {
                // Controls the factory does not return as a UIElement are left out.
                UIElement element = Device.ControlFactory.CreateControl(Controller, child) as UIElement;
                if (element != null) controls.Children.Add(element);
            }
            _Page.Content = controls;
            // Default button states: Back needs a page beneath and not the last page, the last
            // page disables all three, and a cancel page keeps Back and Next but not Cancel. A
            // page can change them later through SetActionButtonState.
            _Previous.IsEnabled = _Shown.Count > 1 && !page.IsLast;
            _Next.IsEnabled = !page.IsLast;
            _Cancel.IsEnabled = !page.IsLast && !page.IsCancelPage;
            // A page without logic is only displayed.
            if (_Current == null) return;
            // ReEnter is for a page reached by Back, Enter for one reached going forward.
            if (again) _Current.ReEnter();
            else _Current.Enter();
        }

        protected override void Dispose(bool isDisposable)
        {
            // The page logic is disposed before the base cleanup runs.
            if (_Current != null) _Current.Dispose();
            _Current = null;
            base.Dispose(isDisposable);
        }
    }

    /// <summary>
    /// Overlay that runs one method widget, with a close button.
    /// </summary>
    public class MethodOverlay : UserControl, IDisposable
    {
        private readonly IClientDevice _Device;
        private readonly ILogger _Log;
        private IWidget _Widget;

        public event CloseMethodOverlayEventHandler CloseMethodOverlayClicked;

        public MethodOverlay(IClientDevice device, ILogger logger)
        {
            _Device = device;
            _Log = logger;
            // Opaque, so it covers the view beneath it while the method runs.
            Background = System.Windows.Media.Brushes.White;
        }

        public void LaunchMethodWidget(string name, string mode)
        {
            ControlDefinition definition = _Device.UIConfiguration.GetWidgetDefinition(name);
            if (definition == null)
            {
                // An unknown widget name is logged and leaves the overlay empty.
                _Log.Error("MethodOverlay :: LaunchMethodWidget : no widget " + name, LogType.FileOnly);
                return;
            }
            // Only the exact string "Online" runs the widget in Runtime; any other mode string,
            // null included, gives Offline.
            _Widget = _Device.ControlFactory.CreateWidget(_Device, definition, mode == "Online" ? OperationMode.Runtime : OperationMode.Offline);
            Button close = new Button { Content = "X", HorizontalAlignment = HorizontalAlignment.Right, Width = 24 };
            // The overlay does not close itself; the event's handler gets this overlay and
            // decides.
            close.Click += (s, e) => { if (CloseMethodOverlayClicked != null) CloseMethodOverlayClicked(this); };
            DockPanel panel = new DockPanel();
            DockPanel.SetDock(close, Dock.Top);
            panel.Children.Add(close);
            // Added last, so the widget fills the space below the close button.
            panel.Children.Add(_Widget as UIElement);
            Content = panel;
            // Activated right after it is placed in the panel.
            _Widget.ActivateWidget();
        }

        public void Dispose()
        {
            // A second call, or one before any launch, does nothing.
            if (_Widget == null) return;
            // Close comes before Dispose, and the field is cleared so a later call returns at
            // once.
            _Widget.Close();
            _Widget.Dispose();
            _Widget = null;
        }
    }

    /// <summary>
    /// Popup shown in its own window (names containing "Window").
    /// </summary>
    public class PopupWindow : Window
    {
        /// <summary>
        /// Set by ForceClose so the closing check does not ask about unsaved changes.
        /// </summary>
        private bool _Forced;

        public static bool IsWindowPopup(string name)
        {
            // Case-insensitive substring match, so "MainWindowPopup" and "settingswindow" both
            // count; null does not.
            return name != null && name.IndexOf("Window", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public PopupWindow(string name, Overlay content, IClientDevice device, string title, BitmapFrame icon)
        {
            Name = name;
            Content = content;
            Title = title;
            Icon = icon;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Closing is cancelled only when it is not forced, the selected launcher has unsaved
            // changes and the user does not answer Yes to discarding them; the box's default
            // answer is No.
            Closing += (s, e) => e.Cancel = !_Forced && content.SelectedLauncher != null && content.SelectedLauncher.IsDirty
                && device.ShowMessageBox(device.ResourceProvider.GetString("res_DiscardChanges"), title, MessageButtons.YesNo, MessageType.Question, uDPI.Common.MessageBoxResult.No) != uDPI.Common.MessageBoxResult.Yes;
        }

        public void ShowModal()
        {
            // Blocks until the window closes.
            ShowDialog();
        }

        public void ForceClose()
        {
            _Forced = true;
            Close();
        }
    }

    /// <summary>
    /// Valve specification as a form: one editable box (with suggestions) per item, grouped.
    /// </summary>
    public class ValveInformationEditor : StackPanel
    {
        /// <summary>
        /// One editable box per item key; SetInformation and GetInformation index it by every key
        /// in ValveInformation.Items, so each item must belong to one of the listed groups.
        /// </summary>
        private readonly Dictionary<string, ComboBox> _Boxes = new Dictionary<string, ComboBox>();
        /// <summary>
        /// Length unit in force when the values were shown, so GetInformation converts back from
        /// that unit even if the setting changes in between.
        /// </summary>
        private int _ShownLengthUnit;

        public ValveInformationEditor(ValveInformation information, Func<string, string, string> getString)
        {
            // Each group entry is read as key, resource name and default text: index 0 selects the
            // items, 1 and 2 go to getString.
            foreach (string[] group in ValveInformation.Groups)
            {
                Children.Add(new TextBlock { Text = getString(group[1], group[2]), FontWeight = System.Windows.FontWeights.Bold, Margin = new Thickness(0, 8, 0, 4) });
                foreach (ValveInformationItem item in ValveInformation.Items.Where(i => i.Group == group[0]))
                {
                    ComboBox box = new ComboBox { IsEditable = true, Width = 260, ItemsSource = item.Suggestions };
                    // Indexer assignment: an item key seen twice keeps the later box, though both
                    // rows are shown.
                    _Boxes[item.Key] = box;
                    DockPanel row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                    row.Children.Add(new TextBlock { Text = ValveInformation.GetDisplayLabel(item), Width = 220, VerticalAlignment = VerticalAlignment.Center });
                    row.Children.Add(box);
                    Children.Add(row);
                }
            }
            SetInformation(information);
        }

        /// <summary>
        /// Shows the values in the current display units.
        /// </summary>
        public void SetInformation(ValveInformation information)
        {
            // Remembers the unit the texts are shown in before filling them.
            _ShownLengthUnit = UnitSetting.Length;
            foreach (ValveInformationItem item in ValveInformation.Items) _Boxes[item.Key].Text = information.GetDisplayText(item.Key);
        }

        /// <summary>
        /// The values in the stored units (mm, cm²).
        /// </summary>
        public ValveInformation GetInformation()
        {
            ValveInformation information = new ValveInformation();
            foreach (ValveInformationItem item in ValveInformation.Items)
            {
                // Each text is converted by the item's kind from the unit it was shown in back to
                // the stored unit.
                information[item.Key] = ValveInformation.ToSavedText(item.Kind, _Boxes[item.Key].Text, _ShownLengthUnit);
            }
            return information;
        }

        public void Clear()
        {
            foreach (ComboBox box in _Boxes.Values) box.Text = string.Empty;
        }
    }

    /// <summary>
    /// Asks once per device and session for the valve specification while none is saved.
    /// </summary>
    public static class ValveInformationPrompt
    {
        /// <summary>
        /// Device ids already asked in this process; static and never cleared, so it lasts as long
        /// as the application.
        /// </summary>
        private static readonly HashSet<string> _Asked = new HashSet<string>();

        public static void AskOnce(string deviceId, Func<string, string, string> getString, ILogger logger)
        {
            string directory = StepTestResult.GetDiagnosticsDirectory(deviceId);
            // Add marks the device even when a specification is already saved, so the file is
            // checked at most once per device; a null id counts as the empty string.
            if (!_Asked.Add(deviceId ?? string.Empty) || !ValveInformation.Load(directory).IsEmpty)
            {
                return;
            }
            ValveInformationEditor editor = new ValveInformationEditor(new ValveInformation(), getString) { Margin = new Thickness(12) };
            Window window = new Window
            {
                Title = getString("valvespec_title", "Control valve specification"),
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            Button save = new Button { Content = getString("res_Save", "Save"), Width = 100, Margin = new Thickness(12), HorizontalAlignment = HorizontalAlignment.Right };
            // Only Save writes the file; closing the window any other way saves nothing, and the
            // device is not asked again this session.
            save.Click += delegate
            {
                editor.GetInformation().Save(directory);
                if (logger != null) logger.Info("ValveInformationPrompt :: AskOnce : saved in " + directory, LogType.FileOnly);
                window.Close();
            };
            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = getString("valvespec_note", "Information of the control valve of this device."), Margin = new Thickness(12, 12, 12, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 480 });
            panel.Children.Add(editor);
            panel.Children.Add(save);
            window.Content = panel;
            // Modal: the caller waits until the window is closed.
            window.ShowDialog();
        }
    }
}
