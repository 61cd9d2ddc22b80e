namespace DeviceASDXXXX.Controls
{
/// <summary>
/// Defines the <see cref="PvGraphMethodHelper" />
/// </summary>
public static class PvGraphMethodHelper
{
/// <summary>
/// A value indicating whether IsPvGraphStarted
/// </summary>
public static bool IsPvGraphStarted;
}
}
