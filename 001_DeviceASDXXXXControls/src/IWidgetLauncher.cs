namespace DeviceASDXXXX.Controls
{
    using uDPI.Device;

    /// <summary>
    /// Interface implemented by UI containers which can launch ad-hoc widgets
    /// </summary>
    public interface IWidgetLauncher : System.IDisposable
    {
        /// <summary>
        /// Gets or sets device on which widget communication happens
        /// </summary>
        IClientDevice Device { get; set; }

        /// <summary>
        /// Launch a widget
        /// </summary>
        /// <param name="widgetName">Widget resource name</param>
        /// <param name="mode">Launch mode as defined in WidgetConstants</param>
        void Launch(string widgetName, string mode);

        /// <summary>
        /// Remove a widget. If it's in modal mode, make sure 
        /// caller has disabled it's UI before
        /// </summary>
        /// <param name="widgetName">Widget resource name</param>
        void Remove(string widgetName);

        /// <summary>
        /// Remove all widgets
        /// </summary>
        void RemoveAll();
    }
}
