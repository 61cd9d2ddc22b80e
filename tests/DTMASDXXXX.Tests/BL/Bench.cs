using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using uDPI.Common;
using uDPI.Core;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.Delegates;
using uDPI.Device;
using uDPI.Interfaces;
using uDPI.Log;
using uDPI.UI;
using Xunit;

namespace DTMASDXXXX.Tests.BL
{
    /// <summary>The business logic's tests share process-wide state (loop mode, running test): they run one at a time.</summary>
    [CollectionDefinition("BL")]
    public class BlCollection { }

    /// <summary>The valve's jobs run against the positioner's clock: alone, so the other tests' load delays no reading.</summary>
    [CollectionDefinition("Valve", DisableParallelization = true)]
    public class ValveCollection { }

    /// <summary>
    /// The frame below the user interface, as the business logic reaches it: widget controller, client device,
    /// then this frame, which answers reads and writes from a table of device values and records the writes.
    /// </summary>
    internal class Bench : IFrameUi
    {
        public static readonly string Folder = Path.GetDirectoryName(typeof(Bench).Assembly.Location);
        public static readonly ILogger Log = new Logger("BLTests", Path.Combine(Path.GetTempPath(), "DTMASDXXXX"));
        private static readonly DeviceModel Model = DeviceModel.Load(1033, new AssemblyPackageInformation("DeviceASDXXXX.Package", null, null, Folder));

        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        /// <summary>Items the device answers with a bad status.</summary>
        public readonly HashSet<string> Bad = new HashSet<string>();
        /// <summary>Each write request: its items as name=value.</summary>
        public readonly List<string> Writes = new List<string>();

        public Bench(params object[] namesAndValues)
        {
            for (int i = 0; i < namesAndValues.Length; i += 2) Values[(string)namesAndValues[i]] = namesAndValues[i + 1];
            Controller = new WidgetController(new ClientDevice(Model, this), Log);
        }

        public WidgetController Controller { get; private set; }

        public void Read(OperationContext context, DpiList<ReadSpecifier> itemsToRead, out DpiList<ReadResult> readResults)
        {
            readResults = new DpiList<ReadResult>(itemsToRead.Select(s => Values.ContainsKey(s.Name) && !Bad.Contains(s.Name)
                ? new ReadResult { Name = s.Name, Value = new DataValue(DataType.String, Values[s.Name]) }
                : new ReadResult { Name = s.Name, StatusCode = StatusCode.Bad }));
        }

        public void Write(OperationContext context, DpiList<WriteSpecifier> itemsToWrite, out DpiList<WriteResult> resultCollection)
        {
            lock (Writes) Writes.Add(string.Join(" ", itemsToWrite.Select(w => w.Name + "=" + w.GetValue())));
            resultCollection = new DpiList<WriteResult>(itemsToWrite.Select(w => new WriteResult(w.Name, Bad.Contains(w.Name) ? StatusCode.Bad : StatusCode.Good, null)));
            foreach (WriteSpecifier w in itemsToWrite.Where(w => !Bad.Contains(w.Name))) Values[w.Name] = w.GetValue();
        }

        public event ShowPopupDelegate ShowPopup { add { } remove { } }
        public event ShowMethodDelegate ShowMethod { add { } remove { } }
        public void NotifyAuditTrailEvents(DpiList<AuditTrailNotification> notifications, string description, bool isOnline) { }
        public MessageBoxResult ShowMessageBox(string text) { return MessageBoxResult.OK; }
        public MessageBoxResult ShowMessageBox(string text, string caption) { return MessageBoxResult.OK; }
        public MessageBoxResult ShowMessageBox(string text, string caption, MessageButtons button) { return MessageBoxResult.OK; }
        public MessageBoxResult ShowMessageBox(string text, string caption, MessageButtons button, MessageType type) { return MessageBoxResult.OK; }
        public MessageBoxResult ShowMessageBox(string text, string caption, MessageButtons button, MessageType type, MessageBoxResult result) { return result; }
        public Guid ShowProgress(string message, CancelEventHandler cancelCallback) { return Guid.NewGuid(); }
        public void UpdateProgress(ProgressInfo progressInfo) { }
        public void EndShowProgress(ProgressInfo progressInfo) { }
        public void LaunchPopup(string popupName) { }
        public void LaunchMethod(string methodName) { }
        public bool IsObserver() { return false; }
    }
}
