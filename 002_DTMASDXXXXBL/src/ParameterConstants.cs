/*
 * Holds the string keys that the rest of the program uses to name device parameters, form fields,
 * charts, test buttons and stop commands, plus a few fixed result texts, grouped roughly by test.
 * Nothing here runs or keeps state. Callers read a member and use its string, so what must match
 * on the other side is the string value, not the member name, and several members differ from
 * their values. Most tests get the same kinds of key: a chart, a hold time, a Start_ button, a
 * Stop_ button and a Stop command. The step-style tests add numbered slot names, each with a Value
 * twin.
 */
namespace DTMASDXXXX.BL
{
    /// <summary>
    /// Each member is a const, so C# copies its value into every referencing assembly at compile
    /// time; after changing a value here, any code that uses it must be rebuilt to see the new
    /// string.
    /// </summary>
    public static class ParameterConstants
    {
        #region Full Stroke

        public const string FullStrokeHoldTime = "FullStroke_Hold_Time";
        public const string FullStrokeChart = "FullStrokeChart";

        #endregion

        #region Step Charts and Trace Chart

        /// <summary>
        /// For these four charts the key equals the member name. The DEB, leak, drive and
        /// resolution chart keys further down spell out longer names than their members do.
        /// </summary>
        public const string NormalStepChart = "NormalStepChart";
        public const string LargeStepChart = "LargeStepChart";
        public const string SmallStepChart = "SmallStepChart";
        public const string TraceChart = "TraceChart";

        /// <summary>
        /// Hold-time keys split the test name with an underscore ("NormalStep_Hold_Time") while the
        /// matching chart key does not ("NormalStepChart"), so one key can't be derived from the
        /// other.
        /// </summary>
        public const string NormalStepHoldTime = "NormalStep_Hold_Time";
        public const string LargeStepHoldTime = "LargeStep_Hold_Time";
        public const string SmallStepHoldTime = "SmallStep_Hold_Time";
        public const string TraceHoldTime = "Trace_Hold_Time";

        public const string PVvalveValue = "PVvalveValue";
        public const string PVvalveValueCmd1 = "PVvalveValueCmd1";
        /// <summary>
        /// The key has an extra S that the member name lacks: SVvalveValue maps to "SVvalveSValue".
        /// </summary>
        public const string SVvalveValue = "SVvalveSValue";

        /// <summary>
        /// This group mixes casing: "loopCurrent" is camel case, "Device_Id" is capitalised and the
        /// rest are lowercase with underscores. C# string equality is ordinal and case-sensitive by
        /// default, so the exact casing must be kept.
        /// </summary>
        public const string LoopCurrent = "loopCurrent";
        public const string LoopCurrentMode = "loop_current_mode";
        public const string PollingAddress = "polling_address";
        public const string CurrentMode = "current_mode";
        public const string DeviceId = "Device_Id";
        public const string FixedCurrentValue = "fixed_current_value";

        #endregion

        #region FSRestoreOperation

        /// <summary>
        /// The keys in the privitec_ family are all lowercase with underscores. The form names
        /// elsewhere in this class use mixed case, and the two families never overlap.
        /// </summary>
        public const string SubOperation = "privitec_sub_operation";
        public const string SensitivityFine = "privitec_sensitivity_fine";
        /// <summary>
        /// The member name and the key differ here. Look up by the string "privitec_fdgn_code", not
        /// by anything derived from "Sensitivity".
        /// </summary>
        public const string Sensitivity = "privitec_fdgn_code";
        public const string C1Type = "privitec_c1_type";
        public const string C2Type = "privitec_c2_type";
        /// <summary>
        /// Each C1/C2 _local key is its base key with "_local" appended, for example
        /// "privitec_c1_type" becoming "privitec_c1_type_local".
        /// </summary>
        public const string C1TypeLocal = "privitec_c1_type_local";
        public const string C2TypeLocal = "privitec_c2_type_local";
        public const string CalType = "privitec_cal_type";
        public const string ControlTypeSelect = "privitec_ctype_select";
        public const string ControlTypeIndex = "privitec_ctype_index";
        public const string AutoCalValveType = "privitec_autocal_vtype";
        public const string AutoCalActuatorType = "privitec_autocal_atype";
        public const string AutoCalCalType = "privitec_autocal_ctype";
        /// <summary>
        /// These three _local keys use whole words (valve, actuator, mode) and share no stem with
        /// the vtype, atype and ctype keys above, so they can't be built by appending "_local" to
        /// those.
        /// </summary>
        public const string AutoCalValveLocal = "privitec_autocal_valve_local";
        public const string AutoCalActuatorLocal = "privitec_autocal_actuator_local";
        public const string AutoCalModeLocal = "privitec_autocal_mode_local";

