/*
 * Drives the DTM through FrameHost's Frame, which takes request words, runs each job against a
 * simulated HART device, and writes a result line per job plus indented detail lines to a
 * StringWriter. Run clears that buffer, runs the words and splits the output into lines. The Frame
 * keeps its state between calls, so a test can go online in one Run and print or write in the
 * next. The assertions tell the offline dataset (Tag TAG, Linear characteristic, dead zone 50)
 * apart from the device's own values (FV-101, pgain 2.50, dead zone 80).
 */
using System.IO;
using System.Linq;
using FrameHost;
using Xunit;

namespace DTMASDXXXX.Tests.BusinessObject
{
    /// <summary>Each business-object job, run as FrameHost runs it: the frame's request to the DTM, HART bytes to the positioner.</summary>
    public class FrameJobsTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with a new Frame and a
        /// new simulated device.
        /// </summary>
        private readonly StringWriter _Output = new StringWriter();
        private readonly Frame _Frame;

        public FrameJobsTests()
        {
            _Frame = new Frame(_Output);
            // The jobs send many commands: the link runs at a hundred times a HART link's pace.
            _Frame.Device.TimeScale = 100;
        }

        private string[] Run(params string[] requests)
        {
            // Only the text from this call is kept, so assertions never see lines from an earlier
            // Run.
            _Output.GetStringBuilder().Clear();
            _Frame.Run(requests);
            // Trimming the carriage return lets lines that ended in CR LF compare equal to plain
            // strings.
            return _Output.ToString().Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        }

        [Fact]
        public void InitialisesGoesOnlineValidatesAndGoesOffline()
        {
            Assert.Equal(new[] { "init: True", "online: True", "validate: True", "offline: True" }, Run("init", "online", "validate", "offline").Take(4));
            // Going online and validating must have exchanged real HART transactions with the
            // simulated device.
            Assert.True(_Frame.Device.TransactionCount > 0);
        }

        [Fact]
        public void ValidationFailsWithoutDevice()
        {
            // Without going online the device type cannot be read, so validation fails with that
            // message.
            string[] lines = Run("init", "validate");
            Assert.Contains("validate: False", lines);
            Assert.Contains(lines, l => l.Contains("Failed to read the device type"));
        }

        [Fact]
        public void GetParametersGivesEveryExportItemFromTheOfflineDataset()
        {
            string[] lines = Run("init", "get-parameters");
            // The job lists 81 export items with values from the offline dataset; privitec_equal
            // shows its enumeration label beside the number.
            Assert.Contains("get-parameters: 81 variables", lines);
            Assert.Contains("  Tag = TAG", lines);
            Assert.Contains("  privitec_equal = 0 (Linear)", lines);
        }

        [Fact]
        public void SetParametersWritesTheOfflineDatasetOnly()
        {
            string[] lines = Run("init", "set-parameters", "Tag=NEWTAG", "privitec_equal=2", "get-parameters");
            Assert.Contains("set-parameters: True", lines);
            Assert.Contains("  Tag = NEWTAG", lines);
            Assert.Contains("  privitec_equal = 2 (UserSet)", lines);
            // set-parameters changes the offline dataset only, so the device's Tag stays FV-101.
            Assert.Equal("FV-101", _Frame.Device.Values["Tag"]);
        }

        [Fact]
        public void SetParametersRefusesTheWholeSetWhenAnItemIsUnknown()
        {
            // A single unknown name makes the job refuse every change, so Tag keeps its old value
            // even though the new one was valid.
            string[] lines = Run("init", "set-parameters", "Tag=NEWTAG", "Bogus=1", "get-parameters");
            Assert.Contains("set-parameters: False", lines);
            Assert.Contains("  error: Unknown Parameters are Changed", lines);
            Assert.Contains("  Tag = TAG", lines);
        }

        [Fact]
        public void SetParametersFailsWhenAValueIsOutsideItsLimits()
        {
            // 2000 is outside the dead zone's limits, so the item keeps the offline value 50.
            string[] lines = Run("init", "set-parameters", "privitec_deadzone=2000", "get-parameters");
            Assert.Contains("set-parameters: False", lines);
            Assert.Contains("  privitec_deadzone = 50", lines);
        }

        [Fact]
        public void CompareListsDifferencesUntilUploadTakesTheDeviceValues()
        {
            // compare lists each differing item with both values. Once upload has copied the
            // device values into the dataset, compare reports Equal and the dataset shows FV-101.
            string[] lines = Run("init", "online", "compare", "upload", "compare", "get-parameters");
            Assert.Contains("compare: NotEqual", lines);
            Assert.Contains("  Tag: Dtm value = TAG, Device value = FV-101", lines);
            Assert.Contains("  privitec_pgain: Dtm value = 1.00, Device value = 2.50", lines);
            Assert.Contains("upload: True", lines);
            Assert.Contains("compare: Equal", lines);
            Assert.Contains("  Tag = FV-101", lines);
        }

