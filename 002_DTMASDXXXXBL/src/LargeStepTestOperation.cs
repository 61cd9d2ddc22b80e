/*
 * Defines the large-step variant of the step test. The properties hand the shared base fixed names
 * for the test type, stop operation, hold-time item, buttons and chart. CreateSegments reads the
 * LST_StartPosition enum and picks one of two current sequences. It also records a start-position
 * text for GetConditions and passes the sequence with the hold time to CreateHoldSegments.
 * GetConditions returns only what the latest CreateSegments call stored.
 */
using DeviceASDXXXX.Controls;
using System.Collections.Generic;
using System.Globalization;
using uDPI.Log;
using uDPI.UI;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// Large Step Test for EDDL DTM.
    /// </summary>
    public class LargeStepTestOperation : StepTestOperationBase
    {
        /// <summary>
        /// Text built in CreateSegments and returned by GetConditions; it stays null until
        /// CreateSegments has run.
        /// </summary>
        private string _conditions;//READ008

        public LargeStepTestOperation(LargeStepTestOperationDefinition definition, IWidgetController widgetController, ILogger logger)
            : base(definition, widgetController, logger) { }

        protected override string TestType//REQ072
        {
            get { return "LargeStep"; }
        }

        protected override string StopOperationName//REQ072
        {
            get { return "StopLargeStepTest"; }
        }

        protected override string HoldTimeItemName//REQ072
        {
            get { return "LargeStep_Hold_Time"; }
        }

        protected override string StartButtonName//REQ072
        {
            get { return "Start_Large_Step_Test"; }
        }

        protected override string StopButtonName//REQ072
        {
            get { return "Stop_Large_Step_Test"; }
        }

        protected override string ChartName//REQ072
        {
            get { return "LargeStepChart"; }
        }

        /// <summary>
        /// Fifteen currents that go back to 4.0 between steps. The peaks rise by 1.6 each time,
        /// from 5.6 to 15.2.
        /// </summary>
        private static readonly float[] StartZeroCurrents = new float[]
        {
            //READ_008 ST2
            4.0f,//REQ056
            5.6f,
            4.0f,//REQ058
            7.2f,
            4.0f,
            8.8f,
            4.0f,
            10.4f,
            4.0f,
            12.0f,
            4.0f,//REQ063
            13.6f,
            4.0f,
            15.2f,
            4.0f//REQ067
        };

        /// <summary>
        /// Same pattern shifted up one step: base 5.6 between peaks rising by 1.6, from 7.2 to
        /// 16.8.
        /// </summary>
        private static readonly float[] StartTenCurrents = new float[]
        {
            //READ_008 ST2
            5.6f,//REQ057
            7.2f,//REQ060
            5.6f,
            8.8f,
            5.6f,
            10.4f,
            5.6f,
            12.0f,
            5.6f,
            13.6f,
            5.6f,
            15.2f,
            5.6f,
            16.8f,
            5.6f//REQ067
        };

        protected override List<TestSegment> CreateSegments(double holdTime)
        {
            // READ_008.
            int startPosition = ReadEnumValue("LST_StartPosition");
            // Only enum value 1 selects the 5.6-based sequence. A value of 0, any other value and
            // the 0 that ReadEnumValue returns on a failed read all select the 4.0-based one.
            float[] currents = startPosition == 1 ? StartTenCurrents : StartZeroCurrents;
            // The first current of the chosen array goes through ToPercent and is printed with no
            // decimals in invariant culture, so the text does not depend on the user's locale.
            _conditions = "Start position " + ToPercent(currents[0]).ToString("0", CultureInfo.InvariantCulture) + " %";

            return CreateHoldSegments(currents, holdTime);
        }

        protected override string GetConditions()
        {
            return _conditions;
        }

        #region Helper

        /// <summary>
        /// Returns 0 in each of these cases: the item is missing, it is not an EnumDataItem, any
        /// link of the value chain is null, or its text is not an integer.
        /// </summary>
        private int ReadEnumValue(string itemName)
        {
            EnumDataItem dataItem = WidgetController.GetItem(itemName) as EnumDataItem;
            int value;
            if (dataItem == null || dataItem.CurrentEnumDataValue == null
                || dataItem.CurrentEnumDataValue.EnumItemDefinition == null
                || dataItem.CurrentEnumDataValue.EnumItemDefinition.Value == null
                || !int.TryParse(dataItem.CurrentEnumDataValue.EnumItemDefinition.Value.ToString(), out value))
            {
                return 0;
            }
            return value;
        }

        #endregion
    }
}
