namespace DTMASDXXXX.BL
{
    /// <summary>
    /// This class contains all the Control names used for the Method Execution.
    /// </summary>
    public static class ParameterConstants
    {
        #region Constant Declarations
        /// <summary>
        /// constatnt for full stroke hold time.
        /// </summary>
        public const string FullStrokeHoldTime = "FullStroke_Hold_Time";
        /// <summary>
        /// constatnt for normal step hold time.
        /// </summary>
        public const string NormalStepHoldTime = "NormalStep_Hold_Time";
        /// <summary>
        /// constatnt for large step hold time.
        /// </summary>
        public const string LargeStepHoldTime = "LargeStep_Hold_Time";
        /// <summary>
        /// constatnt for small step hold time.
        /// </summary>
        public const string SmallStepHoldTime = "SmallStep_Hold_Time";
        /// <summary>
        /// constatnt for trace hold time.
        /// </summary>
        public const string TraceHoldTime = "Trace_Hold_Time";
        /// <summary>
        /// constatnt for pv valve value.
        /// </summary>
        public const string PVvalveValue = "PVvalveValue";
        /// <summary>
        /// constatnt for sv valve valua.
        /// </summary>
        public const string SVvalveValue = "SVvalveSValue";

        /// <summary>
        /// constatnt for loop current.
        /// </summary>
        public const string LoopCurrent = "loopCurrent";

        /// <summary>
        /// constatnt to display large step start button.
        /// </summary>
        public const string LargeStepTestStartButton = "Start_Large_Step_Test";
        /// <summary>
        /// constatnt to enable large step string button.
        /// </summary>
        public const string LST_StartPosition = "LST_StartPosition";
        /// <summary>
        /// constatnt to enable normal step test start button.
        /// </summary>
        public const string NormalStepTestStartButton = "Start_Normal_Step_Test";
        /// <summary>
        /// constatnt to enable small step test start button.
        /// </summary>
        public const string SmallStepTestStartButton = "Start_Small_Step_Test";
        /// <summary>
        /// constatnt to display ssm start position.
        /// </summary>
        public const string SST_StartPosition = "SST_StartPosition";
        /// <summary>
        /// constatnt to enable the fullstroke test start button.
        /// </summary>
        public const string FullStrokeTestStartButton = "Start_FullStroke_Test";

        /// <summary>
        /// constatnt to call start position constant.
        /// </summary>
        public const string StartPosition = "Start_Position";
        /// <summary>
        /// constatnt to display ramp rate.
        /// </summary>
        public const string RampRate = "Ramp_Rate";
        /// <summary>
        /// constatnt to dispaly end position.
        /// </summary>
        public const string EndPosition = "End_Position";
        /// <summary>
        /// constatnt to enable trace test start button.
        /// </summary>
        public const string TraceTestStartButton = "Start_Trace_Test";
        /// <summary>
        /// constatnt to enable pst test start button.
        /// </summary>
        public const string PSTTestStartButton = "Start_PST_Test";
        /// <summary>
        /// constatnt to display privitec_pst_cmd.
        /// </summary>
        public const string CommandSet = "privitec_pst_cmd";
        /// <summary>
        /// constatnt to call ramp time.
        /// </summary>
        public const string RampTime = "privitec_pst_ramp";
        /// <summary>
        /// constatnt to dispaly response time.
        /// </summary>
        public const string ResponseTime = "privitec_pst_response_time";
        /// <summary>
        /// constatnt to dispaly test result.
        /// </summary>
        public const string PST_TestResult = "PST_Test_Result";
        /// <summary>
        /// constatnt to dispaly pst result good.
        /// </summary>
        public const string PSTResultGood = "Good";
        /// <summary>
        /// constatnt to dispaly pst result bad.
        /// </summary>
        public const string PSTResultBad = "Bad";
        /// <summary>
        /// constatnt to call pressure data value.
        /// </summary>
        public const string PressureDataValue = "PressureDataValue";
        /// <summary>
        /// constatnt to display increase rate.
        /// </summary>
        public const string IncreaseRate = "IncreaseRate";
        /// <summary>
        /// constatnt to enable out 1 pressure value.
        /// </summary>
        public const string Out1PressureValue = "out1_pressure";