        #endregion

        #region LargeStepTest

        public const string LargeStepTestStartButton = "Start_Large_Step_Test";
        /// <summary>
        /// Start-position keys follow different forms: "LST_StartPosition" and "SST_StartPosition"
        /// have no inner underscore, "DEB_Start_Position" and "Drive_Start_Position" have one, and
        /// the full-stroke "Start_Position" has no test prefix at all.
        /// </summary>
        public const string LST_StartPosition = "LST_StartPosition";

        #endregion

        #region Normal and Small Test

        public const string NormalStepTestStartButton = "Start_Normal_Step_Test";
        public const string SmallStepTestStartButton = "Start_Small_Step_Test";
        public const string SST_StartPosition = "SST_StartPosition";

        #endregion

        #region FullStroke Test

        public const string FullStrokeTestStartButton = "Start_FullStroke_Test";
        public const string StartPosition = "Start_Position";

        #endregion

        #region Trace Test

        /// <summary>
        /// The trace ramp, end position and start button keys here carry no test prefix. The
        /// privitec_trace_ and privitec_trace2_ keys further down are separate strings.
        /// </summary>
        public const string RampRate = "Ramp_Rate";
        public const string EndPosition = "End_Position";
        public const string TraceTestStartButton = "Start_Trace_Test";

        #endregion

        #region DEB

        /// <summary>
        /// The member name is short but the key spells out "DynamicErrorBandChart". The leak, drive
        /// and resolution chart keys below are longer than their members in the same way.
        /// </summary>
        public const string DebChart = "DynamicErrorBandChart";
        public const string DebHoldTime = "DEB_Hold_Time";
        public const string DebStartPosition = "DEB_Start_Position";
        public const string DebEndPosition = "DEB_End_Position";
        public const string DebRampRate = "DEB_Ramp_Rate";
        /// <summary>
        /// For DEB, leak, drive, resolution and the PST and signature windows, the start button,
        /// stop button and stop command sit together. The stop command drops the underscores, as in
        /// "StopDebTest".
        /// </summary>
        public const string DebTestStartButton = "Start_Deb_Test";
        public const string DebTestStopButton = "Stop_Deb_Test";
        public const string StopDebTest = "StopDebTest";

        #endregion

        #region LPY Test

        public const string LeakChart = "LeakTestChart";
        public const string LeakMethod = "Leak_Method";
        public const string LeakDuration = "Leak_Duration";
        public const string LeakTestStartButton = "Start_Leak_Test";
        public const string LeakTestStopButton = "Stop_Leak_Test";
        public const string StopLeakTest = "StopLeakTest";

        #endregion

        #region Drive Test

        public const string DriveChart = "DriveSignalChart";
        public const string DriveHoldTime = "Drive_Hold_Time";
        public const string DriveStartPosition = "Drive_Start_Position";
        public const string DriveEndPosition = "Drive_End_Position";
        public const string DriveRampRate = "Drive_Ramp_Rate";
        public const string DriveTestStartButton = "Start_Drive_Test";
        public const string DriveTestStopButton = "Stop_Drive_Test";
        public const string StopDriveTest = "StopDriveTest";

        #endregion

        #region Resolution Test

        /// <summary>
        /// "Resolution_Dead_Zone" is not the same key as "privitec_deadzone" under Setting, though
        /// both members mention a dead zone.
        /// </summary>
        public const string ResolutionChart = "ResolutionDeadbandChart";
        public const string ResolutionHoldTime = "Resolution_Hold_Time";
        public const string ResolutionCenter = "Resolution_Center";
        public const string ResolutionDeadZone = "Resolution_Dead_Zone";
        public const string ResolutionApproach = "Resolution_Approach";
        public const string ResolutionTestStartButton = "Start_Resolution_Test";
        public const string ResolutionTestStopButton = "Stop_Resolution_Test";
        public const string StopResolutionTest = "StopResolutionTest";

