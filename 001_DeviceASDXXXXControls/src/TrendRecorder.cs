/*
 * Keeps one recorder per device object and trend definition key in a static registry; Get creates
 * or returns it, and RemoveAll stops and drops all recorders of a device. Start resolves the
 * output directory and enables recording. Each Record call then adds the sample to a bounded
 * in-memory history, appends pending samples to one CSV file per calendar day, and notifies
 * SampleRecorded subscribers. Load reads the day files that fall in a range and merges samples
 * from memory. A single lock guards both sample lists and all file access, so Record and Load
 * never overlap on one recorder.
 */
using uDPI.Log;
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Globalization;

namespace DeviceASDXXXX.Controls
{
    // Records every polled value of one graph to a csv file.
    // Lives as long as the device, so history starts from the beginning of the device run.
    public class TrendRecorder
    {
        const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        const int MaxPendingSamples = 86400; // 24h at 1 sample/s
        const int MaxRecentSamples = 21600; // keep at most 6h in memory
        /// <summary>
        /// Outer key is the device object as passed by the caller; inner key is
        /// TrendDefinition.Key. Guarded by locking the dictionary itself.
        /// </summary>
        static readonly Dictionary<object, Dictionary<string, TrendRecorder>> _Recorders =
            new Dictionary<object, Dictionary<string, TrendRecorder>>();
        /// <summary>
        /// Guards _PendingSamples, _RecentSamples, the write-failure flag and the day files; held
        /// during both writing and loading.
        /// </summary>
        readonly object _FileLock = new object();
        readonly List<TrendSample> _PendingSamples = new List<TrendSample>();
        readonly List<TrendSample> _RecentSamples = new List<TrendSample>();
        /// <summary>
        /// Set on the first failed write so that a run of failures logs only one error; cleared,
        /// with an info message, once the backlog is written.
        /// </summary>
        bool _IsWriteFailureLogged;
        ILogger _Log;

        private TrendRecorder(TrendDefinition definition)
        {
            Definition = definition;
        }

        public TrendDefinition Definition { get; private set; }

        public string LogDirectory { get; private set; }

        public bool IsRecording { get; private set; }

        public int PendingSampleCount
        {
            get
            {
                lock (_FileLock)
                {
                    return _PendingSamples.Count;
                }
            }
        }

        public event Action<TrendSample> SampleRecorded;

        public static TrendRecorder Get(object device, TrendDefinition definition)
        {
            if (device == null || definition == null)
            {
                return null;
            }

            lock (_Recorders)
            {
                Dictionary<string, TrendRecorder> deviceRecorders;

                // Calls with the same device and key share one recorder; a different definition
                // object passed later is ignored once a recorder exists for that key.
                if (!_Recorders.TryGetValue(device, out deviceRecorders))
                {
                    deviceRecorders = new Dictionary<string, TrendRecorder>();
                    _Recorders[device] = deviceRecorders;
                }

                TrendRecorder recorder;

                if (!deviceRecorders.TryGetValue(definition.Key, out recorder))
                {
                    recorder = new TrendRecorder(definition);
                    deviceRecorders[definition.Key] = recorder;
                }

                return recorder;
            }
        }

        public static void RemoveAll(object device)
        {
            if (device == null)
            {
                return;
            }

            lock (_Recorders)
            {
                Dictionary<string, TrendRecorder> deviceRecorders;

                if (_Recorders.TryGetValue(device, out deviceRecorders))
                {
                    // Stopped recorders ignore further Record calls, so a caller still holding a
                    // reference records nothing after removal.
                    foreach (TrendRecorder recorder in deviceRecorders.Values)
                    {
                        recorder.Stop();
                    }

                    _Recorders.Remove(device);
                }
            }
        }

