/*
 * Marks a data point as its own control definition type without adding any members.
 */
using System;
using uDPI.Configuration;
using uDPI.Common;

namespace DeviceASDXXXX.Controls
{
    [Serializable]
    public class DataPointDefinition : ControlDefinition
    {
        public DataPointDefinition()
        {
        }
    }
}