        #endregion

        #region Setting

        /// <summary>
        /// The privitec_ prefix is not limited to the FSRestoreOperation region; it is also used
        /// here and for the test-operation, trace, fast, shape factor, PST, igain and zeroup keys.
        /// </summary>
        public const string ShutOff = "privitec_shut";
        public const string FullOpen = "privitec_fullopen";
        public const string DeadZone = "privitec_deadzone";

        #endregion

        #region PST Test

        /// <summary>
        /// The stop button and stop command for this test are declared further down, outside this
        /// region.
        /// </summary>
        public const string PSTTestStartButton = "Start_PST_Test";
        public const string PstTestCommandSet = "PST_Test_Cmd";
        public const string PstTestRamp = "PST_Test_Ramp";
        public const string PstTestResponseTime = "PST_Test_ResponseTime";
        public const string PstChart = "PSTChart";
        public const string PstWindowStartButton = "Start_PST_Window_Test";
        public const string PstWindowStopButton = "Stop_PST_Window_Test";
        public const string StopPstWindowTest = "StopPstWindowTest";

        /// <summary>
        /// "software_revision" is lowercase with underscores but has no privitec_ prefix.
        /// </summary>
        public const string SoftwareRevision = "software_revision";
        public const string TestOperation = "privitec_test_operation";

        /// <summary>
        /// Two parallel sets of four keys differ only in "trace" versus "trace2", so editing one
        /// set leaves the other unchanged.
        /// </summary>
        public const string TraceRamp = "privitec_trace_ramp";
        public const string TraceStart = "privitec_trace_start";
        public const string TraceEnd = "privitec_trace_end";
        public const string TraceHold = "privitec_trace_hold";

        public const string Trace2Ramp = "privitec_trace2_ramp";
        public const string Trace2Start = "privitec_trace2_start";
        public const string Trace2End = "privitec_trace2_end";
        public const string Trace2Hold = "privitec_trace2_hold";

        public const string FastPv = "privitec_fast_pv";
        /// <summary>
        /// This key, "privitec_fast_out1", is separate from "out1_pressure" held by
        /// Out1PressureValue.
        /// </summary>
        public const string FastOut1Pressure = "privitec_fast_out1";
        /// <summary>
        /// The word Converted in a member name pairs with the suffix "_local" in its key, here and
        /// for igain and zeroup, as in "privitec_shape_factor" and "privitec_shape_factor_local".
        /// </summary>
        public const string ShapeFactorValue = "privitec_shape_factor";
        public const string ShapeFactorConvertedValue = "privitec_shape_factor_local";

        /// <summary>
        /// The Signature_ keys are distinct from the ValveSignature_ keys below, and their charts
        /// and buttons use separate strings.
        /// </summary>
        public const string SignatureHoldTime = "Signature_Hold_Time";
        public const string SignatureRate = "Signature_Rate";
        public const string SignatureChart = "SignatureChart";
        public const string SignatureWindowStartButton = "Start_Signature_Window_Test";
        public const string SignatureWindowStopButton = "Stop_Signature_Window_Test";
        public const string StopSignatureWindowTest = "StopSignatureWindowTest";

        /// <summary>
        /// These privitec_pst_ keys are separate from PST_Test_Cmd, PST_Test_Ramp and
        /// PST_Test_ResponseTime.
        /// </summary>
        public const string CommandSet = "privitec_pst_cmd";
        public const string RampTime = "privitec_pst_ramp";
        public const string ResponseTime = "privitec_pst_response_time";

        /// <summary>
        /// "Good" and "Bad" are short plain words rather than keys shaped like the rest. Any
        /// comparison against them has to match that exact casing.
        /// </summary>
        public const string PST_TestResult = "PST_Test_Result";
        public const string PSTResultGood = "Good";
        public const string PSTResultBad = "Bad";

        /// <summary>
        /// These two keys use camel case with no underscores or prefix.
        /// </summary>
        public const string PressureDataValue = "PressureDataValue";
        public const string IncreaseRate = "IncreaseRate";

        public const string Out1PressureValue = "out1_pressure";
        #endregion

        #region Valve Signature

