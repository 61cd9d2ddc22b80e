/*
 * Shows or hides the "UserSetParametersGroup" control based on the value of privitec_equal, after
 * each write and after each read. Both handlers first run the base handler and reject a batch with
 * any bad status. Both also require a privitec_equal entry before touching the control. Any early
 * return logs an error and leaves visibility as it was. The write path reads the value from the
 * controller's bindable item collection and compares it as an integer; the read path takes it from
 * the response item and compares its text with "2".
 */
using System;
using uDPI.DataTypes;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Mediators;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// Mediator that shows the user settings parameter group only when privitec_equal equals 2,
    /// checked after both reads and writes.
    /// </summary>
    public class UserSettingsParamMediator : WidgetMediatorBase
    {
        public UserSettingsParamMediator(string name, IWidgetController configuration, ILogger logger) : base(name, configuration, logger)
        {

        }

        /// <summary>
        /// On write, the privitec_equal write result only has to exist; its value is never used.
        /// The number that decides visibility comes from BindableItemCollection, that is, the value
        /// the controller currently holds.
        /// </summary>
        public override void OnPostWriteAction(object source, WriteResultItemsEventArgs eventArgs)
        {
            base.OnPostWriteAction(source, eventArgs);

            if (eventArgs == null)
            {
                _Log.Error("UserSettingsParamMediator :: OnPostWriteAction : eventArgs or eventArgs.Response is Null.", LogType.ConsoleAndFileLog);
                return;
            }

            // Any bad status in the write batch skips the visibility update entirely, even if
            // privitec_equal itself was written successfully.
            var badResult = eventArgs.WriteResults.Find(R => R.IsStatusBad());
            if (badResult != null)
            {
                _Log.Error("UserSettingsParamMediator :: OnPostWriteAction : Response status is bad.", LogType.ConsoleAndFileLog);
                return;
            }

            var privitecEqualResult = eventArgs.WriteResults.Find(R => R.Name.Equals("privitec_equal"));
            if (privitecEqualResult == null)
            {
                _Log.Error("UserSettingsParamMediator :: OnPostWriteAction : privitec_equal or privitec_equal value is null.", LogType.ConsoleAndFileLog);
                return;
            }
            
            if (_WidgetController == null)
            {
                _Log.Error("UserSettingsParamMediator::OnPostWriteAction:_WidgetController is null", LogType.ConsoleAndFileLog);
                return;
            }
            // Contains guards the indexer, and the Value null check guards the ToString call
            // below.
            if (!_WidgetController.BindableItemCollection.Contains("privitec_equal") || _WidgetController.BindableItemCollection["privitec_equal"].Value == null)
            {
                _Log.Error("UserSettingsParamMediator::OnPostWriteAction: privitec_equal value is null", LogType.ConsoleAndFileLog);
                return;
            }

            var privitecEqualResultInt = -1;
            // Int32.TryParse accepts surrounding whitespace and leading zeros, so " 2" and "02"
            // both show the group. "2.0" fails to parse, so the method returns without changing
            // visibility.
            if (!Int32.TryParse(_WidgetController.BindableItemCollection["privitec_equal"].Value.ToString(),
                out privitecEqualResultInt))
            {
                _Log.Error(
                    "UserSettingsParamMediator::OnPostWriteAction:Failed to parse the value into Int type, return null",
                    LogType.ConsoleAndFileLog);
                return;
            }

            var userSetParamControl = _WidgetController?.GetControl("UserSetParametersGroup");
            if (userSetParamControl == null)
            {
                _Log.Error(
                    $"UserSettingsParamMediator :: OnPostReadAction : Failed to get control group {userSetParamControl} ",
                    LogType.ConsoleAndFileLog);
                return;
            }

            // Example: a held value of 3 parses to 3 and hides the group; 2 shows it.
            userSetParamControl.Visible = privitecEqualResultInt == 2;
        }

        /// <summary>
        /// The read path uses the response item's own value. Before comparing, it checks Response
        /// and GetValue for null and requires a non-empty string.
        /// </summary>
        public override void OnPostReadAction(object source, ReadResultItemsEventArgs eventArgs)
        {
            base.OnPostReadAction(source, eventArgs);

            if (eventArgs == null || eventArgs.Response == null)
            {
                _Log.Error("UserSettingsParamMediator :: OnPostReadAction : eventArgs or eventArgs.Response is Null.", LogType.ConsoleAndFileLog);
                return;
            }

            // As in the write handler, a single bad status anywhere in the read response skips the
            // update, even when privitec_equal itself was read correctly.
            var badResult = eventArgs.Response.Find(R => R.IsStatusBad());
            if (badResult != null)
            {
                _Log.Error("UserSettingsParamMediator :: OnPostReadAction : Response status is bad.", LogType.ConsoleAndFileLog);
                return;
            }

            var privitecEqualResult = eventArgs.Response.Find(R => R.Name.Equals("privitec_equal"));
            if (privitecEqualResult == null || privitecEqualResult.GetValue() == null)
            {
                _Log.Error("UserSettingsParamMediator :: OnPostReadAction : privitec_equal or privitec_equal value is null.", LogType.ConsoleAndFileLog);
                return;
            }

            var privitecEqualResultValue = privitecEqualResult.GetValue().ToString();
            if (string.IsNullOrEmpty(privitecEqualResultValue))
            {
                _Log.Error($"UserSettingsParamMediator :: OnPostReadAction : Failed to convert  privitec_equal value {privitecEqualResultValue} ", LogType.ConsoleAndFileLog);
                return;
            }

            var userSetParamControl = _WidgetController?.GetControl("UserSetParametersGroup");
            if (userSetParamControl == null)
            {
                _Log.Error($"UserSettingsParamMediator :: OnPostReadAction : Failed to convert  privitec_equal value {privitecEqualResultValue} ", LogType.ConsoleAndFileLog);
                return;
            }

            // This is an exact ordinal string match, so unlike the write path, " 2" or "02" hide
            // the group here. Example: after a write the group is shown for "02", and a following
            // read with the same text hides it.
            userSetParamControl.Visible = privitecEqualResultValue == "2";
        }

    }
}