        /// <summary>
        /// constatnt to enable valvesignature hold time.
        /// </summary>
        public const string ValveSignatureHoldTime = "ValveSignature_Hold_Time";
        /// <summary>
        /// constatnt to valvesignature test start button.
        /// </summary>
        public const string ValveSignatureTestStartButton = "Start_ValveSignature_Test";


        // Device Paramete Reset constants.

        /// <summary>
        /// constatnt for compliance low volatage.
        /// </summary>
        public const string ComplianceLowVoltage = "Compliance_Voltage_Low";
        /// <summary>
        /// constatnt for compliance high volatage.
        /// </summary>
        public const string ComplianceHighVoltage = "Compliance_Voltage_High";
        /// <summary>
        /// constatnt for low loop current.
        /// </summary>
        public const string LowLoopCurrent = "Loop_Current_Low";
        /// <summary>
        /// constatnt for loop fixed mode.
        /// </summary>
        public const string  LoopFixedMode = "Loop_Fixed_Mode";
        /// <summary>
        /// constatnt for friction mode.
        /// </summary>
        public const string FrictionMode = "Friction_Mode";
        /// <summary>
        /// constatnt to display damping low two.
        /// </summary>
        public const string DampingLowTwo = "2_Damping_Low";
        /// <summary>
        /// constatnt to display nump low one value.
        /// </summary>
        public const string DampingLowOne = "1_Damping_Low";
        /// <summary>
        /// constatnt for use shape mode.
        /// </summary>
        public const string UseShapeMode = "Use_Shape_Mode";
        /// <summary>
        /// constatnt to disaply low tune points.
        /// </summary>
        public const string LowTunePoint = "Tune_Point_Low";
        /// <summary>
        /// constatnt to disaply high tune points.
        /// </summary>
        public const string HighTunePoint = "Tune_Point_High";

        /// <summary>
        /// constatnt for pst fail.
        /// </summary>
        public const string PSTFail = "PST_Fail";
        /// <summary>
        /// constatnt to display adjust minumum time points.
        /// </summary>
        public const string AdjustMinTunePoint = "Tune_Point_Adjust_Min";
        /// <summary>
        /// constatnt to display adjust max tune point.
        /// </summary>
        public const string AdjustMaxTunePoint = "Tune_Point_Adjust_Max";
        /// <summary>
        /// constatnt for deviation error range.
        /// </summary>
        public const string DeviationError = "Deviation_Error";
        /// <summary>
        /// constatnt to display small angle.
        /// </summary>
        public const string SmallAngle = "AngleSmall";
        /// <summary>
        /// constatnt for fail tuning.
        /// </summary>
        public const string FailTuning = "Tuning_Fail";
        /// <summary>
        /// constatnt for center position error.
        /// </summary>
        public const string CenterPositionError = "Center_Position_Error";
        /// <summary>
        /// constatnt to enable not calibraed two.
        /// </summary>
        public const string NotCalibratedTwo = "Not_Calibrated_2";

        /// <summary>
        /// constatnt to enable not calibraed one.
        /// </summary>
        public const string NotCalibratedOne = "Not_Calibrated_1";


        /// <summary>
        /// constatnt to display low suppy pressure limit.
        /// </summary>
        public const string LowSupplyPressureLimit = "Supply_Pressure_Low_Limit";
        /// <summary>
        /// constatnt to display high supply pressure.
        /// </summary>
        public const string HighSupplyPressureLimit = "Supply_Pressure_High_Limit";