        public const string ValveSignatureHoldTime = "ValveSignature_Hold_Time";
        /// <summary>
        /// Its stop button and stop command are declared much later. The stop command string is
        /// "StopValveSignature", without the word Test.
        /// </summary>
        public const string ValveSignatureTestStartButton = "Start_ValveSignature_Test";

        #endregion

        #region PST Result Parameters
        /// <summary>
        /// Member names here put Low or High first, but the keys put it last, so
        /// ComplianceLowVoltage maps to "Compliance_Voltage_Low". Search by the key's word order
        /// when tracing a value.
        /// </summary>
        public const string ComplianceLowVoltage = "Compliance_Voltage_Low";
        public const string ComplianceHighVoltage = "Compliance_Voltage_High";
        public const string LowLoopCurrent = "Loop_Current_Low";
        public const string LoopFixedMode = "Loop_Fixed_Mode";
        public const string FrictionMode = "Friction_Mode";
        /// <summary>
        /// The damping keys begin with a digit ("2_Damping_Low"), while the not-calibrated keys end
        /// with one ("Not_Calibrated_2"). The member names move the number to the end in both
        /// cases.
        /// </summary>
        public const string DampingLowTwo = "2_Damping_Low";
        public const string DampingLowOne = "1_Damping_Low";
        public const string UseShapeMode = "Use_Shape_Mode";
        public const string LowTunePoint = "Tune_Point_Low";
        public const string HighTunePoint = "Tune_Point_High";
        public const string PSTFail = "PST_Fail";
        public const string AdjustMinTunePoint = "Tune_Point_Adjust_Min";
        public const string AdjustMaxTunePoint = "Tune_Point_Adjust_Max";
        public const string DeviationError = "Deviation_Error";
        /// <summary>
        /// The words are reversed here: SmallAngle maps to "AngleSmall".
        /// </summary>
        public const string SmallAngle = "AngleSmall";
        public const string FailTuning = "Tuning_Fail";
        public const string CenterPositionError = "Center_Position_Error";
        public const string NotCalibratedTwo = "Not_Calibrated_2";
        public const string NotCalibratedOne = "Not_Calibrated_1";
        public const string LowSupplyPressureLimit = "Supply_Pressure_Low_Limit";
        public const string HighSupplyPressureLimit = "Supply_Pressure_High_Limit";
        public const string LowTemperatureSensorLimit = "Temperature_Sensor_Low_Limit";
        public const string HighTemperatureSensorLimit = "Temperature_Sensor_High_Limit";
        public const string LowPositionerSensorLimit = "Positioner_Sensor_Low_Limit";
        public const string HighPositionerSensorLimit = "Positioner_Sensor_High_Limit";
        public const string HighLoopCurrent = "Loop_Current_High";
        public const string PriorityAlert = "PriorityAlert";
        public const string IGainValue = "privitec_igain";
        public const string IGainConvertedValue = "privitec_igain_local";

        #endregion

        #region Valve Signature

        /// <summary>
        /// This second Valve Signature region adds generic keys with no test prefix, such as
        /// "Average", "Max" and "Min". They are matched as they stand.
        /// </summary>
        public const string SeatingPressure = "Seating_Pressure";
        public const string Average = "Average";
        public const string Max = "Max";
        public const string Min = "Min";
        public const string SpringRange = "Spring_Range";
        public const string RangeToValue = "Range_To_Value";

        #endregion

        #region Large Step Test Parameters
        /// <summary>
        /// Large step values use fifteen slots: initial, thirteen flowing and finish. Each value
        /// key is the slot name key below with "Value" appended. The member here reads "Paramater",
        /// but its key reads "Parameter".
        /// </summary>
        public const string LST_InitialParamaterValue = "LST_InitialParameterValue";
        public const string LST_FlowingParameterOneValue = "LST_FlowingParameterOneValue";
        public const string LST_FlowingParameterTwoValue = "LST_FlowingParameterTwoValue";
        public const string LST_FlowingParameterThreeValue = "LST_FlowingParameterThreeValue";
        public const string LST_FlowingParameterFourValue = "LST_FlowingParameterFourValue";
        public const string LST_FlowingParameterFiveValue = "LST_FlowingParameterFiveValue";
        public const string LST_FlowingParameterSixValue = "LST_FlowingParameterSixValue";
        public const string LST_FlowingParameterSevenValue = "LST_FlowingParameterSevenValue";
        public const string LST_FlowingParameterEightValue = "LST_FlowingParameterEightValue";
        public const string LST_FlowingParameterNineValue = "LST_FlowingParameterNineValue";
        public const string LST_FlowingParameterTenValue = "LST_FlowingParameterTenValue";
        public const string LST_FlowingParameterElevenValue = "LST_FlowingParameterElevenValue";
        public const string LST_FlowingParameterTwelveValue = "LST_FlowingParameterTwelveValue";
        public const string LST_FlowingParameterThirteenValue = "LST_FlowingParameterThirteenValue";
        /// <summary>
        /// Unlike the initial value key, this finish value key spells "Paramater", so the finish
        /// key can't be built by applying the initial key's spelling.
        /// </summary>
        public const string LST_FinishParamaterValue = "LST_FinishParamaterValue";

