namespace DeviceASDXXXX.Controls
{
// Defines the PrivitecEqualType
public struct PrivitecEqualType
{
/// <summary>
/// String forms of PrivitecEqualTypeValue, so keep the numbers in both structs in step.
/// </summary>
public const string Shape = "1";
public const string UserSet = "2";
}

// Defines the PrivitecEqualTypeValue
public struct PrivitecEqualTypeValue
{
public const int ShapeValue = 1;
public const int UserSetValue = 2;
}
}
