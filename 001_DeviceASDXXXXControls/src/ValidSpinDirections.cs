namespace DeviceASDXXXX.Controls
{
    using System;

    /// <summary>
    /// Valid spinning directions for spin button.
    /// </summary>
    [Flags]
    public enum ValidSpinDirections
    {
        /// <summary>
        /// Value to indicate that neither direction is valid for decreasing or increasing operations.
        /// </summary>
        None = 0, 
        
        /// <summary>
        /// Value to indicate that the spinner should increase its associated value.
        /// </summary>
        Increase = 1,

        /// <summary>
        /// Value to indicate that the spinner should decrease its associated value.
        /// </summary>
        Decrease = 2
    }
}
