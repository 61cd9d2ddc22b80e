/*
 * Captures a widget layout and its pressure chart as temporary PNG files, draws the chart over the
 * layout capture, asks the user for a target path and writes a one-page A4 PDF report. Execute
 * first calls CSVData, which reads eleven numeric items and the current local time into a new
 * dictionary and stores it as the widget definition's ProfileData. Execute reads the time fields
 * back from that dictionary and zero-pads them into instance fields, and UpdatePDFFileData reuses
 * those fields, so the call order matters. The finally block in Execute deletes WPFTemp.png and
 * WinTemp.png.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using DeviceASDXXXX.Controls;

using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using uDPI.Common;
using uDPI.Data;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Operations;

using SaveFileDialog = System.Windows.Forms.SaveFileDialog;

namespace DTMASDXXXX.BL
{
    public class SaveImageOperation : OperationBase
    {
        /// <summary>
        /// Read from widgetDefinition.ProfileData right after CSVData has set that property. It
        /// supplies Year, Month, Day, Hour, Minute and Seconds to both the dialog file name and the
        /// PDF timestamp.
        /// </summary>
        private Dictionary<string, double> _testProfileData;
        /// <summary>
        /// This and the next four fields hold two-character strings such as "03" or "12". Execute
        /// fills them before UpdatePDFFileData reads them.
        /// </summary>
        private string _month;
        private string _day;
        private string _hour;
        private string _minute;
        private string _seconds;
        /// <summary>
        /// Replaced by a new dictionary on each Execute run, because CSVData uses Add, which throws
        /// on a key that is already present.
        /// </summary>
        private Dictionary<string, double> _valveSignatureProfileData;

        public SaveImageOperation(SaveImageOperationDefinition definition, IWidgetController widgetController, ILogger logger)
            : base(definition, widgetController, logger)
        {
        }

        public override bool Execute()
        {
            // Without a controller the method logs, returns true and does nothing else, so no
            // dialog and no files are produced.
            if (_WidgetController == null)
            {
                _Log.Error("SaveImageOperation :: Execute : WidgetController is Null");
                return true;
            }

            // Get widget definition
            WidgetDefinition widgetDefinition = _WidgetController.Widget.Definition as WidgetDefinition;

            _valveSignatureProfileData = new Dictionary<string, double>();

            // Must run before the ProfileData read below. A missing or non-numeric item makes
            // double.Parse throw here, before the try block, so no temp files exist yet when that
            // happens.
            CSVData(widgetDefinition);

            _testProfileData = widgetDefinition.ProfileData;

            // SD Image File path
            string wpfBitmapPath = string.Empty;

            // Image File path
            string winFormBitmapPath = string.Empty;

            // Image File path
            string graphImageFilePath = string.Empty;

            try
            {
                // Get Executing assembly path
                string currentDirectory = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);

                // Jump to desired folder
                string parentDirectory = Directory.GetParent(new Uri(currentDirectory).LocalPath).FullName;

                _Log.Info($"SaveImageOperation :: Execute : VSALogo Path : {parentDirectory}");

                // VSALogo Image File path
                string imageFilePath = Path.Combine(parentDirectory, $@"ASD XXXX Series Smart Valve Positioner{Path.DirectorySeparatorChar}AppData{Path.DirectorySeparatorChar}Resources{Path.DirectorySeparatorChar}EvlaVik80.png");

                // DTMLogo Image File path
                string dtmLogoFilePath = Path.Combine(parentDirectory, $@"ASD XXXX Series Smart Valve Positioner{Path.DirectorySeparatorChar}AppData{Path.DirectorySeparatorChar}Resources{Path.DirectorySeparatorChar}E2A10102.ico");

                _Log.Info($"SaveImageOperation :: Execute : VSALogo Path : {imageFilePath}");
                _Log.Info($"SaveImageOperation :: Execute : DTMLogo Path : {dtmLogoFilePath}");
                _Log.Info($"SaveImageOperation :: Execute : GraphImage Path : {graphImageFilePath}");

                // The cast throws InvalidCastException if "ParentLayout" is not a StackLayout. The
                // finally block still runs.
                StackLayout controlBeingSaved = (StackLayout)_WidgetController.GetControl("ParentLayout");

                // Measure and Arrange at a fixed 780 by 800 lay the control out independently of
                // its on-screen size. At 96 DPI one device-independent unit equals one pixel, so
                // the bitmap is exactly 780 by 800 pixels.
                var desiredSize = new System.Windows.Size(780, 800);
                controlBeingSaved.Measure(desiredSize);
                controlBeingSaved.Arrange(new Rect(desiredSize));

                RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap((int)desiredSize.Width, (int)desiredSize.Height, 96d, 96d, PixelFormats.Pbgra32);
                renderTargetBitmap.Render(controlBeingSaved);

                // The three file names in the temp folder are fixed, so two runs at the same time
                // would overwrite each other's images.
                wpfBitmapPath = Path.Combine(Path.GetTempPath(), "WPFTemp.png");
                winFormBitmapPath = Path.Combine(Path.GetTempPath(), "WinTemp.png");
                graphImageFilePath = Path.Combine(Path.GetTempPath(), "GraphImage.png");

                _Log.Info($"SaveImageOperation :: Execute : WPF Path = {wpfBitmapPath}");
                _Log.Info($"SaveImageOperation :: Execute : WinForm Path = {winFormBitmapPath}");

                // Save SD Chart as an image
                MultiLineGraphControl pressureDataGraphControl = (MultiLineGraphControl)_WidgetController.GetControl("PressureDataValue");
                ChartControlDefinition pressureDataGraphControlDefinition = pressureDataGraphControl.Definition as ChartControlDefinition;

                // The chart library writes its own rendering of the pressure graph to WinTemp.png.
                // That file is the one overlaid on the layout capture below.
                pressureDataGraphControlDefinition.WinChartViewer.Chart.makeChart(winFormBitmapPath);

                // If the Tag item or its value is null, deviceTag is null. String concatenation
                // treats null as empty, so the suggested name then starts with "_ValveSignature".
                string deviceTag = _WidgetController.GetItem("Tag")?.Value?.ToString();

                // The stream is closed when this using block ends, so the PNG is fully written
                // before Image.FromFile opens it below.
                using (var fileStream = new FileStream(wpfBitmapPath, FileMode.Create))
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
                    encoder.Save(fileStream);
                }

                // Drawing Final Image
                using (Image wpfBitmapImage = System.Drawing.Image.FromFile(wpfBitmapPath))
                {
                    // If the chart image was not produced, the method skips the overlay, dialog
                    // and PDF and falls through to return true.
                    if (File.Exists(winFormBitmapPath) && File.Exists(wpfBitmapPath))
                    {
                        using (Image winFormbitmapImage = System.Drawing.Image.FromFile(winFormBitmapPath))
                        {
                            using (Graphics gfx = Graphics.FromImage(wpfBitmapImage))
                            {
                                // Draw Grid Image on Main Image
                                gfx.DrawImage(winFormbitmapImage, new System.Drawing.Point(32, 275));

                                // Save Final Image
                                wpfBitmapImage.Save(graphImageFilePath);
                                _Log.Info($"SaveImageOperation :: Execute : Final Image Drawn : {winFormbitmapImage}");

                                // Values below ten gain a leading zero: Month 3 gives "03", while
                                // Month 12 stays "12". Whole-number doubles format without
                                // decimals, so 3 becomes "3" before padding.
                                _month = _testProfileData["Month"] < NumericConstants.ValueTen ? "0" + _testProfileData["Month"].ToString() : _testProfileData["Month"].ToString();
                                _day = _testProfileData["Day"] < NumericConstants.ValueTen ? "0" + _testProfileData["Day"].ToString() : _testProfileData["Day"].ToString();
                                _hour = _testProfileData["Hour"] < NumericConstants.ValueTen ? "0" + _testProfileData["Hour"].ToString() : _testProfileData["Hour"].ToString();
                                _minute = _testProfileData["Minute"] < NumericConstants.ValueTen ? "0" + _testProfileData["Minute"].ToString() : _testProfileData["Minute"].ToString();
                                _seconds = _testProfileData["Seconds"] < NumericConstants.ValueTen ? "0" + _testProfileData["Seconds"].ToString() : _testProfileData["Seconds"].ToString();

                                // The suggested name takes the form
                                // tag_ValveSignatureYYYY-MM-DD_HHh-MMm-SSs. The year is not
                                // padded.
                                SaveFileDialog dialog = new SaveFileDialog
                                {
                                    Title = "Save Valve Signature PDF Document",
                                    DefaultExt = "pdf",
                                    FileName = deviceTag + "_ValveSignature" + _testProfileData["Year"] + "-" + _month + "-" + _day + "_" + _hour + "h-" + _minute + "m-" + _seconds + "s",
                                    Filter = "PDF files(*.pdf) | *.pdf"
                                };

                                using (dialog)
                                {
                                    // The PDF is written only if the user confirms and both logo
                                    // files exist. Otherwise nothing is written and no message is
                                    // shown.
                                    if ((dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) && File.Exists(imageFilePath) && File.Exists(dtmLogoFilePath))
                                    {
                                        UpdatePDFFileData(dialog.FileName, dtmLogoFilePath, imageFilePath, graphImageFilePath);
                                    }

                                    // Returning here disposes the dialog, the Graphics object and
                                    // both images before the finally block runs.
                                    return true;
                                }
                            }
                        }
                    }

                    return true;
                }
            }
            finally
            {
                // The nested try keeps a delete failure from replacing the method's result or
                // exception. If an exception occurred before the paths were assigned, they are
                // still empty and File.Delete throws ArgumentException, which is caught here. If
                // the first delete throws, the second is skipped.
                try
                {
                    File.Delete(wpfBitmapPath);
                    File.Delete(winFormBitmapPath);
                }
                catch (Exception)
                {
                    _Log.Info("SaveImageOperation :: Execute : File Deleted from Temp folder");
                }
            }
        } // Execute

        /// <summary>
        /// dtmLogoPath is drawn at the left of the header band and vsaLogoPath at the right. This
        /// relies on _month, _day, _hour, _minute and _seconds having been set by Execute.
        /// </summary>
        private void UpdatePDFFileData(string filename, string dtmLogoPath, string vsaLogoPath, string graphImage)
        {
            // The page uses PDFsharp points (1/72 inch) with the origin at the top left. The A4
            // page is roughly 595 by 842 points.
            _Log.Info($"SaveImageOperation :: UpdatePDFFileData : File Added");
            // The fonts come from the program's resolver (the core build of PDFsharp has none).
            ReportFontResolver.Install();

            // Create new PDF document
            var document = new PdfDocument();
            // ToSize returns the A4 width and height in points, and these are assigned to the page
            // explicitly below.
            var pageSize = PdfSharp.PageSizeConverter.ToSize(PdfSharp.PageSize.A4);
            string dateTime = string.Empty;

            // When the profile data is null, the timestamp stays empty and the label shows only
            // its prefix.
            if (_testProfileData != null)
            {
                // Produces "YYYY-MM-DD hh:mm:ss" from the padded fields set by Execute.
                dateTime = _testProfileData["Year"].ToString() + "-" + _month + "-" + _day + " " + _hour + ":" + _minute + ":" + _seconds;
            }

            // Add page
            var page = document.AddPage();
            page.Height = pageSize.Height;
            page.Width = pageSize.Width;

            // Get an XGraphics object for drawing
            XGraphics graphics = XGraphics.FromPdfPage(page);

            // Create XStringFormat objects to define text alignment
            XStringFormat format = new XStringFormat
            {
                LineAlignment = XLineAlignment.Near,
                Alignment = XStringAlignment.Near
            };

            XTextFormatter textFormatter = new XTextFormatter(graphics);

            XFont fontNormal = new XFont("Arial", 8, XFontStyleEx.Regular);
            XFont fontBold = new XFont("Arial", 8, XFontStyleEx.Bold);

            // X_Tab_1 is the shared left edge of the grey header band and the report title.
            const int X_Tab_1 = 50;
            const int Y_Column_130 = 130;

            // Draw rectangle.
            graphics.DrawRectangle(XPens.Gainsboro, new XSolidBrush(XColors.Gainsboro), new XRect(X_Tab_1, 35, 500, 75));

            // Draw header image.
            DrawHeaderImage(graphics, dtmLogoPath, 55, 35, 75, 75);

            // The three header text lines sit at x 140, to the right of the 75-point logo drawn
            // from x 55, and are spaced 12 points apart.
            graphics.DrawString($"ASD Positioner DTM", fontNormal, XBrushes.Black, 140, 65);
            graphics.DrawString($"Advanced Diagnostics", fontNormal, XBrushes.Black, 140, 77);
            graphics.DrawString("DTM V1.0.8", fontNormal, XBrushes.Black, 140, 89);

            // Draw PC Tool image.
            HeaderImage(graphics, vsaLogoPath, 460, 30, 85, 85);

            // The title text comes from the device's resource provider rather than a literal, so
            // it follows that provider's strings.
            graphics.DrawString(_Device.ResourceProvider.GetString("ValveSignatureWidget_label"), new XFont("Arial", 14, XFontStyleEx.Bold), XBrushes.Black, X_Tab_1, 122);

            string labelString = $"Date and time of the test: " + dateTime;

            // The timestamp shares the title's baseline at y 122 and starts at x 332 in the right
            // half of the band.
            graphics.DrawString(labelString, new XFont("Arial", 10, XFontStyleEx.Bold), XBrushes.Black, 332, 122);

            // The 780 by 800 pixel composite is drawn scaled into a 510 by 630 point box starting
            // at (28, 130). Its bottom edge is at y 760, inside the A4 height.
            DrawGraphImage(graphics, graphImage, 28, Y_Column_130, 510, 630);

            // Save the document.
            document.Save(filename);
        } // UpdatePDFFileData

        /// <summary>
        /// Loads the image file, draws it stretched to the given box and disposes the XImage when
        /// drawing is done. The two helpers below have the same body.
        /// </summary>
        private void DrawGraphImage(XGraphics graphics, string imagePath, int x, int y, int width, int height)
        {
            using (XImage image = XImage.FromFile(imagePath))
            {
                graphics.DrawImage(image, x, y, width, height);
            }
        } // DrawGraphImage

        private void DrawHeaderImage(XGraphics graphics, string imagePath, int x, int y, int width, int height)
        {
            using (XImage image = XImage.FromFile(imagePath))
            {
                graphics.DrawImage(image, x, y, width, height);
            }
        } // DrawHeaderImage

        private void HeaderImage(XGraphics graphics, string imagePath, int x, int y, int width, int height)
        {
            using (XImage image = XImage.FromFile(imagePath))
            {
                graphics.DrawImage(image, x, y, width, height);
            }
        } // HeaderImage

        /// <summary>
        /// Returns null when the item or its value is missing, instead of throwing.
        /// </summary>
        private string GetDeviceInfoValues(string parameterName)
        {
            return _WidgetController.GetItem(parameterName)?.Value?.ToString();
        }

        /// <summary>
        /// Reads eleven numeric items from the controller and parses each with double.Parse under
        /// the current culture. A missing item passes null to double.Parse, which throws
        /// ArgumentNullException, and a non-numeric value throws FormatException.
        /// </summary>
        private void CSVData(WidgetDefinition widgetDefinition)
        {
            double holdTime = double.Parse(_WidgetController.GetItem("ValveSignature_Hold_Time")?.Value?.ToString());
            double increaseRate = double.Parse(_WidgetController.GetItem("IncreaseRate")?.Value?.ToString());
            double seatingPressure = double.Parse(_WidgetController.GetItem("Seating_Pressure")?.Value?.ToString());
            double sprinkRange = double.Parse(_WidgetController.GetItem("Spring_Range")?.Value?.ToString());
            double rangeToValue = double.Parse(_WidgetController.GetItem("Range_To_Value")?.Value?.ToString());
            double average = double.Parse(_WidgetController.GetItem("Average")?.Value?.ToString());
            double max = double.Parse(_WidgetController.GetItem("Max")?.Value?.ToString());
            double min = double.Parse(_WidgetController.GetItem("Min")?.Value?.ToString());
            double twentyFivePercent = double.Parse(_WidgetController.GetItem("TwentyFivePercent")?.Value?.ToString());
            double fiftyPercent = double.Parse(_WidgetController.GetItem("FiftyPercent")?.Value?.ToString());
            double seventyFivePercent = double.Parse(_WidgetController.GetItem("SeventyFivePercent")?.Value?.ToString());

            // Keys for the measured values are the same strings as the controller item names. The
            // insertion order differs from the read order, which does not matter for lookups.
            _valveSignatureProfileData.Add("ValveSignature_Hold_Time", holdTime);
            _valveSignatureProfileData.Add("IncreaseRate", increaseRate);
            _valveSignatureProfileData.Add("Seating_Pressure", seatingPressure);
            _valveSignatureProfileData.Add("Spring_Range", sprinkRange);
            _valveSignatureProfileData.Add("Range_To_Value", rangeToValue);
            _valveSignatureProfileData.Add("TwentyFivePercent", twentyFivePercent);
            _valveSignatureProfileData.Add("FiftyPercent", fiftyPercent);
            _valveSignatureProfileData.Add("SeventyFivePercent", seventyFivePercent);
            _valveSignatureProfileData.Add("Average", average);
            _valveSignatureProfileData.Add("Max", max);
            _valveSignatureProfileData.Add("Min", min);

            // Uses local time, so the report timestamp and file name reflect the PC's time zone.
            DateTime date = DateTime.Now;

            _valveSignatureProfileData.Add("Year", date.Year);
            _valveSignatureProfileData.Add("Month", date.Month);
            _valveSignatureProfileData.Add("Day", date.Day);
            // The "HH" format gives the 24-hour hour, 0 to 23, which parses back to the same
            // number as date.Hour.
            _valveSignatureProfileData.Add("Hour", double.Parse($"{date:HH}"));
            _valveSignatureProfileData.Add("Minute", date.Minute);
            _valveSignatureProfileData.Add("Seconds", date.Second);

            // Replaces the definition's ProfileData with this dictionary. Execute then reads the
            // time fields back from that property.
            widgetDefinition.ProfileData = _valveSignatureProfileData;
        }
    }
}