        /// <summary>
        /// The slot name keys are in the same order as the value keys above, one to one, from
        /// initial through thirteen flowing to finish.
        /// </summary>
        public const string LST_InitialParameter = "LST_InitialParameter";
        public const string LST_FlowingParameterOne = "LST_FlowingParameterOne";
        public const string LST_FlowingParameterTwo = "LST_FlowingParameterTwo";
        public const string LST_FlowingParameterThree = "LST_FlowingParameterThree";
        public const string LST_FlowingParameterFour = "LST_FlowingParameterFour";
        public const string LST_FlowingParameterFive = "LST_FlowingParameterFive";
        public const string LST_FlowingParameterSix = "LST_FlowingParameterSix";
        public const string LST_FlowingParameterSeven = "LST_FlowingParameterSeven";
        public const string LST_FlowingParameterEight = "LST_FlowingParameterEight";
        public const string LST_FlowingParameterNine = "LST_FlowingParameterNine";
        public const string LST_FlowingParameterTen = "LST_FlowingParameterTen";
        public const string LST_FlowingParameterEleven = "LST_FlowingParameterEleven";
        public const string LST_FlowingParameterTwelve = "LST_FlowingParameterTwelve";
        public const string LST_FlowingParameterThirteen = "LST_FlowingParameterThirteen";
        public const string LST_FinishParameter = "LST_FinishParameter";
        #endregion

        #region Full Stroke Test Parameters

        /// <summary>
        /// Full stroke has three slots, each name key declared next to its Value twin, with a
        /// single flowing slot in place of a numbered series.
        /// </summary>
        public const string FST_InitialParameter = "FST_InitialParameter";
        public const string FST_InitialParameterValue = "FST_InitialParameterValue";
        public const string FST_FlowingParameter = "FST_FlowingParameter";
        public const string FST_FlowingParameterValue = "FST_FlowingParameterValue";
        public const string FST_FinishParameter = "FST_FinishParameter";
        public const string FST_FinishParameterValue = "FST_FinishParameterValue";
        #endregion

        #region Normal Step Parameters

        /// <summary>
        /// Normal step has nine slots, initial, seven flowing and finish, and each value key is its
        /// name key plus "Value".
        /// </summary>
        public const string NST_InitialParameter = "NST_InitialParameter";
        public const string NST_InitialParameterValue = "NST_InitialParameterValue";
        public const string NST_FlowingParameterOne = "NST_FlowingParameterOne";
        /// <summary>
        /// Value members here are named by percentages (25, 50, 75, 100, then 75, 50 and 25
        /// "Down"), while their keys count by ordinal. For example,
        /// NST_FlowingParameterOneHundredValue maps to "NST_FlowingParameterFourValue".
        /// </summary>
        public const string NST_FlowingParameterTwentyFiveValue = "NST_FlowingParameterOneValue";
        public const string NST_FlowingParameterTwo = "NST_FlowingParameterTwo";
        public const string NST_FlowingParameterFiftyValue = "NST_FlowingParameterTwoValue";
        public const string NST_FlowingParameterThree = "NST_FlowingParameterThree";
        public const string NST_FlowingParameterSeventyFiveValue = "NST_FlowingParameterThreeValue";
        public const string NST_FlowingParameterFour = "NST_FlowingParameterFour";
        public const string NST_FlowingParameterOneHundredValue = "NST_FlowingParameterFourValue";
        public const string NST_FlowingParameterFive = "NST_FlowingParameterFive";
        public const string NST_FlowingParameterSeventyFiveDownValue = "NST_FlowingParameterFiveValue";
        public const string NST_FlowingParameterSix = "NST_FlowingParameterSix";
        public const string NST_FlowingParameterFiftyDownValue = "NST_FlowingParameterSixValue";
        public const string NST_FlowingParameterSeven = "NST_FlowingParameterSeven";
        public const string NST_FlowingParameterTwentyFiveDownValue = "NST_FlowingParameterSevenValue";
        public const string NST_FinishParameter = "NST_FinishParameter";
        public const string NST_FinishParameterValue = "NST_FinishParameterValue";
        #endregion

