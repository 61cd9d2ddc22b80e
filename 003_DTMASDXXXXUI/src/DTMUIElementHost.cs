/*
 * Hosts a WPF element in Windows Forms and, on disposal, detaches a size-changed handler from the
 * hosted child before base disposal.
 */
using System.Windows;
using System.Windows.Forms.Integration;

namespace DTMASDXXXX.UI
{
    public class DTMUIElementHost : ElementHost
    {
        #region Public method
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                var frameworkElement = Child as FrameworkElement;

                // With no child, or a non-FrameworkElement child, nothing is detached.
                if (frameworkElement != null)
                {
                    //When the control is removed, cleanup
                    SizeChangedEventHandler sizeChangedDel = (SizeChangedEventHandler)
                        SizeChangedEventHandler.CreateDelegate(typeof(SizeChangedEventHandler), this, "childFrameworkElement_SizeChanged");
                    // A newly built delegate with the same target and method equals the registered
                    // one, so this removes it.
                    frameworkElement.SizeChanged -= sizeChangedDel;
                }
            }

            base.Dispose(disposing);
        }
        #endregion
    }
}
