namespace DeviceASDXXXX.Controls
{
    using System;

    /// <summary>
    /// Date time part of DateTimeFormat enum.
    /// </summary>
    public enum DateTimePart
    {
        /// <summary>
        /// Day.
        /// </summary>
        Day = 0,

        /// <summary>
        /// Day name.
        /// </summary>
        DayName = 1,

        /// <summary>
        /// AM PM designator.
        /// </summary>
        AmPmDesignator = 2,

        /// <summary>
        /// Millisecond.
        /// </summary>
        Millisecond = 3,

        /// <summary>
        /// Twelve hour (12:00).
        /// </summary>
        Hour12 = 4,

        /// <summary>
        /// Twenty four hour (00:00:00).
        /// </summary>
        Hour24 = 5,

        /// <summary>
        /// Minute.
        /// </summary>
        Minute = 6, 
        
        /// <summary>
        /// Month.
        /// </summary>
        Month = 7,

        /// <summary>
        /// Month name.
        /// </summary>
        MonthName = 8,

        /// <summary>
        /// Other.
        /// </summary>
        Other = 9, 
        
        /// <summary>
        /// Period.
        /// </summary>
        Period = 10,

        /// <summary>
        /// Time zone.
        /// </summary>
        TimeZone = 11,

        /// <summary>
        /// Second.
        /// </summary>
        Second = 12,

        /// <summary>
        /// Year.
        /// </summary>
        Year = 13
    }
}
