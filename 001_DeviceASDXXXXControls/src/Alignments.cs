/*
 * Holds alignment names as lowercase string constants, unlike TextAlignments, whose values are
 * capitalized.
 */
namespace DeviceASDXXXX.Controls
{
public struct Alignments
{
public const string Center = "center";
public const string Left = "left";
public const string Right = "right";
public const string Stretch = "stretch";
public const string Bottom = "bottom";
public const string Top = "top";
public const string Justify = "justify";
}
}
