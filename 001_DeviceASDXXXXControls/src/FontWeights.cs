/*
 * Holds the font weight names as capitalized string constants.
 */
namespace DeviceASDXXXX.Controls
{
// Defines the FontWeights
public struct FontWeights
{
public const string Normal = "Normal";
public const string SemiBold = "SemiBold";
public const string Bold = "Bold";
}
}
