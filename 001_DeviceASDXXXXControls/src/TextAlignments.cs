namespace DeviceASDXXXX.Controls
{
// Defines the TextAlignments
public struct TextAlignments
{
/// <summary>
/// Capitalized, unlike Alignments.Left and Right, which are lowercase.
/// </summary>
public const string Left = "Left";
public const string Right = "Right";
}
}
