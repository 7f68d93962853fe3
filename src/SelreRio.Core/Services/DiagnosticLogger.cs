/*
 * A process-wide log. Each entry is timestamped, kept in a rolling in-memory list of 1000 lines,
 * appended to a daily file, and then raised through OnLogAdded. One lock guards the list, the log
 * directory and the retention timestamp. File writes happen under that lock, and the event fires
 * after it is released. Once an hour at most, retention deletes daily files older than seven days.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SelreRio.Core.Services
{
    public static class DiagnosticLogger
    {
        private static readonly object _lock = new object();
        private static readonly List<string> _logs = new List<string>();
        
        /// <summary>
        /// The default folder sits under ApplicationData in "selrerio/logs"; the setter below can
        /// move it at runtime.
        /// </summary>
        private static string _logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "selrerio", "logs");

        /// <summary>
        /// Raised on the thread that logged, after the lock is released; Clear raises it with an
        /// empty string.
        /// </summary>
        public static event Action<string>? OnLogAdded;

        public static string LogDirectory
        {
            get { lock (_lock) { return _logDirectory; } }
            set { lock (_lock) { _logDirectory = value; } }
        }

        public static void Log(string message, string level = "INFO")
        {
            var upperLevel = level.ToUpperInvariant();
            // Uses local time to the millisecond and upper-cases the level, so "warn" is written
            // as "[WARN]".
            var logLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{upperLevel}] {message}";
            
            lock (_lock)
            {
                _logs.Add(logLine);
                // When an entry pushes the count to 1001, the oldest line is dropped, so the list
                // keeps the newest 1000.
                if (_logs.Count > 1000)
                {
                    _logs.RemoveAt(0);
                }
                
                // Called with the lock held, so lines from different threads reach the file whole
                // and in list order.
                WriteToFileUnsafe(logLine);
            }
            
            OnLogAdded?.Invoke(logLine);
        }

        /// <summary>
        /// The enum member's name becomes the level text, which Log upper-cases, so LogLevel.Trace
        /// is written as "TRACE".
        /// </summary>
        public static void LogTrace(string message) => Log(message, LogLevel.Trace.ToString());
        public static void LogDebug(string message) => Log(message, LogLevel.Debug.ToString());
        public static void LogInfo(string message) => Log(message, LogLevel.Info.ToString());
        public static void LogWarn(string message) => Log(message, LogLevel.Warn.ToString());
        public static void LogError(string message, Exception? ex = null)
        {
            // With an exception, its type name, message and stack trace are appended after the
            // message.
            Log(ex != null ? $"{message} Ex: {ex.GetType().Name} - {ex.Message}\n{ex.StackTrace}" : message, LogLevel.Error.ToString());
        }

        public static void LogFatal(string message, Exception? ex = null)
        {
            Log(ex != null ? $"{message} Ex: {ex.GetType().Name} - {ex.Message}\n{ex.StackTrace}" : message, LogLevel.Fatal.ToString());
        }

        public static string GetFullLogText()
        {
            lock (_lock)
            {
                var sb = new StringBuilder();
                foreach (var log in _logs)
                {
                    sb.AppendLine(log);
                }
                return sb.ToString();
            }
        }

        public static IReadOnlyList<string> GetLogEntries()
        {
            lock (_lock)
            {
                // Returns a copy, so callers can enumerate it while other threads keep logging.
                return _logs.ToArray();
            }
        }

        public static void Clear()
        {
            lock (_lock)
            {
                _logs.Clear();
            }
            // Empties only the in-memory list; the log files stay. The empty string tells
            // listeners the list was cleared.
            OnLogAdded?.Invoke(string.Empty);
        }

        /// <summary>
        /// Starts at MinValue so the first file write also runs retention.
        /// </summary>
        private static DateTime _lastRetentionCheck = DateTime.MinValue;

        private static void WriteToFileUnsafe(string logLine)
        {
            try
            {
                if (!Directory.Exists(_logDirectory))
                {
                    Directory.CreateDirectory(_logDirectory);
                }

                // The file name carries the local date, so a new file starts each day.
                string fileName = $"selrerio-{DateTime.Now:yyyyMMdd}.log";
                string filePath = Path.Combine(_logDirectory, fileName);
                
                File.AppendAllText(filePath, logLine + Environment.NewLine, Encoding.UTF8);

                // Retention runs at most once an hour and always keeps seven days.
                if ((DateTime.UtcNow - _lastRetentionCheck).TotalHours >= 1)
                {
                    EnforceLogRetentionUnsafe(7);
                    _lastRetentionCheck = DateTime.UtcNow;
                }
            }
            catch
            {
                // Silently swallow disk logging errors
            }
        }

        /// <summary>
        /// Takes the lock itself, so it may be called from any thread.
        /// </summary>
        public static void EnforceLogRetention(int maxDays = 7)
        {
            lock (_lock)
            {
                EnforceLogRetentionUnsafe(maxDays);
            }
        }

        private static void EnforceLogRetentionUnsafe(int maxDays)
        {
            try
            {
                if (!Directory.Exists(_logDirectory)) return;

                var files = Directory.GetFiles(_logDirectory, "selrerio-*.log");
                // The cutoff is local midnight today minus maxDays.
                var cutoffDate = DateTime.Now.Date.AddDays(-maxDays);

                foreach (var file in files)
                {
                    var info = new FileInfo(file);
                    // Both times must be before the cutoff; with 7 days, a file last written 8
                    // days ago is deleted and one written 6 days ago stays.
                    if (info.LastWriteTime < cutoffDate && info.CreationTime < cutoffDate)
                    {
                        try
                        {
                            info.Delete();
                        }
                        catch
                        {
                            // Silently ignore if locked
                        }
                    }
                }
            }
            catch
            {
                // Silently ignore directory scanning exceptions
            }
        }
    }
}
