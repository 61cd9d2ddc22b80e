/*
 * Provides the drive signal ramp test as a TraceTestOperation by supplying the base with its item,
 * button, chart and operation names, and by reading the device conditions for the report.
 * Pressures are recorded and the PV is not. ReadDeviceConditions starts one asynchronous read of
 * three items. Its callback scales the results into an array shared with the calling thread and
 * then sets an event. The calling thread blocks on that event for up to ten seconds, then builds
 * the report line, and Format prints any unread value as "-".
 */
using System;
using System.Globalization;
using System.Threading;
using uDPI.Common;
using uDPI.Data;
using uDPI.DataTypes;
using uDPI.Log;
using uDPI.UI;
using DeviceASDXXXX.Controls;

namespace DTMASDXXXX.BL
{
    /// <summary>
    /// Report DRIVE SIGNAL TEST.
    ///
    /// A single ramp, not a list of positions, so this extends TraceTestOperation rather than
    /// StepTestOperationBase. The start and end positions and the ramp rate are parameters. The PV is
    /// not recorded in this report, and the device conditions (Shut Off, Full Open, Dead Zone)
    /// are read from the device for each run.
    /// </summary>
    public class DriveSignalTestOperation : TraceTestOperation
    {
        /// <summary>
        /// Upper bound on how long ReadDeviceConditions blocks waiting for the read callback; when
        /// it expires the method returns null instead of a conditions string.
        /// </summary>
        private const int ReadTimeoutMilliseconds = 10000;

        /// <summary>
        /// Kept for the operator log entries written by ReadDeviceConditions.
        /// </summary>
        private readonly ILogger _logger;

        public DriveSignalTestOperation( DriveSignalTestOperationDefinition definition,
                                         IWidgetController widgetController, ILogger logger )
            : base( definition, widgetController, logger )
        {
            _logger = logger;
        }


        protected override string TestType            { get { return "DriveSignal"; } }
        protected override string StopOperationName   { get { return "StopDriveTest"; } }
        protected override string HoldTimeItemName    { get { return "Drive_Hold_Time"; } }
        protected override bool ReadsPressures        { get { return true; } }
        protected override bool ReadsPv               { get { return false; } }
        protected override string StartButtonName     { get { return "Start_Drive_Test"; } }
        protected override string StopButtonName      { get { return "Stop_Drive_Test"; } }
        protected override string ChartName           { get { return "DriveSignalChart"; } }

        protected override string StartPositionItemName { get { return "Drive_Start_Position"; } }
        protected override string EndPositionItemName   { get { return "Drive_End_Position"; } }
        protected override string RampRateItemName      { get { return "Drive_Ramp_Rate"; } }


        /// <summary>
        /// Reads Shut Off and Full Open (raw value / 10) and Dead Zone (raw value / 100) from the device
        /// when the run starts. A value that could not be read is shown as "-".
        /// </summary>
        protected override string ReadDeviceConditions()
        {
            // The three arrays are parallel: index i pairs an item name with its divisor and with
            // the slot for its scaled value. For example, a raw 125 for the second item becomes
            // 12.5, and a raw 150 for the third becomes 1.50.
            string[] names = new string[] { "privitec_shut", "privitec_fullopen", "privitec_deadzone" };
            double[] scales = new double[] { 10, 10, 100 };
            // NaN means "not read". A slot keeps it when its result is missing, has a bad status,
            // has a null value or does not parse.
            double[] values = new double[] { double.NaN, double.NaN, double.NaN };

            DpiList<ReadSpecifier> specifiers = new DpiList<ReadSpecifier>();
            foreach ( string name in names )
            {
                specifiers.Add( new ReadSpecifier( name ) );
            }

            // Set in the callback's finally block, so the wait ends even if handling the response
            // throws.
            ManualResetEvent done = new ManualResetEvent( false );

            try
            {
                OperationContext context = new OperationContext
                {
                    OperationMode = OperationMode.ACTIVE
                };

                WidgetController.ReadAsync( context, specifiers, delegate ( DpiList<ReadResult> readResponse )
                {
                    try
                    {
                        for ( int i = 0; i < names.Length; i++ )
                        {
                            string name = names[i];
                            // Names are matched by exact string equality; a null response is
                            // handled like a missing result for every name.
                            ReadResult result = ( readResponse == null ) ? null : readResponse.Find( delegate( ReadResult R ) { return R.Name.Equals( name ); } );
                            double raw;

                            if ( result != null && !result.IsStatusBad() && result.GetValue() != null
                                 && double.TryParse( result.GetValue().ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out raw ) )
                            {
                                values[i] = raw / scales[i];
                            }
                        }
                    }
                    finally
                    {
                        done.Set();
                    }
                } );
            }
            catch ( Exception ex )
            {
                // An exception thrown while starting the read is logged, and the report gets no
                // conditions (null).
                _logger.Error( "DriveSignalTestOperation :: ReadDeviceConditions : " + ex.Message, LogType.OperatorLog );
                return null;
            }

            // Blocks the calling thread until the callback signals or the timeout passes.
            if ( !done.WaitOne( ReadTimeoutMilliseconds ) )
            {
                _logger.Warning( "DriveSignalTestOperation :: ReadDeviceConditions : No response", LogType.OperatorLog );
                return null;
            }

            // Example: values 10.0, NaN and 0.5 give "Shut off 10.0 % / Full open - % / Dead zone
            // 0.50 %".
            string conditions = string.Format( CultureInfo.InvariantCulture,
                                            "Shut off {0} % / Full open {1} % / Dead zone {2} %",
                                            Format( values[0], "0.0" ), Format( values[1], "0.0" ), Format( values[2], "0.00" ) );

            _logger.Info( "DriveSignalTestOperation :: ReadDeviceConditions : " + conditions, LogType.OperatorLog );
            return conditions;
        }


        /// <summary>
        /// Turns NaN into "-" so an unread condition still produces a complete line; other values
        /// use the given invariant-culture format.
        /// </summary>
        private static string Format( double value, string format )
        {
            if ( double.IsNaN( value ) )
            {
                return "-";
            }

            return value.ToString( format, CultureInfo.InvariantCulture );
        }
    }
}
