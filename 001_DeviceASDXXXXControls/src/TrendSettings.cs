/*
 * Keeps one refresh-settings object per device in a static registry created on first Get and
 * dropped by Remove. The interval can only take a value from Intervals, and IntervalChanged fires
 * only when it actually changes. IsReadGroupEnabled uses the interval to switch off the
 * "Command185" read group below MinIntervalWithPressure. A static pause counter, shared by all
 * devices, reports a test pause while any PauseForTest call lacks a matching ResumeForTest.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DeviceASDXXXX.Controls
{
    // Holds the data refresh settings of one device.
    public class TrendSettings
    {
        public const int DefaultIntervalSeconds = 2;
        // Keep command 185 at 2 seconds or slower.
        public const int MinIntervalWithPressure = 2;
        /// <summary>
        /// Counts nested pauses process-wide; two PauseForTest calls need two ResumeForTest calls
        /// before IsPausedForTest turns false.
        /// </summary>
        static int _PauseCount;
        static readonly Dictionary<object, TrendSettings> _Settings = new Dictionary<object, TrendSettings>();
        int _IntervalSeconds = DefaultIntervalSeconds;

        public static readonly int[] Intervals = { 1, 2, 5 };

        public int IntervalSeconds
        {
            get { return _IntervalSeconds; }
        }

        public event Action IntervalChanged;

        public static bool IsPausedForTest
        {
            get { return _PauseCount > 0; }
        }

        public static void PauseForTest()
        {
            Interlocked.Increment(ref _PauseCount);
        }

        public static void ResumeForTest()
        {
            // An extra resume takes the count from 0 to -1, and it is reset to 0 so that a later
            // single pause still counts.
            if (Interlocked.Decrement(ref _PauseCount) < 0)
            {
                Interlocked.Exchange(ref _PauseCount, 0);
            }
        }

        public static TrendSettings Get(object device)
        {
            if (device == null)
            {
                return null;
            }

            lock (_Settings)
            {
                TrendSettings settings;

                if (!_Settings.TryGetValue(device, out settings))
                {
                    settings = new TrendSettings();
                    _Settings[device] = settings;
                }

                return settings;
            }
        }

        public static void Remove(object device)
        {
            if (device == null)
            {
                return;
            }

            lock (_Settings)
            {
                _Settings.Remove(device);
            }
        }

        public void SetInterval(int intervalSeconds)
        {
            // Values outside Intervals, such as 3, and the current value are ignored without
            // raising IntervalChanged.
            if (Array.IndexOf(Intervals, intervalSeconds) < 0 || intervalSeconds == _IntervalSeconds)
            {
                return;
            }

            _IntervalSeconds = intervalSeconds;

            Action intervalChanged = IntervalChanged;

            if (intervalChanged != null)
            {
                intervalChanged();
            }
        }

        public bool IsReadGroupEnabled(string readGroup)
        {
            // With a 1-second interval, "Command185" is disabled; at 2 or 5 seconds it is enabled.
            // Every other group name is always enabled.
            return !(readGroup == "Command185" && _IntervalSeconds < MinIntervalWithPressure);
        }
    }
}
