/*
 * Writes timestamped lines at four levels to files in the "logs" folder of a workspace. A single
 * lock guards the writer, the size counter and rotation. Once a file passes about 2 MB, it is
 * closed, the oldest files are deleted and a new timestamped file is opened.
 */
using System;
using System.IO;

namespace PilotGH.Core
{
    public class Logger : IDisposable
    {
        private readonly string _logDir;
        private readonly string _prefix;
        private StreamWriter _writer;
        private string _currentLogFile;
        private long _currentSize;
        private bool _disposed;

        /// <summary>
        /// The size is counted in characters plus two per line, not bytes, so non-ASCII text can
        /// make files somewhat larger than this.
        /// </summary>
        private const long MaxFileSize = 2 * 1024 * 1024; // 2MB per file
        private const int MaxLogFiles = 5;
        private readonly object _lock = new object();

        public Level MinLevel { get; set; } = Level.Info;

        public enum Level { Debug, Info, Warn, Error }

        /// <summary>
        /// The first log file is opened right away, so the folder must be writable when the logger
        /// is built.
        /// </summary>
        public Logger(string workspacePath, string prefix = "ghcli")
        {
            _logDir = Path.Combine(workspacePath, "logs");
            _prefix = prefix;
            Directory.CreateDirectory(_logDir);
            OpenNewLogFile();
        }

        public void Debug(string message) => Write(Level.Debug, message);
        public void Info(string message) => Write(Level.Info, message);
        public void Warn(string message) => Write(Level.Warn, message);
        public void Error(string message) => Write(Level.Error, message);
        /// <summary>
        /// Only the exception's message is logged, not its stack trace.
        /// </summary>
        public void Error(string message, Exception ex) => Write(Level.Error, message + ": " + ex.Message);

        private void Write(Level level, string message)
        {
            // Filtering happens before formatting. The unlocked disposed check is repeated inside
            // the lock below.
            if (level < MinLevel || _disposed) return;

            string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
            // Padding keeps the columns aligned: "INFO" becomes "INFO " to match the width of
            // "DEBUG" and "ERROR".
            string levelStr = level.ToString().ToUpper().PadRight(5);
            string line = $"[{timestamp}] [{levelStr}] {message}";

            lock (_lock)
            {
                if (_disposed) return; // re-check after lock in case of concurrent dispose
                try
                {
                    _writer?.WriteLine(line);
                    _writer?.Flush();
                    // The header lines written by OpenNewLogFile are not counted toward the size.
                    _currentSize += line.Length + 2;

                    if (_currentSize > MaxFileSize)
                        RotateLogFile();
                }
                catch { /* log write failure shouldn't crash the tool */ }
            }
        }

        private void OpenNewLogFile()
        {
            // The name has one-second resolution, so a rotation within the same second reopens the
            // same file in append mode. The timestamp format also makes names sort in time order,
            // which RotateLogFile relies on.
            string fileName = $"{_prefix}-{DateTime.Now:yyyyMMdd-HHmmss}.log";
            _currentLogFile = Path.Combine(_logDir, fileName);
            _writer = new StreamWriter(_currentLogFile, append: true) { AutoFlush = false };
            _currentSize = 0;
            _writer.WriteLine($"# PilotGH Log — {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            _writer.WriteLine($"# Level: {MinLevel}");
            _writer.WriteLine();
            _writer.Flush();
        }

        /// <summary>
        /// With 5 matching files, including the one just closed, toDelete = 5 − 5 + 1 = 1, so the
        /// oldest is removed. The new file then brings the count back to 5.
        /// </summary>
        private void RotateLogFile()
        {
            _writer?.Dispose();
            // Clean up old logs
            try
            {
                var files = Directory.GetFiles(_logDir, $"{_prefix}-*.log");
                if (files.Length >= MaxLogFiles)
                {
                    Array.Sort(files);
                    int toDelete = files.Length - MaxLogFiles + 1;
                    for (int i = 0; i < toDelete; i++)
                        File.Delete(files[i]);
                }
            }
            catch { }
            OpenNewLogFile();
        }

        /// <summary>
        /// The flag is set before taking the lock so new writes stop at once. A write already
        /// inside the lock finishes before the writer is flushed and closed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            lock (_lock)
            {
                _writer?.Flush();
                _writer?.Dispose();
                _writer = null;
            }
        }
    }
}
