namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Gauge chart data structure.
    /// </summary>
    public struct LineChartLimits
    {
        /// <summary>
        /// Lower limit.
        /// </summary>
        public const int LowerLimit = 0;

        /// <summary>
        /// Upper limit.
        /// </summary>
        public const int UpperLimit = 100;
    }
}
