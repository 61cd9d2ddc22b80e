using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using uDPI.Common;
using uDPI.Data;
using uDPI.Log;
using uDPI.UI;
using DeviceASDXXXX.Controls;

namespace DTMASDXXXX.BL
{
    /// <summary>STEP Leak test: measures output 1, output 2 and supply pressure.</summary>
    public class LeakTestOperation : StepTestOperationBase
    {
        /// <summary>Settle at the measuring position before the measurement starts.</summary>
        private const double SettleSeconds = 10.0;
        /// <summary>Zero position hold before the approach.</summary>
        private const double ZeroHoldSeconds = 5.0;

        /// <summary>Position above the entry used to put a digital positioner in the right state.</summary>
        private const double ApproachDistance = 10.0;

        /// <summary>Position change rate during the approach [%/s] (low to keep deadband effects away).</summary>
        private const double ApproachRate = 0.5;

        /// <summary>Output 1 at 0 % below this fraction of the supply : air to open direction.</summary>
        private const double AirToOpenRatio = 0.1;

        /// <summary>Output 1 at 0 % above this fraction of the supply : air to close direction.</summary>
        private const double AirToCloseRatio = 0.8;

        /// <summary>Supply pressure below this value stops the test [bar].</summary>
        private const double MinSupply = 0.5;

        /// <summary>
        /// The check at 0 % runs for at least MinCheckSeconds and at most MaxCheckSeconds. It ends
        /// early once the last CheckReadings output 1 values lie within CheckBand bar of each
        /// other.
        /// </summary>
        private const double MinCheckSeconds = 5.0;
        private const double MaxCheckSeconds = 30.0;
        private const int CheckReadings = 3;
        private const double CheckBand = 0.05;

        /// <summary>Output 1 at 0 % below this value (air to open) puts the measuring position at 90 %.</summary>
        private const double AirToOpenPosition = 90.0;

        /// <summary>Output 1 at 0 % above this value (air to close) puts the measuring position at 10 %.</summary>
        private const double AirToClosePosition = 10.0;

        /// <summary>Unintended position change during the measurement. Pressures are not valid after this.</summary>
        private const double MaxPositionChange = 1.0;

        /// <summary>Readings averaged into the reference position at the start of a step.</summary>
        private const int ReferenceReadings = 3;

        /// <summary>
        /// Enum value 0 selects method A, which approaches the measuring position from both sides.
        /// ReadEnumValue also returns 0 when Leak_Method cannot be read, so an unreadable item
        /// gives method A.
        /// </summary>
        private bool _isTwoDirections;
        private double _holdTime;

        /// <summary>The measuring segment the reference readings belong to.</summary>
        private TestSegment _referenceSegment;

        /// <summary>The measuring segments of this run.</summary>
        private readonly List<TestSegment> _measureSegments = new List<TestSegment>();

        /// <summary>The first positions read in the current measuring segment.</summary>
        private readonly List<double> _referenceReadings = new List<double>();

        public LeakTestOperation( LeakTestOperationDefinition definition,
                                  IWidgetController widgetController, ILogger logger )
            : base( definition, widgetController, logger )
        {
        }


        protected override string TestType            { get { return "LeakTest"; } }
        protected override string StopOperationName   { get { return "StopLeakTest"; } }
        protected override string HoldTimeItemName    { get { return "Leak_Duration"; } }
        protected override double MaxHoldTime         { get { return 600; } }
        protected override bool ReadsPressures        { get { return true; } }
        protected override string StartButtonName     { get { return "Start_Leak_Test"; } }
        protected override string StopButtonName      { get { return "Stop_Leak_Test"; } }
        protected override string ChartName           { get { return "LeakTestChart"; } }


        /// <summary>
        /// Creates a one-position table. The real segments are created once the device is at the
        /// measuring position, from the pressures measured there.
        /// </summary>
        protected override List<TestSegment> CreateSegments( double holdTime )
        {
            // Kept because PrepareSegments runs later and sizes each measuring segment from it.
            _holdTime = holdTime;
            _isTwoDirections = ReadEnumValue( "Leak_Method" ) == 0;

            return new List<TestSegment>
            {
                new TestSegment { FromPercent = double.NaN, ToPercent = 0, Duration = ZeroHoldSeconds }
            };
        }


