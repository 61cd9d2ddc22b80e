/*
 * Builds a one-page PDF report of a partial stroke test from what is on screen. Execute first
 * records the test parameters and the current time into the widget definition. It then renders the
 * widget's layout to a PNG, has the chart write its own image, and pastes the chart onto the
 * layout image. Next it asks the user for a file name and passes the composite image and two logo
 * files to UpdatePDFFileData. The time fields set during Execute are read again when the PDF
 * header is built, so the PDF step must run after them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DeviceASDXXXX.Controls;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using uDPI.Common;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Operations;
using XUnit = PdfSharp.Drawing.XUnit;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// Operation that exports the partial stroke test view as a PDF; it keeps per-run state in
    /// fields, so one instance is used for one export at a time.
    /// </summary>
    public class SavePSTImageOperation : OperationBase
    {
        /// <summary>
        /// Points at the same dictionary as _partialStrokeProfileData once CSVData has run; Execute
        /// reads the date parts from here.
        /// </summary>
        private Dictionary<string, string> _testProfileData;
        /// <summary>
        /// Zero-padded time parts, filled in Execute and reused by UpdatePDFFileData for the header
        /// date string.
        /// </summary>
        private string _month;
        private string _day;
        private string _hour;
        private string _minute;
        private string _seconds;
        /// <summary>
        /// Rebuilt on each Execute so that the Add calls in CSVData never meet an existing key.
        /// </summary>
        private Dictionary<string, string> _partialStrokeProfileData;

        public SavePSTImageOperation(SavePSTImageOperationDefinition definition, IWidgetController widgetController, ILogger logger) 
            : base(definition, widgetController, logger) { }

        /// <summary>
        /// Returns true on every path that returns; an exception thrown inside the main try still
        /// propagates after the finally block has run.
        /// </summary>
        public override bool Execute()
        {
            // With no controller nothing can be rendered or read, so the run ends after logging.
            if (_WidgetController == null)
            {
                _Log.Error("SavePSTImageOperation :: Execute : WidgetController is Null", LogType.Logger);
                return true;
            }

            WidgetDefinition widgetDefinition = _WidgetController.Widget.Definition as WidgetDefinition;
            _partialStrokeProfileData = new Dictionary<string, string>();
            // Must run before _testProfileData is read, because CSVData is what assigns
            // PSTProfileData.
            CSVData(widgetDefinition);
            _testProfileData = widgetDefinition.PSTProfileData;
            var wpfImagePath = string.Empty;
            var windowsImagePath = string.Empty;
            var graphImagePath = string.Empty;

            try
            {
                // CodeBase is a file URI, so the directory is turned back into a local path with
                // Uri.LocalPath, and then the parent folder of the assembly's folder is taken; the
                // logos are looked up from there.
                var assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
                var parentPath = Directory.GetParent(new Uri(assemblyDirectory).LocalPath).FullName;
                
                var vsaLogoPath = Path.Combine(parentPath, @"ASD XXXX Series Smart Valve Positioner\AppData\Resources\EvlaVik80.png");
                var dtmLogoPath = Path.Combine(parentPath, @"ASD XXXX Series Smart Valve Positioner\AppData\Resources\E2A10102.ico");

                _Log.Info($"SavePSTImageOperation :: Execute : VSALogo Path : {vsaLogoPath}", LogType.Logger);
                _Log.Info($"SavePSTImageOperation :: Execute : DTMLogo Path : {dtmLogoPath}", LogType.Logger);
                _Log.Info($"SavePSTImageOperation :: Execute : GraphImage Path : {graphImagePath}", LogType.Logger);

                StackLayout parent = (StackLayout)_WidgetController.GetControl("ParentLayout");

                // The layout is measured and arranged at a fixed 780 x 800 before rendering, so
                // the bitmap matches that size even if the control is not shown on screen.
                Size size = new Size(780, 800);

                parent.Measure(size);
                parent.Arrange(new Rect(size));

                // At 96 dpi one device-independent unit is one pixel, which gives a 780 x 800
                // pixel image.
                RenderTargetBitmap renderBitmap = new RenderTargetBitmap((int)size.Width, (int)size.Height, 96d, 96d, PixelFormats.Pbgra32);
                renderBitmap.Render(parent);

                wpfImagePath = Path.Combine(Path.GetTempPath(), "WPFTemp.png");
                windowsImagePath = Path.Combine(Path.GetTempPath(), "WinTemp.png");
                graphImagePath = Path.Combine(Path.GetTempPath(), "GraphImage.png");
                
                _Log.Info($"SavePSTImageOperation :: Execute : WPF Path = {wpfImagePath}", LogType.Logger);
                _Log.Info($"SavePSTImageOperation :: Execute : WinForm Path = {windowsImagePath}", LogType.Logger);

                MultipleChartControl graph = (MultipleChartControl)_WidgetController.GetControl("PST_Graph");

                ChartControlDefinition chartControlDefinition =
                    graph.Definition as ChartControlDefinition;
                // The chart renders itself to the WinTemp.png path; this image is pasted over the
                // layout image below.
                chartControlDefinition.WinChartViewer.Chart.makeChart(windowsImagePath);

                var tagValue = _WidgetController.GetItem("Tag")?.Value?.ToString();

                using (FileStream outStream = new FileStream(wpfImagePath, FileMode.Create))
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(renderBitmap));
                    encoder.Save(outStream);
                }

                // The WPF PNG is loaded back through System.Drawing so that both images can be
                // combined with one Graphics object.
                using (System.Drawing.Image wpfImage = System.Drawing.Image.FromFile(wpfImagePath))
                {
                    if (File.Exists(windowsImagePath) && File.Exists(wpfImagePath))
                    {
                        using (System.Drawing.Image converted = System.Drawing.Image.FromFile(windowsImagePath))
                        using (var g = System.Drawing.Graphics.FromImage(wpfImage))
                        {
                            // Draws the chart at pixel offset (30, 230) on the layout image, over
                            // the chart area, then saves the result as the image used in the PDF.
                            g.DrawImage(converted, 30, 230);
                            wpfImage.Save(graphImagePath);
                            _Log.Info($"SavePSTImageOperation :: Execute : Final Image Drawn : {converted}", LogType.Logger);
                            var month = double.Parse(_testProfileData["Month"]);
                            var day = double.Parse(_testProfileData["Day"]);
                            var hour = double.Parse(_testProfileData["Hour"]);
                            var minute = double.Parse(_testProfileData["Minute"]);
                            var second = double.Parse(_testProfileData["Seconds"]);
                            // Pads single-digit values with a leading zero, for example Minute "5"
                            // becomes "05", so the file name and header keep a fixed width.
                            _month = month < 10 ? $"0{_testProfileData["Month"]}" : _testProfileData["Month"].ToString();
                            _day = day < 10 ? $"0{_testProfileData["Day"]}" : _testProfileData["Day"].ToString();
                            // Hour already comes in as two digits from the "HH" format, so "07"
                            // has length 2 and stays as it is instead of turning into "007".
                            _hour = hour < 10 && _testProfileData["Hour"].Length < 2 ? $"0{_testProfileData["Hour"]}" : _testProfileData["Hour"].ToString();
                            _minute = minute < 10 ? $"0{_testProfileData["Minute"]}" : _testProfileData["Minute"].ToString();
                            _seconds = second < 10 ? $"0{_testProfileData["Seconds"]}" : _testProfileData["Seconds"].ToString();
                            using (var saveFileDialog = new System.Windows.Forms.SaveFileDialog())
                            {
                                saveFileDialog.Title = "Save Valve Signature PDF Document";
                                saveFileDialog.DefaultExt = "pdf";
                                // The default name is the tag value, the test label, then the
                                // year, month and day joined by dashes and the time as hh h-mm
                                // m-ss s.
                                saveFileDialog.FileName = $@"{tagValue}_ParialStrokeTest" + _testProfileData["Year"] + "-" + _month.ToString() + "-" + _day.ToString() + "_" + _hour + "h-" + _minute + "m-" + _seconds + "s";
                                saveFileDialog.Filter = "PDF files(*.pdf) | *.pdf";

                                // The PDF is written only if the user confirms the dialog and both
                                // logo files exist; otherwise nothing is saved and no message is
                                // shown.
                                if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK &&
                                    File.Exists(vsaLogoPath) && File.Exists(dtmLogoPath))
                                {
                                    UpdatePDFFileData(saveFileDialog.FileName, dtmLogoPath, vsaLogoPath, graphImagePath);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Cleanup runs whether or not the export worked; it removes the two intermediate
                // images and enables the SaveImage control again.
                try
                {
                    File.Delete(wpfImagePath);
                    File.Delete(windowsImagePath);
                    _WidgetController.GetControl("SaveImage").Enabled = true;
                }
                catch (Exception ex)
                {
                    _Log.Info("SavePSTImageOperation :: Execute : File Deleted from Temp folder", LogType.Logger);
                }
            }
            return true;
        }

        /// <summary>
        /// dtmLogoPath is drawn at the left of the band and vsaLogoPath at the right. graphImage must
        /// already exist on disk.
        /// </summary>
        private void UpdatePDFFileData(string filename, string dtmLogoPath, string vsaLogoPath,string graphImage)
        {
            _Log.Info("SavePSTImageOperation :: UpdatePDFFileData : File Added", LogType.Logger);
            // The fonts come from the program's resolver (the core build of PDFsharp has none).
            ReportFontResolver.Install();
            var pdf = new PdfDocument();
            // The page is set to A4 size in points; the coordinates below are in points from the
            // top-left corner.
            var pageSize = PdfSharp.PageSizeConverter.ToSize(PdfSharp.PageSize.A4);

            string dateAndTime = string.Empty;
            // The date string uses the padded fields set in Execute, giving the form year-MM-DD
            // HH:MM:SS.
            if (_testProfileData != null)
            {
                dateAndTime = _testProfileData["Year"] + "-" + _month + "-" + _day + " " + _hour + ":" + _minute + ":" + _seconds;
            }

            var page = pdf.AddPage();
            page.Height = XUnit.FromPoint(pageSize.Height);
            page.Width = XUnit.FromPoint(pageSize.Width);

            var graphics = XGraphics.FromPdfPage(page);

            var format = new XStringFormat();
            format.LineAlignment = XLineAlignment.Near;
            format.Alignment = XStringAlignment.Near;

            var tf = new XTextFormatter(graphics);

            var regular = new XFont("Arial", 8, XFontStyleEx.Regular);
            var bold = new XFont("Arial", 8, XFontStyleEx.Bold);
            var x = 350;
            var y = 50;
            var width = 70;
            var height = 127;
            var marginLeft = 30;

            // Draw rectangle
            graphics.DrawRectangle(XPens.Gainsboro, new XSolidBrush(XColors.Gainsboro), new XRect(50, 35, 500, 75));

            // The DTM logo is a 75 x 75 square at the left edge of the grey band, which is 500 x
            // 75 at (50, 35).
            DrawHeaderImage(graphics, dtmLogoPath, 55, 35, 75, 75);
            // Draw text
            graphics.DrawString("ASD Positioner DTM", regular, XBrushes.Black, 140, 65);
            graphics.DrawString("Advanced Diagnostics", regular, XBrushes.Black, 140, 77);
            graphics.DrawString("DTM V1.0.8", regular, XBrushes.Black, 140, 89);

            // This logo is 85 x 85 at (460, 30), so it runs 5 points past the band at the top and
            // at the bottom.
            HeaderImage(graphics, vsaLogoPath, 460, 30, 85, 85);
            // The report title comes from the device's resource strings, and the test date sits to
            // its right on the same baseline.
            graphics.DrawString(((uDPI.Device.IDeviceBase)_Device).ResourceProvider.GetString("PSTWidget_label"), new XFont("Arial", 14, XFontStyleEx.Bold), XBrushes.Black, 50, 122);
            var testDateTime = "Date and time of the test: " + dateAndTime;

            graphics.DrawString(testDateTime , new XFont("Arial", 10, XFontStyleEx.Bold), XBrushes.Black, 332, 122);
            // The composite image is scaled to 510 x 600 points below the header, whatever its
            // pixel size is.
            DrawGraphImage(graphics, graphImage, 30, 130 , 510, 600);

            pdf.Save(filename);
        }

        /// <summary>
        /// Loads the image, draws it scaled into the given rectangle and disposes it right away;
        /// the two header methods below work the same way.
        /// </summary>
        private void DrawGraphImage(XGraphics graphics, string imagePath, int x, int y, int width, int height)
        {
            using (XImage image = XImage.FromFile(imagePath))
            {
                graphics.DrawImage(image, x, y, width, height);
            }
        }
        private void DrawHeaderImage(XGraphics graphics, string imagePath, int x, int y, int width, int height)
        {
            using (XImage image = XImage.FromFile(imagePath))
            {
                graphics.DrawImage(image, x, y, width, height);
            }
        }

        private void HeaderImage(XGraphics graphics, string imagePath, int x, int y, int width, int height)
        {
            using (XImage image = XImage.FromFile(imagePath))
            {
                graphics.DrawImage(image, x, y, width, height);
            }
        }

        /// <summary>
        /// Returns the item's value as a string, or null when the item or its value is missing.
        /// </summary>
        private string GetDeviceInfoValues(string parameterName)
        {
            var item = _WidgetController.GetItem(parameterName);
            if (item != null && item.Value != null)
            {
                return item.Value.ToString();
            }
            return null;
        }

        /// <summary>
        /// Collects the test parameters and the current time into _partialStrokeProfileData and
        /// stores that dictionary on the widget definition.
        /// </summary>
        private void CSVData(WidgetDefinition widgetDefinition)
        {
            // Each read tolerates a missing item or value and stores null for it.
            string percentage = _WidgetController.GetItem("privitec_pst_cmd")?.Value?.ToString();
            string rate = _WidgetController.GetItem("privitec_pst_ramp")?.Value?.ToString();
            string responseTime = _WidgetController.GetItem("privitec_pst_response_time")?.Value?.ToString();
            string maximumDeltaP = _WidgetController.GetItem("MaximumDeltaP")?.Value?.ToString();
            string result = _WidgetController.GetItem("PST_Test_Result")?.Value?.ToString();

            _partialStrokeProfileData.Add("privitec_pst_cmd", percentage);
            _partialStrokeProfileData.Add("privitec_pst_ramp", rate);
            _partialStrokeProfileData.Add("privitec_pst_response_time", responseTime);
            _partialStrokeProfileData.Add("MaximumDeltaP", maximumDeltaP);
            _partialStrokeProfileData.Add("PST_Test_Result", result);

            // The time is taken once, so all the date parts come from the same moment.
            DateTime dt = DateTime.Now;
            _partialStrokeProfileData.Add("Year", dt.Year.ToString());
            _partialStrokeProfileData.Add("Month", dt.Month.ToString());
            _partialStrokeProfileData.Add("Day", dt.Day.ToString());
            // Hour uses the two-digit 24-hour format, while the other parts are unpadded numbers
            // that Execute pads later.
            _partialStrokeProfileData.Add("Hour", dt.ToString("HH"));
            _partialStrokeProfileData.Add("Minute", dt.Minute.ToString());
            _partialStrokeProfileData.Add("Seconds", dt.Second.ToString());
            // The definition is given the dictionary itself, so Execute's _testProfileData and the
            // definition share one object.
            widgetDefinition.PSTProfileData = _partialStrokeProfileData;
        }
    }
}
