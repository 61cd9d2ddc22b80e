// Plays the FDT frame for the DTM, and no more: creates DTMASDXXXX, hands it the positioner stand-in as its HART
// channel, and runs the requests named on the command line in order, printing each result.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using uDTM.DataTypes;

namespace FrameHost
{
    /// <summary>
    /// The frame passes itself as both environment arguments, so every frame callback of the DTM
    /// lands here and is written to the output writer given to the constructor.
    /// </summary>
    public class Frame : Jigfdt.Fdt100.IFdtContainer, Jigfdt.Fdt100.IFdtActiveX, Jigfdt.Fdt100.IFdtDialog, Jigfdt.Fdt100.IDtmEvents
    {
        /// <summary>
        /// Main requires the first argument to be one of these words. Run treats any later argument
        /// equal to one of them as the start of the next request, so such a word can't be passed as
        /// an argument.
        /// </summary>
        public static readonly string[] Requests = { "init", "online", "offline", "validate", "get-parameters", "set-parameters", "upload", "download", "compare", "print", "status", "items", "read", "write", "open", "release", "language" };

        private readonly TextWriter _Out;
        /// <summary>The windows the frame shows, by the invoke id of their control.</summary>
        private readonly Dictionary<string, Form> _Windows = new Dictionary<string, Form>();

        public Frame(TextWriter output)
        {
            _Out = output;
            Dtm = new DTMASDXXXX.DTMBO.DTMASDXXXX();
            // The positioner is built from the folder the DTM assembly was loaded from; the frame
            // is handed to the DTM as its environment before the device is set as its
            // communication.
            Device = new Positioner.HartPositioner(Path.GetDirectoryName(typeof(DTMASDXXXX.DTMBO.DTMASDXXXX).Assembly.Location));
            Dtm.SetEnvironment(this, this);
            Dtm.SetCommunication(Device);
        }

        public DTMASDXXXX.DTMBO.DTMASDXXXX Dtm { get; private set; }
        public Positioner.HartPositioner Device { get; private set; }

        public static int Main(string[] args)
        {
            // Exits with 1 and the usage text when the first word is not a request; otherwise it
            // runs every request and returns 0 whatever their results.
            if (args.Length == 0 || !Requests.Contains(args[0]))
            {
                Console.WriteLine("usage: FrameHost.exe request [arguments] [request [arguments]]...\nrequests: " + string.Join(" ", Requests));
                return 1;
            }
            new Frame(Console.Out).Run(args);
            return 0;
        }

        /// <summary>Closes the window of the control, from any thread.</summary>
        public bool CloseActiveXControlRequest(string invokeId)
        {
            _Out.WriteLine("frame: close user interface " + invokeId);
            Form window;
            // The map is locked because the window thread adds and removes its entry while the DTM
            // may call this from another thread.
            lock (_Windows)
            {
                _Windows.TryGetValue(invokeId, out window);
            }
            if (window != null)
            {
                // BeginInvoke runs Close on the window's own thread, and closing goes through
                // FormClosing, so the control can still refuse. An unknown id closes nothing, yet
                // true is returned.
                window.BeginInvoke(new Action(window.Close));
            }
            return true;
        }

        /// <summary>Shows an FDT user message; the user takes its default answer, else OK or Yes.</summary>
        public string UserDialog(string invokeId, string xmlDocument)
        {
            FDTUserMessage message = uDPI.Common.Serializer<FDTUserMessage>.Deserialize(xmlDocument);
            // A document that does not deserialize gives null, and nothing is printed.
            if (message == null)
            {
                return null;
            }
            // E.g. no default with YesNoCancel buttons gives Yes, and no default with OK buttons
            // gives OK; the answer is returned as its enum name.
            uDPI.Common.MessageBoxResult answer = message.MessageDefault != uDPI.Common.MessageBoxResult.None ? message.MessageDefault
                : message.MessageButtons == uDPI.Common.MessageButtons.YesNo || message.MessageButtons == uDPI.Common.MessageButtons.YesNoCancel ? uDPI.Common.MessageBoxResult.Yes : uDPI.Common.MessageBoxResult.OK;
            _Out.WriteLine("frame: dialog {0}: {1} -> {2}", message.Title, string.Join(" ", message.TextLine.Select(t => t.String)), answer);
            return answer.ToString();
        }

