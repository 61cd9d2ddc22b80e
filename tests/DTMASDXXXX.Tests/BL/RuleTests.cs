/*
 * Checks three pieces of business logic through their public entry points. FinalPositionDetector,
 * fed timed position readings, must report the end of a move three seconds after the position is
 * reached. PercentageConverter must turn display items named with a _local suffix into scaled
 * device items before a write, and turn device values back after a read.
 * UserSetParametersPrintFeature must switch on for one characteristic value only. The converter
 * tests share PreWrite, which builds a write list from name/value pairs, and the feature tests
 * share Equal, which builds a one-item read result.
 */
using System.Collections.Generic;
using System.Linq;
using DTMASDXXXX.BL;
using uDPI.DataTypes;
using uDPI.DataTypes.DataValues;
using uDPI.UI;
using Xunit;

namespace DTMASDXXXX.Tests.BL
{
    /// <summary>End of the signature test, the percentage conversion of the detailed setup, the user-set print feature.</summary>
    public class RuleTests
    {
        [Fact]
        public void TestEndsThreeSecondsAfterTheFinalPositionIsReached()
        {
            FinalPositionDetector detector = new FinalPositionDetector(20, 80, 50, 60, Bench.Log, "Test");
            // A first reading already near 80 does not count as reaching it, so ReachedTime stays
            // NaN until the later 79.5 reading.
            Assert.False(detector.Update(0, 80.2));
            Assert.True(double.IsNaN(detector.ReachedTime));
            Assert.False(detector.Update(10, 30));
            Assert.False(detector.Update(20, 79.5));
            // The NaN reading at 22.9 s neither ends the test nor clears the time reached at 20 s.
            Assert.False(detector.Update(22.9, double.NaN));
            // At 23 s, three seconds after 20 s, Update returns true; a reading of 85, past the
            // target, does not undo this.
            Assert.True(detector.Update(23, 85));
            Assert.Equal(20, detector.ReachedTime);
        }

        [Fact]
        public void ShortMoveIsArmedByTheFinalHold()
        {
            // For a move from 79 to 80 the position sits on the target from the first reading, yet
            // the 5 s and 10 s readings do not end the test; it ends only at 13 s.
            FinalPositionDetector detector = new FinalPositionDetector(79, 80, 10, 20, Bench.Log, "Test");
            Assert.False(detector.Update(5, 80));
            Assert.False(detector.Update(10, 80));
            Assert.True(detector.Update(13, 80));
        }

        /// <summary>
        /// Values go in as strings. The converter appends its device items to the same list, so the
        /// result holds the inputs first and then the added items in order. Each call uses a fresh
        /// Bench controller, so no state carries over between calls.
        /// </summary>
        private static List<string> PreWrite(params string[] namesAndValues)
        {
            DpiList<WriteSpecifier> items = new DpiList<WriteSpecifier>();
            for (int i = 0; i < namesAndValues.Length; i += 2) items.Add(new WriteSpecifier(namesAndValues[i], new DataValue(DataType.String, namesAndValues[i + 1])));
            new PercentageConverter("PercentageConverter", new Bench().Controller, Bench.Log).OnPreWriteAction(null, new WriteItemsEventArgs(items));
            return items.Select(w => w.Name + "=" + w.GetValue()).ToList();
        }

        [Fact]
        public void DisplayValuesAddTheirScaledDeviceItems()
        {
            // Each display value adds one item without the _local suffix. 12.34 is scaled by ten
            // to 123 while 0.57 is scaled by a hundred to 57, so the factor depends on the item.
            Assert.Equal(new[] { "privitec_shut_local=12.34", "privitec_deadzone_local=0.57", "privitec_shut=123", "privitec_deadzone=57" },
                PreWrite("privitec_shut_local", "12.34", "privitec_deadzone_local", "0.57"));
        }

        [Fact]
        public void HalvesRoundAwayFromZeroExceptTheShapeFactor()
        {
            // Skip(3) drops the three inputs. 12.25 x 10 = 122.5 rounds to 123 and -122.5 rounds
            // to -123, but the shape factor's 0.125 x 100 = 12.5 rounds down to 12.
            Assert.Equal(new[] { "privitec_zeroup=123", "privitec_fullopen=-123", "privitec_shape_factor=12" },
                PreWrite("privitec_zeroup_local", "12.25", "privitec_fullopen_local", "-12.25", "privitec_shape_factor_local", "0.125").Skip(3));
        }

