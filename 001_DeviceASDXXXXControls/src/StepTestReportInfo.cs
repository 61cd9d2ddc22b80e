namespace DeviceASDXXXX.Controls
{
    // The footer information of the test report
    public class StepTestReportInfo
    {
        // The test name, e.g. "Signature 1"
        public string TestName { get; set; }

        // FF device "Device Tag"
        public string Tag { get; set; }

        // FF 32 character "Device Long Tag"
        public string LongTag { get; set; }

        // FF device description
        public string Descriptor { get; set; }

        // FF device ID (serial number)
        public string DeviceId { get; set; }

        // Device name
        public string Device { get; set; }

        // FF revisions (hardware / software / device), maker ID
        public string Revisions { get; set; }

        // The DTM version
        public string DtmVersion { get; set; }

        // The actuator geometry (spring range, effective area) for the friction / stick-slip diagnosis
        public ValveInformation Valve { get; set; }

        // The custom remark (optional)
        public string Notes { get; set; }
    }
}
