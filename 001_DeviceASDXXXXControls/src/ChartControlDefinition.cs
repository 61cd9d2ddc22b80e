/*
 * Holds the configuration of a chart control: limit strings, a color, how many minutes of data to
 * show, and a ChartDirector WinChartViewer reference that carries no ConfigXMLField key.
 */
using System;
using uDPI.Configuration;
using uDPI.Common;
using ChartDirector;

namespace DeviceASDXXXX.Controls
{
    [Serializable]
    public class ChartControlDefinition : ControlDefinition
    {
        /// <summary>
        /// Backs MinutesToShow, which stays 10 unless configuration or code sets another value.
        /// </summary>
        private int _MinutesToShow = 10;
        public ChartControlDefinition()
        {
            // Replaces the base BackColor with this fixed string on every new instance.
            BackColor = "000000FF";
        }

        [ConfigXMLField("chartLimit")]
        public string ChartLimit
        {
            set;
            get;
        }

        [ConfigXMLField("minutesToShow")]
        public int MinutesToShow
        {
            get
            {
                return _MinutesToShow;
            }
            set
            {
                _MinutesToShow = value;
            }
        }
        [ConfigXMLField("lowerLimit")]
        public string LowerLimit
        {
            set;
            get;
        }
        [ConfigXMLField("upperLimit")]
        public string UpperLimit
        {
            set;
            get;
        }
        [ConfigXMLField("color")]
        public string Color
        {
            set;
            get;
        }
        public WinChartViewer WinChartViewer
        {
            get;
            set;
        }
    }
}