        #region Small Step Parameters

        /// <summary>
        /// Small step has twenty-five slots, initial, twenty-three flowing and finish, with each
        /// name key followed by its Value twin.
        /// </summary>
        public const string SST_InitialParameter = "SST_InitialParameter";
        public const string SST_InitialParameterValue = "SST_InitialParameterValue";
        public const string SST_FlowingParameterOne = "SST_FlowingParameterOne";
        public const string SST_FlowingParameterOneValue = "SST_FlowingParameterOneValue";
        public const string SST_FlowingParameterTwo = "SST_FlowingParameterTwo";
        public const string SST_FlowingParameterTwoValue = "SST_FlowingParameterTwoValue";
        public const string SST_FlowingParameterThree = "SST_FlowingParameterThree";
        public const string SST_FlowingParameterThreeValue = "SST_FlowingParameterThreeValue";
        public const string SST_FlowingParameterFour = "SST_FlowingParameterFour";
        public const string SST_FlowingParameterFourValue = "SST_FlowingParameterFourValue";
        public const string SST_FlowingParameterFive = "SST_FlowingParameterFive";
        public const string SST_FlowingParameterFiveValue = "SST_FlowingParameterFiveValue";
        public const string SST_FlowingParameterSix = "SST_FlowingParameterSix";
        public const string SST_FlowingParameterSixValue = "SST_FlowingParameterSixValue";
        public const string SST_FlowingParameterSeven = "SST_FlowingParameterSeven";
        public const string SST_FlowingParameterSevenValue = "SST_FlowingParameterSevenValue";
        public const string SST_FlowingParameterEight = "SST_FlowingParameterEight";
        public const string SST_FlowingParameterEightValue = "SST_FlowingParameterEightValue";
        public const string SST_FlowingParameterNine = "SST_FlowingParameterNine";
        public const string SST_FlowingParameterNineValue = "SST_FlowingParameterNineValue";
        public const string SST_FlowingParameterTen = "SST_FlowingParameterTen";
        public const string SST_FlowingParameterTenValue = "SST_FlowingParameterTenValue";
        public const string SST_FlowingParameterEleven = "SST_FlowingParameterEleven";
        public const string SST_FlowingParameterElevenValue = "SST_FlowingParameterElevenValue";
        public const string SST_FlowingParameterTwelve = "SST_FlowingParameterTwelve";
        public const string SST_FlowingParameterTwelveValue = "SST_FlowingParameterTwelveValue";
        public const string SST_FlowingParameterThirteen = "SST_FlowingParameterThirteen";
        public const string SST_FlowingParameterThirteenValue = "SST_FlowingParameterThirteenValue";
        public const string SST_FlowingParameterFourteen = "SST_FlowingParameterFourteen";
        public const string SST_FlowingParameterFourteenValue = "SST_FlowingParameterFourteenValue";
        public const string SST_FlowingParameterFifteen = "SST_FlowingParameterFifteen";
        public const string SST_FlowingParameterFifteenValue = "SST_FlowingParameterFifteenValue";
        public const string SST_FlowingParameterSixteen = "SST_FlowingParameterSixteen";
        public const string SST_FlowingParameterSixteenValue = "SST_FlowingParameterSixteenValue";
        public const string SST_FlowingParameterSeventeen = "SST_FlowingParameterSeventeen";
        public const string SST_FlowingParameterSeventeenValue = "SST_FlowingParameterSeventeenValue";
        public const string SST_FlowingParameterEighteen = "SST_FlowingParameterEighteen";
        public const string SST_FlowingParameterEighteenValue = "SST_FlowingParameterEighteenValue";
        public const string SST_FlowingParameterNineteen = "SST_FlowingParameterNineteen";
        public const string SST_FlowingParameterNineteenValue = "SST_FlowingParameterNineteenValue";
        public const string SST_FlowingParameterTwenty = "SST_FlowingParameterTwenty";
        public const string SST_FlowingParameterTwentyValue = "SST_FlowingParameterTwentyValue";
        public const string SST_FlowingParameterTwentyOne = "SST_FlowingParameterTwentyOne";
        public const string SST_FlowingParameterTwentyOneValue = "SST_FlowingParameterTwentyOneValue";
        public const string SST_FlowingParameterTwentyTwo = "SST_FlowingParameterTwentyTwo";
        public const string SST_FlowingParameterTwentyTwoValue = "SST_FlowingParameterTwentyTwoValue";
        public const string SST_FlowingParameterTwentyThree = "SST_FlowingParameterTwentyThree";
        public const string SST_FlowingParameterTwentyThreeValue = "SST_FlowingParameterTwentyThreeValue";
        public const string SST_FinishParameter = "SST_FinishParameter";
        /// <summary>
        /// The finish value key spells "Paramater", while the initial value key in this region
        /// spells "Parameter".
        /// </summary>
        public const string SST_FinishParamaterValue = "SST_FinishParamaterValue";
        #endregion