        /// <summary>
        /// constatnt to display low temp sensor limit.
        /// </summary>
        public const string LowTemperatureSensorLimit = "Temperature_Sensor_Low_Limit";
        /// <summary>
        /// constatnt to display high temp sensor limit.
        /// </summary>
        public const string HighTemperatureSensorLimit = "Temperature_Sensor_High_Limit";

        /// <summary>
        /// constatnt to display low positioner sensor limit.
        /// </summary>
        public const string LowPositionerSensorLimit = "Positioner_Sensor_Low_Limit";
        /// <summary>
        /// constatnt to display high postioner sensor limit.
        /// </summary>
        public const string HighPositionerSensorLimit = "Positioner_Sensor_High_Limit";

        /// <summary>
        /// constatnt to display high loop current.
        /// </summary>
        public const string HighLoopCurrent = "Loop_Current_High";

        /// <summary>
        /// constatnt for priority alert.
        /// </summary>
        public const string PriorityAlert = "PriorityAlert";

        /// <summary>
        /// constatnt to display int gain value.
        /// </summary>
        public const string IGainValue = "privitec_igain";
        /// <summary>
        /// constatnt to display int gain converted value.
        /// </summary>
        public const string IGainConvertedValue = "privitec_igain_local";

        /// <summary>
        /// constatnt for seating pressure.
        /// </summary>
        public const string SeatingPressure = "Seating_Pressure";


        /// <summary>
        /// constatnt to enable progressign gain average values.
        /// </summary>
        public const string Average = "Average";
        /// <summary>
        /// constatnt to enable progressign gain max value.
        /// </summary>
        public const string Max = "Max";
        /// <summary>
        /// constatnt to enable progressign gain min value.
        /// </summary>
        public const string Min = "Min";

        /// <summary>
        /// constatnt to sispaly spring range.
        /// </summary>
        public const string SpringRange = "Spring_Range";
        /// <summary>
        /// constatnt to enable range to value.
        /// </summary>
        public const string RangeToValue = "Range_To_Value";

        /// <summary>
        /// constatnt to enable large step initial value.
        /// </summary>
        public const string LST_InitialParamaterValue = "LST_InitialParameterValue";
        /// <summary>
        /// constatnt to dispaly large step flowing parameter one value.
        /// </summary>
        public const string LST_FlowingParameterOneValue = "LST_FlowingParameterOneValue";
        /// <summary>
        /// constatnt to enable large step flowing parameter two values.
        /// </summary>
        public const string LST_FlowingParameterTwoValue = "LST_FlowingParameterTwoValue";
        /// <summary>
        /// constatnt to enable large step flowing parameter three values.
        /// </summary>
        public const string LST_FlowingParameterThreeValue = "LST_FlowingParameterThreeValue";
        /// <summary>
        /// constatnt to enable large step flowing parameter four values.
        /// </summary>
        public const string LST_FlowingParameterFourValue = "LST_FlowingParameterFourValue";
        /// <summary>
        /// constatnt to enable large step flowing parameter five values.
        /// </summary>
        public const string LST_FlowingParameterFiveValue = "LST_FlowingParameterFiveValue";
        /// <summary>
        /// constatnt to enable large step flowing parameter six values.
        /// </summary>
        public const string LST_FlowingParameterSixValue = "LST_FlowingParameterSixValue";
        /// <summary>
        /// constatnt to enable large step flowing parameter seven values.
        /// </summary>
        public const string LST_FlowingParameterSevenValue = "LST_FlowingParameterSevenValue";
        /// <summary>
        /// constatnt to enable large step flowing parameter eight values.
        /// </summary>
        public const string LST_FlowingParameterEightValue = "LST_FlowingParameterEightValue";
        /// <summary>
        /// constatnt to enable large step flowing parameter nine values.
        /// </summary>
        public const string LST_FlowingParameterNineValue = "LST_FlowingParameterNineValue";
        /// <summary>
        /// constatnt to enable large step flowing parameter ten values.
        /// </summary>
        public const string LST_FlowingParameterTenValue = "LST_FlowingParameterTenValue";
        /// <summary>
        /// constatnt to enable large step flowing parameter eleven values.
        /// </summary>
        public const string LST_FlowingParameterElevenValue = "LST_FlowingParameterElevenValue";
        /// <summary>
        /// constatnt to enable large step flowing parameter twelve values.
        /// </summary>
        public const string LST_FlowingParameterTwelveValue = "LST_FlowingParameterTwelveValue"; 
        /// <summary>
        /// constatnt to enable large step flowing parameter thirteen values.
        /// </summary>
        public const string LST_FlowingParameterThirteenValue = "LST_FlowingParameterThirteenValue";


