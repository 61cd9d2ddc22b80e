/*
 * Collects fixed strings for the valve diagnostics screens: resource keys, relative image paths,
 * PDF save-dialog text, device description text and label names.
 */
namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// String constants
    /// </summary>
    public struct StringConstants
    {
        public const string PSTGraph = "PST_Graph";
        /// <summary>
        /// The doubled backslashes in this literal become single Windows path separators, and the
        /// path is relative.
        /// </summary>
        public const string PGLogoPath = "ASD XXXX Series Smart Valve Positioner\\AppData\\Resources\\EvlaVik80.png";
        public const string DTMImagePath = "ASD XXXX Series Smart Valve Positioner\\AppData\\Resources\\E2A10102.ico";
        public const string PressureDataValue = "PressureDataValue";
        public const string Tag = "Tag";
        public const string SavePDF = "Save Valve Signature PDF Document";
        /// <summary>
        /// Uses the Windows file dialog filter form of a description, a pipe and then a pattern,
        /// and the spaces around the pipe belong to both parts.
        /// </summary>
        public const string PDFFormat = "PDF files(*.pdf) | *.pdf";
        public const string DeviceName = "ASD Positioner DTM";
        public const string DeviceType = "Advanced Diagnostics";
        public const string DTMVersion = "DTM V1.0.8";
        public const string DateTime = "Date and time of the test: ";
        public const string ValveSignatureLabel = "ValveSignatureWidget_label";
        public const string TraceTestLabel = "TraceTestMethod_label";
        public const string PartialStrokeLabel = "PSTWidget_label";
    }
}
