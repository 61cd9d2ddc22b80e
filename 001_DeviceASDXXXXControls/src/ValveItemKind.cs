namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Classification of valve item to specify associated InputValueFormatter.
    /// </summary>
    public enum ValveItemKind
    {
        /// <summary>
        /// Text input.
        /// </summary>
        Text, 
        
        /// <summary>
        /// Measures a length.
        /// </summary>
        Length, 
        
        /// <summary>
        /// Measures an area.
        /// </summary>
        Area
    }
}