        /// <summary>
        /// constatnt to disaply large step test result status as pass, fail or cancel.
        /// </summary>
        public const string LST_FinishParamaterValue = "LST_FinishParamaterValue";

        /// <summary>
        /// constatnt to disaply large step test result status as heading for pass, fail or cancel.
        /// </summary>
        public const string LST_InitialParameter = "LST_InitialParameter";
        /// <summary>
        /// constatnt to enable large step flowing parameter one.
        /// </summary>
        public const string LST_FlowingParameterOne = "LST_FlowingParameterOne";
        /// <summary>
        /// constatnt to enable large step flowing parameter two.
        /// </summary>
        public const string LST_FlowingParameterTwo = "LST_FlowingParameterTwo";
        /// <summary>
        /// constatnt to enable large step flowing parameter three.
        /// </summary>
        public const string LST_FlowingParameterThree = "LST_FlowingParameterThree";
        /// <summary>
        /// constatnt to enable large step flowing parameter four.
        /// </summary>
        public const string LST_FlowingParameterFour = "LST_FlowingParameterFour";
        /// <summary>
        /// constatnt to enable large step flowing parameter five.
        /// </summary>
        public const string LST_FlowingParameterFive = "LST_FlowingParameterFive";
        /// <summary>
        /// constatnt to enable large step flowing parameter six.
        /// </summary>
        public const string LST_FlowingParameterSix = "LST_FlowingParameterSix";
        /// <summary>
        /// constatnt to enable large step flowing parameter seven.
        /// </summary>
        public const string LST_FlowingParameterSeven = "LST_FlowingParameterSeven";
        /// <summary>
        /// constatnt to enable large step flowing parameter eight.
        /// </summary>
        public const string LST_FlowingParameterEight = "LST_FlowingParameterEight";
        /// <summary>
        /// constatnt to enable large step flowing parameter nine.
        /// </summary>
        public const string LST_FlowingParameterNine = "LST_FlowingParameterNine";
        /// <summary>
        /// constatnt to enable large step flowing parameter ten.
        /// </summary>
        public const string LST_FlowingParameterTen = "LST_FlowingParameterTen";
        /// <summary>
        /// constatnt to enable large step flowing parameter eleven.
        /// </summary>
        public const string LST_FlowingParameterEleven = "LST_FlowingParameterEleven";
        /// <summary>
        /// constatnt to enable large step flowing parameter twelve.
        /// </summary>
        public const string LST_FlowingParameterTwelve = "LST_FlowingParameterTwelve";
        /// <summary>
        /// constatnt to enable large step flowing parameter thirteen.
        /// </summary>
        public const string LST_FlowingParameterThirteen = "LST_FlowingParameterThirteen";

        /// <summary>
        /// constatnt to disaply large step test result status for pass, fail or cancel.
        /// </summary>
        public const string LST_FinishParameter = "LST_FinishParameter";

        /// <summary>
        /// constatnt to disaplyful stroke test initial test result as pass, fail or cancel.
        /// </summary>
        public const string  FST_InitialParameter = "FST_InitialParameter";
        /// <summary>
        /// constatnt to disaplyfull stroke test initial test result value pass, fail or cancel.
        /// </summary>
        public const string FST_InitialParameterValue = "FST_InitialParameterValue";


