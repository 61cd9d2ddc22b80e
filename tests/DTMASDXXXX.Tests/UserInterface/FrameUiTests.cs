/*
 * These tests build the whole stack a user interface runs on. A Frame is given "init" and wraps
 * the DTM, DTMASDXXXXFrameUi sits over that DTM, and DeviceFactory loads a client device over the
 * frame UI from the DTM's DtmInfo. Reads, writes, widgets, dialogs, language changes and release
 * are driven through that stack. Results are checked in two places: the frame's device values
 * (_Frame.Device.Values) and the lines the frame writes to its StringWriter. xUnit builds a fresh
 * instance per test, so each FrameUiTests test gets its own frame, frame UI and device, and the
 * "online" command is run only by tests that need device traffic.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using DeviceASDXXXX.Controls;
using DTMASDXXXX.UI;
using FrameHost;
using uDPI.Common;
using uDPI.Core;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.Device;
using uDPI.Log;
using uDPI.UI;
using uDTM.Core;
using uDTMBase.Common;
using Xunit;

namespace DTMASDXXXX.Tests.UserInterface
{
    /// <summary>The UI's frame services as UIDeviceModel joins them: the client device over DTMASDXXXXFrameUi over the DTM.</summary>
    public class FrameUiTests
    {
        /// <summary>
        /// The frame writes its "frame: ..." lines here, and the dialog and progress test searches
        /// this text.
        /// </summary>
        private readonly StringWriter _Output = new StringWriter();
        private readonly Frame _Frame;
        private readonly DTMASDXXXXFrameUi _FrameUi;
        private readonly IClientDevice _Device;

        /// <summary>
        /// The order matters: the frame runs "init" before its DTM information is read and before
        /// the frame UI wraps the DTM, and the device is only usable once Initialize returns true.
        /// </summary>
        public FrameUiTests()
        {
            _Frame = new Frame(_Output);
            // The widgets' reads and writes wait for no valve: the link runs at a hundred times a HART link's pace.
            _Frame.Device.TimeScale = 100;
            _Frame.Run(new[] { "init" });
            _FrameUi = new DTMASDXXXXFrameUi(_Frame.Dtm, new uDPI.Log.Logger("test", Path.GetTempPath()));
            // The DTM hands over its information as an XML string, and its language ID, name and
            // path choose the device package the factory loads.
            DtmInfo dtmInfo = Serializer<DtmInfo>.Deserialize(_Frame.Dtm.GetDtmInfo());
            _Device = DeviceFactory.CreateDevice(dtmInfo.LanguageID, dtmInfo.Name, new AssemblyPackageInformation("DeviceASDXXXX.Package", "1.0.8.0", "ecc332b3add3459c", dtmInfo.Path), _FrameUi);
            Assert.True(_Device.Initialize());
        }

        /// <summary>
        /// Each name becomes one ReadSpecifier, and the callback stores the result list. The wait
        /// has no timeout, so a callback that never comes stops the test here. A name the device
        /// lacks comes back as a result with bad status, not as an exception.
        /// </summary>
        private DpiList<ReadResult> Read(OperationMode mode, params string[] names)
        {
            DpiList<ReadResult> results = null;
            _Device.Read(new OperationContext { OperationMode = mode }, new DpiList<ReadSpecifier>(System.Array.ConvertAll(names, n => new ReadSpecifier(n))), r => results = r, null, null).AsyncWaitHandle.WaitOne();
            return results;
        }

        /// <summary>
        /// The value is always sent as a String data value, so converting and range-checking happen
        /// further down, and text that is no number comes back as a bad status. If the callback
        /// does not arrive within 10 s, null is returned and indexing the result throws.
        /// </summary>
        private DpiList<WriteResult> Write(OperationMode mode, string name, object value)
        {
            DpiList<WriteResult> results = null;
            _Device.Write(new OperationContext { OperationMode = mode }, new DpiList<WriteSpecifier>(new WriteSpecifier(name, new DataValue(DataType.String, value))), r => results = r, null, null).AsyncWaitHandle.WaitOne(10000);
            return results;
        }

        /// <summary>
        /// An online write reaches the frame's device value. An offline write and read touch only
        /// the DTM's own data set, so Tag reads "OFFLINE" offline while the device still holds
        /// "XYZ". Both the out-of-range deadzone and the "-" for dgain are refused.
        /// </summary>
        [Fact]
        public void ReadsAndWritesTravelAsXmlToTheBusinessObjectJobsAndBack()
        {
            _Frame.Run(new[] { "online" });
            DpiList<ReadResult> read = Read(OperationMode.Online, "Tag", "privitec_pgain", "Nope");
            Assert.Equal("FV-101", read.Find(r => r.Name == "Tag").GetValue());
            Assert.Equal(2.5f, read.Find(r => r.Name == "privitec_pgain").GetValue());
            Assert.True(read.Find(r => r.Name == "Nope").IsStatusBad());

            Assert.False(Write(OperationMode.Online, "Tag", "XYZ")[0].IsStatusBad());
            Assert.Equal("XYZ", _Frame.Device.Values["Tag"]);
            Assert.True(Write(OperationMode.Online, "privitec_deadzone", "1500")[0].IsStatusBad());
            Assert.True(Write(OperationMode.Online, "privitec_dgain", "-")[0].IsStatusBad());

            Assert.False(Write(OperationMode.Offline, "Tag", "OFFLINE")[0].IsStatusBad());
            Assert.Equal("OFFLINE", Read(OperationMode.Offline, "Tag")[0].GetValue());
            Assert.Equal("XYZ", _Frame.Device.Values["Tag"]);
        }

        /// <summary>
        /// Each round types a number for pgain, non-numeric text for dgain and "." for pst_cmd.
        /// Only pgain may be written; the other two must report the type error and stay hot. The
        /// second round ("4.5", "1a") retypes items left hot by the first, and dgain on the device
        /// keeps its starting value throughout.
        /// </summary>
        [Fact]
        public void AnApplyWritesTheNumbersAndReportsTheTextThatIsNoNumberAsRefusedAndStillHot()
        {
            _Frame.Run(new[] { "online" });
            float dgain = System.Convert.ToSingle(_Frame.Device.Values["privitec_dgain"]);
            WidgetController controller = new WidgetController(_Device, _Device.Logger) { Definition = _Device.UIConfiguration.GetWidgetDefinition("ParameterList") };
            controller.Initialize();
            foreach ((string pgain, string wrong) in new[] { ("3.5", "-"), ("4.5", "1a") })
            {
                string[] names = { "privitec_pgain", "privitec_dgain", "privitec_pst_cmd" };
                string[] typed = { pgain, wrong, "." };
                for (int i = 0; i < names.Length; i++) ((uDPI.Data.DataItem)controller.GetOrCreateBindableDataItem(names[i])).SetUserChangedValue(typed[i]);
                DpiList<WriteResult> results = null;
                using (System.Threading.ManualResetEvent done = new System.Threading.ManualResetEvent(false))
                {
                    // The callback fires once with every hot item's result and sets the event; 10
                    // s bounds the wait.
                    controller.WriteHotItemsAsync(Priorities.High, r => { results = r; done.Set(); });
                    Assert.True(done.WaitOne(10000));
                }
                // Clearing with the results is what leaves the refused items hot, as the IsHot
                // assertion below checks.
                controller.ClearHotItems(results);
                Assert.Equal(new[] { false, true, true }, System.Array.ConvertAll(names, n => results.Find(r => r.Name == n).IsStatusBad()));
                Assert.All(results.FindAll(r => r.IsStatusBad()), r => Assert.Contains(" is not a value of type ", r.DiagnosticInfo.ErrorText.Text));
                Assert.Equal(new[] { false, true, true }, System.Array.ConvertAll(names, n => controller.GetItem(n).IsHot));
                // Invariant culture parses "3.5" the same under any thread culture. For the first
                // round the device pgain must be 3.5f while dgain equals the value read before the
                // loop.
                Assert.Equal((float.Parse(pgain, System.Globalization.CultureInfo.InvariantCulture), dgain), (System.Convert.ToSingle(_Frame.Device.Values[names[0]]), System.Convert.ToSingle(_Frame.Device.Values[names[1]])));
            }
        }

        /// <summary>
        /// The frame answers a question with the default passed in (No) and logs it. Progress lines
        /// are written only for the transaction ID that ShowProgress returned.
        /// </summary>
        [Fact]
        public void DialogsAndProgressReachTheFrame()
        {
            Assert.Equal(MessageBoxResult.No, _Device.ShowMessageBox("Stop the test?", "Test", MessageButtons.YesNo, MessageType.Question, MessageBoxResult.No));
            Assert.Equal(MessageBoxResult.OK, _Device.ShowMessageBox("Done"));

            System.Guid id = _FrameUi.ShowProgress("Calibrating", null);
            _FrameUi.UpdateProgress(new ProgressInfo { PercentComplete = 50, TransactionId = id, Message = "Calibrating" });
            // This ID was never returned by ShowProgress, so nothing of this update may reach the
            // frame output.
            _FrameUi.UpdateProgress(new ProgressInfo { PercentComplete = 70, TransactionId = System.Guid.NewGuid(), Message = "Other" });
            _FrameUi.EndShowProgress(new ProgressInfo { PercentComplete = 100, TransactionId = id, Message = "Calibrating" });
            string output = _Output.ToString();
            Assert.Contains("frame: dialog Test: Stop the test? -> No", output);
            Assert.Contains("frame: progress 50% Calibrating", output);
            Assert.DoesNotContain("Other", output);
            Assert.Contains("frame: progress 100% Calibrating (closed)", output);
        }

        /// <summary>A group of the page, as a control: it keeps the visibility its mediators give it.</summary>
        private class Group : IControl
        {
            /// <summary>
            /// The accessors store no handlers and raise nothing, so the test polls Visible instead
            /// of listening for changes.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }
            public ControlDefinition Definition { get; set; }
            public IWidgetController Controller { get; set; }
            public IClientDevice Device { get; set; }
            public ILogger Logger { get; set; }
            public bool Enabled { get; set; }
            /// <summary>
            /// The only state the test reads: the controller's mediators set it during a refresh.
            /// </summary>
            public bool Visible { get; set; }
            public void Initialize() { }
            public void Dispose() { }
        }

        /// <summary>
        /// With privitec_equal 2 the user-set group must become visible, and with 1 it must be
        /// hidden. The Percent unit item must still read "%".
        /// </summary>
        [Fact]
        public void APageWithAFixedUnitReadsAndShowsTheUserSetGroupOnlyForUserSetCharacteristic()
        {
            _Frame.Run(new[] { "online" });
            WidgetController controller = new WidgetController(_Device, _Device.Logger) { Definition = _Device.UIConfiguration.GetWidgetDefinition("DetailedSettings") };
            Group group = new Group { Definition = _Device.UIConfiguration.GetWidgetDefinition("UserSetParametersGroup") };
            controller.Register(group);
            controller.Initialize();
            // As the page's text boxes bind their values and units.
            foreach (string name in new[] { "privitec_equal", "privitec_zeroup_local", "Percent" }) controller.GetOrCreateBindableDataItem(name);
            foreach (byte equal in new byte[] { 2, 1 })
            {
                _Frame.Device.Values["privitec_equal"] = equal;
                // Set to the opposite of the expected value first, so the spin can only succeed if
                // the refresh itself changed it.
                group.Visible = equal != 2;
                controller.RefreshWidgetItems();
                // The test polls for up to 5 s instead of checking once right after
                // RefreshWidgetItems returns.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => group.Visible == (equal == 2), 5000));
            }
            Assert.Equal("%", controller.GetItem("Percent").Value);
        }

        /// <summary>
        /// A second client device is built over its own frame UI but the same DTM. Both must raise
        /// LanguageChanged with "ja-JP", in opening order, and the second must then serve Japanese
        /// resource text for res_Apply.
        /// </summary>
        [Fact]
        public void EveryOpenUserInterfaceTakesTheFrameLanguage()
        {
            DtmInfo dtmInfo = Serializer<DtmInfo>.Deserialize(_Frame.Dtm.GetDtmInfo());
            IClientDevice second = DeviceFactory.CreateDevice(dtmInfo.LanguageID, dtmInfo.Name, new AssemblyPackageInformation("DeviceASDXXXX.Package", "1.0.8.0", "ecc332b3add3459c", dtmInfo.Path), new DTMASDXXXXFrameUi(_Frame.Dtm, _Device.Logger));
            List<string> changed = new List<string>();
            _Device.ResourceProvider.LanguageChanged += c => changed.Add("first " + c);
            second.ResourceProvider.LanguageChanged += c => changed.Add("second " + c);
            // Each open user interface's model takes the frame's new language, as UIDeviceModel.LanguageChanged does.
            foreach (IClientDevice device in new[] { _Device, second })
            {
                // Apply runs only when SetFrameCulture reports success, and it is attempted once
                // per open device.
                if (LanguageSetting.SetFrameCulture("ja-JP"))
                {
                    LanguageSetting.Apply(device.ResourceProvider);
                }
            }
            // Clears the frame culture set above, so the static setting does not stay at ja-JP
            // after this test.
            LanguageSetting.SetFrameCulture(null);
            Assert.Equal(new[] { "first ja-JP", "second ja-JP" }, changed);
            Assert.Equal("適用", second.ResourceProvider.GetString("res_Apply"));
        }

        /// <summary>
        /// While the DTM is not online, LaunchMethod raises no ShowMethod event; after "online" it
        /// raises exactly one, naming the method.
        /// </summary>
        [Fact]
        public void MethodsOpenOnlyWhileTheDtmIsOnline()
        {
            List<string> methods = new List<string>();
            _Device.FrameUi.ShowMethod += methods.Add;
            _FrameUi.LaunchMethod("AutoCalibration");
            Assert.Empty(methods);
            _Frame.Run(new[] { "online" });
            _FrameUi.LaunchMethod("AutoCalibration");
            Assert.Equal(new[] { "AutoCalibration" }, methods);
        }

        /// <summary>
        /// The loop waits up to 5 s for the widget's first read of PVvalveValue, then another 200
        /// ms. Only then is the static start flag set, so the stepping of loopCurrent can only come
        /// from reads made after the start. The second loop waits up to 10 s for loopCurrent to
        /// leave 0.
        /// </summary>
        [Fact]
        public void PvSourceStepsTheLoopCurrentFromTheReadsAfterStart()
        {
            _Frame.Run(new[] { "online" });
            WidgetController controller = new WidgetController(_Device, _Device.Logger) { Definition = _Device.UIConfiguration.GetWidgetDefinition("PvSourceWindow") };
            controller.Initialize();
            controller.Activate();
            // Start comes after the first read: from then on only the widget's own reads start the stepping.
            for (int i = 0; i < 100 && controller.GetItem("PVvalveValue").Value == null; i++) System.Threading.Thread.Sleep(50);
            System.Threading.Thread.Sleep(200);
            DeviceASDXXXX.Controls.PvGraphMethodHelper.IsPvGraphStarted = true;
            for (int i = 0; i < 200 && System.Convert.ToSingle(_Frame.Device.Values["loopCurrent"]) == 0; i++) System.Threading.Thread.Sleep(50);
            controller.Dispose();
            Assert.Equal(8f, System.Convert.ToSingle(_Frame.Device.Values["loopCurrent"]));
        }

        /// <summary>
        /// The device starts in fixed-current mode (mode 0, 12 mA written as 12f) and is marked
        /// active in FixedCurrentModeState. The client device is disposed before the controller, in
        /// the order used when the UI closes. The controller's disposal must still set mode 1 and
        /// current 0 on the device, polled for up to 5 s.
        /// </summary>
        [Fact]
        public void LeavingFixedCurrentModeOnCloseReachesTheDeviceAfterTheClientDeviceIsDisposed()
        {
            _Frame.Run(new[] { "online" });
            _Frame.Device.Values["loopCurrent"] = 12f;
            _Frame.Device.Values["loop_current_mode"] = (byte)0;
            global::DTMASDXXXX.BL.FixedCurrentModeState.SetActive(_Device, true);
            WidgetController controller = new WidgetController(_Device, _Device.Logger) { Definition = _Device.UIConfiguration.GetWidgetDefinition("FixedCurrent") };
            controller.Initialize();
            // As the user interface closes: PrepareToRelease disposes the client device, then the view goes.
            _Device.Dispose();
            controller.Dispose();
            for (int i = 0; i < 100 && System.Convert.ToInt32(_Frame.Device.Values["loop_current_mode"]) != 1; i++) System.Threading.Thread.Sleep(50);
            Assert.Equal((0f, 1), (System.Convert.ToSingle(_Frame.Device.Values["loopCurrent"]), System.Convert.ToInt32(_Frame.Device.Values["loop_current_mode"])));
        }
    }

    /// <summary>What a window starts with: the DTM's information, and the method widgets it counts as running.</summary>
    public class WindowStartTests
    {
        /// <summary>
        /// Each test gets its own frame, and its output is never read.
        /// </summary>
        private readonly Frame _Frame = new Frame(new StringWriter());

        public WindowStartTests()
        {
            _Frame.Run(new[] { "init" });
        }

        /// <summary>The client device of a window, as UIDeviceModel creates it.</summary>
        private IClientDevice Open()
        {
            // Every call creates a new frame UI and client device over the same DTM, as one window
            // would.
            DtmInfo dtmInfo = Serializer<DtmInfo>.Deserialize(_Frame.Dtm.GetDtmInfo());
            IClientDevice device = DeviceFactory.CreateDevice(dtmInfo.LanguageID, dtmInfo.Name, new AssemblyPackageInformation("DeviceASDXXXX.Package", "1.0.8.0", "ecc332b3add3459c", dtmInfo.Path), new DTMASDXXXXFrameUi(_Frame.Dtm, new uDPI.Log.Logger("test", Path.GetTempPath())));
            Assert.True(device.Initialize());
            return device;
        }

        /// <summary>
        /// Constructing a MethodWidgetController adds it to the device's WidgetCollection, and
        /// Close removes it again.
        /// </summary>
        [Fact]
        public void AClosedMethodNoLongerCountsAsRunning()
        {
            IClientDevice device = Open();
            DeviceASDXXXX.MethodWidgetController method = new DeviceASDXXXX.MethodWidgetController(device, device.Logger);
            Assert.Contains(method, device.WidgetCollection);
            method.Close();
            Assert.DoesNotContain(method, device.WidgetCollection);
        }

        /// <summary>
        /// The DtmInfo values come from the device package: the image path must name an existing
        /// file, and Date must equal the last write time of the package DLL in the DTM's path.
        /// </summary>
        [Fact]
        public void TheAboutPageTakesTheDtmInformationFromTheDevicePackage()
        {
            DtmInfo dtmInfo = Serializer<DtmInfo>.Deserialize(_Frame.Dtm.GetDtmInfo());
            Assert.Equal("GardaTo", dtmInfo.VendorName);
            Assert.Equal("HART smart valve positioner", dtmInfo.Descriptor);
            Assert.Equal(5, dtmInfo.ClassificationID);
            Assert.True(File.Exists(dtmInfo.DeviceImagePath));
            Assert.Equal(File.GetLastWriteTime(Path.Combine(dtmInfo.Path, "DeviceASDXXXX.Package.dll")), dtmInfo.Date);
        }
    }

    /// <summary>The audit trail the frame keeps of what the device reports through DTMASDXXXXFrameUi.</summary>
    public class AuditTrailTests
    {
        /// <summary>
        /// Implementing the audit trail event interface lets this frame receive each XML document
        /// the DTM reports. It keeps every document in arrival order and answers true to each.
        /// </summary>
        private class AuditingFrame : Frame, Jigfdt.Fdt100.IDtmAuditTrailEvents
        {
            public AuditingFrame() : base(new StringWriter()) { }

            public List<string> Documents { get; } = new List<string>();

            public bool OnAuditTrailEvent(string systemTag, string xmlDocument)
            {
                Documents.Add(xmlDocument);
                return true;
            }
        }

        /// <summary>
        /// Four notifications go out in one batch. The joined trail must contain the after-change
        /// values of both parameter changes and the descriptors of both the start and end
        /// notifications. Before-change values are not checked.
        /// </summary>
        [Fact]
        public void EveryNotificationOfABatchReachesTheAuditTrail()
        {
            AuditingFrame frame = new AuditingFrame();
            frame.Run(new[] { "init" });
            DTMASDXXXXFrameUi frameUi = new DTMASDXXXXFrameUi(frame.Dtm, new uDPI.Log.Logger("test", Path.GetTempPath()));
            frameUi.NotifyAuditTrailEvents(new DpiList<AuditTrailNotification>(
                new ParameterChangeNotification { BeforeChange = new NamedValue { Name = "Tag", Value = "FV-101" }, AfterChange = new NamedValue { Name = "Tag", Value = "FV-102" } },
                new ParameterChangeNotification { BeforeChange = new NamedValue { Name = "privitec_pgain", Value = "2.5" }, AfterChange = new NamedValue { Name = "privitec_pgain", Value = "3.5" } },
                new FunctionStartNotification { Name = "AutoCalibration", Descriptor = "Valve" },
                new FunctionEndNotification { Name = "AutoCalibration", Descriptor = "Actuator", ExecutionResult = "Success" }), "Apply", true);
            string trail = string.Join("\n", frame.Documents);
            foreach (string entry in new[] { "Value: FV-102", "Value: 3.5", "Descriptor: Valve", "Descriptor: Actuator" })
            {
                Assert.Contains(entry, trail);
            }
        }
    }

    /// <summary>Release of the business object with and without user interfaces open.</summary>
    public class ReleaseTests
    {
        /// <summary>
        /// It answers every DTM event with Answer. Language changes only on a LanguageChanged
        /// event; any other event keeps the earlier value.
        /// </summary>
        private class OpenUserInterface : IUDtmBOConnector
        {
            public bool Answer { get; set; }

            public string Language { get; private set; }

            public bool NotifyDtmEvent(EventTypes eventType, string eventData)
            {
                Language = eventType == EventTypes.LanguageChanged ? eventData : Language;
                return Answer;
            }
        }

        private readonly StringWriter _Output = new StringWriter();
        private readonly Frame _Frame;

        public ReleaseTests()
        {
            _Frame = new Frame(_Output);
            // Both commands are given in one Run call, so every ReleaseTests test starts with the
            // DTM online.
            _Frame.Run(new[] { "init", "online" });
        }

        /// <summary>
        /// The function ID picks the user interface, whose name the DTM returns, or null for an ID
        /// it does not know. The container goes in as null and the operation mode as 2, both by
        /// reference.
        /// </summary>
        private string Open(string functionId, IUDtmBOConnector userInterface)
        {
            Jigfdt.Fdt100.IFdtContainer container = null;
            int operationMode = 2;
            return _Frame.Dtm.OnActiveXInit("ui-" + functionId, functionId, userInterface, ref container, ref operationMode);
        }

        /// <summary>
        /// Each user interface that opened gets its own close line from the frame. The unknown ID
        /// "999" opened nothing.
        /// </summary>
        [Fact]
        public void ReleaseClosesEveryOpenUserInterface()
        {
            Assert.Equal("Device Settings", Open("102", new OpenUserInterface { Answer = true }));
            Assert.Equal("About", Open("1230", new OpenUserInterface { Answer = true }));
            Assert.Null(Open("999", new OpenUserInterface()));
            Assert.True(_Frame.Dtm.PrepareToRelease());
            Assert.Contains("frame: close user interface ui-102", _Output.ToString());
            Assert.Contains("frame: close user interface ui-1230", _Output.ToString());
        }

        /// <summary>
        /// While an open user interface answers false, the DTM refuses to release communication and
        /// stays online. Once it answers true, release succeeds and the DTM goes offline.
        /// </summary>
        [Fact]
        public void CommunicationIsReleasedOnlyWhenTheUserInterfacesAgree()
        {
            OpenUserInterface userInterface = new OpenUserInterface { Answer = false };
            Open("101", userInterface);
            Assert.False(_Frame.Dtm.PrepareToReleaseCommunication());
            Assert.True(_Frame.Dtm.IsOnline);
            userInterface.Answer = true;
            Assert.True(_Frame.Dtm.PrepareToReleaseCommunication());
            Assert.False(_Frame.Dtm.IsOnline);
        }

        /// <summary>
        /// The "language" command passes "1041" on to the open user interface, and the frame
        /// reports "language: True". GetDtmInfo then reports the same ID, which is what later user
        /// interfaces are created from.
        /// </summary>
        [Fact]
        public void TheFrameLanguageReachesTheOpenUserInterfacesAndTheNextOnes()
        {
            OpenUserInterface userInterface = new OpenUserInterface { Answer = true };
            Open("102", userInterface);
            _Frame.Run(new[] { "language", "1041" });
            Assert.Equal("1041", userInterface.Language);
            Assert.Contains("language: True", _Output.ToString());
            Assert.Equal(1041u, Serializer<DtmInfo>.Deserialize(_Frame.Dtm.GetDtmInfo()).LanguageID);
        }

        /// <summary>
        /// This DTM is created with InitNew alone and never given to a frame, so it has no frame
        /// events, and PrepareToRelease must return false.
        /// </summary>
        [Fact]
        public void ReleaseWithoutFrameEventsIsRefused()
        {
            DTMBO.DTMASDXXXX dtm = new DTMBO.DTMASDXXXX();
            dtm.InitNew("DTMASDXXXX");
            Assert.False(dtm.PrepareToRelease());
        }
    }
}
