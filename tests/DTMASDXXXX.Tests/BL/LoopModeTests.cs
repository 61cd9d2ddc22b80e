/*
 * Tests, against a Bench that answers from a value table and records each write, how the business
 * logic switches the loop current mode off for a fixed-current test and back, and how
 * FixedCurrentDriver and the resolution window turn positions into loop-current writes.
 * StepTestLoopMode keeps static state, so each test's Dispose resets it and the class sits in the
 * BL collection. Asynchronous work is awaited by polling the write list under its lock, or by
 * running this thread's dispatcher, each for 5 s at most.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;
using DTMASDXXXX.BL;
using uDPI.Common;
using uDPI.Configuration;
using uDPI.Data;
using uDPI.Device;
using uDPI.Log;
using uDPI.UI;
using Xunit;

namespace DTMASDXXXX.Tests.BL
{
    /// <summary>Fixed current (command 40) with the loop current mode switched off for the test and back on after it.</summary>
    [Collection("BL")]
    public class LoopModeTests : IDisposable
    {
        /// <summary>
        /// Runs after every test: the loop-mode state is static and shared by the collection's
        /// tests, so it is restored and FixedCurrent set back to NaN whatever the test left.
        /// </summary>
        public void Dispose()
        {
            StepTestLoopMode.Restore(null, null);
            StepTestLoopMode.FixedCurrent = float.NaN;
        }

        private static bool Disable(Bench device)
        {
            // Disable answers through a callback; the nullable stays null until it runs, and the
            // spin fails the test if no answer comes within 5 s.
            bool? result = null;
            StepTestLoopMode.Disable(device.Controller, Bench.Log, r => result = r);
            Assert.True(SpinWait.SpinUntil(() => result.HasValue, 5000));
            return result.Value;
        }

        private static void WaitForWrites(Bench device, int count)
        {
            // Bench.Write adds under a lock on Writes, so the count is read under the same lock.
            Assert.True(SpinWait.SpinUntil(() => { lock (device.Writes) return device.Writes.Count >= count; }, 5000));
        }

        [Fact]
        public void DriverHoldsPositionsByLoopCurrentAndRestoresTheLoopMode()
        {
            // Enable writes the polling address with mode 0. Currents follow 4 + 16 × position /
            // 100: 50 % gives 12 mA, the repeated 50 % writes nothing, and 120 % gives 20 mA, the
            // current of 100 %.
            Bench device = new Bench("polling_address", "5", "loop_current_mode", "1");
            FixedCurrentDriver driver = new FixedCurrentDriver(device.Controller, Bench.Log);
            Assert.True(driver.Enable());
            Assert.True(driver.MoveTo(50));
            Assert.True(driver.MoveTo(50));
            Assert.True(driver.MoveTo(120));
            Assert.Equal(new[] { "polling_address=5 loop_current_mode=0", "loopCurrent=12", "loopCurrent=20" }, device.Writes);
            // Release writes in the background: zero current and the mode back to 1 make five
            // writes, in an order the test does not fix, hence Contains.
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
            // No Enable, so no mode write; the refused 25 % (8 mA) is not kept as the current
            // value, so the same 8 mA is written again once the item is accepted.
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
            // The 200 ms sleep gives a background write time to show up before the list is checked
            // empty.
            StepTestLoopMode.Restore(device.Controller, Bench.Log);
            Thread.Sleep(200);
            Assert.Empty(device.Writes);
        }

        [Fact]
        public void RefusedModeWriteLeavesTheModeEnabled()
        {
            Bench device = new Bench("polling_address", "0", "loop_current_mode", "1");
            // The device refuses the mode item, so Disable reports false and the mode is not
            // marked disabled.
            device.Bad.Add("loop_current_mode");
            Assert.False(Disable(device));
            Assert.False(StepTestLoopMode.IsDisabled);
        }

        /// <summary>A window of the view: named by its definition, running (Runtime) as an online view runs its widgets.</summary>
        private class RunningWindow : IWidget
        {
            public RunningWindow(ControlDefinition definition) { Definition = definition; }
            public event WidgetHotStateChangeDelegate WidgetHotStateChanged { add { } remove { } }
            public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }
            public UIWidgetCollection Widgets { get; set; }
            public string Name { get; set; }
            public ILogger Logger { get; set; }
            public bool EnableCloseWidget { get; set; }
            public ControlDefinition Definition { get; set; }
            public IWidgetController Controller { get; set; }
            public IClientDevice Device { get; set; }
            public bool Enabled { get; set; }
            public bool Visible { get; set; }
            public string WidgetName { get; set; }
            public OperationMode Mode { get; set; } = OperationMode.Runtime;
            public bool IsDirty { get { return false; } }
            public void Initialize() { }
            public void ActivateWidget() { }
            public void DeactivateWidget() { }
            public void CancelChanges() { }
            public void OnWidgetHotStateChanged() { }
            public void Close() { }
            public void SetHeaderLabel(string label) { }
            public void SetEnableState(bool state) { }
            public void ClearHotItems() { }
            public void Remove(string widgetName) { }
            public void RemoveAll() { }
            public void Dispose() { }
            public override string ToString() { return Definition.Name; }
        }

        /// <summary>Runs this thread's dispatcher, as the view's thread runs, until the condition holds (5 s at most).</summary>
        private static bool RunDispatcherUntil(Func<bool> condition)
        {
            DispatcherFrame frame = new DispatcherFrame();
            DateTime end = DateTime.Now.AddSeconds(5);
            // At Background priority each tick runs after the dispatcher's queued work; every 50
            // ms it ends the frame once the condition holds or 5 s have passed.
            DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(50) };
            timer.Tick += (s, e) => frame.Continue = !condition() && DateTime.Now < end;
            timer.Start();
            // PushFrame runs this thread's message loop until Continue is false; the condition is
            // checked again because the deadline alone may have ended the frame.
            Dispatcher.PushFrame(frame);
            timer.Stop();
            return condition();
        }

        /// <summary>
        /// The resolution window open and running on the bench: its center (25 %) read, as its text box binds it, the loop
        /// current mode switched off and the valve moved to the center.
        /// </summary>
        private static WidgetController OpenResolutionWindow(Bench device)
        {
            Assert.True(device.Controller.Device.Initialize());
            WidgetController controller = device.Controller;
            controller.Definition = controller.Device.UIConfiguration.GetWidgetDefinition("ResolutionTestMethod");
            controller.Widget = new RunningWindow(controller.Definition);
            // The item is created before the refresh so the refresh reads it; the spin waits until
            // the Bench's value reaches it.
            controller.GetOrCreateBindableDataItem("Resolution_Center");
            controller.RefreshWidgetItems();
            Assert.True(SpinWait.SpinUntil(() => controller.GetItem("Resolution_Center").Value != null, 5000));
            // Initialize starts the window's work, which needs this thread's dispatcher: it runs
            // until the mode write and the first current write have arrived.
            controller.Initialize();
            Assert.True(RunDispatcherUntil(() => { lock (device.Writes) return device.Writes.Count >= 2; }));
            return controller;
        }

        [Fact]
        public void ResolutionWindowMovesTheValveToItsCenter()
        {
            Bench device = new Bench("polling_address", "5", "loop_current_mode", "1", "Resolution_Center", "25");
            WidgetController controller = OpenResolutionWindow(device);
            // 25 % is 8 mA; the window falls back to 12 mA.
            Assert.Equal(new[] { "polling_address=5 loop_current_mode=0", "loopCurrent=8" }, device.Writes);
            controller.Dispose();
        }

        [Fact]
        public void TypedCenterMovesTheValveOnceWhenTheEditIsCommitted()
        {
            Bench device = new Bench("polling_address", "5", "loop_current_mode", "1", "Resolution_Center", "25");
            WidgetController controller = OpenResolutionWindow(device);
            DataItem center = (DataItem)controller.GetItem("Resolution_Center");
            // As the text box passes on each keystroke of 30, then commits the value when the user leaves it.
            foreach (string text in new[] { "3", "30" })
            {
                // Each keystroke marks the item hot and stores the text without committing it.
                center.IsHot = true;
                center.SetUserChangedValue(text);
            }
            Assert.True(controller.IsHot);
            // After 200 ms only the two opening writes are there: keystrokes move nothing.
            Thread.Sleep(200);
            Assert.Equal(2, device.Writes.Count);
            // Committing 30 moves the valve once: 4 + 16 × 0.30 = 8.8 mA.
            center.SetUserValue("30");
            WaitForWrites(device, 3);
            Assert.Equal(new[] { "polling_address=5 loop_current_mode=0", "loopCurrent=8", "loopCurrent=8.8" }, device.Writes);
            controller.Dispose();
        }

        [Fact]
        public void ModeAlreadyOffIsNotWrittenAndIsLeftOffAfterTheTest()
        {
            Bench device = new Bench("polling_address", "3", "loop_current_mode", "0");
            // With the mode already 0, Disable succeeds and marks it disabled without writing; a
            // second Disable succeeds as well.
            Assert.True(Disable(device));
            Assert.True(StepTestLoopMode.IsDisabled);
            Assert.Empty(device.Writes);
            Assert.True(Disable(device));
            // Restore writes the mode as it was found, 0, so the device stays off; the test waits
            // for two writes and checks that one and the stored value.
            StepTestLoopMode.Restore(device.Controller, Bench.Log);
            WaitForWrites(device, 2);
            Assert.Contains("polling_address=3 loop_current_mode=0", device.Writes);
            Assert.Equal("0", device.Values["loop_current_mode"].ToString());
        }
    }
}
