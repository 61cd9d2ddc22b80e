/*
 * Hosts a single tab control that is built from the widget's definition. Initialize runs the base
 * initialization and stops with a logged error if no controller exists. Otherwise it initializes
 * the controller, builds the layout and only then calls Subscribe. BuildLayout takes the first
 * child of the definition's view, which must be a TabControlDefinition, and has the device's
 * control factory create the control that becomes the widget's content. Dispose releases that
 * content if it implements IControl, and then defers to the base.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using uDPI.Configuration;
using uDPI.UI;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Interaction logic for TabWidget.xaml
    /// </summary>
    public partial class TabWidget : WidgetControl
    {
        #region Properties

        /// <summary>
        /// Views the base Definition as a TabWidgetDefinition; the getter yields null when the
        /// definition is of any other type.
        /// </summary>
        public TabWidgetDefinition WidgetDefinition
        {
            get =>
                Definition as TabWidgetDefinition;
            set =>
                Definition = value;
        }


        #endregion

        #region Constructor
        public TabWidget()
        {
            InitializeComponent();
        }
        #endregion

        #region Methods

        protected override IWidgetController CreateDeviceWidget()
        {
            // Without a device no controller is created here, and null is returned.
            if (Device != null)
            {
                return new WidgetController(Device, Logger);
            }
            return null;
        }
        public override void Initialize()
        {
            base.Initialize();
            if (Controller == null)
            {
                Logger.Error("TabWidget :: Initialize :  Failed to initialize. Controller is Null", uDPI.Log.LogType.FileAndServer);
                return;
            }
            Controller.Initialize();
            // The layout passes Controller to the control factory, so it is built after
            // Controller.Initialize and before Subscribe.
            BuildLayout();
            Controller.Subscribe();
        }

        private void BuildLayout()
        {
            if (WidgetDefinition != null && WidgetDefinition.View != null)
            {
                // Only the first child of the view is used; any further children are ignored.
                TabControlDefinition tabControlDefinition = WidgetDefinition.View.Children.FirstOrDefault() as TabControlDefinition;
                if (tabControlDefinition == null)
                {
                    Logger.Error(string.Format("TabWidget:: BuildLayout : Failed to typecast Widget definition children {0} as TabControl Definition. TabControl Definition is Null", WidgetDefinition.View.Children.FirstOrDefault()), uDPI.Log.LogType.FileAndServer);
                    return;
                }
                if (Device == null || Device.ControlFactory == null || Controller == null)
                {
                    Logger.Error(string.Format("TabWidget:: BuildLayout : Failed to Build Layout for {0}. Device or Controller is Null", tabControlDefinition), uDPI.Log.LogType.FileAndServer);
                    return;
                }

                var control = Device.ControlFactory.CreateControl(Controller, tabControlDefinition as uDPI.Common.ControlDefinition);
                // Content is replaced only when the factory returns a control, so a failed build
                // leaves the previous content in place.
                if (control != null)
                {
                    this.Content =control;
                }
            }
        }

        protected override void Dispose(bool isDisposable)
        {
            if (isDisposable)
            {
                if (this.Content != null)
                {
                    // Only content that implements IControl is disposed here; other content is
                    // left to the base disposal.
                    IControl control = this.Content as IControl;
                    if (control != null)
                    {
                        control.Dispose();
                    }
                }
            }
            base.Dispose(isDisposable);
        }
        public void OnCultureChanged(string culture)
        {

        }
        #endregion
    }
}
