namespace DeviceASDXXXX.Controls
{
/// <summary>
/// Defines the name of variable limits type
/// </summary>
public struct VariableLimitsType
    {
    public const string Dynamic = "Dynamic";
    public const string Static = "Static";
    /// <summary>
    /// The two names joined into one string, not a bit flag.
    /// </summary>
    public const string StaticDynamic = "StaticDynamic";
    }
}
