/*
 * Tests the static unit and display settings: converting bar, Celsius and row names to US units,
 * ignoring out-of-range unit selections, shifting number formats by the conversion factor,
 * reversing the SV display, finding trends and building device log folders. Dispose puts SI units
 * back and turns reversal off after every test. xUnit builds and disposes one instance per test,
 * so no setting carries over to the next test in the collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DeviceASDXXXX.Controls;
using Xunit;

namespace DTMASDXXXX.Tests.Controls
{
    [Collection("Display settings")]
    public class SettingsTests : IDisposable
    {
        public void Dispose()
        {
            UnitSetting.SetSi();
            DisplaySetting.Set(false, false);
        }

        [Fact]
        public void UsUnitsConvertValuesRowsAndTexts()
        {
            UnitSetting.SetUs();
            Assert.Equal(14.503774, UnitSetting.FromBar(1), 6);
            Assert.Equal(212, UnitSetting.FromCelsius(100), 6);
            // Only a name that carries a converted unit is rewritten; the percent row keeps its
            // exact string instance, which Assert.Same checks.
            List<SignatureValue> rows = UnitSetting.Convert(new List<SignatureValue> { new SignatureValue("Supply average (bar)", 2d), new SignatureValue("Test position (%)", 50d) });
            Assert.Equal("Supply average (psi)", rows[0].Name);
            Assert.Equal(29.007548, rows[0].Value, 6);
            Assert.Same("Test position (%)", rows[1].Name);
            // Unit words inside free text are swapped, bar to psi and N to lbf, while the numbers
            // stay as written.
            Assert.Equal("Friction 0.1 psi, 3 lbf", UnitSetting.ReplaceUnitWords("Friction 0.1 bar, 3 N"));
        }

        [Fact]
        public void OutOfRangeUnitKeepsTheCurrentOneAndRaisesNothing()
        {
            int raised = 0;
            Action count = () => raised++;
            // The handler is detached again before the asserts, so changes made by later tests are
            // not counted.
            UnitSetting.Changed += count;
            // No unit table has these indexes, so IsBase stays true and Changed never fires.
            UnitSetting.Set(9, -1, 7, 5);
            UnitSetting.Changed -= count;
            Assert.True(UnitSetting.IsBase);
            Assert.Equal(0, raised);
        }

        [Theory]
        [InlineData("0.00", 100d, "0")]
        [InlineData("0.00", 0.1d, "0.000")]
        [InlineData("0.00", 14.5d, "0.0")]
        public void AdjustFormatMovesDecimalsByTheFactorDecades(string format, double factor, string expected)
        {
            // A factor of 100 is two decades and drops both decimals. A factor of 0.1 adds one
            // decimal. A factor of 14.5 lies between one and two decades and drops one decimal.
            Assert.Equal(expected, UnitSetting.AdjustFormat(format, factor));
        }

        [Fact]
        public void ReversedDisplayInvertsAndNamesTheValue()
        {
            DisplaySetting.Set(true, false);
            // Reversed SV shows 100 minus the value, so 70 becomes 30, while PV stays at 70.
            Assert.Equal(30d, DisplaySetting.Sv(70d));
            Assert.Equal(70d, DisplaySetting.Pv(70d));
            Assert.Equal("SV reverse", DisplaySetting.GetNote("reverse"));
        }

        [Fact]
        public void TrendIsFoundByKeyOrByAControlNameHoldingIt()
        {
            Assert.Equal("Pressure", TrendDefinition.Find("pressure").Key);
            // A control name that contains a key, such as PositionTrendChart, finds that trend;
            // "pressure" shows that case is ignored.
            Assert.Equal("Position", TrendDefinition.Find("PositionTrendChart").Key);
            Assert.Null(TrendDefinition.Find("Flow"));
        }

        [Fact]
        public void DeviceFolderNameIsMadeSafe()
        {
            string folder;
            bool fallback;
            // The slash in "A/B" becomes an underscore, the directory is created, and fallback
            // stays false.
            string directory = LogFolder.GetDeviceDirectory("A/B", "Sub", out folder, out fallback);
            Assert.False(fallback);
            Assert.True(Directory.Exists(directory));
            Assert.Equal(Path.Combine("A_B", "Sub"), Path.Combine(Path.GetFileName(Path.GetDirectoryName(directory)), Path.GetFileName(directory)));
        }
    }
}
