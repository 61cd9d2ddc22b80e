namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Overlay finish method handler.
    /// </summary>
    public delegate void OverlayFinishMethodEventHandler(object sender, uDPI.UI.IMethodPage currentPage);
}