        #region PST Paramters

        /// <summary>
        /// The zeroup pair follows the same Converted to "_local" pattern as the shape factor and
        /// igain keys.
        /// </summary>
        public const string ZeroUpValue = "privitec_zeroup";
        public const string ZeroUpConvertedValue = "privitec_zeroup_local";

        #endregion
        /// <summary>
        /// The member names end in Percentage, but their keys end in "Percent".
        /// </summary>
        public const string TwentyFivePercentage = "TwentyFivePercent";
        public const string FiftyPercentage = "FiftyPercent";
        public const string SeventyFivePercentage = "SeventyFivePercent";
        public const string MaximumDeltaP = "MaximumDeltaP";
        public const string PSTGraph = "PST_Graph";
        /// <summary>
        /// The value is a whole sentence rather than a key, and its wording refers to the maximum
        /// delta P named by the key above. PSTStopTestResult below is likewise a sentence.
        /// </summary>
        public const string OutOnePressureResult = "Stop test due to over Maximum DeltaP";
        
        /// <summary>
        /// Stop buttons and stop commands for the full stroke, normal, large, small, trace, PST and
        /// valve signature tests are collected here, apart from their start keys.
        /// </summary>
        public const string StopFullStrokeTest = "StopFullStrokeTest";
        public const string FullStrokeTestStopButton = "Stop_FullStroke_Test";

        public const string NormalStepTestStopButton = "Stop_Normal_Step_Test";
        public const string StopNormalStepTest = "StopNormalStepTest";
        public const string StopLargeStepTest = "StopLargeStepTest";
        public const string LargeStepTestStopButton = "Stop_Large_Step_Test";
        public const string StopSmallStepTest = "StopSmallStepTest";
        public const string SmallStepTestStopButton = "Stop_Small_Step_Test";
        public const string StopTraceTest = "StopTraceTest";
        public const string TraceTestStopButton = "Stop_Trace_Test";
        public const string PSTTestStopButton = "Stop_PST_Test";
        /// <summary>
        /// "StopPST_Test" keeps an underscore, unlike stop commands such as "StopTraceTest".
        /// </summary>
        public const string StopPSTTest = "StopPST_Test";

        public const string ValveSignatureTestStopButton = "Stop_ValveSignature_Test";
        public const string StopValveSignatureTest = "StopValveSignature";

        /// <summary>
        /// This is a full sentence of text and not a lookup key.
        /// </summary>
        public const string PSTStopTestResult = "PST cancelled by user";
        public const string SaveImage = "SaveImage";
        /// <summary>
        /// There are six date and time part keys, each the plain word, with "Seconds" in the plural
        /// and the rest singular.
        /// </summary>
        public const string Year = "Year";
        public const string Month = "Month";
        public const string Day = "Day";
        public const string Hour = "Hour";
        public const string Minute = "Minute";
        public const string Seconds = "Seconds";
    }
}
