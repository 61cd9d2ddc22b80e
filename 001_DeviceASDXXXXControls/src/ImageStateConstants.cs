namespace DeviceASDXXXX.Controls
{
/// <summary>
/// Defines the states of Images
/// </summary>
public struct ImageStateConstants
{
public const string Good = "Good";
public const string Polled = "Polled";
public const string Burst = "Burst";
/// <summary>
/// Lowercase, unlike the other states, so case-sensitive matches must use it exactly.
/// </summary>
public const string Method = "method";
}
}