        public bool OnProgress(string invokeId, string title, short percentage, bool show)
        {
            // Progress is only printed, and every call returns true.
            _Out.WriteLine("frame: progress {0}% {1}{2}", percentage, title, show ? string.Empty : " (closed)");
            return true;
        }

        /// <summary>
        /// Opens the user interface of a function: shows the DTM's ActiveX control in a window on an STA thread and runs
        /// its message loop until the user or the DTM (CloseActiveXControlRequest) closes it.
        /// </summary>
        private void Open(string functionId)
        {
            // The worker's exception is carried out through this captured variable and read after
            // Join, so a failure is printed as a result and the remaining requests still run.
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    OpenUserInterface(functionId);
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            // Windows Forms and ActiveX controls need a single-threaded apartment, which must be
            // set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Join blocks Run until the window has closed, so requests after open wait for it.
            thread.Join();
            if (error != null)
            {
                Print("open", "the user interface could not be created here: " + error.GetBaseException().Message);
            }
        }

        /// <summary>
        /// This method is kept out of the lambda and not inlined, so the control's types are
        /// resolved only when it is compiled at its call inside the try, and a load failure is
        /// caught there rather than escaping the thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OpenUserInterface(string functionId)
        {
            // Each opening gets a fresh invoke id; it keys the window map and is passed to the
            // control's Init, so a close request carrying it finds this window.
            string invokeId = Guid.NewGuid().ToString();
            using (DTMASDXXXX.UI.DTMASDXXXXActivexControl control = new DTMASDXXXX.UI.DTMASDXXXXActivexControl())
            using (Form window = new Form { Text = "Function " + functionId, ClientSize = control.Size })
            {
                control.Dock = DockStyle.Fill;
                window.Controls.Add(control);
                // The control is sited in the shown window before Init, which posts the load to the control's window.
                window.Shown += delegate { Print("open", control.Init(invokeId, functionId, Dtm)); };
                // As a frame releases a control before its window goes: a control that refuses keeps it open.
                window.FormClosing += delegate(object sender, FormClosingEventArgs e) { e.Cancel = !control.PrepareToRelease(); };
                // The window is registered before the message loop starts, so a close request made
                // while the loop runs can find it; the entry is removed once Application.Run
                // returns after the window closed.
                lock (_Windows)
                {
                    _Windows[invokeId] = window;
                }
                Application.Run(window);
                lock (_Windows)
                {
                    _Windows.Remove(invokeId);
                }
            }
            Print("open", "window closed");
        }

        /// <summary>Runs each request with the arguments that follow it.</summary>
        public void Run(IEnumerable<string> args)
        {
            List<string> words = args.ToList();
            for (int i = 0; i < words.Count; i++)
            {
                // E.g. init read PV SV write PV=3 runs init with no arguments, read with PV and
                // SV, then write with PV=3; i then skips past the arguments just used.
                List<string> arguments = words.Skip(i + 1).TakeWhile(w => !Requests.Contains(w)).ToList();
                Execute(words[i], arguments);
                i += arguments.Count;
            }
        }

