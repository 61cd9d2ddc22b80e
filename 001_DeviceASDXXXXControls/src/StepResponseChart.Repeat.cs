/*
 * Adds repeated runs to the step response chart: the user picks a repeat count, each saved run is
 * collected, and the next run is started with the same test event until the count is reached or
 * the user stops. OnRepeatBegin and OnRepeatEnd bracket every test. OnRepeatEnd either hands off
 * to StartNextRun, whose DispatcherTimer polls the session and calls Controller.ExecuteEvent, or
 * calls FinishRepeat. Progress lives in the shared _Repeat* fields. When a repeat of more than one
 * run ends, the saved results are copied to _LastRepeatResults and shown in a popup that overlays
 * every run and tabulates its metrics with average, standard deviation and range. The start/stop
 * buttons of the tab are also placed into the tab header row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Serialization;
using ChartDirector;
using uDPI;
using uDPI.Configuration;
using uDPI.Controls;


namespace DeviceASDXXXX.Controls
{
    public partial class StepResponseChart : uDPI.Controls.Control
	{
		/// <summary>
		/// When UsesRepeat is false an empty collapsed panel is returned, so _RepeatComboBox stays
		/// null and UpdateRepeatControls returns at once for this control.
		/// </summary>
		private FrameworkElement CreateRepeatPanel()
		{
			WrapPanel panel = new WrapPanel {
				Orientation = Orientation.Horizontal,
				Margin = new Thickness(0, 4, 0, 8)};
			if (!UsesRepeat)
			{
				panel.Visibility = Visibility.Collapsed;
				return panel;
			}
			panel.Children.Add(new TextBlock {
				Text = GetString("repeat_count_label", "Repeat count"),
				FontWeight = System.Windows.FontWeights.SemiBold,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 0, 8, 0)});
			_RepeatComboBox = new ComboBox {
				Width = 70,
				FontSize = 14,
				VerticalContentAlignment = VerticalAlignment.Center,
				ToolTip = GetString("repeat_count_help", "Number of runs (1 ~ 99). Every completed run is saved and the next run starts at once with the same inputs. Stop ends the repeat; then all runs are shown in one graph.")};
			// Item i holds the text of count i + 1, so a selected index maps back to a count by
			// adding one.
			for (int count = 1; count <= StandaloneFeatures.MaxRepeatCount; count++)
			{
				_RepeatComboBox.Items.Add(count.ToString(CultureInfo.InvariantCulture));
			}
			// The stored setting is clamped to a valid index: a setting of 0 gives Min(max, 0) - 1
			// = -1, raised to index 0 ("1"); a setting above MaxRepeatCount selects the last item.
			_RepeatComboBox.SelectedIndex = Math.Max(0, Math.Min(StandaloneFeatures.MaxRepeatCount, _RepeatCountSetting) - 1);
			_RepeatComboBox.SelectionChanged += delegate
			{
				// SelectedIndex is -1 when the selection is cleared; the previous setting is kept
				// then.
				if (_RepeatComboBox.SelectedIndex >= 0)
				{
					_RepeatCountSetting = _RepeatComboBox.SelectedIndex + 1;
				}
			};
			panel.Children.Add(_RepeatComboBox);
			_RepeatStatusText = new TextBlock {
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(12, 0, 0, 0),
				FontSize = 14,
				FontWeight = System.Windows.FontWeights.SemiBold,
				Foreground = new SolidColorBrush(Color.FromRgb(0x1F, 0x5F, 0xBF))};
			panel.Children.Add(_RepeatStatusText);
			_RepeatStopButton = CreateButton(
				GetString("repeat_stop_label", "Stop after this run"),
				GetString("repeat_stop_help", "The running test is finished and saved, then the repeat ends"),
				delegate
				{
					// The running test is not interrupted; the flag only stops OnRepeatEnd and
					// OnRepeatTimer from starting another run.
					_RepeatStopAfterRun = true;
					UpdateRepeatControls();
				});
			_RepeatStopButton.Margin = new Thickness(12, 0, 0, 0);
			panel.Children.Add(_RepeatStopButton);
			_RepeatShowButton = CreateButton(
				GetString("repeat_show_label", "Repeat results"),
				GetString("repeat_show_help", "Show all runs of the last repeat in one graph"),
				delegate { ShowRepeatWindow(); });
			_RepeatShowButton.Margin = new Thickness(6, 0, 0, 0);
			panel.Children.Add(_RepeatShowButton);
			// Brings visibility and text in line with the current repeat state before the panel is
			// shown.
			UpdateRepeatControls();
			return panel;
		}

		private void UpdateRepeatControls()
		{
			if (_RepeatComboBox == null)
			{
				return;
			}
			// The count cannot change while a test or a repeat is in progress, since OnRepeatBegin
			// reads it only on the first run of a repeat.
			_RepeatComboBox.IsEnabled = !_TestRunning && !_RepeatActive;
			// The stop button appears only for repeats of more than one run and is disabled once
			// pressed, as the flag cannot be cleared before the next repeat.
			_RepeatStopButton.Visibility = _RepeatActive && _RepeatTotal > 1 ? Visibility.Visible : Visibility.Collapsed;
			_RepeatStopButton.IsEnabled = !_RepeatStopAfterRun;
			_RepeatShowButton.Visibility = _LastRepeatResults != null && _LastRepeatResults.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
			if (_RepeatActive && _RepeatTotal > 1)
			{
				// For example, index 3 of total 5 shows "Run 3 / 5", followed by "(ends after this
				// run)" once stop has been pressed.
				_RepeatStatusText.Text = string.Format(GetString("repeat_status_label", "Run {0} / {1}"), _RepeatIndex, _RepeatTotal)
					+ (_RepeatStopAfterRun ? "  " + GetString("repeat_stopping_label", "(ends after this run)") : string.Empty);
			}
			else
			{
				_RepeatStatusText.Text = string.Empty;
			}
		}

		/// <summary>Run number suffix to the status text on completion</summary>
		private string RepeatStatusSuffix()
		{
			// A single-run test or one outside a repeat gets no suffix, so its status text reads
			// as a normal test.
			if (!_RepeatActive || _RepeatTotal <= 1)
			{
				return string.Empty;
			}
			return "   [" + string.Format(GetString("repeat_status_label", "Run {0} / {1}"), _RepeatIndex, _RepeatTotal) + "]";
		}

		/// <summary>Called on test start. The first call of a repeat run captures the repeat count.</summary>
		private void OnRepeatBegin()
		{
			if (!UsesRepeat)
			{
				return;
			}
			// This clears the wait that OnRepeatTimer set before ExecuteEvent and stops the
			// timer, since the device accepted the start.
			_RepeatAwaitingStart = false;
			if (_RepeatTimer != null)
			{
				_RepeatTimer.Stop();
			}
			// Only the first start of a repeat captures the count, clamped to 1..MaxRepeatCount,
			// and resets index, results and stop flag. Later starts come from OnRepeatTimer and
			// only advance the index; with a count of 3 the index goes 1, 2, 3.
			if (!_RepeatActive)
			{
				_RepeatTotal = Math.Max(1, Math.Min(StandaloneFeatures.MaxRepeatCount, _RepeatCountSetting));
				_RepeatIndex = 1;
				_RepeatResults.Clear();
				_RepeatStopAfterRun = false;
				_RepeatActive = true;
			}
			else
			{
				_RepeatIndex++;
			}
			UpdateRepeatControls();
		}

		/// <summary>Called on test end. Starts the next run when the repeat is still pending.</summary>
		private void OnRepeatEnd(StepTestResult result, string savedPath)
		{
			if (!UsesRepeat || !_RepeatActive)
			{
				return;
			}
			// A run counts only when it has a result and a save path; an unsaved run also ends the
			// repeat, because every path to the next run requires saved.
			bool saved = result != null && !string.IsNullOrEmpty(savedPath);
			if (saved)
			{
				_RepeatResults.Add(result);
			}
			// Another run is started only while runs remain (index 2 of 3 continues, index 3 of 3
			// finishes), stop was not pressed, and an event and controller exist to start it with.
			if (saved && _RepeatIndex < _RepeatTotal && !_RepeatStopAfterRun && !string.IsNullOrEmpty(_RepeatEventName) && Controller != null)
			{
				SetStatus(GetString("steptest_saved_label", "Saved") + " : " + savedPath
					+ "   -   " + string.Format(GetString("repeat_next_label", "next run {0} / {1} starts"), _RepeatIndex + 1, _RepeatTotal), false);
				StartNextRun();
				return;
			}
			FinishRepeat();
		}

		/// <summary>Start the next run when the previous one has finished. It waits on a timer until the test event is accepted by the device.</summary>
		private void StartNextRun()
		{
			// The timer is created once and reused, so its Tick handler is attached only once
			// however many runs follow.
			if (_RepeatTimer == null)
			{
				_RepeatTimer = new DispatcherTimer(DispatcherPriority.Background, this.Dispatcher);
				_RepeatTimer.Interval = TimeSpan.FromMilliseconds(500);
				_RepeatTimer.Tick += OnRepeatTimer;
			}
			// Each hand-off starts in the "wait for the previous test to end" phase with a fresh
			// tick count.
			_RepeatWaitCount = 0;
			_RepeatAwaitingStart = false;
			_RepeatTimer.Start();
		}

		/// <summary>
		/// Each 500 ms tick advances a small state machine: wait for the previous test to stop,
		/// fire the test event, then wait for OnRepeatBegin to confirm the start. Every path that
		/// gives up calls FinishRepeat.
		/// </summary>
		private void OnRepeatTimer(object sender, EventArgs e)
		{
			_RepeatWaitCount++;
			StepTestSession session = Device == null ? null : StepTestSession.Get(Device);
			// 1) Waiting for the next run to be accepted by the device : confirm the running state.
			if (_RepeatAwaitingStart)
			{
				// OnRepeatBegin clears the flag and stops the timer when the start is confirmed;
				// with no confirmation the repeat ends on the 13th tick after the event, about 6.5
				// s at the 500 ms interval.
				if (_RepeatWaitCount > 12)
				{
					_RepeatTimer.Stop();
					_RepeatAwaitingStart = false;
					FinishRepeat();
				}
				return;
			}
			// 2) While the running test is finishing, only watch for its end.
			if (_RepeatStopAfterRun || Controller == null || !Controller.IsActive)
			{
				_RepeatTimer.Stop();
				FinishRepeat();
				return;
			}
			if (session != null && session.IsRunning)
			{
				// The previous test is still running; after more than 40 ticks, about 20.5 s, the
				// repeat is abandoned.
				if (_RepeatWaitCount > 40)
				{
					_RepeatTimer.Stop();
					FinishRepeat();
				}
				return;
			}
			// Try the next run
			try
			{
				// The flag is set before the event so that a start reported by OnRepeatBegin
				// during ExecuteEvent clears it and is not overwritten afterwards.
				_RepeatAwaitingStart = true;
				_RepeatWaitCount = 0;
				Controller.ExecuteEvent(_RepeatEventName);
				// A false flag here means the start was already confirmed inside the call, so no
				// more polling is needed.
				if (!_RepeatAwaitingStart)
				{
					_RepeatTimer.Stop();
				}
			}
			catch (Exception ex)
			{
				// A failing event ends the repeat and shows the exception message as an error
				// status.
				_RepeatTimer.Stop();
				_RepeatAwaitingStart = false;
				SetStatus(ex.Message, true);
				FinishRepeat();
			}
		}

		/// <summary>
		/// Ends a repeat from any path, whether by completion, stop, timeout or error. Results are
		/// kept for display only when more than one run was requested.
		/// </summary>
		private void FinishRepeat()
		{
			if (_RepeatTimer != null)
			{
				_RepeatTimer.Stop();
			}
			int total = _RepeatTotal;
			_RepeatActive = false;
			_RepeatAwaitingStart = false;
			if (total > 1)
			{
				// A copy is kept because _RepeatResults is cleared when the next repeat begins.
				_LastRepeatResults = new List<StepTestResult>(_RepeatResults);
				_LastRepeatTotal = total;
				// The status is flagged as an error when fewer runs were saved than requested,
				// e.g. "2 of 5".
				SetStatus(string.Format(GetString("repeat_done_label", "Repeat finished : {0} of {1} runs saved"), _RepeatResults.Count, total),
					_RepeatResults.Count < total);
				if (_RepeatResults.Count > 0)
				{
					ShowRepeatWindow();
				}
			}
			UpdateRepeatControls();
		}

		/// <summary>
		/// Replaces any open results window with a new one: chart image on top, a splitter, and the
		/// metric table below. The chart is drawn from SizeChanged, so it is rendered at the host's
		/// actual pixel size and redrawn on every resize.
		/// </summary>
		private void ShowRepeatWindow()
		{
			List<StepTestResult> runs = _LastRepeatResults;
			if (runs == null || runs.Count == 0)
			{
				return;
			}
			try
			{
				// Failures while closing the previous window are ignored so a new window is still
				// shown.
				if (_RepeatWindow != null)
				{
					_RepeatWindow.Close();
				}
			}
			catch (Exception)
			{
			}

			Image image = new Image {
				Stretch = Stretch.None,
				HorizontalAlignment = HorizontalAlignment.Left,
				VerticalAlignment = VerticalAlignment.Top};
			Border imageHost = new Border {
				Background = Brushes.White,
				ClipToBounds = true,
				Child = image};
			string title = string.Format(GetString("repeat_window_title", "Repeat results - {0}"), _TestName)
				+ "   (" + string.Format(GetString("repeat_done_label", "Repeat finished : {0} of {1} runs saved"), runs.Count, _LastRepeatTotal) + ")";
			Grid layout = new Grid { Background = Brushes.White };
			layout.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 200 });
			layout.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(6) });
			// The table row grows with the run count and is capped at 320: 3 runs give 70 + 26 × 6
			// = 226, and 7 runs would give 330, so 320 is used.
			layout.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(Math.Min(320, 70 + 26 * (runs.Count + 3))) });
			Grid.SetRow(imageHost, 0);
			layout.Children.Add(imageHost);
			GridSplitter splitter = new GridSplitter {
				Height = 6,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				ResizeDirection = GridResizeDirection.Rows,
				ResizeBehavior = GridResizeBehavior.PreviousAndNext,
				Background = new SolidColorBrush(Color.FromRgb(0xCB, 0xD1, 0xD6))};
			Grid.SetRow(splitter, 1);
			layout.Children.Add(splitter);
			ScrollViewer tableScrollViewer = new ScrollViewer {
				HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
				Content = BuildRepeatTable(runs),
				Padding = new Thickness(10, 6, 10, 6)};
			Grid.SetRow(tableScrollViewer, 2);
			layout.Children.Add(tableScrollViewer);
			Window popup = new Window {
				Title = title,
				Content = layout,
				Width = 1100,
				Height = 760,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				ShowInTaskbar = false};
			try
			{
				// An owner is set only when the control sits in a visible window; otherwise the
				// popup opens without one.
				Window owner = Window.GetWindow(this);
				if (owner != null && owner.IsVisible)
				{
					popup.Owner = owner;
				}
			}
			catch (Exception)
			{
			}
			// The 1100 × 760 default is shrunk to leave 40 pixels inside the screen work area.
			Rect workArea = SystemParameters.WorkArea;
			popup.Width = Math.Min(popup.Width, workArea.Width - 40);
			popup.Height = Math.Min(popup.Height, workArea.Height - 40);
			// No explicit first render is made; the first SizeChanged after layout draws the
			// chart.
			imageHost.SizeChanged += delegate
			{
				RenderRepeatChart(image, runs, (int)imageHost.ActualWidth, (int)imageHost.ActualHeight);
			};
			popup.Closed += delegate
			{
				// The field is cleared only if it still refers to this popup, so a newer window's
				// reference is not lost when an older one closes.
				if (_RepeatWindow == popup)
				{
					_RepeatWindow = null;
				}
			};
			_RepeatWindow = popup;
			popup.Show();
		}

		private void RenderRepeatChart(Image image, List<StepTestResult> runs, int width, int height)
		{
			// Sizes below 200 × 150, such as during first layout or a squeezed splitter, are
			// skipped and the previous image stays.
			if (width < 200 || height < 150)
			{
				return;
			}
			try
			{
				XYChart chart = BuildRepeatChart(runs, width, height);
				byte[] pngBytes = chart.makeChart(Chart.PNG);
				BitmapImage bitmap = new BitmapImage();
				bitmap.BeginInit();
				// OnLoad decodes the whole stream during EndInit, so the bitmap does not depend on
				// the stream afterwards.
				bitmap.CacheOption = BitmapCacheOption.OnLoad;
				bitmap.StreamSource = new MemoryStream(pngBytes);
				bitmap.EndInit();
				image.Source = bitmap;
			}
			catch (Exception ex)
			{
				SetStatus("Repeat graph : " + ex.Message, true);
			}
		}

		/// <summary>Name of one run (legend and table)</summary>
		private static string RunName(int index, StepTestResult run)
		{
			// The index is zero-based, so run 0 started at 14:05:09 becomes "Run 1  (14:05:09)" in
			// 24-hour invariant format.
			return string.Format(CultureInfo.InvariantCulture, "Run {0}  ({1})", index + 1, run.StartTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
		}

		private static int RunColor(int index)
		{
			// Colors wrap around the palette, so the run at RunColors.Length reuses the first
			// color; BuildRepeatChart dashes the rising line of such runs to tell them apart.
			return RunColors[index % RunColors.Length];
		}

		/// <summary>
		/// The flags IsSignature, IsDeb, IsDrive and IsLeak are tested in that order to pick the
		/// plot; with none set, position and command are plotted over time. Axis bounds are
		/// gathered from every valid sample of every run, then padded per mode.
		/// </summary>
		private XYChart BuildRepeatChart(List<StepTestResult> runs, int width, int height)
		{
			// Above 15 runs only the first and last runs are named, so a narrower legend suffices.
			int legendWidth = runs.Count <= 15 ? 190 : 120;
			// Keys gathered in _LegendKeys during this build are copied into the legend near the
			// end and then cleared, so no keys carry over between renders.
			_LegendKeys.Clear();
			XYChart chart = new XYChart(width, height, 0xFFFFFF, -1, 0);
			chart.setPlotArea(70, PlotTop, Math.Max(50, width - 70 - legendWidth), Math.Max(50, height - PlotTop - 50),
				0xFFFFFF, -1, 0xBBBBBB, 0xDDDDDD, 0xDDDDDD);
			chart.setClipping(0);
			chart.addTitle(_TestName + " - " + runs.Count.ToString() + " runs", "Arial Bold", 10d);
			double xMin = double.MaxValue;
			double xMax = double.MinValue;
			double yMin = double.MaxValue;
			double yMax = double.MinValue;
			Action<double, double> include = delegate(double x, double y)
			{
				// Pairs rejected by IsValid do not affect the bounds; the leak branch passes NaN
				// for gaps for this reason.
				if (IsValid(x, y))
				{
					xMin = Math.Min(xMin, x);
					xMax = Math.Max(xMax, x);
					yMin = Math.Min(yMin, y);
					yMax = Math.Max(yMax, y);
				}
			};
			for (int runNo = 0; runNo < runs.Count; runNo++)
			{
				StepTestResult run = runs[runNo];
				int color = RunColor(runNo);
				// The rising line is solid while colors are unique and dashed once the palette has
				// wrapped.
				int rising = runNo < RunColors.Length ? color : chart.dashLineColor(color, 0x0505);
				// With 20 runs only "Run 1" and "Run 20" get legend entries; the rest are drawn
				// unnamed.
				string name = runs.Count <= 15 || runNo == 0 || runNo == runs.Count - 1 ? RunName(runNo, run) : string.Empty;
				if (IsSignature)
				{
					SignatureAnalysis signature = new SignatureAnalysis(run);
					AddPressureLine(chart, signature.Rising, color, rising, name, 2, 0);
					// The falling branch is always dashed and left unnamed, so each run has one
					// legend entry.
					AddPressureLine(chart, signature.Falling, color, chart.dashLineColor(color, 0x0505), string.Empty, 2, 0);
					foreach (StepTestSample sample in run.Samples)
					{
						include(DisplaySetting.Pv(sample.Pv), UnitSetting.FromBar(sample.Pressure));
					}
				}
				else if (IsDeb)
				{
					DebAnalysis deb = new DebAnalysis(run);
					AddSvPvLine(chart, deb.Rising, color, rising, name, 2, 0);
					AddSvPvLine(chart, deb.Falling, color, chart.dashLineColor(color, 0x0505), string.Empty, 2, 0);
					foreach (StepTestSample sample in run.Samples)
					{
						include(DisplaySetting.Pv(sample.Pv), DisplaySetting.Sv(sample.Sv));
					}
				}
				else if (IsDrive)
				{
					DriveSignalAnalysis drive = new DriveSignalAnalysis(run);
					AddInputIpLine(chart, drive.Rising, color, rising, name, 2, 0);
					AddInputIpLine(chart, drive.Falling, color, chart.dashLineColor(color, 0x0505), string.Empty, 2, 0);
					foreach (StepTestSample sample in run.Samples)
					{
						include(DisplaySetting.Sv(sample.Sv), UnitSetting.FromBar(sample.Ip));
					}
				}
				else if (IsLeak)
				{
					double[] xValues = new double[run.Samples.Count];
					double[] yValues = new double[run.Samples.Count];
					for (int i = 0; i < run.Samples.Count; i++)
					{
						xValues[i] = run.Samples[i].Time;
						// A NaN pressure becomes Chart.NoValue, which leaves a gap in the line,
						// and is passed back as NaN so it does not enter the bounds.
						yValues[i] = double.IsNaN(run.Samples[i].Pressure) ? Chart.NoValue : UnitSetting.FromBar(run.Samples[i].Pressure);
						include(xValues[i], yValues[i] == Chart.NoValue ? double.NaN : yValues[i]);
					}
					AddReadingLine(chart, xValues, yValues, color, rising, name, 2, 0);
				}
				else
				{
					if (runNo == 0)
					{
						// The command trace is drawn once, from the first run, in grey.
						AddCommandLine(chart, run, 0xAAAAAA, "SV (command)", 1);
					}
					AddLine(chart, run, color, rising, name, 2, 0);
					foreach (StepTestSample sample in run.Samples)
					{
						include(sample.Time, DisplaySetting.Pv(sample.Pv));
						include(sample.Time, DisplaySetting.Sv(sample.Sv));
					}
				}
			}
			// No valid point at all leaves min above max; a 0..100 range is used on both axes
			// instead.
			if (xMin > xMax)
			{
				xMin = 0; xMax = 100; yMin = 0; yMax = 100;
			}
			if (IsSignature || IsDrive || IsLeak)
			{
				// Pressure axes start at zero with 8% headroom: a maximum of 4.0 becomes 4.32, and
				// a non-positive maximum becomes 1.
				yMin = 0;
				yMax = yMax <= 0 ? 1 : yMax * 1.08;
			}
			else
			{
				// Other axes are padded by 6% of the span, at least 0.5: a span of 100 gets 6, a
				// span of 2 gets 0.5.
				double pad = Math.Max(0.5, (yMax - yMin) * 0.06);
				yMin -= pad;
				yMax += pad;
			}
			if (IsSignature || IsDeb)
			{
				// Travel axes cover at least 0..100 plus a margin of 2; data from 5 to 95 gives
				// -2..102.
				xMin = Math.Min(xMin, 0d) - 2; xMax = Math.Max(xMax, 100d) + 2;
			}
			else if (IsDrive)
			{
				// The drive input axis is padded by 3% of its span, at least 1.
				double pad = Math.Max(1, (xMax - xMin) * 0.03);
				xMin -= pad; xMax += pad;
			}
			else
			{
				// Time axes start at zero; a last sample at 60 s gives Ceiling(61.2 + 0.5) = 62.
				xMin = 0;
				xMax = Math.Ceiling(xMax * 1.02 + 0.5);
			}
			if (IsDeb)
			{
				// The PV = SV reference runs across the padded x range so it spans the full plot.
				LineLayer identity = chart.addLineLayer2();
				identity.setXData(new double[] { xMin, xMax });
				identity.addDataSet(new double[] { xMin, xMax }, IdealLineColor, "");
				RegisterLegend("PV = SV", IdealLineColor, 1);
			}
			chart.xAxis().setLinearScale(xMin, xMax);
			chart.yAxis().setLinearScale(yMin, yMax);
			chart.xAxis().setTitle(IsSignature || IsDeb ? "Travel (%)" : IsDrive ? "Input, time table (%)" : "Time (s)", "Arial Bold", 9);
			chart.yAxis().setTitle((IsSignature || IsLeak ? "Output pressure 1 (" + UnitSetting.PressureUnit + ")" : IsDeb ? "Input SV (%)" : IsDrive ? "I/P pressure (" + UnitSetting.PressureUnit + ")" : "Position (%)"),
				"Arial Bold", 9);
			chart.xAxis().setLabelStyle("Arial", 8);
			chart.yAxis().setLabelStyle("Arial", 8);
			LegendBox legend = chart.addLegend(width - legendWidth + 10, PlotTop, true, "Arial", 8);
			legend.setBackground(Chart.Transparent, Chart.Transparent);
			legend.setLineStyleKey();
			foreach (LegendKey key in _LegendKeys)
			{
				legend.addKey(key.Text, key.Color, key.Width);
			}
			if (IsSignature || IsDeb || IsDrive)
			{
				legend.addKey("solid : rising", Chart.Transparent);
				legend.addKey("dashed : falling", Chart.Transparent);
			}
			// Above 15 runs most runs have no legend name, so the legend points to the table.
			if (runs.Count > 15)
			{
				legend.addKey("(all runs : table below)", Chart.Transparent);
			}
			_LegendKeys.Clear();
			return chart;
		}

		/// <summary>Table of runs x metrics with average, standard deviation and range. Columns come from the first run.</summary>
		private FrameworkElement BuildRepeatTable(List<StepTestResult> runs)
		{
			// The actuator area is loaded only for signature tests; other tests pass NaN to
			// GetTableValues.
			double actuatorAreaMm2 = IsSignature ? LoadValveInformation().ActuatorAreaMm2 : double.NaN;
			List<List<SignatureValue>> rows = new List<List<SignatureValue>>();
			foreach (StepTestResult run in runs)
			{
				rows.Add(GetTableValues(run, actuatorAreaMm2));
			}
			// Columns and their headers come from the first run. A later run with fewer values
			// leaves trailing cells blank, and extra values are not shown.
			List<SignatureValue> columns = rows.Count > 0 ? rows[0] : new List<SignatureValue>();

			Grid grid = new Grid();
			grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(18) });
			grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
			foreach (SignatureValue column in columns)
			{
				grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
			}
			// Row 0 is the header, rows 1..N the runs, and rows N+1..N+3 the statistics, so N + 4
			// rows are defined; column 0 holds the swatch, column 1 the name, and the metrics
			// start at column 2.
			int lastRow = runs.Count + 4;
			for (int row = 0; row < lastRow; row++)
			{
				grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
			}
			Brush headerColor = new SolidColorBrush(Color.FromRgb(0x3F, 0x3F, 0x3F));
			Brush shadeColor = new SolidColorBrush(Color.FromRgb(0xF3, 0xF6, 0xF9));
			AddRepeatCell(grid, 0, 1, GetString("repeat_run_label", "Run"), headerColor, true, null, TextAlignment.Left);
			for (int i = 0; i < columns.Count; i++)
			{
				string header = string.IsNullOrEmpty(columns[i].Unit) ? columns[i].Label : columns[i].Label + "\n(" + columns[i].Unit + ")";
				AddRepeatCell(grid, 0, i + 2, header, headerColor, true, null, TextAlignment.Right);
			}
			for (int r = 0; r < runs.Count; r++)
			{
				int rowIndex = r + 1;
				// Even-indexed runs (the first, third, ...) are shaded.
				Brush fill = r % 2 == 0 ? shadeColor : null;
				int color = RunColor(r);
				Border swatch = new Border {
					Width = 12,
					Height = 12,
					Margin = new Thickness(2, 0, 4, 0),
					VerticalAlignment = VerticalAlignment.Center,
					Background = new SolidColorBrush(Color.FromRgb((byte)(color >> 16), (byte)(color >> 8), (byte)color))};
				Grid.SetRow(swatch, rowIndex);
				Grid.SetColumn(swatch, 0);
				grid.Children.Add(swatch);
				AddRepeatCell(grid, rowIndex, 1, RunName(r, runs[r]), Brushes.Black, false, fill, TextAlignment.Left);
				for (int c = 0; c < columns.Count && c < rows[r].Count; c++)
				{
					AddRepeatCell(grid, rowIndex, c + 2, rows[r][c].Format(), Brushes.Black, false, fill, TextAlignment.Right);
				}
			}
			string[] statLabels = new string[] {
				GetString("repeat_average_label", "Average"),
				GetString("repeat_stdev_label", "Std. deviation"),
				GetString("repeat_range_label", "Range (max - min)") };
			Brush statColor = new SolidColorBrush(Color.FromRgb(0x1F, 0x4E, 0x79));
			for (int s = 0; s < 3; s++)
			{
				int rowIndex = runs.Count + 1 + s;
				AddRepeatCell(grid, rowIndex, 1, statLabels[s], statColor, true, null, TextAlignment.Left);
				for (int c = 0; c < columns.Count; c++)
				{
					List<double> samples = new List<double>();
					foreach (List<SignatureValue> row in rows)
					{
						// Statistics use the value at the same position in every row, skipping
						// missing, NaN and infinite values.
						if (c < row.Count && !double.IsNaN(row[c].Value) && !double.IsInfinity(row[c].Value))
						{
							samples.Add(row[c].Value);
						}
					}
					// Columns without a number format fall back to two decimals.
					string format = string.IsNullOrEmpty(columns[c].NumberFormat) ? "0.00" : columns[c].NumberFormat;
					string text = "-";
					if (samples.Count > 0)
					{
						double sum = 0;
						double min = double.MaxValue;
						double max = double.MinValue;
						foreach (double sample in samples)
						{
							sum += sample;
							min = Math.Min(min, sample);
							max = Math.Max(max, sample);
						}
						double average = sum / samples.Count;
						if (s == 0)
						{
							text = average.ToString(format, CultureInfo.InvariantCulture);
						}
						else if (s == 1)
						{
							double squares = 0;
							foreach (double sample in samples)
							{
								squares += (sample - average) * (sample - average);
							}
							// The sample standard deviation divides by n - 1: values 1, 2 and 3
							// give average 2, squared deviations 2, and √(2 / 2) = 1.00. A single
							// value shows "-".
							text = samples.Count > 1 ? Math.Sqrt(squares / (samples.Count - 1)).ToString(format, CultureInfo.InvariantCulture) : "-";
						}
						else
						{
							text = (max - min).ToString(format, CultureInfo.InvariantCulture);
						}
					}
					AddRepeatCell(grid, rowIndex, c + 2, text, statColor, true, null, TextAlignment.Right);
				}
			}
			return grid;
		}

		private static void AddRepeatCell(Grid grid, int row, int column, string text, Brush foreground, bool isBold, Brush fill, TextAlignment alignment)
		{
			// A null fill becomes transparent so unshaded rows and headers show the grid
			// background.
			Border border = new Border {
				Background = fill ?? Brushes.Transparent,
				Padding = new Thickness(8, 3, 8, 3),
				Child = new TextBlock {
					Text = text,
					Foreground = foreground,
					FontWeight = isBold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
					TextAlignment = alignment,
					FontSize = 12}};
			Grid.SetRow(border, row);
			Grid.SetColumn(border, column);
			grid.Children.Add(border);
		}

		/// <summary>Places the start/stop buttons into the tab header row once layout has settled.</summary>
		private void ScheduleHeaderButtons()
		{
			// Deferred to Loaded priority so the tab control's template and the visual ancestors
			// exist when the buttons are placed.
			this.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(PlaceHeaderButtons));
		}

		private void PlaceHeaderButtons()
		{
			try
			{
				// Returns if the panel is already in the header grid; if a rebuilt template
				// dropped it, the buttons are placed again.
				if (_HeaderButtons != null && _HeaderGrid != null && _HeaderGrid.Children.Contains(_HeaderButtons))
				{
					return;
				}
				TabControl tabControl = FindVisualAncestor<TabControl>(this);
				TabItem tabItem = FindVisualAncestor<TabItem>(this);
				if (tabControl == null)
				{
					return;
				}
				tabControl.ApplyTemplate();
				// The header grid is taken as the parent of the template part named "HeaderPanel";
				// a template without that part or without a Grid parent gets no buttons.
				Panel headerPanel = tabControl.Template == null ? null : tabControl.Template.FindName("HeaderPanel", tabControl) as Panel;
				Grid headerGrid = headerPanel == null ? null : headerPanel.Parent as Grid;
				if (headerGrid == null)
				{
					return;
				}
				List<ButtonControl> buttons = new List<ButtonControl>();
				// Buttons are collected from this control's tab item, or the selected item when no
				// tab item is found, and also from _MovedInputs.
				CollectStartStopButtons(tabItem != null ? tabItem : tabControl.SelectedItem as DependencyObject, buttons);
				if (_MovedInputs != null)
				{
					CollectStartStopButtons(_MovedInputs, buttons);
				}
				if (buttons.Count == 0)
				{
					return;
				}
				buttons.Sort(delegate(ButtonControl left, ButtonControl right)
				{
					return ButtonOrder(left).CompareTo(ButtonOrder(right));
				});
				StackPanel panel = new StackPanel {
					Orientation = Orientation.Horizontal,
					HorizontalAlignment = HorizontalAlignment.Right,
					VerticalAlignment = VerticalAlignment.Bottom,
					Margin = new Thickness(2, 2, 6, 0)};
				Grid.SetRow(panel, 0);
				Grid.SetColumn(panel, 0);
				// A Z index of 2 draws the buttons above the tab headers sharing the same grid
				// cell.
				Panel.SetZIndex(panel, 2);
				foreach (ButtonControl control in buttons)
				{
					panel.Children.Add(CreateHeaderButton(control));
				}
				headerGrid.Children.Add(panel);
				_HeaderButtons = panel;
				_HeaderGrid = headerGrid;
			}
			catch (Exception ex)
			{
				SetStatus("Header buttons : " + ex.Message, true);
			}
		}

		private static int ButtonOrder(ButtonControl control)
		{
			// The sort places start buttons before stop buttons.
			return IsStopButton(control) ? 1 : 0;
		}

		private static bool IsStopButton(ButtonControl control)
		{
			// A name starting with "Stop", in any case, counts as a stop button.
			return control.Definition != null && control.Definition.Name.StartsWith("Stop", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>Collect every distinct button control carrying a test button definition (logical children only).</summary>
		private static void CollectStartStopButtons(DependencyObject parent, List<ButtonControl> found)
		{
			// The logical tree is walked depth first. A ButtonControl with a definition ends the
			// descent whether or not it matches, and the Contains check keeps a button found from
			// both sources from being added twice.
			if (parent == null)
			{
				return;
			}
			ButtonControl current = parent as ButtonControl;
			if (current != null && current.Definition != null && !found.Contains(current))
			{
				string name = current.Definition.Name ?? string.Empty;
				if ((name.StartsWith("Start_", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Stop_", StringComparison.OrdinalIgnoreCase))
					&& current.Definition is ButtonDefinition)
				{
					found.Add(current);
				}
				return;
			}
			foreach (object child in LogicalTreeHelper.GetChildren(parent))
			{
				CollectStartStopButtons(child as DependencyObject, found);
			}
		}
	}
}
