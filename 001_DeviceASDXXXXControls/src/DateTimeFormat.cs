/*
 * Numbers the date and time format choices explicitly from 0 to 10, with Custom as 0.
 */
namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Data format
    /// </summary>
    public enum DateTimeFormat
    {
        Custom = 0,
        FullDateTime = 1,
        LongDate = 2,
        LongTime =3,
        MonthDay = 4,
        RFC1123 = 5,
        ShortDate = 6,
        ShortTime = 7,
        SortableDateTime = 8,
        UniversalSortableDateTime = 9,
        YearMonth = 10
    }
}
