/*
 * Runs the resolution and dead band step test. It validates the hold time, center and approach,
 * then builds a position table with one block for each size in ResolutionAnalysis.StepSizes.
 * CreateSegments stores a conditions string only once every check passes, and GetConditions
 * returns that string later, so it reflects the most recent valid table. ReadDeviceConditions does
 * one asynchronous read of the dead zone item and blocks for up to ten seconds before building the
 * report line.
 */
using System;
using System.Collections.Generic;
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
    /// <summary>STEP Resolution and dead band test.</summary>
    public class ResolutionTestOperation : StepTestOperationBase
    {
        /// <summary>
        /// Bound on the blocking wait in ReadDeviceConditions; on expiry the method returns null.
        /// </summary>
        private const int ReadTimeoutMilliseconds = 10000;

        /// <summary>
        /// A hold time below 5 s is rejected before any other item is read.
        /// </summary>
        private const double MinHoldTime = 5;

        /// <summary>
        /// Inclusive limits for the center and approach items, in percent; values outside them stop
        /// table creation with a warning.
        /// </summary>
        private const double MinCenter = 10;
        private const double MaxCenter = 90;
        private const double MinApproach = 0.5;
        private const double MaxApproach = 5;

        private readonly ILogger _logger;

        /// <summary>
        /// Written only by CreateSegments after validation succeeds; GetConditions returns null
        /// until then.
        /// </summary>
        private string _conditions;

        public ResolutionTestOperation( ResolutionTestOperationDefinition definition,
                                        IWidgetController widgetController, ILogger logger )
            : base( definition, widgetController, logger )
        {
            _logger = logger;
        }


        protected override string TestType            { get { return "ResolutionDeadband"; } }
        protected override string StopOperationName   { get { return "StopResolutionTest"; } }
        protected override string HoldTimeItemName    { get { return "Resolution_Hold_Time"; } }
        protected override string StartButtonName     { get { return "Start_Resolution_Test"; } }
        protected override string StopButtonName      { get { return "Stop_Resolution_Test"; } }
        protected override string ChartName           { get { return "ResolutionDeadbandChart"; } }


        /// <summary>
        /// Builds the table from the user settable items: hold time, center and approach. The step
        /// sizes come from ResolutionAnalysis.StepSizes.
        /// </summary>
        protected override List<TestSegment> CreateSegments( double holdTime )
        {
            // Checks run in the order hold time, center, approach; the first one that fails shows
            // its warning and returns null, so only one warning appears per attempt.
            if ( holdTime < MinHoldTime )
            {
                ShowWarning( "resolution_hold_warning" );
                return null;
            }

            double center = ReadDouble( "Resolution_Center" );
            // The explicit NaN test is needed because every comparison with NaN is false, so a
            // missing or unparseable item would otherwise pass the range check.
            if ( double.IsNaN( center ) || center < MinCenter || center > MaxCenter )
            {
                ShowWarning( "resolution_center_warning" );
                return null;
            }

            double approach = ReadDouble( "Resolution_Approach" );
            if ( double.IsNaN( approach ) || approach < MinApproach || approach > MaxApproach )
            {
                ShowWarning( "resolution_approach_warning" );
                return null;
            }

            // Each step size is printed with "0.0#", so 0.5 prints as "0.5", 0.25 as "0.25" and 1
            // as "1.0".
            _conditions = string.Format( CultureInfo.InvariantCulture,
                                         "Center {0:0.#} % / Approach {1:0.0#} % / Steps {2} % / Hold {3:0} s",
                                         center,
                                         approach,
                                         string.Join( ", ", Array.ConvertAll( ResolutionAnalysis.StepSizes, delegate( double S ) { return S.ToString( "0.0#", CultureInfo.InvariantCulture ); } ) ),
                                         holdTime );

            List<TestSegment> table = new List<TestSegment>();
            // NaN marks the very first segment as having no entry position. After that, each
            // segment starts where the previous one ended, across step-size blocks as well, so
            // each block's approach segment starts from the previous block's final center.
            double entry = double.NaN;

            // Example: center 50, approach 1 and step 0.5 give 49, 50, 50.5, 51, 51.5, 51, 50.5,
            // 50. That is eight segments per step size, each lasting holdTime.
            foreach ( double step in ResolutionAnalysis.StepSizes )
            {
                // approach - center - three steps up - steps down back to the center
                double[] positions = new double[]
                {
                    center - approach,
                    center,
                    center + step, center + 2 * step, center + 3 * step,
                    center + 2 * step,
                    center + step,
                    center
                };

                foreach ( double position in positions )
                {
                    table.Add( new TestSegment { FromPercent = entry, ToPercent = position, Duration = holdTime } );
                    entry = position;
                }
            }

            return table;
        }


        protected override string GetConditions()
        {
            return _conditions;
        }


        /// <summary>
        /// Reads the dead zone (raw value / 100) from the device when the run starts, for the report.
        /// </summary>
        protected override string ReadDeviceConditions()
        {
            // Stays NaN unless the callback gets a good, parseable value; it is then printed as
            // "-".
            double deadZone = double.NaN;

            DpiList<ReadSpecifier> specifiers = new DpiList<ReadSpecifier>();
            specifiers.Add( new ReadSpecifier( "privitec_deadzone" ) );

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
                        // Matched by exact name; a null response counts as no result.
                        ReadResult result = ( readResponse == null ) ? null : readResponse.Find( delegate( ReadResult R ) { return R.Name.Equals( "privitec_deadzone" ); } );
                        double raw;

                        if ( result != null && !result.IsStatusBad() && result.GetValue() != null
                             && double.TryParse( result.GetValue().ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out raw ) )
                        {
                            // The raw value is divided by 100, so a raw 150 gives 1.50 %.
                            deadZone = raw / 100;
                        }
                    }
                    finally
                    {
                        // Signals in finally so the waiting thread is released even if handling
                        // the response throws.
                        done.Set();
                    }
                } );
            }
            catch ( Exception ex )
            {
                // An exception thrown while starting the read means the report gets no conditions
                // (null).
                _logger.Error( "ResolutionTestOperation :: ReadDeviceConditions : " + ex.Message, LogType.OperatorLog );
                return null;
            }

            if ( !done.WaitOne( ReadTimeoutMilliseconds ) )
            {
                _logger.Warning( "ResolutionTestOperation :: ReadDeviceConditions : No response", LogType.OperatorLog );
                return null;
            }

            // Produces, for example, "Dead zone 1.50 %" or "Dead zone - %".
            string conditions = "Dead zone " + ( double.IsNaN( deadZone ) ? "-" : deadZone.ToString( "0.00", CultureInfo.InvariantCulture ) ) + " %";
            _logger.Info( "ResolutionTestOperation :: ReadDeviceConditions : " + conditions, LogType.OperatorLog );
            return conditions;
        }


        /// <summary>
        /// Returns NaN when the item is absent, has a null value or does not parse. CreateSegments
        /// relies on that NaN to reject the setting. Parsing uses the current culture, unlike the
        /// device reads.
        /// </summary>
        private double ReadDouble( string itemName )
        {
            IDataItem item = WidgetController.GetItem( itemName );
            double value;

            if ( item == null || item.Value == null || !double.TryParse( item.Value.ToString(), out value ) )
            {
                return double.NaN;
            }

            return value;
        }
    }
}
