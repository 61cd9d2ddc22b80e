namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Delegate used for close method notifications.
    /// </summary>
    /// <param name="val">Given value to close with.</param>
    public delegate void CloseMethodOverlayEventHandler(object val);
}
