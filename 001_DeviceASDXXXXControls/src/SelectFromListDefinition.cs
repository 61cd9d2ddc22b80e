/*
 * Holds a select-from-list control's configuration as three plain strings: an enumeration, a
 * property and a list type.
 */
using System;
using uDPI.Configuration;
using uDPI.Common;

namespace DeviceASDXXXX.Controls
{
    [Serializable]
    public class SelectFromListDefinition : ControlDefinition
    {
        [ConfigXMLField("enumeration")]
        public string Enumeration { get; set; }

        [ConfigXMLField("property")]
        public string Property { get; set; }

        [ConfigXMLField("listType")]
        public string ListType { get; set; }
    }
}