        public void Execute(string request, List<string> arguments)
        {
            // Implementation is read once before the request, so the error list cleared and later
            // printed belongs to that object, even if the request replaces it.
            uDTMBase.DeviceDtm.UDeviceDtmImpl dtm = Dtm.Implementation;
            if (dtm != null)
            {
                dtm.Errors.Clear();
            }
            switch (request)
            {
                case "init": Print(request, Dtm.InitNew("DTMASDXXXX")); break;
                case "online": Print(request, Dtm.ConnectDevice()); break;
                case "offline": Print(request, Dtm.DisconnectDevice()); break;
                case "validate": Print(request, dtm.ValidateDevice(Guid.NewGuid())); break;
                case "get-parameters": PrintVariables(dtm.GetParameters("FDT")); break;
                case "set-parameters": Print(request, dtm.SetParameters(ChangedVariables(arguments))); break;
                case "upload": Print(request, Dtm.UploadRequest()); break;
                case "download": Print(request, dtm.Download(Guid.NewGuid())); break;
                case "compare": PrintCompare(dtm.Compare()); break;
                // The documentation level defaults to 100, and its mode follows whether the DTM is
                // online when the request runs.
                case "print": PrintDocument(dtm.GetDocumentation(int.Parse(arguments.FirstOrDefault() ?? "100"), Dtm.IsOnline ? OperationMode.ONLINE : OperationMode.OFFLINE)); break;
                case "status": PrintStatus(dtm.GetDeviceStatus()); break;
                case "items": PrintItemInfo(dtm.ItemListRequest()); break;
                case "read": PrintItems(request, dtm.ReadRequest(new DtmItemSelectionList { DtmItemSelections = arguments.Select(a => new DtmItemSelection { Id = ItemId(a) }).ToList() })); break;
                case "write": PrintItems(request, dtm.WriteRequest(new DtmItemList { DtmItem = arguments.Select(ItemToWrite).ToList() })); break;
                // The function id defaults to 100.
                case "open": Open(arguments.FirstOrDefault() ?? "100"); break;
                // Communication is released before the DTM itself, and each result is printed on
                // its own line.
                case "release": Print("release communication", Dtm.PrepareToReleaseCommunication()); Print(request, Dtm.PrepareToRelease()); break;
                // The language id defaults to 1033 and is parsed with invariant culture.
                case "language": Print(request, Dtm.SetLanguage(uint.Parse(arguments.FirstOrDefault() ?? "1033", CultureInfo.InvariantCulture))); break;
            }
            if (dtm != null)
            {
                // Errors collected during the request are printed after its result, one line each.
                dtm.Errors.ForEach(e => _Out.WriteLine("  error: " + e));
            }
        }

        private void Print(string request, object result)
        {
            // A null result prints as "no result".
            _Out.WriteLine("{0}: {1}", request, result ?? "no result");
        }

        private static string Text(Variant variant)
        {
            if (variant == null)
            {
                return string.Empty;
            }
            if (variant.EnumeratorVariable != null && variant.EnumeratorVariable.Variable != null && variant.EnumeratorVariable.Variable.EnumeratorEntry != null)
            {
                // Enumerators show index and name, e.g. 3 (name); times show the date alone;
                // number and string data are shown as their stored text.
                return variant.EnumeratorVariable.Variable.EnumeratorEntry.Index + " (" + variant.EnumeratorVariable.Variable.EnumeratorEntry.Name + ")";
            }
            return variant.NumberData != null ? variant.NumberData.Number
                : variant.StringData != null ? variant.StringData.String
                : variant.TimeData != null ? variant.TimeData.Time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty;
        }

        private void PrintVariables(DtmVariables variables)
        {
            Print("get-parameters", variables == null || variables.DtmVariable == null ? "no result" : variables.DtmVariable.Count + " variables");
            if (variables != null && variables.DtmVariable != null)
            {
                variables.DtmVariable.ForEach(v => _Out.WriteLine("  {0} = {1}", v.Name, Text(v.Value.Variant)));
            }
        }

        /// <summary>The variables named NAME=VALUE, as get-parameters gave them, with the new values; unknown names as numbers.</summary>
        private DtmVariables ChangedVariables(List<string> assignments)
        {
            // Starts from the DTM's current FDT parameters, so a variable that is found keeps its
            // other fields and only its value is replaced.
            DtmVariables current = Dtm.Implementation.GetParameters("FDT");
            DtmVariables changed = new DtmVariables { Name = current.Name, DtmVariable = new List<DtmVariable>() };
            foreach (string assignment in assignments)
            {
                // The name ends at the first equals sign and the value is everything after it,
                // e.g. Tag=a=b gives Tag and a=b; each assignment must contain an equals sign.
                string name = assignment.Split('=')[0], value = assignment.Substring(name.Length + 1);
                // A name that get-parameters doesn't list is sent as a new FLOAT number variable
                // holding the value.
                DtmVariable variable = current.DtmVariable.FirstOrDefault(v => v.Name == name) ?? DtmVariable.CreateNumberVariable(name, FdtDataType.FLOAT, value, null, null);
                Variant variant = variable.Value.Variant;
                if (variant.EnumeratorVariable != null)
                {
                    // Enumerator values are given as the entry index and parsed as an unsigned
                    // integer with invariant culture; the new entry carries only that index.
                    variant.EnumeratorVariable.Variable.EnumeratorEntry = new EnumeratorEntry { Index = uint.Parse(value, CultureInfo.InvariantCulture) };
                }
                else if (variant.StringData != null)
                {
                    variant.StringData.String = value;
                }
                else
                {
                    // Anything that is neither an enumerator nor a string is treated as a number
                    // and gets the value text unchanged.
                    variant.NumberData.Number = value;
                }
                changed.DtmVariable.Add(variable);
            }
            return changed;
        }

