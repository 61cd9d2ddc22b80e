namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Close overlay event.
    /// </summary>
    /// <param name="sender">Given sender.</param>
    public delegate void CloseOverlayEventHandler(object sender);
}
