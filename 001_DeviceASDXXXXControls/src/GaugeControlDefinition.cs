/*
 * Holds the configuration of a gauge control as plain values: its type, lower and upper limits, an
 * optimal range, four integer radii, and a low and a high set of limit, fail and warm sources,
 * each paired with a color. Every value is stored as it is read. Nothing here parses, checks or
 * orders the values, so a lower limit above the upper one is kept as given.
 */
using System;
using uDPI.Configuration;
using uDPI.Common;

namespace DeviceASDXXXX.Controls
{
    [Serializable]
    public class GaugeControlDefinition : ControlDefinition
    {
        /// <summary>
        /// Backs GuageType; the configuration key is spelled guageType, the same as the property.
        /// </summary>
        private string _gaugeType;
        /// <summary>
        /// Gets or sets the gauge type.
        /// </summary>
        /// <value>The gauge type.</value>
        [ConfigXMLField("guageType")]
        public string GuageType
        {
            get { return _gaugeType; }
            set { _gaugeType = value; }
        }


        [ConfigXMLField("lowerLimit")]
        public string LowerLimit
        {
            get;
            set;
        }

        [ConfigXMLField("upperLimit")]
        public string UpperLimit
        {
            get;
            set;
        }
        /// <summary>
        /// The optimal range bounds are strings like the limits, and this class does no numeric
        /// conversion on them.
        /// </summary>
        [ConfigXMLField("optimalLow")]
        public string OptimalRangeLow
        {
            get;
            set;
        }
        [ConfigXMLField("optimalHigh")]
        public string OptimalRangeHigh
        {
            get;
            set;
        }
        /// <summary>
        /// The radii are ints that stay 0 when nothing sets them.
        /// </summary>
        [ConfigXMLField("radius")]
        public int Radius{get;set;}
        [ConfigXMLField("scaleRadius")]
        public int ScaleRadius{get;set;}
        [ConfigXMLField("scaleLabelRadius")]
        public int ScaleLabelRadius{get;set;}
        [ConfigXMLField("rangeIndicatorRadius")]
        public int RangeIndicatorRadius{get;set;}

        /// <summary>
        /// Each source string below has a matching color property further down, pairing loLimit,
        /// loFail and loWarm with their hi counterparts.
        /// </summary>
        [ConfigXMLField("loLimitSource")]
        public string LoLimitSource
        {
            get;
            set;
        }
        [ConfigXMLField("loFailSource")]
        public string LoFailSource
        {
            get;
            set;
        }
        [ConfigXMLField("loWarmSource")]
        public string LoWarmSource
        {
            get;
            set;
        }
        [ConfigXMLField("hiLimitSource")]
        public string HiLimitSource
        {
            get;
            set;
        }
        [ConfigXMLField("hiFailSource")]
        public string HiFailSource
        {
            get;
            set;
        }
        [ConfigXMLField("hiWarmSource")]
        public string HiWarmSource
        {
            get;
            set;
        }
        [ConfigXMLField("loLimitColor")]
        public string LoLimitColor{get;set;}
        [ConfigXMLField("loFailColor")]
        public string LoFailColor{get;set;}
        [ConfigXMLField("loWarmColor")]
        public string LoWarmColor{get;set;}
        [ConfigXMLField("hiWarmColor")]
        public string HiWarmColor{get;set;}
        [ConfigXMLField("hiFailColor")]
        public string HiFailColor{get;set;}
        [ConfigXMLField("hiLimitColor")]
        public string HiLimitColor{get;set;}

    }
}