        private void PrintCompare(OnlineCompareResult result)
        {
            if (result == null || result.CompareResult == null)
            {
                // Without a compare result, the communication error's tag is shown if there is
                // one.
                Print("compare", result == null || result.CommunicationError == null ? "no result" : "communication error: " + result.CommunicationError.Tag);
                return;
            }
            Print("compare", result.CompareResult.StatusFlag);
            if (result.CompareResult.StatusInformation != null)
            {
                result.CompareResult.StatusInformation.EnumeratorEntries.ForEach(e => _Out.WriteLine("  {0}: {1}", e.Name, e.Descriptor));
            }
        }

        private void PrintDocument(DocumentVariables document)
        {
            Print("print", document == null ? null : document.Name);
            // A null document prints "no result" and iterates an empty list; only the child groups
            // of the top level are walked, one level deep.
            foreach (DocumentVariables group in document == null ? new List<DocumentVariables>() : document.ChildDocumentVariables)
            {
                _Out.WriteLine("  [{0}]", group.Name);
                foreach (DocumentVariable variable in group.DocumentVariable)
                {
                    // The unit is shown by the name of its enumerator entry, after the display
                    // value.
                    string unit = variable.Unit == null ? string.Empty : " " + variable.Unit.EnumeratorVariable.Variable.EnumeratorEntry.Name;
                    _Out.WriteLine("  {0} = {1}{2}", variable.Name, variable.Display, unit);
                }
            }
        }

        private void PrintStatus(DeviceStatusConfiguration status)
        {
            DtmDeviceStatus deviceStatus = status == null ? null : status.DtmDeviceStatus;
            // Trim drops the spaces left over when the status or description is empty.
            Print("status", deviceStatus == null ? null : string.Format("{0} {1} {2}", deviceStatus.StatusFlag, deviceStatus.Status, deviceStatus.Description).Trim());
        }

        private void PrintItemInfo(DtmItemInfoList items)
        {
            Print("items", items == null || items.DtmItemInfo == null ? "no result" : items.DtmItemInfo.Count + " items");
            if (items != null && items.DtmItemInfo != null)
            {
                items.DtmItemInfo.ForEach(i => _Out.WriteLine("  {0} {1} ({2}) {3}", i.Id, i.Name, i.Label, i.DataType));
            }
        }

        private void PrintItems(string request, DtmItemList items)
        {
            Print(request, items == null || items.DtmItem == null ? "no result" : items.DtmItem.Count + " items");
            if (items != null && items.DtmItem != null)
            {
                // TrimEnd drops the trailing spaces when the quality or message is empty.
                items.DtmItem.ForEach(i => _Out.WriteLine(string.Format("  {0} = {1} {2} {3}", i.Id, Text(i.Variant), i.Quality, i.Message).TrimEnd()));
            }
        }

        /// <summary>The item id of an item name in the DTM's item list; the text itself when it names none.</summary>
        private string ItemId(string name)
        {
            // Requests the item list from the DTM on every call and matches the given text against
            // item names, so either a name or an id can be given.
            DtmItemInfo item = Dtm.Implementation.ItemListRequest().DtmItemInfo.FirstOrDefault(i => i.Name == name);
            return item == null ? name : item.Id;
        }

        private DtmItem ItemToWrite(string assignment)
        {
            string name = assignment.Split('=')[0], value = assignment.Substring(name.Length + 1);
            double number;
            // Values that parse as invariant-culture floats, e.g. 12.5 or 1e3, are sent as number
            // data holding the original text; anything else, such as 12,5, is sent as string data.
            bool isNumber = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
            return new DtmItem { Id = ItemId(name), Variant = isNumber ? new Variant { NumberData = new NumberData { Number = value } } : new Variant { StringData = new StringData { String = value } } };
        }
    }
}
