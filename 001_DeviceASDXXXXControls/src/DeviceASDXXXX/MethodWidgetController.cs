/*
 * Controller variant that resolves a control name to the most recently added entry in the
 * inherited control dictionary, and treats cancelling requests as unsubscribing.
 */
using System.Linq;
using uDPI.Device;
using uDPI.Log;
using uDPI.UI;

namespace DeviceASDXXXX
{
    public class MethodWidgetController : WidgetController
    {
        public MethodWidgetController(IClientDevice device, ILogger logger) : base(device, logger)
        {
        }

        public override IControl GetControl(string name)
        {
            // A null dictionary, an unknown name or an empty list all yield null.
            if(_ControlDictionary != null && _ControlDictionary.ContainsKey(name) && _ControlDictionary[name].Count > 0)
            {
                return _ControlDictionary[name].Last();
            }

            return null;
        }

        public override void CancelRequests()
        {
            UnSubscribe();
        }
    }
}
