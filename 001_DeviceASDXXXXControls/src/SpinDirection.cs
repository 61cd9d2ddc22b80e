namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Enumeration of possible directions of accelerating spin buttons.
    /// </summary>
    public enum SpinDirection
    {
        /// <summary>
        /// Increase the value associated with the spinner.
        /// </summary>
        Increase,

        /// <summary>
        /// Decrease the value associated with the spinner.
        /// </summary>
        Decrease
    }
}
