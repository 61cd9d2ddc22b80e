// Stand-in for the uDPI logging (uDPI.Log): a logger that appends lines to a file in the folder it is given.
using System;
using System.IO;

namespace uDPI.Log
{
    public enum LogType
    {
        None, File, FileOnly, FILE, FileLog, Both, Out, General, ASD, ConsoleAndFileLog, UI, FileAndServer,
        DATAPROCESSING, FileAndViewer, FdtContainer, INTERNAL, Internal, Logger, OperatorLog, FileAndDeviceLog,
        Dtm, CallStack, WARNING
    }

    public partial interface ILogger
    {
        void Error(string message);
        void Error(string message, LogType logType);
        void Info(string message);
        void Info(string message, LogType logType);
        void Debug(string message);
        void Debug(string message, LogType logType);
        void Warning(string message);
        void Fatal(string message, LogType logType);
        void Exception(string message, Exception exception, LogType logType);
    }

    public partial class Logger : ILogger
    {
        private static readonly object _Lock = new object();
        private readonly string _File;

        public Logger(string name, string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                _File = Path.Combine(folder, name + ".log");
            }
            catch (Exception)
            {
                _File = null;
            }
        }

        protected virtual void Write(string level, string message)
        {
            if (_File == null)
            {
                return;
            }
            lock (_Lock)
            {
                try
                {
                    File.AppendAllText(_File, string.Format("{0:O} {1} {2}{3}", DateTime.Now, level, message, Environment.NewLine));
                }
                catch (IOException)
                {
                }
            }
        }

        public void Error(string message) { Write("ERROR", message); }
        public void Error(string message, LogType logType) { Write("ERROR", message); }
        public void Info(string message) { Write("INFO", message); }
        public void Info(string message, LogType logType) { Write("INFO", message); }
        public void Debug(string message) { Write("DEBUG", message); }
        public void Debug(string message, LogType logType) { Write("DEBUG", message); }
        public void Warning(string message) { Write("WARN", message); }
        public void Fatal(string message, LogType logType) { Write("FATAL", message); }
        public void Exception(string message, Exception exception, LogType logType) { Write("ERROR", message + " " + exception); }
    }
}
