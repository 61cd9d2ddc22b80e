/*
 * Splits the step-response window into five pages (inputs, graph, analyzed values, valve, notes)
 * behind clickable headers, and keeps those pages in step with the result held in _Current.
 * BuildTabs detaches the chart, compare bar, results panel and status text from the root panel and
 * rebuilds them as pages stacked in one Grid cell. SelectTab then shows one page by collapsing the
 * others. The result combo box, filled by RefreshResultList, loads saved files through
 * ShowSavedResult, and UpdateTabPages, LoadNotes and the analyzed table read whatever _Current
 * then holds. Notes live in a text file beside each result and are written by SaveNotesIfChanged
 * before another result or a non-notes tab replaces them, so edits land in the file of the result
 * they were typed for.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DeviceASDXXXX;
using DeviceASDXXXX.Controls;
using ChartDirector;
using System.Windows.Documents;
using uDPI;
using uDPI.Communication;
using uDPI.DataTypes;
using uDPI.Device;
using uDPI.UI;
using uDPI.Log;
using System.Windows.Threading;
using Microsoft.Win32;

namespace DeviceASDXXXX.Controls
{
    public partial class StepResponseChart : uDPI.Controls.Control
    {
        /// <summary>
        /// Tabbed layout: each section of the window on its own page
        /// (Inputs, Graph, Analyzed, Valve, Notes), and the all values checkbox moves to the
        /// Analyzed page. The chart occupies a page of its own.
        /// </summary>
        private void BuildTabs(StackPanel root, Panel compareBar, UIElement resizeBar)
        {
            // The five elements are detached first because a WPF element can have only one parent;
            // they are re-added below inside the pages, with the status text moved to the very
            // end.
            root.Children.Remove(compareBar);
            root.Children.Remove(_Host);
            root.Children.Remove(resizeBar);
            root.Children.Remove(_ResultsPanel);
            root.Children.Remove(_StatusText);

            var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            var labels = new[]
            {
                GetString("steptest_tab_inputs","Inputs"),
                GetString("steptest_tab_graph","Graph"),
                GetString("steptest_tab_analyzed","Analyzed"),
                GetString("steptest_tab_valve","Valve"),
                GetString("steptest_tab_notes","Notes")
            };
            // Headers are added in the same order as the pages below, so header i and page i share
            // the index that SelectTab uses for both lists.
            for (int i = 0; i < labels.Length; i++)
            {
                // A per-iteration copy for the click handler: the for variable is shared by every
                // lambda, so capturing i directly would make every header select index 5 once the
                // loop ends.
                int tab = i;
                var header_tab = new Border
                {
                    BorderBrush = TabBorderBrush,
                    BorderThickness = new Thickness(1, 1, 1, 0),
                    CornerRadius = new CornerRadius(3, 3, 0, 0),
                    Padding = new Thickness(16, 5, 16, 5),
                    Margin = new Thickness(0, 0, 2, -1),
                    Cursor = Cursors.Hand,
                    Child = new TextBlock { Text = labels[i], FontSize = 13 }
                };
                header_tab.MouseLeftButtonUp += (s, e) => SelectTab(tab);
                _TabHeaders.Add(header_tab);
                header.Children.Add(header_tab);
            }
            root.Children.Add(header);

            // Every page goes into the same cell of this Grid, so they overlap and only visibility
            // decides which one is seen.
            var pages = new Grid();

            // The order of these adds fixes each page's index (0 inputs, 1 graph, 2 analyzed, 3
            // valve, 4 notes), which must match the TabGraph, TabNotes and TabInputs values
            // compared in SelectTab.
            _TabPages.Add(CreateInputsPage());

            var graph_page = new StackPanel();
            graph_page.Children.Add(compareBar);
            graph_page.Children.Add(_Host);
            graph_page.Children.Add(resizeBar);
            _TabPages.Add(graph_page);

            _ResultsPanel.Margin = new Thickness(0);
            // Removing and re-adding the diagnosis panel moves it to the last child of the results
            // panel, below the value table.
            _ResultsPanel.Children.Remove(_DiagnosisPanel);
            _ResultsPanel.Children.Add(_DiagnosisPanel);
            _DiagnosisPanel.Margin = new Thickness(0, 14, 0, 0);
            var analyzed = new StackPanel();
            analyzed.Children.Add(CreatePageTitle(GetString("steptest_analyzed_title","Analyzed values")));
            // The all values checkbox is taken out of the compare bar and shown above the table it
            // affects; when there is none, the analyzed page holds only its title and the results
            // panel.
            if ( _AllValuesCheckBox != null )
            {
                compareBar.Children.Remove(_AllValuesCheckBox);
                _AllValuesCheckBox.Margin = new Thickness(0, 0, 0, 8);
                _AllValuesCheckBox.HorizontalAlignment = HorizontalAlignment.Left;
                analyzed.Children.Add(_AllValuesCheckBox);
            }
            analyzed.Children.Add(_ResultsPanel);
            _TabPages.Add(analyzed);

            _TabPages.Add(CreateValvePage());
            _TabPages.Add(CreateNotesPage());

            foreach ( var page in _TabPages ) pages.Children.Add(page);

            root.Children.Add(new Border
            {
                BorderBrush = TabBorderBrush,
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                Padding = new Thickness(14, 10, 14, 12),
                Child = pages
            });
            root.Children.Add(_StatusText);
            // Opens on the inputs page; this also runs the non-notes branch of SelectTab, which
            // does nothing here because no notes have been edited yet.
            SelectTab(TabInputs);
        }

        /// <summary>
        /// Shows one page by collapsing all others and restyles the headers: the selected header
        /// gets a white fill and bold charcoal text, the rest the inactive fill and dim gray text.
        /// Both lists hold five entries after BuildTabs, so indexing _TabHeaders with the page
        /// count stays in range.
        /// </summary>
        private void SelectTab(int tab)
        {
            _SelectedTab = tab;
            for ( int i = 0 ; i < _TabPages.Count ; i++ )
            {
                bool selected = ( i == tab );
                _TabPages[i].Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
                _TabHeaders[i].Background = selected ? Brushes.White : TabInactiveFill;
                var text = _TabHeaders[i].Child as TextBlock;
                if ( text != null )
                {
                    text.FontWeight = selected ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
                    text.Foreground = selected ? ReportCharcoal : Brushes.DimGray;
                }
            }
            // Any selection other than the notes page flushes pending note edits, so leaving the
            // notes page never loses typed text.
            if ( tab != TabNotes ) SaveNotesIfChanged();
            if ( tab == TabGraph )
            {
                // Clearing the stored chart height before scheduling a resize makes the chart get
                // resized once its page is visible again; while collapsed, the host had no layout
                // size to measure.
                _ChartHeight = 0;
                ScheduleResize();
            }
        }

        /// <summary>
        /// Shared bold 14 pt title used at the top of each page and above the test data grid.
        /// </summary>
        private static TextBlock CreatePageTitle(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 14,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = ReportCharcoal,
                Margin = new Thickness(0, 0, 0, 8)
            };
        }

        /// <summary>
        /// Builds page 0: a host for the inputs moved in by MoveXmlInputs, the optional device SV
        /// checkbox and repeat panel, the result selector, and an empty two-column grid that
        /// UpdateTabPages fills later.
        /// </summary>
        private FrameworkElement CreateInputsPage()
        {
            var page = new StackPanel();
            page.Children.Add(CreatePageTitle(GetString("steptest_inputs_title","Test inputs")));

            _InputsHost = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            page.Children.Add(_InputsHost);

            if ( IsDeb )
            {
                _ReadSvCheckBox = new CheckBox
                {
                    Content = GetString("deb_read_sv_label","Read the SV from the device too (slower readings)"),
                    ToolTip = GetString("deb_read_sv_help","Unchecked : the position (PV) only is read, the SV is the time table of the test. Checked : the SV and the PV of the device are read together (longer response, fewer readings); the result table compares the read SV with the time table (Show DTM extra values)."),
                    IsChecked = DebAnalysis.ReadSvFromDevice,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 2, 0, 6)
                };
                // The checkbox writes straight to DebAnalysis.ReadSvFromDevice on each toggle;
                // UpdateResultSelection disables it while a test runs.
                _ReadSvCheckBox.Checked += (s, e) => DebAnalysis.ReadSvFromDevice = true;
                _ReadSvCheckBox.Unchecked += (s, e) => DebAnalysis.ReadSvFromDevice = false;
                page.Children.Add(_ReadSvCheckBox);
            }
            if ( StandaloneFeatures.Enabled ) page.Children.Add(CreateRepeatPanel());

            page.Children.Add(new TextBlock
            {
                Text = GetString("steptest_inputs_help","Set the inputs and press Start. The Graph tab shows the test while it runs, the Analyzed tab the values when it is finished."),
                Foreground = Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 760,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 0, 14)
            });

            page.Children.Add(CreatePageTitle(GetString("steptest_test_data_title","Test data")));

            var select_row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            select_row.Children.Add(new TextBlock
            {
                Text = GetString("steptest_result_select_label","Shown result"),
                Foreground = Brushes.DimGray,
                Width = 150,
                VerticalAlignment = VerticalAlignment.Center
            });
            // Items are added only by RefreshResultList, each carrying its file path in Tag, which
            // OnResultSelectionChanged reads back.
            _ResultComboBox = new ComboBox
            {
                MinWidth = 260,
                FontSize = 13,
                Padding = new Thickness(6, 3, 6, 3),
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = GetString("steptest_result_select_help","Saved results of this device. The selected result is shown in the Graph, Analyzed and Notes tabs and in the PDF report.")
            };
            _ResultComboBox.SelectionChanged += OnResultSelectionChanged;
            select_row.Children.Add(_ResultComboBox);
            page.Children.Add(select_row);

            _InputsInfoGrid = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
            // The fixed 150 px label column lines up with the 150 px label width of the result
            // selector row above.
            _InputsInfoGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(150) });
            _InputsInfoGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
            page.Children.Add(_InputsInfoGrid);

            return page;
        }

        /// <summary>
        /// Builds the valve page around a ValveInformationEditor loaded from the saved valve
        /// information. Clear all only empties the editor, so nothing on disk changes until Save;
        /// Undo changes reloads the saved copy into the editor.
        /// </summary>
        private FrameworkElement CreateValvePage()
        {
            var page = new StackPanel();
            page.Children.Add(CreatePageTitle(GetString("steptest_valve_info_label","Valve information")));
            page.Children.Add(new TextBlock
            {
                Text = GetString("steptest_valve_tab_note","Shown in the PDF report and used for the forces of the analyzed values (actuator diameter). The same information is used by every test of this device."),
                Foreground = Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 520,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 10)
            });
            _ValveEditor = new ValveInformationEditor(LoadValveInformation(), GetString) { HorizontalAlignment = HorizontalAlignment.Left };
            page.Children.Add(_ValveEditor);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            buttons.Children.Add(CreateButton(GetString("steptest_save_label","Save"), GetString("steptest_valve_info_help","Save the valve information"), (s, e) => SaveValveEditor()));
            buttons.Children.Add(CreateButton(GetString("steptest_clear_all_label","Clear all"), string.Empty, (s, e) => _ValveEditor.Clear()));
            buttons.Children.Add(CreateButton(GetString("steptest_undo_label","Undo changes"), string.Empty, (s, e) => _ValveEditor.SetInformation(LoadValveInformation())));
            page.Children.Add(buttons);
            return page;
        }

        /// <summary>
        /// Builds the notes page and loads the notes of the current result at once. Any text change
        /// sets _NotesChanged, and losing focus writes the text through SaveNotesIfChanged.
        /// </summary>
        private FrameworkElement CreateNotesPage()
        {
            var page = new StackPanel();
            page.Children.Add(CreatePageTitle(GetString("steptest_tab_notes","Notes")));
            _NotesInfo = new TextBlock
            {
                Foreground = Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 760,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 8)
            };
            page.Children.Add(_NotesInfo);

            _NotesBox = new System.Windows.Controls.TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Width = 760,
                Height = 260,
                HorizontalAlignment = HorizontalAlignment.Left,
                FontSize = 13,
                Padding = new Thickness(4)
            };
            _NotesBox.TextChanged += (s, e) => { _NotesChanged = true; };
            _NotesBox.LostFocus += (s, e) => SaveNotesIfChanged();
            page.Children.Add(_NotesBox);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            // The Save button forces the changed flag, so the text is written even when it was not
            // edited since the last save.
            buttons.Children.Add(CreateButton(GetString("steptest_save_label","Save"), string.Empty, (s, e) => { _NotesChanged = true; SaveNotesIfChanged(); }));
            page.Children.Add(buttons);

            LoadNotes();
            return page;
        }

        /// <summary>
        /// The inputs placed in front of this control in its parent panel are moved into
        /// the Inputs page. A WPF control can have only one parent.
        /// </summary>
        private void MoveXmlInputs()
        {
            // Runs at most once: _MovedInputs is set after the first move, and nothing happens
            // without tabs or before the inputs page exists.
            if ( !UsesTabs || _MovedInputs != null || _InputsHost == null ) return;
            var panel = this.Parent as Panel;
            if ( panel == null ) return;
            int index = panel.Children.IndexOf(this);
            // An index of 0 means nothing stands in front of this control, and -1 means it is not
            // in the panel's children; either way there is nothing to move.
            if ( index <= 0 ) return;
            var inputs = panel.Children[index - 1];
            // The element must leave the parent panel before it can be added to _InputsHost.
            panel.Children.RemoveAt(index - 1);
            _InputsHost.Children.Add(inputs);
            _MovedInputs = inputs;
        }

        private void DisposeMovedInputs()
        {
            // The moved element is disposed only if it implements uDPI.UI.IControl; the reference
            // is dropped in every case, which also lets MoveXmlInputs run again.
            var inputs = _MovedInputs as uDPI.UI.IControl;
            if ( inputs != null ) inputs.Dispose();
            _MovedInputs = null;
        }

        /// <summary>
        /// Rebuilds the info grid of the inputs page from scratch, one label/value row per entry,
        /// from _Current and the running state. It then calls LoadNotes, so the notes page follows
        /// the result shown.
        /// </summary>
        private void UpdateTabPages()
        {
            if ( !UsesTabs || _InputsInfoGrid == null ) return;

            _InputsInfoGrid.Children.Clear();
            _InputsInfoGrid.RowDefinitions.Clear();
            var current = _Current;
            bool has_test = current != null && current.Samples.Count > 0;
            int count = has_test ? current.Samples.Count : 0;
            // Checked in order: a running test wins, then no samples, then a result loaded from
            // the list, else the test run in this window.
            string source = _TestRunning ? GetString("steptest_info_source_running","Test running in this window")
                          : !has_test    ? GetString("steptest_info_source_none","No saved test of this device yet")
                          : _IsSavedResultShown ? GetString("steptest_info_source_saved","Saved result")
                          :               GetString("steptest_info_source_current","Test of this window");
            var rows = new[]
            {
                new[] { GetString("steptest_info_source_label","Shown"), source },
                new[] { GetString("steptest_info_test_label","Test"), GetEnglishTestName() },
                new[] { GetString("steptest_info_date_label","Test date"),
                        has_test ? current.StartTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "-" },
                new[] { GetString("steptest_info_conditions_label","Conditions"),
                        has_test && !string.IsNullOrEmpty(current.Conditions) ? current.Conditions.Replace(";",",") : "-" },
                new[] { GetString("steptest_info_readings_label","Readings"),
                        count > 1 ? string.Format(CultureInfo.InvariantCulture, "{0}   ({1:0.0} s, {2:0.00} s / reading)", count, current.Duration, current.Duration / (count - 1))
                              : count.ToString(CultureInfo.InvariantCulture) },
                new[] { GetString("steptest_info_results_label","Results"), has_test && ! _TestRunning ? GetResultSummary(current) : "-" },
                new[] { GetString("steptest_info_file_label","Data file"), has_test && ! string.IsNullOrEmpty(current.FilePath) ? current.FilePath : "-" }
            };
            foreach ( var row in rows )
            {
                int index = _InputsInfoGrid.RowDefinitions.Count;
                _InputsInfoGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
                var label = new TextBlock { Text = row[0], Foreground = Brushes.DimGray, Margin = new Thickness(0, 2, 12, 2) };
                var value = new TextBlock { Text = row[1], Foreground = ReportTextBrush, Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap, MaxWidth = 640 };
                Grid.SetRow(label, index); Grid.SetRow(value, index); Grid.SetColumn(value, 1);
                _InputsInfoGrid.Children.Add(label);
                _InputsInfoGrid.Children.Add(value);
            }

            LoadNotes();
        }

        /// <summary>
        /// Marshals the update to the UI thread, then reloads the valve editor so it shows the new
        /// units. After that it either refits the automatic X range or resets the view, and
        /// rebuilds tables and chart.
        /// </summary>
        private void OnUnitSettingChanged()
        {
            InvokeOnUi(delegate {
                ReloadValveEditor();
                if ( _IsAutoView ) UpdateAutoXRange(); else ResetView();
                UpdateTables();
                RedrawChart();
            });
        }

        /// <summary>
        /// Page 1 lists the results saved for this device. The selected result is shown in
        /// the graph and every other tab. The comboBox is maintained by code ;
        /// _IsUpdatingResultList keeps its own selection change from reloading the same result.
        /// </summary>
        private void RefreshResultList(string selectedFile)
        {
            // Fills the result combo box with the saved files of this device and test type. If
            // listing fails, the warning is logged and the list keeps its previous items.
            if ( !UsesTabs || _ResultComboBox == null || string.IsNullOrEmpty(_Directory) ) return;
            List<string> files;
            try { files = StepTestResult.ListFiles(_Directory, _TestType); }
            catch ( Exception ex ) { if ( _Log != null ) _Log.Warning("StepResponseChart :: RefreshResultList : " + ex.Message); return; }

            // Selection falls back from the argument to the file of the result already shown; a
            // shown result that has no file leaves nothing selected.
            string selected = selectedFile ?? ( _Current != null && ! string.IsNullOrEmpty(_Current.FilePath) ? _Current.FilePath : null );
            // Nothing shown in this window yet : show the first listed saved result.
            bool show_newest = selected == null && ( _Current == null || _Current.Samples.Count == 0 ) && files.Count > 0;
            if ( show_newest ) selected = files[0];

            // Clearing the items and setting SelectedIndex both raise SelectionChanged; the flag
            // makes OnResultSelectionChanged ignore them, and the finally block resets it even if
            // a label fails.
            _IsUpdatingResultList = true;
            try
            {
                _ResultComboBox.Items.Clear();
                int selected_index = -1;
                for ( int i = 0 ; i < files.Count ; i++ )
                {
                    var stamp = StepTestResult.GetFileTime(files[i], _TestType);
                    string label = stamp.HasValue ? stamp.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                                                  : Path.GetFileName(files[i]);
                    var item = new ComboBoxItem { Content = label, Tag = files[i], ToolTip = files[i] };
                    _ResultComboBox.Items.Add(item);
                    // Paths are compared case-insensitively, so the same file is found with a
                    // different letter case; when no file matches, selected_index stays -1 and the
                    // box shows no selection.
                    if ( string.Equals(files[i], selected, StringComparison.OrdinalIgnoreCase) ) selected_index = i;
                }
                _ResultComboBox.SelectedIndex = selected_index;
            }
            finally { _IsUpdatingResultList = false; }

            // Loading happens after the flag is reset, so the first listed result becomes the
            // result of this window only when nothing was shown yet.
            if ( show_newest ) ShowSavedResult(selected);
            UpdateResultSelection();
        }

        private void OnResultSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes raised by RefreshResultList and any change while a test runs, and
            // does not reload when the selected file is already the shown result.
            if ( _IsUpdatingResultList || _TestRunning ) return;
            var item = _ResultComboBox.SelectedItem as ComboBoxItem;
            string file = item == null ? null : item.Tag as string;
            if ( string.IsNullOrEmpty(file) || ( _Current != null && string.Equals(file, _Current.FilePath, StringComparison.OrdinalIgnoreCase) ) ) return;
            ShowSavedResult(file);
        }

        /// <summary>
        /// Shows a saved result like a test that just ended : it becomes the test of
        /// this window and the comparison list is refreshed.
        /// </summary>
        private void ShowSavedResult(string file)
        {
            // Pending notes are saved before _Current changes, so they are written beside the
            // result they were typed for. If loading returns null, _Current is left as it was and
            // only an error status is shown.
            SaveNotesIfChanged();

            var result = StepTestResult.Load(file);
            if ( result == null )
            {
                SetStatus(GetString("steptest_load_error_label","The saved result cannot be read") + " : " + file, true);
                return;
            }
            _Current = result;
            _IsSavedResultShown = true;
            if ( _Log != null ) _Log.Info("StepResponseChart :: ShowSavedResult : " + Path.GetFileName(file));

            // The compare list is refreshed with the current previous result's path, so an
            // existing comparison stays selected.
            RefreshCompareList(_Previous == null ? null : _Previous.FilePath);
            ResetView();
            UpdateTables();
            RedrawChart();
            SetStatus(GetString("steptest_result_shown_label","Saved result shown") + " : " + Path.GetFileName(file), false);
        }

        private void UpdateResultSelection()
        {
            // Locks the result selector, the SV checkbox and the repeat controls while a test
            // runs, and unlocks them once it ends.
            if ( _ResultComboBox != null ) _ResultComboBox.IsEnabled = ! _TestRunning;
            if ( _ReadSvCheckBox != null ) _ReadSvCheckBox.IsEnabled = ! _TestRunning;
            UpdateRepeatControls();
        }

        /// <summary>
        /// Main results of a test on one line, kept in the same units as the result table.
        /// </summary>
        private string GetResultSummary(StepTestResult result)
        {
            // Uses the same table values as the result table, with forces from the saved actuator
            // area. Each value is formatted as "label value unit" and the entries are joined with
            // ",   ". Values formatted as "-" or "- ~ -" are left out, and when none remain the
            // summary is "-".
            var values = new List<string>();
            foreach ( var value in GetTableValues(result, LoadValveInformation().ActuatorAreaMm2) )
            {
                string text = value.Format();
                if ( text == "-" || text == "- ~ -" ) continue;
                values.Add(value.Label + " " + text + ( string.IsNullOrEmpty(value.Unit) ? string.Empty : " " + value.Unit ));
            }
            return values.Count == 0 ? "-" : string.Join(",   ", values.ToArray());
        }

        /// <summary>
        /// Refreshes the editor from the saved valve information, dropping any unsaved edits.
        /// </summary>
        private void ReloadValveEditor()
        {
            if ( _ValveEditor != null ) _ValveEditor.SetInformation(LoadValveInformation());
        }

        private void SaveValveEditor()
        {
            // The information is saved from the editor's current fields. An empty set gives the
            // cleared message, and tables are rebuilt afterwards so the force values use the saved
            // actuator data. A failed save leaves the tables as they were and reports the error in
            // the status and the log.
            if ( _ValveEditor == null ) return;
            var info = _ValveEditor.GetInformation();
            try
            {
                info.Save(GetValveInformationDirectory());
                SetStatus(info.IsEmpty
                            ? GetString("steptest_valve_info_cleared_label","Valve information cleared : the report leaves the section out")
                            : GetString("steptest_valve_info_saved_label","Valve information saved : shown in the report"), false);
                UpdateTables();
            }
            catch ( Exception ex )
            {
                SetStatus(GetString("steptest_valve_info_error_label","The valve information could not be saved") + " : " + ex.Message, true);
                if ( _Log != null ) _Log.Error("StepResponseChart :: SaveValveEditor : " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the notes path beside the result file, for example Results\Test1.xml gives
        /// Results\Test1_Notes.txt. It returns null when there is no result or the result has no
        /// file path.
        /// </summary>
        private static string GetNotesPath(StepTestResult result)
        {
            if ( result != null && ! string.IsNullOrEmpty(result.FilePath) )
                return Path.Combine(Path.GetDirectoryName(result.FilePath), Path.GetFileNameWithoutExtension(result.FilePath) + "_Notes.txt");
            return null;
        }

        private void LoadNotes()
        {
            // Nothing happens before the notes page exists, or when the notes file of _Current is
            // already loaded. A null path always passes the check, so a result without a file
            // always clears and disables the box.
            if ( _NotesBox == null ) return;
            string file = GetNotesPath(_Current);
            if ( string.Equals(file, _NotesFile, StringComparison.OrdinalIgnoreCase) && file != null ) return;

            // Edits to the old file are written before _NotesFile switches to the new path.
            SaveNotesIfChanged();
            _NotesFile = file;
            string text = string.Empty;
            // A missing file or a failed read leaves the box empty; read errors are only logged.
            try { if ( file != null && File.Exists(file) ) text = File.ReadAllText(file, Encoding.UTF8); }
            catch ( Exception ex ) { if ( _Log != null ) _Log.Warning("StepResponseChart :: LoadNotes : " + ex.Message); }
            _NotesBox.Text = text;
            // Setting Text above raised TextChanged and set the flag, so it is reset here;
            // otherwise the freshly loaded text would be written back unchanged.
            _NotesChanged = false;
            _NotesBox.IsEnabled = ( file != null );
            _NotesInfo.Text = file != null
                ? GetString("steptest_notes_help","Notes of the test shown in the window. Saved beside the result file and printed in the PDF report.") + "   " + Path.GetFileName(file)
                : GetString("steptest_notes_no_result_label","Run a test first : the notes are saved with the test result.");
        }

        private void SaveNotesIfChanged()
        {
            // Writes only when there was an edit and a target file. Whitespace-only text deletes
            // the notes file instead of writing it.
            if ( _NotesBox == null || ! _NotesChanged || string.IsNullOrEmpty(_NotesFile) ) return;
            // The flag is cleared before writing, so a failed write is not retried until the text
            // changes again or Save is pressed.
            _NotesChanged = false;
            try
            {
                if ( _NotesBox.Text.Trim().Length == 0 ) { if ( File.Exists(_NotesFile) ) File.Delete(_NotesFile); }
                else File.WriteAllText(_NotesFile, _NotesBox.Text, Encoding.UTF8);
                SetStatus(GetString("steptest_notes_saved_label","Notes saved") + " : " + _NotesFile, false);
            }
            catch ( Exception ex ) { SetStatus(GetString("steptest_notes_error_label","The notes could not be saved") + " : " + ex.Message, true); }
        }

        /// <summary>
        /// Returns the box text as it stands, including unsaved edits, or null when the notes page
        /// was never built.
        /// </summary>
        private string GetReportNotes()
        {
            return _NotesBox == null ? null : _NotesBox.Text;
        }
        /// <summary>
        /// Rebuilds the analyzed values table: a header row plus one row per current value, with
        /// columns label (250), current (120) and unit (60), then a value and a Δ column for each
        /// compared result. With two compared results there are 7 columns, and result c = 1 uses
        /// columns 5 and 6. previous[c][i] must line up with current[i] for each compared result.
        /// </summary>
        private void UpdateAnalyzedTable(List<SignatureValue> current, List<StepTestResult> compared, List<List<SignatureValue>> previous)
        {
            ClearGrid(_MetricsGrid);

            var widths = new List<double> { 250, 120, 60 };
            for ( int i = 0 ; i < compared.Count ; i++ ) { widths.Add(120); widths.Add(90); }
            foreach ( double width in widths ) _MetricsGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(width) });
            AddRows(_MetricsGrid, current.Count + 1);

            string current_time = _Current == null || _Current.Samples.Count == 0
                ? GetString("analyzed_current_label","Current")
                : GetString("analyzed_current_label","Current") + "\n" + _Current.StartTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            AddAnalyzedCell(0, 1, current_time, ReportCurrentBlue, true, TextAlignment.Right, null);

            for ( int c = 0 ; c < compared.Count ; c++ )
            {
                // A number is appended only when more than one result is compared, giving
                // "Compared 1", "Compared 2", and just "Compared" for a single one.
                string number = compared.Count > 1 ? " " + ( c + 1 ).ToString(CultureInfo.InvariantCulture) : string.Empty;
                string group = UsesBaseline ? GetString("analyzed_baseline_label","Baseline") : GetString("analyzed_compared_label","Compared");
                string time = group + number + "\n" + compared[c].StartTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                AddAnalyzedCell(0, 3 + 2 * c, time, GetComparedBrush(c), true, TextAlignment.Right, null);
                AddAnalyzedCell(0, 4 + 2 * c, "Δ", ReportCharcoal, true, TextAlignment.Right, null);
            }

            for ( int i = 0 ; i < current.Count ; i++ )
            {
                int row = i + 1;
                // Fill alternates by data index: rows 1, 3, 5 get the row fill, rows 2, 4, 6
                // white.
                var fill = ( i % 2 == 0 ) ? AnalyzedRowFill : Brushes.White;
                AddAnalyzedCell(row, 0, current[i].Label + ":", ReportTextBrush, false, TextAlignment.Left, fill);
                AddAnalyzedCell(row, 1, current[i].Format(), ReportCurrentBlue, true, TextAlignment.Right, fill);
                AddAnalyzedCell(row, 2, current[i].Unit ?? string.Empty, ReportTextBrush, false, TextAlignment.Left, fill);
                for ( int c = 0 ; c < compared.Count ; c++ )
                {
                    AddAnalyzedCell(row, 3 + 2 * c, previous[c][i].Format(), GetComparedBrush(c), false, TextAlignment.Right, fill);
                    AddAnalyzedCell(row, 4 + 2 * c, current[i].FormatDeviation(previous[c][i]), ReportTextBrush, true, TextAlignment.Right, fill);
                }
            }
        }

        /// <summary>
        /// Adds one bordered text cell to _MetricsGrid. Header cells (row 0) use 11 pt text with
        /// 2/6 px top/bottom padding, body cells 14 pt with 5/5. The label column gets 8 px left
        /// padding and the unit column only 2 px right, so units sit close to their values. A null
        /// fill becomes transparent.
        /// </summary>
        private void AddAnalyzedCell(int row, int column, string text, Brush foreground, bool isBold, TextAlignment alignment, Brush fill)
        {
            var cell = new Border
            {
                Background = fill ?? Brushes.Transparent,
                Padding = new Thickness(column == 0 ? 8 : 6, row == 0 ? 2 : 5, column == 2 ? 2 : 10, row == 0 ? 6 : 5),
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = row == 0 ? 11 : 14,
                    Foreground = foreground,
                    FontWeight = isBold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                    TextAlignment = alignment,
                    VerticalAlignment = VerticalAlignment.Bottom
                }
            };
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, column);
            _MetricsGrid.Children.Add(cell);
        }

        /// <summary>
        /// Returns the extra comparison curves for the second and third previous results, in that
        /// order, each only when set. The list is empty for signature tests or when three
        /// comparisons are not in use.
        /// </summary>
        private List<ExtraCompared> GetExtraCompared()
        {
            var result = new List<ExtraCompared>();
            if ( IsSignature || ! HasThreeCompares ) return result;
            if ( _Previous2 != null ) result.Add(new ExtraCompared {
                Result = _Previous2, Name = "Previous 2", Time = FormatCompareTime(_Previous2),
                RisingColor = Previous2RisingColor, FallingColor = 11565772, DashStyle = Chart.DotDashLine });
            if ( _Previous3 != null ) result.Add(new ExtraCompared {
                Result = _Previous3, Name = "Previous 3", Time = FormatCompareTime(_Previous3),
                RisingColor = Previous3RisingColor, FallingColor = Previous3FallingColor, DashStyle = Chart.DotLine });
            return result;
        }

        /// <summary>
        /// Returns the start time with a leading space and brackets, ready to append to a curve
        /// name, for example " (2020-01-31 14:05)".
        /// </summary>
        private static string FormatCompareTime(StepTestResult result)
        {
            return " (" + result.StartTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// Stores the name of the event used when the test is started.
        /// </summary>
        public void RegisterStartEvent(string eventName)
        {
            // The name is stored on the UI thread through InvokeOnUi, so the caller may be on any
            // thread.
            InvokeOnUi(delegate { _RepeatEventName = eventName; });
        }

        /// <summary>
        /// Repeat runs need both the standalone features and a value-table test.
        /// </summary>
        private bool UsesRepeat
        {
            get { return StandaloneFeatures.Enabled && IsValueTable; }
        }

    }
}
