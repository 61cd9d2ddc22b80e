/*
 * Builds a one-page A4 PDF report of a trace test. Execute first records the test parameters and a
 * timestamp in the widget definition's profile data. It then renders the on-screen layout and the
 * chart to temporary PNG files, composites the chart onto the layout image and asks the user where
 * to save. UpdatePDFFileData draws a grey logo header, the title, the test time and the composite
 * image onto the page. It reuses the zero-padded date and time fields that Execute sets, so it
 * must run after them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Windows.Forms;
using DeviceASDXXXX.Controls;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using uDPI;
using uDPI.Common;
using uDPI.DataTypes;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Operations;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.IO;

namespace DTMASDXXXX.BL
{
    public class SaveTraceTestImageOperation : OperationBase
    {
        /// <summary>
        /// Read back from the widget definition after CSVData stores its dictionary there. It is
        /// indexed by the Year to Seconds keys to build the file name and the PDF date line.
        /// </summary>
        Dictionary<string, double> _testProfileData = null;
        string _month, _day, _hour, _minute, _seconds;
        /// <summary>
        /// Recreated on every Execute before CSVData fills it, because Dictionary.Add throws on a
        /// key that already exists.
        /// </summary>
        private Dictionary<string, double> _fullStrokeProfileData;
        public SaveTraceTestImageOperation(SaveTTImageOperationDefinition definition,
                                         IWidgetController widgetController,
                                         ILogger logger)
                                         : base(definition, widgetController, logger)
        {
        }
        public override bool Execute()
        {
            if (_WidgetController == null)
            {
                _Log.Error("SaveTraceTestImageOperation :: Execute : WidgetController is Null");

                // The operation reports true on this early exit, just as it does on the normal
                // path.
                return true;
            }
            WidgetDefinition widgetDefinition = _WidgetController.Widget.Definition as WidgetDefinition;
            _fullStrokeProfileData = new Dictionary<string, double>();

            // Must run before the next line, because CSVData writes ProfileData, which is then
            // read back. Any of its four double.Parse calls throws if an item is missing or not
            // numeric, and nothing here catches that.
            CSVData(widgetDefinition);
            _testProfileData = widgetDefinition.ProfileData;

            string filepath = string.Empty, wpfPath = string.Empty, winPath = string.Empty;
            try
            {
                string exePath = System.IO.Path.GetDirectoryName(
                                 Assembly.GetExecutingAssembly().CodeBase);
                // CodeBase is a file URI, so Uri.LocalPath converts it to a local path. The parent
                // of the assembly folder is the root that the resource paths are built from.
                string rootPath = System.IO.Directory.GetParent(new Uri(exePath).LocalPath).FullName;

                string VSALogo_Path = System.IO.Path.Combine(rootPath, "ASD XXXX Series Smart Valve Positioner\\AppData\\Resources\\EvlaVik80.png");
                string DTMLogo_Path = System.IO.Path.Combine(rootPath, "ASD XXXX Series Smart Valve Positioner\\AppData\\Resources\\E2A10102.ico");
                _Log.Info("SaveTraceTestImageOperation :: Execute : VSALogo Path : " + VSALogo_Path);
                _Log.Info("SaveTraceTestImageOperation :: Execute : DTMLogo Path : " + DTMLogo_Path);
                _Log.Info("SaveTraceTestImageOperation :: Execute : GraphImage Path : " + filepath);

                StackLayout myLayout = (StackLayout)_WidgetController.GetControl("Layout1");
                // The layout is measured and arranged at a fixed 780 by 800 size before rendering,
                // so the bitmap always has that pixel size at 96 DPI.
                System.Windows.Size size = new System.Windows.Size(780, 800);
                myLayout.Measure(size);
                myLayout.Arrange(new Rect(size));
                RenderTargetBitmap bmp = new RenderTargetBitmap((int)size.Width, (int)size.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bmp.Render(myLayout);

                wpfPath = Path.Combine(Path.GetTempPath(), "WPFTemp.png");
                winPath = Path.Combine(Path.GetTempPath(), "WinTemp.png");
                filepath = Path.Combine(Path.GetTempPath(), "GraphImage.png");

                _Log.Info("SaveTraceTestImageOperation :: Execute : WPF Path = " + wpfPath);
                _Log.Info("SaveTraceTestImageOperation :: Execute : WinForm Path = " + winPath);

                MultipleChartControl control = (MultipleChartControl)_WidgetController.GetControl("SVvalveSValue");
                ChartControlDefinition controldef = control.Definition as ChartControlDefinition;
                // The chart control writes its own image straight to winPath. The existence check
                // below guards against it not producing a file.
                controldef.WinChartViewer.Chart.makeChart(winPath);

                // Null when the Tag item or its value is missing. String concatenation then treats
                // it as empty, so the suggested file name starts with "_TraceTest".
                var valveTag = _WidgetController.GetItem("Tag")?.Value?.ToString();

                using (var fileStream = new System.IO.FileStream(wpfPath, System.IO.FileMode.Create))
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bmp));
                    encoder.Save(fileStream);
                }

                // Image.FromFile keeps the file locked until the image is disposed, so these using
                // blocks must close before the finally block deletes the temporary files.
                using (var testImage = System.Drawing.Image.FromFile(wpfPath))
                {
                    if (System.IO.File.Exists(winPath) && System.IO.File.Exists(wpfPath))
                    {
                        using (var newImage = System.Drawing.Image.FromFile(winPath))
                        using (var graphics = Graphics.FromImage(testImage))
                        {
                            // Paints the chart image onto the rendered layout with its top-left
                            // corner at pixel (44, 165), covering that part of the layout.
                            graphics.DrawImage(newImage, 44,165);
                            testImage.Save(filepath);  //through pdf file this saved image is extracted to give to user
                            _Log.Info("SaveTraceTestImageOperation :: Execute : Final Image Drawn : " + newImage?.ToString());

                            // Values below 10 get a leading zero, e.g. Month 3 becomes "03" while
                            // 12 stays "12". The results form the suggested file name
                            // Tag_TraceTest_Year-MM-DD_HHh-MMm-SSs and the PDF date line.
                            _month = _testProfileData["Month"] < 10 ? "0" + _testProfileData["Month"].ToString() : _testProfileData["Month"].ToString();
                            _day = _testProfileData["Day"] < 10 ? "0" + _testProfileData["Day"].ToString() : _testProfileData["Day"].ToString();
                            _hour = _testProfileData["Hour"] < 10 ? "0" + _testProfileData["Hour"].ToString() : _testProfileData["Hour"].ToString();
                            _minute = _testProfileData["Minute"] < 10 ? "0" + _testProfileData["Minute"].ToString() : _testProfileData["Minute"].ToString();
                            _seconds = _testProfileData["Seconds"] < 10 ? "0" + _testProfileData["Seconds"].ToString() : _testProfileData["Seconds"].ToString();

                            using (var saveDialog = new SaveFileDialog
                            {
                                Title = "Save Valve Signature PDF Document",
                                DefaultExt = "pdf",
                                FileName = valveTag + "_TraceTest" + "_" + _testProfileData["Year"].ToString() + "-" + _month + "-" + _day + "_" + _hour + "h-" + _minute + "m-" + _seconds + "s",
                                Filter = "PDF files(*.pdf) | *.pdf"
                            })
                            {

                                // The PDF is written only if the user confirms and both logo files
                                // exist; otherwise nothing is saved and no message is shown.
                                if (saveDialog.ShowDialog() == DialogResult.OK && System.IO.File.Exists(VSALogo_Path) && System.IO.File.Exists(DTMLogo_Path))
                                {
                                    UpdatePDFFileData(saveDialog.FileName, DTMLogo_Path, VSALogo_Path, filepath);
                                }
                            }
                        }

                    }
                }
            }
            finally
            {
                // Deletion errors are swallowed so that cleanup cannot replace an exception thrown
                // in the try block. GraphImage.png is not deleted here.
                try
                {
                    System.IO.File.Delete(wpfPath);
                    System.IO.File.Delete(winPath);
                }
                catch (Exception ex)
                {
                    _Log.Info("SaveTraceTestImageOperation :: Execute : File Deleted from Temp folder");
                }
            }
            return true;
        }

        /// <summary>
        /// Page coordinates are PDF points on an A4 page, with the origin at the top left.
        /// dtmLogoPath is drawn at the left of the grey header band and vsaLogoPath at its right.
        /// </summary>
        private void UpdatePDFFileData(string filename, string dtmLogoPath, string vsaLogoPath, string graphImage)
        {
            _Log.Info("SaveTraceTestImageOperation :: UpdatePDFFileData : File Added");
            // The fonts come from the program's resolver (the core build of PDFsharp has none).
            ReportFontResolver.Install();

            // The page size is set explicitly from A4 in points, so all the fixed coordinates
            // below assume a page of about 595 by 842 points.
            PdfDocument document = new PdfDocument();
            var size = PdfSharp.PageSizeConverter.ToSize(PdfSharp.PageSize.A4);
            string date_time = string.Empty;

            // Without profile data, the date line shows the label with nothing after it.
            if (_testProfileData != null)
                date_time = _testProfileData["Year"].ToString() + "-" + _month + "-" + _day + " " + _hour + ":" + _minute + ":" + _seconds;

            PdfPage page = document.AddPage();
            page.Height = size.Height;
            page.Width = size.Width;
            XGraphics graphics = XGraphics.FromPdfPage(page);

            XStringFormat headerFormat = new XStringFormat();
            headerFormat.LineAlignment = XLineAlignment.Near;
            headerFormat.Alignment = XStringAlignment.Near;
            XTextFormatter tf = new XTextFormatter(graphics);
            XFont headerFont = new XFont("Arial", 8, XFontStyleEx.Regular);
            XFont boldFont = new XFont("Arial", 8, XFontStyleEx.Bold);

            // These are the base coordinates. With locationRectY at 70, the grey band spans y 35
            // to 110 and x 50 to 550, the header text sits at x 140 and the title row is at y 122.
            int locationHeader = 350;
            int locationImage = 50;
            int locationRectY = 70;

            int locationLinesY = locationRectY + 57;

            graphics.DrawRectangle(XPens.Gainsboro, new XSolidBrush(XColors.Gainsboro), new XRect(locationImage, locationRectY - 35, 500, 75));

            DrawHeaderImage(graphics, dtmLogoPath, 55, locationRectY - 35, 75, 75);

            graphics.DrawString("ASD Positioner DTM", headerFont, XBrushes.Black, locationImage + 90, locationRectY - 5);
            graphics.DrawString("Advanced Diagnostics", headerFont, XBrushes.Black, locationImage + 90, locationRectY + 7);
            graphics.DrawString("DTM V1.0.8", headerFont, XBrushes.Black, locationImage + 90, locationRectY + 19);

            // The right logo starts at y 30 and is 85 by 85, so it reaches 5 points beyond the
            // band at both the top and the bottom.
            HeaderImage(graphics, vsaLogoPath, 460, locationRectY - 40, 85, 85);

            graphics.DrawString(_Device.ResourceProvider.GetString("TraceTestMethod_label"), new XFont("Arial", 14, XFontStyleEx.Bold),
               XBrushes.Black, locationImage, locationRectY + 52);

            string text = $"Date and time of the test: {date_time}";
            // locationHeader - 18 places the date text at x 332, on the same row as the title.
            graphics.DrawString(text, new XFont("Arial", 10, XFontStyleEx.Bold),
               XBrushes.Black, locationHeader - 18, locationRectY + 52);

            // The composite image is scaled into a 510 by 600 point box starting at (21, 130),
            // just below the title row.
            DrawGraphImage(graphics, graphImage, 21, locationRectY + 60, 510, 600);

            document.Save(filename);

        }

        /// <summary>
        /// DrawGraphImage, DrawHeaderImage and HeaderImage share one body: each loads the file as
        /// an XImage, draws it scaled to the given box and disposes it.
        /// </summary>
        private void DrawGraphImage(XGraphics graphics, string imagePath, int x, int y, int width, int height)
        {
            using (var image = XImage.FromFile(imagePath))
                graphics.DrawImage(image, x, y, width, height);
        }

        private void DrawHeaderImage(XGraphics graphics, string imagePath, int x, int y, int width, int height)
        {
            using (var image = XImage.FromFile(imagePath))
                graphics.DrawImage(image, x, y, width, height);
        }

        private void HeaderImage(XGraphics graphics, string imagePath, int x, int y, int width, int height)
        {
            using (var image = XImage.FromFile(imagePath))
                graphics.DrawImage(image, x, y, width, height);
        }

        private string GetDeviceInfoValues(string parameterName)
        {
            object att = _WidgetController.GetItem(parameterName)?.Value?.ToString();
            return att?.ToString();
        }

        /// <summary>
        /// Hour comes from the 24-hour "HH" format, which yields 0 to 23 like now.Hour. The four
        /// test parameters and the six time fields go into one dictionary, which becomes the
        /// widget's ProfileData.
        /// </summary>
        private void CSVData(WidgetDefinition widgetDefinition)
        {
            double holdtimeparam = double.Parse(_WidgetController.GetItem("Trace_Hold_Time")?.Value?.ToString());
            double startposparam = double.Parse(_WidgetController.GetItem("Start_Position")?.Value?.ToString());
            double rateparam = double.Parse(_WidgetController.GetItem("Ramp_Rate")?.Value?.ToString());
            double endposparam = double.Parse(_WidgetController.GetItem("End_Position")?.Value?.ToString());

            DateTime now = DateTime.Now;

            _fullStrokeProfileData.Add("Trace_Hold_Time", holdtimeparam);
            _fullStrokeProfileData.Add("Start_Position", startposparam);
            _fullStrokeProfileData.Add("Ramp_Rate", rateparam);
            _fullStrokeProfileData.Add("End_Position", endposparam);

            _fullStrokeProfileData.Add("Year", now.Year);
            _fullStrokeProfileData.Add("Month", now.Month);
            _fullStrokeProfileData.Add("Day", now.Day);
            _fullStrokeProfileData.Add("Hour", double.Parse(now.ToString("HH")));
            _fullStrokeProfileData.Add("Minute", now.Minute);
            _fullStrokeProfileData.Add("Seconds", now.Second);

            widgetDefinition.ProfileData = _fullStrokeProfileData;
        }
    }
}
