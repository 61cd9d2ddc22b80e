/*
 * Holds storage kind names, matching the Static and Dynamic strings of VariableLimitsType.
 */
namespace DeviceASDXXXX.Controls
{
// Defines the StorageType.
public struct StorageType
{
public const string Static = "Static";
public const string Dynamic = "Dynamic";
}
}
