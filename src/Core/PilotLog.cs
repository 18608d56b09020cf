/*
 * Buffers log lines in a concurrent queue and appends them to pilot.log on a thread-pool thread.
 * The _flushScheduled flag allows at most one flush to be queued or running at a time.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;

namespace PilotGH.Core
{
    internal static class PilotLog
    {
        private static readonly string LogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Grasshopper", "PilotGH", "pilot.log");

        private static readonly ConcurrentQueue<string> _buffer = new ConcurrentQueue<string>();
        /// <summary>
        /// 0 means idle and 1 means a flush is queued or running. It is only changed through
        /// Interlocked calls.
        /// </summary>
        private static int _flushScheduled = 0;

        // → %AppData%\Grasshopper\PilotGH\pilot.log
        public static void Write(string tag, string msg)
        {
            string entry = $"[{DateTime.Now:HH:mm:ss.fff}] [{tag}] {msg}";
            _buffer.Enqueue(entry);
            if (Interlocked.CompareExchange(ref _flushScheduled, 1, 0) == 0)
                ThreadPool.QueueUserWorkItem(_ => Flush());
        }

        private static void Flush()
        {
            try
            {
                var sb = new StringBuilder();
                while (_buffer.TryDequeue(out string entry))
                    sb.AppendLine(entry);
                if (sb.Length > 0)
                {
                    var dir = Path.GetDirectoryName(LogFile);
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    File.AppendAllText(LogFile, sb.ToString());
                }
            }
            catch { /* logging must never crash */ }
            finally
            {
                Interlocked.Exchange(ref _flushScheduled, 0);
                // After the flag is cleared, the queue is checked again so lines added after the
                // last dequeue are not left waiting for the next Write.
                if (!_buffer.IsEmpty && Interlocked.CompareExchange(ref _flushScheduled, 1, 0) == 0)
                    ThreadPool.QueueUserWorkItem(_ => Flush());
            }
        }
    }
}