        [Fact]
        public void ValuesOutOfRangeOrUnreadableAddNothing()
        {
            // 3276.8 x 10 = 32768 is refused as out of range, abc cannot be parsed and a shape
            // factor of 100 is refused, so only 1.5 x 100 = 150 for the gain follows the four
            // inputs.
            Assert.Equal(new[] { "privitec_igain=150" },
                PreWrite("privitec_shut_local", "3276.8", "privitec_deadzone_local", "abc", "privitec_shape_factor_local", "100", "privitec_igain_local", "1.5").Skip(4));
        }

        [Fact]
        public void GainReadWithHundredthsIsWrittenBackUnchanged()
        {
            WidgetController controller = new Bench().Controller;
            PercentageConverter converter = new PercentageConverter("PercentageConverter", controller, Bench.Log);
            // A device read of 125 sets the controller's display item. That item is then read back
            // as a string and written again, and the written value must equal the read one, so
            // nothing is lost in the round trip.
            converter.OnPostReadAction(null, new ReadResultItemsEventArgs(new DpiList<ReadResult>(new ReadResult { Name = "privitec_igain", Value = new DataValue(DataType.Int16, "125") })));
            DpiList<WriteSpecifier> items = new DpiList<WriteSpecifier>(new WriteSpecifier("privitec_igain_local", new DataValue(DataType.String, controller.GetItem("privitec_igain_local").Value)));
            converter.OnPreWriteAction(null, new WriteItemsEventArgs(items));
            Assert.Equal("privitec_igain=125", items.Last().Name + "=" + items.Last().GetValue());
        }

        [Fact]
        public void UserSetParametersArePrintedOnlyForTheUserSetCharacteristic()
        {
            UserSetParametersPrintFeature feature = new UserSetParametersPrintFeature("UserSetParameters", null, null, Bench.Log);
            List<string> changes = new List<string>();
            feature.FeatureValueChanged += changes.Add;
            // The feature watches privitec_equal alone and starts off.
            Assert.Equal("privitec_equal", feature.GetFeatureItems().Single().Name);
            Assert.False(feature.IsFeatureEnabled("UserSetParameters"));
            // Writing 2 twice raises FeatureValueChanged once, and the change to 4 raises it
            // again, which gives the two entries checked at the end.
            feature.UpdateFeatureValues(Equal("2"));
            feature.UpdateFeatureValues(Equal("2"));
            Assert.True(feature.IsFeatureEnabled("UserSetParameters"));
            feature.UpdateFeatureValues(Equal("4"));
            Assert.False(feature.IsFeatureEnabled("UserSetParameters"));
            Assert.Equal(new[] { "UserSetParameters", "UserSetParameters" }, changes);
        }

        [Fact]
        public void MissingOrEmptyReadsLeaveThePrintFeatureAsItWas()
        {
            UserSetParametersPrintFeature feature = new UserSetParametersPrintFeature("UserSetParameters", null, null, Bench.Log);
            feature.UpdateFeatureValues(Equal("2"));
            // Once enabled, the feature stays enabled after a null list, after a privitec_equal
            // result with no Value, and after a result for another item.
            feature.UpdateFeatureValues(null);
            feature.UpdateFeatureValues(new DpiList<ReadResult>(new ReadResult { Name = "privitec_equal" }));
            feature.UpdateFeatureValues(new DpiList<ReadResult>(new ReadResult { Name = "Tag", Value = new DataValue(DataType.String, "4") }));
            Assert.True(feature.IsFeatureEnabled("UserSetParameters"));
        }

        /// <summary>
        /// Builds a read result for privitec_equal, typed as UInt8, with the given value.
        /// </summary>
        private static DpiList<ReadResult> Equal(string value)
        {
            return new DpiList<ReadResult>(new ReadResult { Name = "privitec_equal", Value = new DataValue(DataType.UInt8, value) });
        }
    }
}