        [Fact]
        public void CompareOfflineIsACommunicationError()
        {
            // compare needs the device, so offline it ends in a communication error instead of a
            // result.
            Assert.Contains("compare: communication error: Failed to read device instance data set.", Run("init", "compare"));
        }

        [Fact]
        public void DownloadWritesTheOfflineDatasetToTheDevice()
        {
            // download writes the whole dataset, including items not changed here, so the device's
            // pgain of 2.50 becomes the dataset's 1.
            string[] lines = Run("init", "online", "set-parameters", "Tag=NEWTAG", "privitec_deadzone=150", "download", "compare");
            Assert.Contains("download: True", lines);
            Assert.Equal("NEWTAG", _Frame.Device.Values["Tag"]);
            Assert.Equal(150L, _Frame.Device.Values["privitec_deadzone"]);
            Assert.Equal(1f, _Frame.Device.Values["privitec_pgain"]);
        }

        [Fact]
        public void PrintShowsValuesWithUnitsAndOnlyTheGroupsWhoseFeatureIsOn()
        {
            // Page 102 rendered offline shows the dataset's dead zone of 50 and leaves out the
            // partial stroke test group.
            string[] offline = Run("init", "print", "102");
            Assert.Contains("print: Device Settings", offline);
            Assert.Contains("  Dead zone (0.01 %) = 50", offline);
            Assert.DoesNotContain("  [Partial stroke test]", offline);

            // After going online, the same page shows the device's dead zone of 80 and its
            // characteristic, and the partial stroke test group appears; an unknown page number
            // gives no result.
            string[] online = Run("online", "print", "102");
            Assert.Contains("  Dead zone (0.01 %) = 80", online);
            Assert.Contains("  Characteristic = Equal percentage", online);
            Assert.Contains("  [Partial stroke test]", online);
            Assert.Contains("print: no result", Run("print", "999"));
        }

        [Fact]
        public void StatusIsReadFromTheDevice()
        {
            // Offline the status is a communication error, while online the device reports none.
            Assert.Contains("status: Error BadCommunication", Run("init", "status"));
            Assert.Contains("status: None", Run("online", "status"));
        }

        [Fact]
        public void ItemListReadAndWriteGoThroughTheExportIds()
        {
            // items lists each export item as id, name, label and FDT type. read takes names and
            // reports values under their ids, but an unknown name is reported by name, with an
            // empty value and Bad status.
            string[] lines = Run("init", "online", "items", "read", "Tag", "privitec_equal", "DeviceState", "Nope");
            Assert.Contains("  9 Tag (Tag) PACKED", lines);
            Assert.Contains("read: 4 items", lines);
            Assert.Contains("  9 = FV-101 Good", lines);
            Assert.Contains("  42 = 1 (Shape) Good", lines);
            Assert.Contains("  0 = 0 Good", lines);
            Assert.Contains("  Nope =  Bad Item not found", lines);
        }

        [Fact]
        public void WriteTakesValuesWithinLimitsOnly()
        {
            // Each value is checked before it reaches the device: 105 lies within -10..110 and is
            // written, 7 is not one of the characteristic's values, and Nope is unknown.
            string[] lines = Run("init", "online", "write", "PVURV=105", "privitec_equal=7", "Nope=1");
            Assert.Contains("  7 = 105 Good", lines);
            Assert.Contains("  42 =  NonSpecific 7 is not a value of Characteristic", lines);
            Assert.Contains("  Nope =  Bad Item not found", lines);
            Assert.Equal(105f, _Frame.Device.Values["PVURV"]);
            // 500 is refused in a later Run, and the device keeps 105.
            Assert.Contains("  7 =  NonSpecific 500 is outside -10..110", Run("write", "PVURV=500"));
            Assert.Equal(105f, _Frame.Device.Values["PVURV"]);
        }

        [Fact]
        public void ReleaseGoesOfflineAndReleasesTheDeviceModel()
        {
            // release reports both ending communication and its own result, and leaves the DTM
            // offline.
            string[] lines = Run("init", "online", "release");
            Assert.Contains("release communication: True", lines);
            Assert.Contains("release: True", lines);
            Assert.False(_Frame.Dtm.IsOnline);
        }
    }
}
