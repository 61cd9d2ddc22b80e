namespace DeviceASDXXXX.Controls
{
    using System;
    using System.Windows.Controls;

    /// <summary>
    /// Delegate for Selection Changed
    /// </summary>
    /// <param name="sender">Sender</param>
    /// <param name="e">EventArgs</param>
    public delegate void SelectionChangedDelegate(object sender, SelectionChangedEventArgs e);
}