        /// <summary>
        /// constatnt to display full stroke test flowing parameter as pass, fail, cancel.
        /// </summary>
        public const string  FST_FlowingParameter = "FST_FlowingParameter";
        /// <summary>
        /// constatnt to display full stroke test flowing parameter value pass, fail or cancel.
        /// </summary>
        public const string FST_FlowingParameterValue = "FST_FlowingParameterValue";

        /// <summary>
        /// constatnt to display full stroke test finish stage test result.
        /// </summary>
        public const string FST_FinishParameter = "FST_FinishParameter"; 
        /// <summary>
        /// constatnt to display full strke test finish parameter values with test results as pass, fail or cancel.
        /// </summary>
        public const string FST_FinishParameterValue = "FST_FinishParameterValue";


        /// <summary>
        /// constatnt to dispaly normal step test initial parameter test results as pass, fail or cancel.
        /// </summary>
        public const string  NST_InitialParameter = "NST_InitialParameter";
        /// <summary>
        /// constatnt to display normal step test initial paramater pass, fail or cancel test results.
        /// </summary>
        public const string  NST_InitialParameterValue = "NST_InitialParameterValue";


        /// <summary>
        /// constatnt to disaply normal step test flowing parameter one pass, fail or cancel test results.
        /// </summary>
        public const string NST_FlowingParameterOne = "NST_FlowingParameterOne";
        /// <summary>
        /// constatnt to disaply normal step test flowing paramater one value as 20% pass, fail or cancel.
        /// </summary>
         public const string NST_FlowingParameterTwentyFiveValue = "NST_FlowingParameterOneValue";

        /// <summary>
        /// constatnt to dispaly normal test flowing parameter two pass, fail or cancel test results.
        /// </summary>
        public const string NST_FlowingParameterTwo = "NST_FlowingParameterTwo";
        /// <summary>
        /// constatnt to dispaly normal step test flowing parameter two value as 40% pass, fail or cancel.
        /// </summary>
        public const string NST_FlowingParameterFiftyValue = "NST_FlowingParameterTwoValue";

        /// <summary>
        /// constatnt to display normal step test flowing parameter three pass, fail or cancel test results.
        /// </summary>
        public const string NST_FlowingParameterThree = "NST_FlowingParameterThree";
        /// <summary>
        /// constatnt to dispaly  normal stes test flowing parameter 3 value as 60% pass, fail or cancel.
        /// </summary>
        public const string NST_FlowingParameterSeventyFiveValue = "NST_FlowingParameterThreeValue";

        /// <summary>
        /// constatnt to display normal step test flowing parameter four pass, fail or cancel test results.
        /// </summary>
        public const string NST_FlowingParameterFour = "NST_FlowingParameterFour";
        /// <summary>
        /// constatnt to display normal step test flowing parameter four values as upto 100% pass, fail or cancel.
        /// </summary>
         public const string NST_FlowingParameterOneHundredValue = "NST_FlowingParameterFourValue";

        /// <summary>
        /// constatnt to display normal step test flowing parameter five pass, fail or cancel test results.
        /// </summary>
        public const string NST_FlowingParameterFive = "NST_FlowingParameterFive";
        /// <summary>
        /// constatnt ot display normal step test flowing parameter five  value as 60% pass, fail or cancel.
        /// </summary>
        public const string NST_FlowingParameterSeventyFiveDownValue = "NST_FlowingParameterFiveValue";

        /// <summary>
        /// constatnt to display normal step test flowing parameter six pass, fail or cancel test results.
        /// </summary>
        public const string NST_FlowingParameterSix = "NST_FlowingParameterSix";
        /// <summary>
        /// constatnt to display normal step test flowing parameter six value as 40% pass, fail or cancel.
        /// </summary>
        public const string NST_FlowingParameterFiftyDownValue = "NST_FlowingParameterSixValue";

