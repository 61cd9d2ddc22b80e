namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Control styles of the Diagnostics Gauges
    /// </summary>
    public enum ControlStyle
    {
        /// <summary>
        /// Wave.
        /// </summary>
        Wave, 
        
        /// <summary>
        /// Line.
        /// </summary>
        Line,

        /// <summary>
        /// Text unit.
        /// </summary>
        TextUnit, 
        
        /// <summary>
        /// Plain.
        /// </summary>
        Plain
    }
}
