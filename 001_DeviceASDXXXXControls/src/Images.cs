/*
 * Holds status image file names; each value is a GIF file named after its constant.
 */
namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Image related information
    /// </summary>
    public struct Images
    {
        public const string Bad = "Bad.gif";
        public const string Degraded = "Degraded.gif";
        public const string Simulated = "Simulated.gif";
        public const string Good = "Good.gif";
    }
}
