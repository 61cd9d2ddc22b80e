namespace DTMASDXXXX.BL
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using uDPI.Common;
    using uDPI.DataTypes;
    using uDPI.Log;
    using uDPI.UI;
    using uDPI.UI.Mediators;
    using uDPI.DataTypes.DataValues;

    /// <summary>
    /// This Mediator is to handle Extended params widget for DPort Using pressure module
    /// </summary>
    public class ExtendedParametersMediator : WidgetMediatorBase, IWidgetMediator
    {
        /// <summary>
        /// CAL type 1 pairs with the C1 control type and 2 with C2. These values are compared
        /// against privitec_cal_type and written to privitec_ctype_select.
        /// </summary>
        private const Byte SelectC1 = 1;
        private const Byte SelectC2 = 2;

        /// <summary>
        /// Constructs a ExtendedParametersMediator 
        /// </summary>
        /// <param name="name">Name of Mediator</param>
        /// <param name="deviceWidget">Host IDeviceWidget</param>
        /// <param name="logger">Logger instance</param>        
        public ExtendedParametersMediator(string name, IWidgetController deviceWidget, ILogger logger)
            : base(name, deviceWidget, logger)
        {
        }
        
        /// <summary>
        /// WidgetActivate method to use Control Type feature in Extended Parameters screen
        /// </summary>
        public override void OnWidgetActivate()
        {
            // Call parent method
            base.OnWidgetActivate();
            // Update control type enability
            UpdateControlTypeEnability();
        }

        /// <summary>
        /// Read action method to update Control Type feature in Extended Parameters screen
        /// </summary>
        /// <param name="source">Source of Read Action</param>
        /// <param name="eventArgs">Event Argument</param>
        public override void OnPostReadAction(object source, ReadResultItemsEventArgs eventArgs)
        {
            // Call parent method
            base.OnPostReadAction(source, eventArgs);
            // Without a response there is nothing to copy into the local selectors, so only the
            // base handling applies.
            if (eventArgs == null || eventArgs.Response == null)
            {
                return;
            }
            // Update control type selection
            UpdateControlTypeSelection(eventArgs.Response);
        }

        /// <summary>
        /// Write action method to update Control Type feature in Extended Parameters screen
        /// </summary>
        /// <param name="source">Source of Read Action</param>
        /// <param name="eventArgs">Event Argument</param>
        public override void OnPreWriteAction(object source, WriteItemsEventArgs eventArgs)
        {
            // With nothing to write or no controller, the items go to the base unchanged.
            if (eventArgs == null || eventArgs.ItemsToWrite == null || eventArgs.ItemsToWrite.Count <= 0 ||
                _WidgetController == null)
            {
                base.OnPreWriteAction(source, eventArgs);
                return;
            }
            // Copy the original items to be written
            DpiList<WriteSpecifier> updatedWriteSpecifiers = new DpiList<WriteSpecifier>();
            // Iterating over a copy lets AddControlTypeWrite append to eventArgs.ItemsToWrite
            // during the loop. The appended items are not themselves visited.
            updatedWriteSpecifiers.AddRange(eventArgs.ItemsToWrite);
            foreach (WriteSpecifier writeSpecifier in updatedWriteSpecifiers)
            {
                // Null check for write specifier and it's value 
                if (writeSpecifier == null || writeSpecifier.Value == null || writeSpecifier.Value.Value == null)
                {
                    continue;
                }
                // Validate the write specifier name
                switch (writeSpecifier.Name)
                {
                    // C1 Control Type
                    case "privitec_c1_type_local":                        
                        // Add control type write for C1 works only when C1 type is selected for the current CAL type.
                        AddControlTypeWrite(eventArgs, SelectC1, writeSpecifier.Value.Value);
                        break;
                    // C2 Control Type
                    case "privitec_c2_type_local":                        
                        // Add control type write for C2 works only when C2 type is selected for the current CAL type.
                        AddControlTypeWrite(eventArgs, SelectC2, writeSpecifier.Value.Value);
                        break;
                }
            }
            
            // Call parent method after modifying the original items and values
            base.OnPreWriteAction(source, eventArgs);
        }

        /// <summary>
        /// Write action method to update Control Type feature in Extended Parameters screen
        /// </summary>
        /// <param name="source">Source of Write Action</param>
        /// <param name="eventArgs">Event Argument</param>
        public override void OnPostWriteAction(object source, WriteResultItemsEventArgs eventArgs)
        {
            // Call parent method
            base.OnPostWriteAction(source, eventArgs);
            if (eventArgs == null || eventArgs.WriteResults == null || _WidgetController == null)
            {
                return;
            }
            // Check whether control type selector written success then re-read to update accordingly
            if (eventArgs.WriteResults.Find(R => R.Name.Equals("privitec_ctype_select")) != null)
            {
                // A written selector means the device's C1 or C2 type may have changed. Both are
                // re-read, together with the CAL type, to refresh the selectors. Any result under
                // that name triggers this, whatever its status.
                ReadControlType();
            }

            // True when at least one Command172Items entry in this batch was written with a good
            // status.
            bool command172Written = eventArgs.WriteResults.Find(R => Command172Items.Contains(R.Name) && !R.IsStatusBad()) != null;
            bool sensitivityWritten = eventArgs.WriteResults.Find(R => R.Name.Equals("privitec_sensitivity_fine")) != null;
            // A sensitivity write anywhere in the same batch suppresses the re-send, even if that
            // write had a bad status.
            if (command172Written && !sensitivityWritten)
            {
                WriteSensitivityFineAgain();
            }
        }

        #region Private Methods

        /// <summary>
        /// Helper method to add control type parameters writes. 
        /// This will be used when write if performed for C1 Control Type and C2 Control Type screen widget on DPort Extended Parameters screen
        /// </summary>
        /// <param name="eventArgs">Defines the Actual write specifiers</param>
        /// <param name="select">Defines the Control type select</param>
        /// <param name="value">Defines the value to be written for the respective control type</param>
        private void AddControlTypeWrite(WriteItemsEventArgs eventArgs, Byte select, Object value)
        {
            Byte selected_index;
            // Validate the write specifier value
            if (!Byte.TryParse(value.ToString(), out selected_index))
            {
                _Log.Error("ExtendedParametersMediator :: AddControlTypeWrite : Invalid type index " + value);
                return;
            }
            // Check current CAL type matches with control type selection
            Byte connectedCALType;
            // If the CAL type item is missing or unparsable, connectedCALType stays 0 and the
            // mismatch path runs. Example: CAL type 2 with a C1 edit is rejected.
            if (!TryGetByte("privitec_cal_type", out connectedCALType) || connectedCALType != select)
            {                
                _Log.Error($"ExtendedParametersMediator :: AddControlTypeWrite : C{select} Type is not applied for the CAL type {connectedCALType}");
                // MessageBox.Show is modal, so this pre-write step waits for the user before the
                // write continues.
                MessageBox.Show(GetString("ctype_cal_mismatch", "This control type is not used by the active CAL type of the device."), GetString("ControlType_label", "Calibration Type"), MessageBoxButton.OK, MessageBoxImage.Warning);
                // Read again to load the actual control type and enforce UI not to allow invalid type write
                ReadControlType();
                return;
            }
            // Add control type selection
            eventArgs.ItemsToWrite.Add(new WriteSpecifier("privitec_ctype_select", new ByteValue(select)));
            // Add 5 level type
            eventArgs.ItemsToWrite.Add(new WriteSpecifier("privitec_ctype_index", new ByteValue(selected_index)));
                                    
        }

        /// <summary>
        /// Helper method to write the sensitivity fine again, incase it is not get written after deriving from control type write.
        /// </summary>
        private void WriteSensitivityFineAgain()
        {
            Byte sensitivityFine;
            // If the cached sensitivity is missing or not a byte, nothing is re-sent.
            if (!TryGetByte("privitec_sensitivity_fine", out sensitivityFine))
                return;

            DpiList<WriteSpecifier> writeSpecifiers =
                new DpiList<WriteSpecifier>
                {
                    // Sensitivity Fine
                    new WriteSpecifier("privitec_sensitivity_fine", new ByteValue(sensitivityFine))
                };
            // WriteAsync method
            _WidgetController.WriteAsync(
                new OperationContext { OperationMode = OperationMode.Parameterization },
                writeSpecifiers,
                delegate (DpiList<WriteResult> writeResponse)
                {
                    // A null response, a missing item and a bad status are all logged as the same
                    // failure.
                    WriteResult WR            = writeResponse?.Find(W => W.Name.Equals("privitec_sensitivity_fine"));
                    if (WR ==null || WR.IsStatusBad())
                        _Log.Error("ExtendedParametersMediator :: WriteSensitivityFineAgain : Failed to write the 5 level sensitivity " + sensitivityFine);
                });
        }

        /// <summary>
        /// Helper method to read the control type and update the 5 selector screen widgit accordingly
        /// </summary>
        private void ReadControlType()
        {
            DpiList<ReadSpecifier> readSpecifiers =
                new DpiList<ReadSpecifier>
                {
                    new ReadSpecifier("privitec_c1_type"),
                    new ReadSpecifier("privitec_c2_type"),
                    new ReadSpecifier("privitec_cal_type")
                };
            // ReadAsync method
            _WidgetController.ReadAsync(
                new OperationContext { OperationMode = OperationMode.Parameterization },
                readSpecifiers,
                delegate (DpiList<ReadResult> readResponse)
                {
                    if(readResponse!=null)
                        UpdateControlTypeSelection(readResponse);
                });
        }

        /// <summary>
        /// Helper method to select the 5 selector screen widgit based on the read responses
        /// </summary>
        /// <param name="readResults"></param>
        private void UpdateControlTypeSelection(DpiList<ReadResult> readResults)
        {
            if (_WidgetController == null)
            {
                return;
            }
            
            bool itemsUpdated = false;
            string readCalType = null;
            // Only results with a name, a good status and a non-null value are used. Unrelated
            // names in the list are ignored.
            foreach (ReadResult readResult in readResults)
            {
                // Check whether read result is valid
                if (readResult == null || readResult.Name == null || readResult.IsStatusBad() || readResult.GetValue() == null)
                {
                    continue;
                }
                // Update 5 level selector selection for respective control type
                switch (readResult.Name)
                {
                    // C1 Control Type
                    case "privitec_c1_type":
                        // The device value is copied into the local item whose control the
                        // enability code looks up under the same name.
                        _WidgetController.SetValue("privitec_c1_type_local",
                            readResult.GetValue().ToString());
                        itemsUpdated = true;
                        break;
                    // C2 Control Type
                    case "privitec_c2_type":
                        _WidgetController.SetValue("privitec_c2_type_local",
                            readResult.GetValue().ToString());
                        itemsUpdated = true;
                        break;
                    // CAL Type
                    case "privitec_cal_type":
                        // The fresh CAL type is handed on directly, so enability does not depend
                        // on the cached item already holding it.
                        readCalType = readResult.GetValue().ToString();
                        itemsUpdated = true;
                        break;
                }
            }
            // Update enability
            if (itemsUpdated)
            {
                // If the batch held no CAL type, readCalType stays null and enability falls back
                // to the cached privitec_cal_type item.
                UpdateControlTypeEnability(readCalType);
            }
        }

        /// <summary>
        /// Helper method to update control type selection enability Controlled by current CAL type value
        /// </summary>
        private void UpdateControlTypeEnability()
        {
            UpdateControlTypeEnability(null);
        }

        /// <summary>
        /// Helper method to update control type selection enability controlled by current CAL type value
        /// </summary>
        /// <param name="readCalType">Freshly read CAL type value. If provided, UI enability will be updated with this value, else with the cached value.</param>
        private void UpdateControlTypeEnability(string readCalType)
        {
            if (_WidgetController == null)
            {
                return;
            }
            // Try Get Current CAL type
            Byte calType;
            // A missing or unparsable CAL type disables both selectors. Otherwise at most one is
            // enabled: CAL type 2 enables C2 only, and a type other than 1 or 2 enables neither.
            bool valid = readCalType != null ? Byte.TryParse(readCalType, out calType) : TryGetByte("privitec_cal_type", out calType);
            // Update C1 Selection to enable/disable us
            var c1TypeWidget = _WidgetController.GetControl("privitec_c1_type_local");
            if (c1TypeWidget != null)
            {
                c1TypeWidget.Enabled = valid && calType == SelectC1;
            }
            // Update C2 Selection to enable/disable us
            var c2TypeWidget = _WidgetController.GetControl("privitec_c2_type_local");
            if (c2TypeWidget != null)
            {
                c2TypeWidget.Enabled = valid && calType == SelectC2;
            }
        }


        /// <summary>
        /// Gets the value of an item present in Widgetcontroller as a view model.
        /// </summary>
        /// <param name="itemName">Item Name</param>
        /// <param name="value">contains 8-bit unsigned integer value of the specifier</param>
        /// <returns></returns>
        private Boolean TryGetByte(String itemName, out Byte value)
        {
            // value is always 0 when false is returned.
            value = 0;
            uDPI.Data.IDataItem item = _WidgetController?.GetItem(itemName);
            return item != null && item.Value != null && Byte.TryParse(item.Value.ToString(), out value);
        }

        /// <summary>
        /// Helper method to get the process variables parameter error string
        /// </summary>
        /// <param name="key">Error key</param>
        /// <param name="defaultText">Error text if the key is not available</param>
        /// <returns>Error key text</returns>
        private String GetString(String key, String defaultText)
        {
            string errorString = _ResourceProvider?.GetString(key);
            // A provider that echoes the key back for a missing entry is treated like one with no
            // entry, and the default text is used.
            if (!String.IsNullOrEmpty(errorString) && !(errorString == key))
            {
                return errorString;
            }
            return defaultText;
        }

        /// <summary>
        /// Command 172 item list
        /// </summary>
        private static readonly List<string> Command172Items = new List<string>
        {
            "privitec_range",
            "privitec_split",
            "privitec_equal",
            "privitec_rada",
            "privitec_speed",
            "privitec_pgain",
            "privitec_igain",
            "privitec_dgain",
            "privitec_zeroup",
            "privitec_alarm1l",
            "privitec_alarm1h",
            "privitec_alarm2l",
            "privitec_alarm2h",
            "privitec_span",
            "privitec_shut",            
            "privitec_deadzone",
            "privitec_output",
            "privitec_fullopen",
            "privitec_pid_group",
            "privitec_slow_start",
            "privitec_cnl_code",
            "privitec_gap_cnl_code",
            "privitec_fdgn_code",
            "privitec_control_mode",
            "privitec_pst_onoff",
            "privitec_pst_ramp",
            "privitec_pst_response_time",
            "privitec_pst_cmd",
            "PST_TimeInterval",
        };

        #endregion

        #region Interface implementation

        /// <summary>
        /// Gets the name of control
        /// </summary>
        string IWidgetMediator.Name
        {
            get { return Name; }
        }

        #endregion

        #region System.IDisposable Members

        /// <summary>
        /// Common disposal class implemented using the Dispose pattern 
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose();
        }

        #endregion
    }
}
