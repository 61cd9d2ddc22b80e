namespace DeviceASDXXXX.Controls
{
// Defines the various types of orientation.
public struct OrientationType
{
/// <summary>
/// Capitalized strings matching the names of the WPF Orientation enum members.
/// </summary>
public const string Vertical = "Vertical";
public const string Horizontal = "Horizontal";
}
}