        /// <summary>
        /// constatnt to display normal step test flowing parameter seven pass, fail or cancel test results.
        /// </summary>
        public const string NST_FlowingParameterSeven = "NST_FlowingParameterSeven";
        /// <summary>
        /// constatnt to display normal step test flowing parameter seven downto 20% pass, fail or cancel.
        /// </summary>
        public const string NST_FlowingParameterTwentyFiveDownValue = "NST_FlowingParameterSevenValue";

       
       
       
        /// <summary>
        /// constatnt to display normal step test finish parameter as pass, fail or cancel.
        /// </summary>
        public const string NST_FinishParameter = "NST_FinishParameter";
        /// <summary>
        /// constatnt to display initial paramater value pass, fail or cancel test results.
        /// </summary>
        public const string NST_FinishParameterValue = "NST_FinishParameterValue";


        /// <summary>
        /// constatnt to dispaly small step test initial parameter pass, fail or cancel test results.
        /// </summary>
        public const string SST_InitialParameter = "SST_InitialParameter";
        /// <summary>
        /// constatnt to display small step initial parameter values pass, fail or cancel.
        /// </summary>
        public const string SST_InitialParameterValue = "SST_InitialParameterValue";

        /// <summary>
        /// constatnt to display small step flowing parameter one as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterOne = "SST_FlowingParameterOne";
        /// <summary>
        /// constatnt to display small step flowing parameter one values as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterOneValue = "SST_FlowingParameterOneValue";


        /// <summary>
        /// constatnt to disaply small step test flowing parameter two as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterTwo = "SST_FlowingParameterTwo";
        /// <summary>
        /// constatnt to display small step flowing parameter two values as pass,fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterTwoValue = "SST_FlowingParameterTwoValue";

        /// <summary>
        /// constatnt to display small step flowing parameter three as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterThree = "SST_FlowingParameterThree";
        /// <summary>
        /// constatnt to display small step flowing parameter three result as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterThreeValue = "SST_FlowingParameterThreeValue";

        /// <summary>
        /// constatnt to display small step flowing parameter four as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterFour = "SST_FlowingParameterFour";
        /// <summary>
        /// constatnt to display small step flowing parameter four values as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterFourValue = "SST_FlowingParameterFourValue";

        /// <summary>
        /// constatnt to dispaly small step flowing parameter five as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterFive = "SST_FlowingParameterFive";
        /// <summary>
        /// constatnt to display small step flowing parameter five values as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterFiveValue = "SST_FlowingParameterFiveValue";

        /// <summary>
        /// constatnt to display small step flowing parameter six as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterSix = "SST_FlowingParameterSix";
        /// <summary>
        /// constatnt to display small step flowing parameter six values as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterSixValue = "SST_FlowingParameterSixValue";

        /// <summary>
        /// constatnt to display small step flowing parameter seven as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterSeven = "SST_FlowingParameterSeven";
        /// <summary>
        /// constatnt to display small step flowing parameter seven values as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterSevenValue = "SST_FlowingParameterSevenValue";

        /// <summary>
        /// constatnt to display small step flowing parameter eight as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterEight = "SST_FlowingParameterEight";
        /// <summary>
        /// constatnt to display small step flowing parameter eight values as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterEightValue = "SST_FlowingParameterEightValue";

        /// <summary>
        /// constatnt to display small step flowing parameter nine as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterNine = "SST_FlowingParameterNine";
        /// <summary>
        /// constatnt to display small step flowing parameter nine results as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterNineValue = "SST_FlowingParameterNineValue";

        /// <summary>
        /// constatnt to dispaly small step flowing parameter ten as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterTen = "SST_FlowingParameterTen";
        /// <summary>
        /// constatnt to display small step flowing parameter ten values as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterTenValue = "SST_FlowingParameterTenValue";