        public void Start(string deviceId, ILogger logger)
        {
            // The logger is stored first so that the fallback error and start message below go
            // through it; until Start runs, LogInfo and LogError do nothing.
            _Log = logger;

            string folder;
            bool useFallback;
            // Also reports the intended folder and whether a fallback directory was chosen
            // instead; the returned directory is used either way.
            string directory = LogFolder.GetDeviceDirectory(deviceId, null, out folder, out useFallback);

            if (useFallback)
            {
                LogError(string.Format("TrendRecorder :: Start : DTM folder {0} is not writable. Trend is recorded in {1}", folder, directory));
            }

            LogDirectory = directory;
            IsRecording = true;

            LogInfo(string.Format("TrendRecorder :: Start : Recording {0} in {1}", Definition.Key, directory));
        }

        public void Stop()
        {
            IsRecording = false;
        }

        public void Record(DateTime time, double[] values)
        {
            // Nothing is kept before Start or after Stop, and nothing is kept if Start produced an
            // empty directory.
            if (!IsRecording || string.IsNullOrEmpty(LogDirectory))
            {
                return;
            }

            // A value count that differs from the series count is dropped silently: with three
            // series, a two-value array is ignored. Accepted arrays are stored without copying, so
            // later changes by the caller show up in stored samples.
            if (values == null || values.Length != Definition.Series.Count)
            {
                return;
            }

            TrendSample sample = new TrendSample { Time = time, Values = values };
            Action<TrendSample> sampleRecorded;

            lock (_FileLock)
            {
                _RecentSamples.Add(sample);

                // Drops the oldest samples to stay at the cap: at 21601 entries, one is removed
                // from the front.
                if (_RecentSamples.Count > MaxRecentSamples)
                {
                    _RecentSamples.RemoveRange(0, _RecentSamples.Count - MaxRecentSamples);
                }

                // Every sample goes through the pending list, so a new sample is written only
                // after any backlog from earlier failures.
                _PendingSamples.Add(sample);
                WritePendingSamples();
            }

            // The handler is copied and invoked after the lock is released, so subscribers never
            // run while holding _FileLock.
            sampleRecorded = SampleRecorded;

            if (sampleRecorded != null)
            {
                sampleRecorded(sample);
            }
        }

