/*
 * For each board in BoardNames that is on the page, collects from every back-end read the bits the
 * board lists in BitNames and passes them to SetBits.
 */
using System;
using System.Collections.Generic;
using DeviceASDXXXX.Controls;
using uDPI.DataTypes;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Mediators;

namespace DTMASDXXXX.BL {
    /// <summary>Reads the status word bits off the back-end reads and shows them on the status boards.</summary>
    public class StatusBoardMediator : WidgetMediatorBase {
        private static readonly string[] BoardNames = new string[] { "Ne107Board", "AlarmBoard" };

        public StatusBoardMediator(string name, IWidgetController deviceWidget, ILogger logger) : base(name, deviceWidget, logger) {
        }

        public override void OnPostReadAction(object source, ReadResultItemsEventArgs eventArgs) {
            if (null == _WidgetController || null == eventArgs || null == eventArgs.Response)
                return;

            try {
                foreach (string boardName in BoardNames) {
                    // A board that is not on the page, or is not a StatusBoard, is skipped.
                    StatusBoard board = _WidgetController.GetControl(boardName) as StatusBoard;
                    if (null == board)
                        continue;

                    Dictionary<string, bool> bits = new Dictionary<string, bool>();
                    foreach (string itemName in board.BitNames) {
                        // A local copy for the Find delegate.
                        string name = itemName;
                        ReadResult result = eventArgs.Response.Find(delegate(ReadResult R) { return R.Name.Equals(name); });
                        bool bit;
                        // Bits missing from this read, or whose value does not parse as bool, are
                        // left out of the dictionary.
                        if (null != result && null != result.Value && null != result.Value.Value && bool.TryParse(result.Value.Value.ToString(), out bit))
                            bits[itemName] = bit;
                    }

                    // A read with none of the board's bits makes no call.
                    if (0 < bits.Count)
                        board.SetBits(bits);
                }
            } catch (Exception ex) {
                // An exception skips the remaining boards for this read.
                _Log.Error("StatusBoardMediator :: OnPostReadAction : " + ex.Message, LogType.Both);
            }
        }
    }
}
