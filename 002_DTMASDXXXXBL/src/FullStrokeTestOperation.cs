/*
 * Defines the full-stroke variant of the step test. Each overridden property hands the shared base
 * a fixed string: the test-type key, the stop-operation name, the hold-time item name, the button
 * names and the chart name. CreateSegments passes one fixed current sequence with the hold time to
 * CreateHoldSegments.
 */
using DeviceASDXXXX.Controls;
using System.Collections.Generic;
using uDPI.Log;
using uDPI.UI;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// Full Stroke Test for EDDL DTM.
    /// </summary>
    public class FullStrokeTestOperation : StepTestOperationBase
    {
        public FullStrokeTestOperation(FullStrokeTestOperationDefinition definition, IWidgetController widgetController, ILogger logger)
            : base(definition, widgetController, logger) { }

        protected override string TestType//REQ072
        {
            get { return "FullStroke"; }
        }

        protected override string StopOperationName//REQ072
        {
            get { return "StopFullStrokeTest"; }
        }

        protected override string HoldTimeItemName//REQ072
        {
            get { return "FullStroke_Hold_Time"; }
        }

        protected override string StartButtonName//REQ072
        {
            get { return "Start_FullStroke_Test"; }
        }

        protected override string StopButtonName//REQ072
        {
            get { return "Stop_FullStroke_Test"; }
        }

        protected override string ChartName//REQ072
        {
            get { return "FullStrokeChart"; }
        }

        /// <summary>
        /// Three currents in run order, low 4.0, high 20.0, then low 4.0 again, so the test moves
        /// once to the top and comes back.
        /// </summary>
        private static readonly float[] StepCurrents = new float[]
            {
                //READ_001 ST2
                4.0f,//REQ067
                20.0f,//REQ067
                4.0f//REQ020
            };

        protected override List<TestSegment> CreateSegments(double holdTime)//READ_004 ST2
        {
            return CreateHoldSegments(StepCurrents, holdTime);
        }
    }
}