        /// <summary>
        /// constatnt to display small step flowing parameter eleven as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterEleven = "SST_FlowingParameterEleven";
        /// <summary>
        /// constatnt to dispaly small step flowing parameter eleven as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterElevenValue = "SST_FlowingParameterElevenValue";

        /// <summary>
        /// constatnt to display small step flowing parameter twelve as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterTwelve = "SST_FlowingParameterTwelve";
        /// <summary>
        /// constatnt to display small step flowing parameter twelve values as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterTwelveValue = "SST_FlowingParameterTwelveValue";


        /// <summary>
        /// constatnt to display small step flowing parameter thirteen as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterThirteen = "SST_FlowingParameterThirteen";
        /// <summary>
        /// constatnt to display small step flowing parameter thirteen values as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterThirteenValue = "SST_FlowingParameterThirteenValue";

        /// <summary>
        /// constatnt to display small step flowing parameter fourteen as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterFourteen = "SST_FlowingParameterFourteen";
        /// <summary>
        /// constatnt to display small step flowing paramater fourteen values as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterFourteenValue = "SST_FlowingParameterFourteenValue";

        /// <summary>
        /// constatnt to display small step flowing parameter fifteen as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterFifteen = "SST_FlowingParameterFifteen";
        /// <summary>
        /// constatnt to display small step flowing parameter fifteen values as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterFifteenValue = "SST_FlowingParameterFifteenValue";

        /// <summary>
        /// constatnt to display small step flowing parameter sisteen as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterSixteen = "SST_FlowingParameterSixteen";
        /// <summary>
        /// constatnt to display small step flowing parameter sixteen values as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterSixteenValue = "SST_FlowingParameterSixteenValue";

        /// <summary>
        /// constatnt to display small step flowing parameter seventeen as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterSeventeen = "SST_FlowingParameterSeventeen";
        /// <summary>
        /// constatnt to display small step flowing parameter seventeen values as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterSeventeenValue = "SST_FlowingParameterSeventeenValue";

        /// <summary>
        /// constatnt to display small step flowing parameter eighteen as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterEighteen = "SST_FlowingParameterEighteen";
        /// <summary>
        /// constatnt to display small step flowing parameter eightten values pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterEighteenValue = "SST_FlowingParameterEighteenValue";

        /// <summary>
        /// constatnt to display small step flowing parameter nineteen as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterNineteen = "SST_FlowingParameterNineteen";
        /// <summary>
        /// constatnt to display small step flowing parameter ninteen values as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterNineteenValue = "SST_FlowingParameterNineteenValue";

        /// <summary>
        /// constatnt to display small step flowing parameter twenty as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterTwenty = "SST_FlowingParameterTwenty";
        /// <summary>
        /// constatnt to display small step flowing parameter twenty values as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterTwentyValue = "SST_FlowingParameterTwentyValue";

        /// <summary>
        /// constatnt to display small step flowing parameter tweentyone as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterTwentyOne = "SST_FlowingParameterTwentyOne";
        /// <summary>
        /// constatnt to display small step flowing parameter twentyone values as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterTwentyOneValue = "SST_FlowingParameterTwentyOneValue";

        /// <summary>
        /// constatnt to display small step flowing parameter twentytwo as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterTwentyTwo = "SST_FlowingParameterTwentyTwo";
        /// <summary>
        /// constatnt to display small step flowing parameter twentytwo values as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterTwentyTwoValue = "SST_FlowingParameterTwentyTwoValue";

        /// <summary>
        /// constatnt to display small step flowing parameter twentythree as pass, fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterTwentyThree = "SST_FlowingParameterTwentyThree";
        /// <summary>
        /// constatnt to display small step flowing parameter twentythree values as pass,fail or cancel.
        /// </summary>
        public const string SST_FlowingParameterTwentyThreeValue = "SST_FlowingParameterTwentyThreeValue";