        /// <summary>
        /// Prepares the measuring segments.
        ///
        /// The device is moved to 0 % first and the effective valve action is read there:
        /// output 1 at 0 % compared with the supply tells which actuator state means closed.
        /// </summary>
        protected override List<TestSegment> PrepareSegments( List<TestSegment> segments,
                                                              ref string conditions, out string message )
        {
            message = null;
            ShowStatus( GetText( "leak_checking_label", "Checking the valve action at 0 % (output 1 / supply) ..." ) );

            // The valve action can only be judged at 0 %, so nothing is measured if this move
            // fails.
            if ( !MoveTo( 0 ) )
            {
                message = GetText( "steptest_write_error_label", "The loop current could not be written. The test was stopped." );
                return null;
            }

            double out1;
            double supply;
            if ( !ReadZeroPressures( out out1, out supply ) )
            {
                // A stop request also makes the read fail. No message is set then, so a stop is
                // not reported as a pressure error.
                if ( !IsStopRequested() )
                {
                    message = GetText( "leak_pressure_error", "The pressures could not be read at 0 %. The test was stopped." );
                }
                return null;
            }

            // Example: output 1 of 0.2 bar with a 4.0 bar supply gives 0.05. That is below
            // AirToOpenRatio, so the action is air to open and the measuring position is 90 %.
            double ratio = out1 / supply;
            if ( supply < MinSupply )
            {
                message = string.Format( CultureInfo.InvariantCulture,
                                         GetText( "leak_supply_low", "The supply pressure is too low ({0:0.00} bar). The test was stopped." ), supply );
                return null;
            }

            double position;
            double p1;
            double p2;
            string action;

            // A ratio from 0.1 to 0.8 inclusive decides neither action and stops the test.
            if ( ratio < AirToOpenRatio )
            {
                action = "air to open";
                position = AirToOpenPosition;
                // Example for air to open: the first approach runs from 80 % up to 90 %, and the
                // second from Math.Min(100, 100) = 100 % down. For air to close: from 20 % down to
                // 10 %, and from 0 % up.
                p1 = position - ApproachDistance;
                p2 = Math.Min( 100, position + ApproachDistance );
            }
            else if ( ratio > AirToCloseRatio )
            {
                action = "air to close";
                position = AirToClosePosition;
                p1 = position + ApproachDistance;
                p2 = Math.Max( 0, position - ApproachDistance );
            }
            else
            {
                message = string.Format( CultureInfo.InvariantCulture,
                                         GetText( "leak_action_unknown",
                                                  "Output 1 at 0 % is {0:0.00} bar ({1:0} % of the supply {2:0.00} bar) : the valve action (air to open / air to close) could not be decided. Check Shut Off (full close at 0 %) and the supply. The test was stopped." ),
                                         out1, ratio * 100, supply );
                return null;
            }

            TestLog.Info( string.Format( CultureInfo.InvariantCulture,
                                         "{0} :: PrepareSegments : output 1 {1:0.00} bar / supply {2:0.00} bar ({3:0} %) -> {4}, {5} %, {6}",
                                         GetType().Name, out1, supply, ratio * 100, action, position,
                                         _isTwoDirections ? "method A" : "method B" ), LogType.OperatorLog );

            // Cleared before AddApproach fills the list again, so samples are never checked
            // against segments or reference readings of an earlier run.
            _measureSegments.Clear();
            _referenceSegment = null;
            _referenceReadings.Clear();

            // The zero hold stays first. In method A the second approach starts from the measuring
            // position where the first measurement ended.
            List<TestSegment> table = new List<TestSegment>( segments );
            AddApproach( table, 0, p1, position );
            if ( _isTwoDirections )
            {
                AddApproach( table, position, p2, position );
            }

            // Recorded with the run's report, together with the pressures that decided the action.
            conditions = string.Format( CultureInfo.InvariantCulture,
                                        "{0} / Position {1:0} % / {2} / Measuring {3:0} s each / Approach {4:0.#} %/s / Output 1 at 0 % {5:0.00} bar, supply {6:0.00} bar",
                                        _isTwoDirections ? "Method A (two directions)" : "Method B (one direction)",
                                        position, action, _holdTime, ApproachRate, out1, supply );

            return table;
        }


        /// <summary>From the entry position up to the approach start, then the approach then the measurement.</summary>
        private void AddApproach( List<TestSegment> table, double from, double approachStart, double position )
        {
            table.Add( new TestSegment { FromPercent = from, ToPercent = approachStart, Duration = SettleSeconds } );
            // Example: 80 % to 90 % at 0.5 %/s lasts 20 s.
            table.Add( new TestSegment { FromPercent = approachStart, ToPercent = position, Duration = Math.Abs( position - approachStart ) / ApproachRate, IsRamp = true } );
            table.Add( new TestSegment { FromPercent = approachStart, ToPercent = position, Duration = SettleSeconds } );

            // CheckSample finds measuring segments by reference, so this same instance must go
            // into both the table and _measureSegments.
            TestSegment measure = new TestSegment { FromPercent = position, ToPercent = position, Duration = _holdTime };
            table.Add( measure );
            _measureSegments.Add( measure );
        }


