/*
 * Holds the configuration of an image-with-description control and supplies fallback values for
 * its margin and font weight when none are set.
 */
using System;
using uDPI.Configuration;
using uDPI.Common;

namespace DeviceASDXXXX.Controls
{
    [Serializable]
    public class ImageStateInfoDefinition : ControlDefinition
    {
        private string _Margin = string.Empty;
        /// <summary>
        /// Backs dFontWeight and starts as Bold; unlike Margin, an empty value set later is
        /// returned as it is.
        /// </summary>
        private string _FontWeight = "Bold";

        private bool _IsHyperlink;

        [ConfigXMLField("imageSource")]
        public string ImageSource { get; set; }

        [ConfigXMLField("description")]
        public string Description { get; set; }

        [ConfigXMLField("margin")]
        public string Margin
        {
            get
            {
                // A null or empty margin, including the initial empty field, reads back as
                // 5,0,3,0, so setting an empty string restores that default.
                if (string.IsNullOrEmpty(_Margin))
                {
                    return "5,0,3,0";
                }
                return _Margin;
            }
            set
            {
                _Margin = value;
            }
        }

        [ConfigXMLField("fontWeight")]
        public string dFontWeight
        {
            get
            {
                return _FontWeight;
            }
            set
            {
                _FontWeight = value;
            }
        }
        [ConfigXMLField("isHyperlink")]
        public bool IsHyperlink
        {
            get { return _IsHyperlink; }
            set { _IsHyperlink = value; }
        }


    }
}