        /// <summary>
        /// constatnt to display small step finish stage as pass, fail or cancel.
        /// </summary>
        public const string SST_FinishParameter = "SST_FinishParameter";
        /// <summary>
        /// constatnt  to dispaly small step finish stage values as pass, fail or cancel.
        /// </summary>
        public const string SST_FinishParamaterValue = "SST_FinishParamaterValue";




        /// <summary>
        /// constatnt to dispaly zero up values.
        /// </summary>
        public const string ZeroUpValue = "privitec_zeroup";
        /// <summary>
        /// constatnt to display zero up converted values.
        /// </summary>
        public const string ZeroUpConvertedValue = "privitec_zeroup_local";

        /// <summary>
        /// constatnt to display 25 percentage values.
        /// </summary>
        public const string TwentyFivePercentage = "TwentyFivePercent";
        /// <summary>
        /// constatnt to display 50 percentage values.
        /// </summary>
        public const string FiftyPercentage = "FiftyPercent";
        /// <summary>
        /// constatnt to display 75 percentage values.
        /// </summary>
        public const string SeventyFivePercentage = "SeventyFivePercent";

        /// <summary>
        /// constatnt to display maxmimum delta pressure values
        /// </summary>
        public const string MaximumDeltaP ="MaximumDeltaP";
        /// <summary>
        /// constatnt to display pst graph values.
        /// </summary>
        public const string PSTGraph = "PST_Graph";
        /// <summary>
        /// constatnt to dispaly when out one pressure result stops and get maximum delta pressure.
        /// </summary>
        public const string OutOnePressureResult = "Stop test due to over Maximum DeltaP";





        /// <summary>
        /// constatnt to stop full stroke tets.
        /// </summary>
        public const string StopFullStrokeTest = "StopFullStrokeTest";

        /// <summary>
        /// constatnt for full stroke test stop button.
        /// </summary>
        public const string FullStrokeTestStopButton = "Stop_FullStroke_Test";

        /// <summary>
        /// constatnt for normal sep tes stop button.
        /// </summary>
        public const string NormalStepTestStopButton = "Stop_Normal_Step_Test";
        /// <summary>
        /// constatnt to stop noraml step test.
        /// </summary>
        public const string StopNormalStepTest = "StopNormalStepTest";

        /// <summary>
        /// constatnt tp stop large step tst.
        /// </summary>
        public const string StopLargeStepTest = "StopLargeStepTest";
        /// <summary>
        /// constatnt to call large step stop button.
        /// </summary>
        public const string LargeStepTestStopButton = "Stop_Large_Step_Test";


        /// <summary>
        /// constatnt tosto small step test.
        /// </summary>
        public const string StopSmallStepTest = "StopSmallStepTest";
        /// <summary>
        /// constatnt to call small step tet stop button.
        /// </summary>
        public const string SmallStepTestStopButton = "Stop_Small_Step_Test";

        /// <summary>
        /// constatnt to stop trace step test.
        /// </summary>
        public const string StopTraceTest = "StopTraceTest";
        /// <summary>
        /// constatnt to disaply trace test stop button.
        /// </summary>
        public const string TraceTestStopButton = "Stop_Trace_Test";

        /// <summary>
        /// constatnt to display PST test stop button.
        /// </summary>
        public const string PSTTestStopButton = "Stop_PST_Test";

        /// <summary>
        /// constatnt to disaply stop psf test.
        /// </summary>
        public const string StopPSTTest = "StopPST_Test";

        /// <summary>
        /// constatnt to stpo valve signature test.
        /// </summary>
        public const string ValveSignatureTestStopButton = "Stop_ValveSignature_Test";

        /// <summary>
        /// constatnt to display stop valve signature test.
        /// </summary>
        public const string StopValveSignatureTest = "StopValveSignature";


        /// <summary>
        /// constatnt to stop psf test.
        /// </summary>
        public const string PSTStopTestResult = "PST cancelled by user";

        #endregion
    }
}
