namespace DeviceASDXXXX.Controls
{
    // generic delegate to know that Screen in closing.
    public delegate void CloseEventDelegate();

}