        /// <summary>
        /// Waits until the pressures are stable and returns their average. Reading the pressures while
        /// the actuator is moving is meaningless, so the values are read after output 1 stops changing.
        /// </summary>
        private bool ReadZeroPressures( out double out1, out double supply )
        {
            out1 = double.NaN;
            supply = double.NaN;

            // Samples with a NaN pressure or supply are dropped. They never count toward stability
            // or the average.
            List<StepTestSample> recent = new List<StepTestSample>();
            Stopwatch watch = Stopwatch.StartNew();

            while ( watch.Elapsed.TotalSeconds < MaxCheckSeconds )
            {
                if ( IsStopRequested() )
                {
                    return false;
                }

                StepTestSample sample = ReadSampleNow();
                if ( sample != null && !double.IsNaN( sample.Pressure ) && !double.IsNaN( sample.Supply ) )
                {
                    recent.Add( sample );
                }

                // Example: 1.20, 1.23 and 1.22 bar span 0.03 bar, within CheckBand. The wait still
                // lasts at least 5 s.
                if ( recent.Count >= CheckReadings && watch.Elapsed.TotalSeconds >= MinCheckSeconds )
                {
                    double min = double.MaxValue;
                    double max = double.MinValue;
                    for ( int i = recent.Count - CheckReadings; i < recent.Count; i++ )
                    {
                        min = Math.Min( min, recent[i].Pressure );
                        max = Math.Max( max, recent[i].Pressure );
                    }

                    if ( max - min <= CheckBand )
                    {
                        break;
                    }
                }
            }

            // After MaxCheckSeconds without a stable band, the last three valid readings are still
            // used. Fewer than three valid readings fails.
            if ( recent.Count < CheckReadings )
            {
                return false;
            }

            // Only the last CheckReadings readings are averaged, so values taken while output 1
            // was still changing are left out.
            double sum1 = 0;
            double sumS = 0;
            for ( int i = recent.Count - CheckReadings; i < recent.Count; i++ )
            {
                sum1 += recent[i].Pressure;
                sumS += recent[i].Supply;
            }

            out1 = sum1 / CheckReadings;
            supply = sumS / CheckReadings;
            return true;
        }


        /// <summary>
        /// The first positions of a measuring segment are averaged into a reference. A later position
        /// further than MaxPositionChange from it makes the pressures of the measurement invalid.
        /// </summary>
        protected override string CheckSample( StepTestResult result, TestSegment segment, StepTestSample sample )
        {
            // Samples outside the measuring segments, or without a position, are never judged.
            if ( !_measureSegments.Contains( segment ) || double.IsNaN( sample.Pv ) )
            {
                return null;
            }

            // A new measuring segment (the second one in method A) starts a fresh reference.
            if ( !ReferenceEquals( segment, _referenceSegment ) )
            {
                _referenceSegment = segment;
                _referenceReadings.Clear();
            }

            // The first ReferenceReadings positions only build the reference and are never judged
            // themselves.
            if ( _referenceReadings.Count < ReferenceReadings )
            {
                _referenceReadings.Add( sample.Pv );
                return null;
            }

            double sum = 0;
            foreach ( double reading in _referenceReadings )
            {
                sum += reading;
            }

            // Example: 90.1, 90.0 and 89.9 % average 90.0 %. A later 91.2 % is 1.2 % away, more
            // than MaxPositionChange, so the pressures are reported as not valid.
            double reference = sum / _referenceReadings.Count;
            if ( Math.Abs( sample.Pv - reference ) <= MaxPositionChange )
            {
                return null;
            }

            return string.Format( CultureInfo.InvariantCulture,
                                  GetText( "leak_position_moved",
                                           "The position moved during the measurement ({0:0.0} % -> {1:0.0} % at {2:0} s, limit ±{3:0.0} %). The pressures are not valid." ),
                                  reference, sample.Pv, sample.Time, MaxPositionChange );
        }


        protected override string RetryEventName { get { return "StartLeakTest"; } }


        /// <summary>
        /// Returns 0 when the item is missing, is not an EnumDataItem, or its value is not an
        /// integer.
        /// </summary>
        private int ReadEnumValue( string itemName )
        {
            EnumDataItem item = WidgetController.GetItem( itemName ) as EnumDataItem;
            int value;

            if ( item == null || item.CurrentEnumDataValue == null || item.CurrentEnumDataValue.EnumItemDefinition == null
                 || item.CurrentEnumDataValue.EnumItemDefinition.Value == null
                 || !int.TryParse( item.CurrentEnumDataValue.EnumItemDefinition.Value.ToString(), out value ) )
            {
                return 0;
            }

            return value;
        }
    }
}