        // Writes the pending samples to the day files in chronological order.
        // When a file is locked by another program, the samples stay pending and are written later.
        void WritePendingSamples()
        {
            // Writes one day at a time from the front: pending samples at 23:59:59 on one day and
            // 00:00:01 on the next go to two files in two passes. This relies on samples arriving
            // in time order.
            while (_PendingSamples.Count > 0)
            {
                DateTime day = _PendingSamples[0].Time.Date;
                int count = 0;

                while (count < _PendingSamples.Count && _PendingSamples[count].Time.Date == day)
                {
                    count++;
                }

                try
                {
                    string fileName = GetFilePath(day);
                    // Checked before opening, because append mode creates the file; the header is
                    // written only for a file that did not exist yet.
                    bool createNewFile = !File.Exists(fileName);

                    // FileShare.ReadWrite lets other readers and writers keep the file open while
                    // this appends.
                    using (FileStream fileStream = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    using (StreamWriter writer = new StreamWriter(fileStream))
                    {
                        if (createNewFile)
                        {
                            writer.WriteLine(GetFileHeader());
                        }

                        for (int i = 0; i < count; i++)
                        {
                            writer.WriteLine(FormatLine(_PendingSamples[i]));
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!_IsWriteFailureLogged)
                    {
                        _IsWriteFailureLogged = true;
                        LogError("TrendRecorder :: WritePendingSamples : Trend file is not writable (opened in another program?). Samples are kept and written later. " + ex.Message);
                    }

                    // Stops at the first failing day so that later days are not written ahead of
                    // it. The backlog is trimmed from the oldest end to MaxPendingSamples.
                    if (_PendingSamples.Count > MaxPendingSamples)
                    {
                        _PendingSamples.RemoveRange(0, _PendingSamples.Count - MaxPendingSamples);
                    }

                    return;
                }

                // Only samples of a day whose write succeeded leave the pending list.
                _PendingSamples.RemoveRange(0, count);
            }

            if (_IsWriteFailureLogged)
            {
                _IsWriteFailureLogged = false;
                LogInfo("TrendRecorder :: WritePendingSamples : Trend file is writable again. Pending samples are written.");
            }
        }

        static string FormatLine(TrendSample sample)
        {
            // Invariant culture keeps '.' as the decimal separator, so commas only separate
            // columns; values 1.5 and 2 become ",1.500,2.000". Time has one-second resolution.
            StringBuilder line = new StringBuilder(sample.Time.ToString(TimeFormat, CultureInfo.InvariantCulture));

            foreach (double value in sample.Values)
            {
                line.Append(',').Append(value.ToString("0.000", CultureInfo.InvariantCulture));
            }

            return line.ToString();
        }

        // Loads samples within the time range. Samples not yet written are added from memory,
        // or all recent samples in memory when the day file could not be read.
        public List<TrendSample> Load(DateTime start, DateTime end)
        {
            List<TrendSample> samples = new List<TrendSample>();

            if (string.IsNullOrEmpty(LogDirectory) || end < start)
            {
                return samples;
            }

            lock (_FileLock)
            {
                // Walks every calendar day from start.Date through end.Date, including partial
                // first and last days, and filters each sample against the exact bounds.
                for (DateTime day = start.Date; day <= end.Date; day = day.AddDays(1))
                {
                    bool hasFileSamples = false;
                    string fileName = GetFilePath(day);

                    if (File.Exists(fileName))
                    {
                        try
                        {
                            using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (StreamReader reader = new StreamReader(fileStream))
                            {
                                string line;

                                while ((line = reader.ReadLine()) != null)
                                {
                                    TrendSample sample = ParseLine(line);

                                    if (sample != null && sample.Time >= start && sample.Time <= end)
                                    {
                                        samples.Add(sample);
                                    }
                                }
                            }

                            hasFileSamples = true;
                        }
                        catch (Exception ex)
                        {
                            LogError("TrendRecorder :: Load : Failed to read the trend file " + fileName + ". Recent samples in memory are used. " + ex.Message);
                        }
                    }

                    // A missing file also counts as unread, so that day falls back to the recent
                    // samples. When the file was read, only pending samples are added, since
                    // written samples are already in the file. Results are grouped by day, file
                    // samples before memory samples.
                    List<TrendSample> samplesInMemory = hasFileSamples ? _PendingSamples : _RecentSamples;

                    foreach (TrendSample sample in samplesInMemory)
                    {
                        if (sample.Time.Date == day && sample.Time >= start && sample.Time <= end)
                        {
                            samples.Add(sample);
                        }
                    }
                }
            }

            return samples;
        }

        string GetFileHeader()
        {
            StringBuilder header = new StringBuilder("Time");

            foreach (TrendSeries series in Definition.Series)
            {
                header.Append(',').Append(series.ColumnName);
            }

            return header.ToString();
        }

        string GetFilePath(DateTime day)
        {
            // Example: prefix "P" and a day of 5 March of some year give P plus yyyyMMdd plus
            // ".csv" in LogDirectory.
            return Path.Combine(LogDirectory, Definition.FilePrefix + day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".csv");
        }

        TrendSample ParseLine(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return null;
            }

            // The header line fails the time parse and returns null, so it is skipped. Extra
            // columns beyond the series count are ignored.
            string[] columns = line.Split(',');
            int seriesCount = Definition.Series.Count;

            if (columns.Length < seriesCount + 1)
            {
                return null;
            }

            DateTime time;

            if (!DateTime.TryParseExact(columns[0], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
            {
                return null;
            }

            double[] values = new double[seriesCount];

            for (int i = 0; i < seriesCount; i++)
            {
                // A single unparsable value rejects the whole line rather than leaving that value
                // at zero.
                if (!double.TryParse(columns[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    return null;
                }
            }

            return new TrendSample { Time = time, Values = values };
        }

        void LogInfo(string message)
        {
            if (_Log != null)
            {
                _Log.Info(message);
            }
        }

        void LogError(string message)
        {
            if (_Log != null)
            {
                _Log.Error(message);
            }
        }
    }
}
