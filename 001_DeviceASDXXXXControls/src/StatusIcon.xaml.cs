/*
 * Shows a localized checkbox for one controller data item and sets its checked state and status
 * from that item. Initialize must run once Device, Controller and Definition are set. It gets the
 * data item, makes it the binding context, marks it NotConfigured, applies the label, enabled
 * state, default check, width, tooltip, margin and visibility, then listens for item and language
 * changes. Item changes are queued onto the UI dispatcher, where the item's definition name checks
 * or unchecks the box.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using uDPI.Data;
using uDPI.Common;
using uDPI.Configuration;
using uDPI.Device;
using uDPI.DataTypes;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// StatusIcon is representing the icon of the status.
    /// </summary>
    public partial class StatusIcon
    {
        public StatusIcon()
        {
            // Builds the XAML tree, so CheckBoxText exists before Initialize touches it.
            InitializeComponent();
        }

        public override void Initialize()
        {
            if (Device == null || Device.Package == null || Device.ResourceProvider == null)
            {
                _Log.Error("AlarmIconControl:: Initialize : Failed to initialize. Device is Null");
                return;
            }

            if (Controller == null || Controller.ResourceProvider == null || Definition == null)
            {
                _Log.Error("AlarmIconControl:: Initialize : Failed to initialize. Controller or Definition is Null");
                return;
            }

            DataItem = Controller.GetOrCreateBindableDataItem(Definition.DataItem) as DataItem;

            // Making the item the DataContext lets the XAML bindings resolve against it.
            DataContext = DataItem;

            // This is set before the PropertyChanged subscription below, so it doesn't reach
            // OnDataItemPropertyChanged.
            DataItem.Status = IOStatus.NotConfigured;

            //get the human readable version of the text associated with each of the alarms
            //we need to check if the Label has been defined explicitly to avoid string constants defined in the device view
            if (!string.IsNullOrEmpty(Definition.Label))
            {
                CheckBoxText.Content = Device.ResourceProvider.GetString(Definition.Label);
            }
            else if (DataItem.Definition != null)
            {
                CheckBoxText.Content = Device.ResourceProvider.GetString(DataItem.Definition.Label);
            }

            CheckBoxText.IsEnabled = Definition.Enabled;

            // IsDefault can only force the box on; otherwise the current checked state is kept as
            // it is.
            CheckBoxText.IsChecked = Definition.IsDefault ? true : CheckBoxText.IsChecked;
          
            // A width of -1 leaves the width from layout in place.
            if (Definition.Width != -1)
            {
                Width = Definition.Width;
            }
            CheckBoxDefinition checkBoxDefinition = Definition as CheckBoxDefinition;

            // The tooltip is always set, but a margin is applied only when the definition is a
            // CheckBoxDefinition.
            SetToolTip();
            if (checkBoxDefinition != null)
            {
                SetMargin(checkBoxDefinition);
            }

            DataItem.PropertyChanged += OnDataItemPropertyChanged;
            CheckBoxText.Visibility = Definition.Visible ? Visibility.Visible : Visibility.Collapsed;
           
            Device.ResourceProvider.LanguageChanged += OnLanguageChanged;
        }
        public void SetBackgroundempty()
        {
            // Off the UI thread the method calls itself through Dispatcher.Invoke, so the status
            // is always written on the UI thread and the caller waits for it.
            if (Dispatcher.CheckAccess())
            {
                // Both conditions are needed: "Dynamic" storage with IsDynamic gives NotAvailable,
                // while "Dynamic" storage without IsDynamic gives Disconnected.
                if (DataItem.Definition != null && DataItem.Definition.StorageType == "Dynamic" && Definition.IsDynamic)
                {
                    DataItem.Status = IOStatus.NotAvailable;
                }
                else
                {
                    DataItem.Status = IOStatus.Disconnected;
                }
            }
            else
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    SetBackgroundempty();
                }));
            }
        }

        private void OnLanguageChanged(string culture)
        {
            if (Device == null || Device.ResourceProvider == null || Definition == null)
            {
                _Log.Error(string.Format("AlarmIconControl:: OnLanguageChanged : Failed to get string {0} from resource provider. Device or Definition is Null", culture));
                return;
            }

            // The label is resolved the same way as at start-up: the control's own label first,
            // otherwise the label of the data item definition.
            if (!string.IsNullOrEmpty(Definition.Label))
            {
                CheckBoxText.Content = Device.ResourceProvider.GetString(Definition.Label);
            }
            else if (DataItem != null && DataItem.Definition != null)
            {
                CheckBoxText.Content = Device.ResourceProvider.GetString(DataItem.Definition.Label);
            }
        }

        protected override void OnDataItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {        
            // BeginInvoke queues the work without blocking the thread that raised the change, and
            // it passes the original sender and arguments on.
            Dispatcher.BeginInvoke(new PropertyChangedEventHandler(OnProcessPropertyChanged),sender,e);
        }

        private void OnProcessPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var dataItem = sender as DataItem;
            if (dataItem == null)
            {

                _Log.Error("AlarmIconControl:: OnProcessPropertyChanged : Failed to typecast sender as DataItem. DataItem is Null");
                return;
            }

            // The branch depends on the item's definition name, not on which property changed. Any
            // change on an item named "ActiveAlert" checks the box, and any change on one named
            // "DeactiveAlert" clears it. Other names leave the box unchanged.
            if (dataItem.Definition.Name.Equals("ActiveAlert"))
            {
                CheckBoxText.IsChecked = true;
            }
            else if (dataItem.Definition.Name.Equals("DeactiveAlert"))
            {
                CheckBoxText.IsChecked = false;
            }
        }
    }
}
