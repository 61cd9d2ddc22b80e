namespace DeviceASDXXXX.Controls
{
    using System;
    using System.Windows.Forms;

    /// <summary>
    /// Interface implementet by device specific screen
    /// </summary>
    public interface IDeviceUIView : IDisposable
    {
        /// <summary>
        /// Initialize the screen with given menuName
        /// This will be called on every screen selection
        /// </summary>
        /// <param name="menuName">Menu name</param>
        /// <returns>Returns true for success and false for fail</returns>
        bool Initialize(string menuName);

        /// <summary>
        /// Callback invoked when it goes online and offline
        /// </summary>
        /// <param name="state">true for online and false for offline</param>
        void OnOnlineStateChanged(bool state);

        /// <summary>
        /// Update the user interface
        /// </summary>
        void Refresh();

        /// <summary>
        /// Invoked before releasing the object. Check if application is good to release the control
        /// </summary>
        /// <returns>Returns true on success and false for fail</returns>
        bool PrepareToRelease();

        /// <summary>
        /// Event to tell that control is closing
        /// </summary>
        event CloseEventDelegate Close;
    }
}
