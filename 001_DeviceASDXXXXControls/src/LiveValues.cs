/*
 * Relays device readings to subscribers of one static event, skipping calls with no listener, no
 * device id or no values.
 */
using System;
using System.Collections.Generic;

namespace DeviceASDXXXX.Controls
{
    /// <summary>Notifies listeners of current values read from a device.</summary>
    public static class LiveValues
    {
        public static event Action<string, Dictionary<string, double>> Updated;

        public static void Publish(string deviceId, Dictionary<string, double> values)
        {
            // A local copy stops a concurrent unsubscribe from nulling the delegate between the
            // check and the call.
            Action<string, Dictionary<string, double>> updated = Updated;
            if (updated != null && !string.IsNullOrEmpty(deviceId) && values != null && values.Count > 0)
            {
                updated(deviceId, values);
            }
        }
    }
}
