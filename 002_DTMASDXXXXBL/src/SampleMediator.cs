/*
 * Exposes the base widget mediator through IWidgetMediator and IDisposable, passing the name and
 * disposal straight to the base class.
 */
using System;
using uDPI;
using uDPI.DataTypes;
using uDPI.HART;
using uDPI.Log;
using uDPI.UI;
using uDPI.UI.Mediators;

namespace DTMASDXXXX.BL
{
    public class SampleMediator : WidgetMediatorBase, IWidgetMediator, IDisposable
    {
        public SampleMediator(string name, IWidgetController deviceWidget, ILogger logger)
            : base(name, deviceWidget, logger)
        {
        }

        /// <summary>
        /// Explicit implementation, reachable only through the interface, returning the base class
        /// name.
        /// </summary>
        string IWidgetMediator.Name
        {
            get { return base.Name; }
        }

        void IDisposable.Dispose()
        {
            base.Dispose();
        }
    }
}
