/*
 * Defines the small step test as a fixed sequence of values chosen by the start position enum.
 * CreateSegments picks one of three tables, records a conditions text from the table's first
 * value, and passes the table and the hold time to CreateHoldSegments. GetConditions then returns
 * that text.
 */
using System.Collections.Generic;
using System.Globalization;
using DeviceASDXXXX.Controls;
using uDPI.Log;
using uDPI.UI;

namespace DTMASDXXXX.BL
{
    public class SmallStepTestOperation : StepTestOperationBase
    {
        string _conditions;

        /// <summary>
        /// Each table has 25 entries. Every even index repeats the starting value, and the odd
        /// indices step above and then below it by offsets of 0.08, 0.16, 0.32, 0.64, 1.28 and 1.6,
        /// so the sequence returns to the start between steps.
        /// </summary>
        private static readonly float[] StartTwentyFiveCurrents = new[]
        {
            8f, 8.08f, 8f, 7.92f, 8f, 8.16f, 8f, 7.84f, 8f, 8.32f, 8f, 7.68f, 8f,
            8.64f, 8f, 7.36f, 8f, 9.28f, 8f, 6.72f, 8f, 9.6f, 8f, 6.4f, 8f
        };
        private static readonly float[] StartFiftyCurrents = new[]
        {
            12f, 12.08f, 12f, 11.92f, 12f, 12.16f, 12f, 11.84f, 12f, 12.32f, 12f,
            11.68f, 12f, 12.64f, 12f, 11.36f, 12f, 13.28f, 12f, 10.72f, 12f, 13.6f,
            12f, 10.4f, 12f
        };
        private static readonly float[] StartSeventyFiveCurrents = new[]
        {
            16f, 16.08f, 16f, 15.92f, 16f, 16.16f, 16f, 15.84f, 16f, 16.32f, 16f,
            15.68f, 16f, 16.64f, 16f, 15.36f, 16f, 17.28f, 16f, 14.72f, 16f, 17.6f,
            16f, 14.4f, 16f
        };

        public SmallStepTestOperation(
          SmallStepTestOperationDefinition definition,
          IWidgetController widgetController,
          ILogger logger)
          : base(definition, widgetController, logger)
        {

        }

        protected override string TestType { get { return "SmallStep"; } }
        protected override string StopOperationName { get { return "StopSmallStepTest"; } }
        protected override string HoldTimeItemName { get { return "SmallStep_Hold_Time"; } }
        protected override string StartButtonName { get { return "Start_Small_Step_Test"; } }
        protected override string StopButtonName { get { return "Stop_Small_Step_Test"; } }
        protected override string ChartName { get { return "SmallStepChart"; } }

        protected override List<TestSegment> CreateSegments(double holdTime)
        {
            int startPositionIndex = ReadEnumValue("SST_StartPosition");
            // Index 2 selects the seventy-five table and 1 the fifty table. Any other value,
            // including the 0 returned for an unreadable item, selects the twenty-five table.
            var standPositions = startPositionIndex == 2
              ? StartSeventyFiveCurrents
              : startPositionIndex == 1 ? StartFiftyCurrents : StartTwentyFiveCurrents;

            // The text is set only here, so GetConditions returns null until CreateSegments has
            // run.
            _conditions = "Start position " + ToPercent(standPositions[0]).ToString("0", CultureInfo.InvariantCulture) + " %";
            return CreateHoldSegments(standPositions, holdTime);
        }

        protected override string GetConditions() { return _conditions; }

        /// <summary>
        /// Returns 0 when the item is not an EnumDataItem, when any link in the value chain is
        /// null, or when the value text is not an integer.
        /// </summary>
        private int ReadEnumValue(string itemName)
        {
            var enumItem = WidgetController.GetItem(itemName) as EnumDataItem;
            int value;
            if (enumItem == null || enumItem.CurrentEnumDataValue == null
                || enumItem.CurrentEnumDataValue.EnumItemDefinition == null
                || enumItem.CurrentEnumDataValue.EnumItemDefinition.Value == null
                || !int.TryParse(enumItem.CurrentEnumDataValue.EnumItemDefinition.Value.ToString(), out value))
            {
                return 0;
            }

            return value;
        }
    }
}
