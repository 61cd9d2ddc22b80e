using System;
using System.Threading;
using DTMASDXXXX.BL;
using Xunit;

namespace DTMASDXXXX.Tests.BL
{
    /// <summary>Fixed current (command 40) with the loop current mode switched off for the test and back on after it.</summary>
    [Collection("BL")]
    public class LoopModeTests : IDisposable
    {
        public void Dispose()
        {
            StepTestLoopMode.Restore(null, null);
            StepTestLoopMode.FixedCurrent = float.NaN;
        }

        private static bool Disable(Bench device)
        {
            bool? result = null;
            StepTestLoopMode.Disable(device.Controller, Bench.Log, r => result = r);
            Assert.True(SpinWait.SpinUntil(() => result.HasValue, 5000));
            return result.Value;
        }

        private static void WaitForWrites(Bench device, int count)
        {
            Assert.True(SpinWait.SpinUntil(() => { lock (device.Writes) return device.Writes.Count >= count; }, 5000));
        }

        [Fact]
        public void DriverHoldsPositionsByLoopCurrentAndRestoresTheLoopMode()
        {
            Bench device = new Bench("polling_address", "5", "loop_current_mode", "1");
            FixedCurrentDriver driver = new FixedCurrentDriver(device.Controller, Bench.Log);
            Assert.True(driver.Enable());
            Assert.True(driver.MoveTo(50));
            Assert.True(driver.MoveTo(50));
            Assert.True(driver.MoveTo(120));
            Assert.Equal(new[] { "polling_address=5 loop_current_mode=0", "loopCurrent=12", "loopCurrent=20" }, device.Writes);
            driver.Release();
            WaitForWrites(device, 5);
            Assert.Contains("loopCurrent=0", device.Writes);
            Assert.Contains("polling_address=5 loop_current_mode=1", device.Writes);
            Assert.False(StepTestLoopMode.IsDisabled);
        }

        [Fact]
        public void FailedMoveIsWrittenAgainNextTime()
        {
            Bench device = new Bench();
            device.Bad.Add("loopCurrent");
            FixedCurrentDriver driver = new FixedCurrentDriver(device.Controller, Bench.Log);
            Assert.False(driver.MoveTo(25));
            device.Bad.Clear();
            Assert.True(driver.MoveTo(25));
            Assert.Equal(new[] { "loopCurrent=8", "loopCurrent=8" }, device.Writes);
        }

        [Fact]
        public void WithoutPollingAddressNothingIsWrittenAndRestoreSendsNothing()
        {
            Bench device = new Bench("loop_current_mode", "1");
            Assert.False(Disable(device));
            StepTestLoopMode.Restore(device.Controller, Bench.Log);
            Thread.Sleep(200);
            Assert.Empty(device.Writes);
        }

        [Fact]
        public void RefusedModeWriteLeavesTheModeEnabled()
        {
            Bench device = new Bench("polling_address", "0", "loop_current_mode", "1");
            device.Bad.Add("loop_current_mode");
            Assert.False(Disable(device));
            Assert.False(StepTestLoopMode.IsDisabled);
        }

        [Fact]
        public void ModeAlreadyOffIsNotWrittenButIsSwitchedOnAfterTheTest()
        {
            Bench device = new Bench("polling_address", "3", "loop_current_mode", "0");
            Assert.True(Disable(device));
            Assert.True(StepTestLoopMode.IsDisabled);
            Assert.Empty(device.Writes);
            Assert.True(Disable(device));
            StepTestLoopMode.Restore(device.Controller, Bench.Log);
            WaitForWrites(device, 2);
            Assert.Contains("polling_address=3 loop_current_mode=1", device.Writes);
        }
    }
}
