using DeviceASDXXXX.Controls;
using System.Collections.Generic;
using uDPI.Log;
using uDPI.UI;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// Normal Step Test for EDDL DTM.
    /// </summary>
    public class NormalStepTestOperation : StepTestOperationBase
    {
        /// <summary>
        /// Supplies only item names and the current table; the run itself comes from
        /// StepTestOperationBase.
        /// </summary>
        public NormalStepTestOperation(NormalStepTestOperationDefinition definition, IWidgetController widgetController, ILogger logger)
            : base(definition, widgetController, logger) { }

        /// <summary>
        /// A small test can have its own "test type" value.
        /// </summary>
        protected override string TestType//REQ072
        {
            get { return "NormalStep"; }
        }

        protected override string StopOperationName//REQ072
        {
            get { return "StopNormalStepTest"; }
        }

        protected override string HoldTimeItemName//REQ072
        {
            get { return "NormalStep_Hold_Time"; }
        }

        protected override string StartButtonName//REQ072
        {
            get { return "Start_Normal_Step_Test"; }
        }

        protected override string StopButtonName//REQ072
        {
            get { return "Stop_Normal_Step_Test"; }
        }

        protected override string ChartName//REQ072
        {
            get { return "NormalStepChart"; }
        }

        // READ_002
        private static readonly float[] StepCurrents = new float[]
            {
                //READ_002 ST2
                4.0f,//REQ043
                8.0f,//REQ048
                12.0f,//REQ053
                16.0f,//REQ055
                20.0f,//REQ056
                16.0f,//REQ057
                12.0f,//REQ058
                8.0f,//REQ060
                4.0f//REQ061
            };

        /// <summary>
        /// Climbs 4, 8, 12, 16, 20 in steps of 4 and comes back down the same steps to 4, holding
        /// each for holdTime. The peak of 20 is visited once.
        /// </summary>
        protected override List<TestSegment> CreateSegments(double holdTime)//READ_005ST2
        {
            return CreateHoldSegments(StepCurrents, holdTime);
        }
    }
}
