/*
 * Checks ResolutionAnalysis on records from Records.Resolution, whose two predicates choose which
 * step sizes are followed, and checks that KeyIndicators.Filter trims rows according to the static
 * ShowExtra and ShowDetail switches. The "Display settings" collection stops xUnit from running
 * these classes in parallel, because they all change the same static settings.
 */
using System.Collections.Generic;
using System.Linq;
using DeviceASDXXXX.Controls;
using Xunit;

namespace DTMASDXXXX.Tests.Controls
{
    [Collection("Display settings")]
    public class ResolutionTests
    {
        [Fact]
        public void ResolutionAndDeadBandComeFromTheLargestFollowedSizesDown()
        {
            // 0.25 % is not followed up, so the followed 0.1 % below it does not count
            var a = new ResolutionAnalysis(Records.Resolution(s => s >= 0.5 || s == 0.1, s => s >= 1));
            List<SignatureValue> v = a.GetValues();
            // With 0.5 % and up followed and 0.25 % not, the resolution lies between those two
            // sizes.
            Assert.Equal("0.25 ~ 0.50", v[0].Format());
            Assert.Equal("0.50 ~ 1.00", v[1].Format());
            Assert.Equal(-0.75, v.V("0.25 % steps up - largest error to target (%)"), 2);
            Assert.Equal(0.1, v.V("0.1 % reversal step - error to target (%)"), 2);
            Assert.Equal(0.02, v.V("PV noise in a hold, max - min (%)"), 6);
        }

        [Theory]
        [InlineData(0, "- ~ 0.10")]
        [InlineData(5, "2.00 ~ -")]
        public void EveryOrNoSizeFollowedLeavesOneEndOpen(double followedFrom, string resolution)
        {
            // A followedFrom of 0 follows every size, so no lower bound exists and the low end
            // prints "-". A followedFrom of 5 is above every size, 2.00 included, so nothing is
            // followed and the high end is open.
            var a = new ResolutionAnalysis(Records.Resolution(s => s >= followedFrom, s => true));
            Assert.Equal(resolution, a.GetValues()[0].Format());
        }

        [Fact]
        public void KeyIndicatorsHideExtraRowsAndKeepKeyRows()
        {
            try
            {
                KeyIndicators.ShowExtra = false;
                // With extras hidden, Filter keeps six key rows for the DEB test.
                Assert.Equal(6, KeyIndicators.Filter(DebAnalysis.TestType, new DebAnalysis(null).GetValues()).Count);
                KeyIndicators.ShowExtra = true;
                KeyIndicators.ShowDetail = false;
                List<SignatureValue> leak = new LeakAnalysis(null).GetValues();
                // The analysis never produces this added row; the expected list shows it kept when
                // extras are shown and detail is hidden.
                leak.Add(new SignatureValue("I/P pressure average (bar), falling", 0));
                Assert.Equal(new[] { "Supply drop, 0 % -> held (bar)", "Output 2 / supply while held (%)", "I/P pressure average (bar)", "I/P pressure average (bar), falling" },
                    KeyIndicators.Filter(LeakAnalysis.TestType, leak).Select(v => v.Name));
                List<SignatureValue> signature = new SignatureAnalysis(null).GetValues(double.NaN);
                // For Signature, Filter returns the same list instance, not a filtered copy.
                Assert.Same(signature, KeyIndicators.Filter("Signature", signature));
            }
            finally
            {
                // Restores the defaults that the other tests in the collection expect, even when
                // an assertion fails.
                KeyIndicators.ShowExtra = false;
                KeyIndicators.ShowDetail = true;
            }
        }
    }
}
