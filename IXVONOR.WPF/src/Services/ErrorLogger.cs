/*
 * Appends timestamped, level-tagged log entries, with optional context and exception details, to
 * two text files: a per-day file in a Logs folder under the user's local application data, and a
 * single _log.txt beside the executable. Every public overload goes through Write, which builds
 * the entry and writes both files under one lock so concurrent callers do not interleave. The log
 * folder is resolved once, when the class is first used. That step also creates the folder and
 * deletes day files older than 30 days. Failures while writing or cleaning are swallowed, so
 * logging never raises to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace IXVONOR.WPF.Services
{
    /// <summary>
    /// IXVONOR için merkezi ve güvenli log servisi
    /// </summary>
    public static class ErrorLogger
    {
        /// <summary>
        /// Initialised on first use of the class, so folder creation and old-log cleanup happen
        /// once per application domain.
        /// </summary>
        private static readonly string LogDirectory = GetLogDirectory();
        private static readonly object _lock = new object();

        private enum LogLevel { Debug, Information, Warning, Error, Critical }

        #region Overloadlar

        /// <summary>Debug seviyesi log</summary>
        public static void Debug(string message, string context = null)
        {
            Write(LogLevel.Debug, message, null, context);
        }

        /// <summary>Bilgi logu</summary>
        public static void Info(string message, string context = null)
        {
            Write(LogLevel.Information, message, null, context);
        }
        
        /// <summary>Uyarı seviyesi log</summary>
        public static void Warning(string message, string context = null, Exception ex = null)
        {
            Write(LogLevel.Warning, message, ex, context);
        }

        /// <summary>Sadece hata nesneden log</summary>
        public static void Log(Exception ex, string context = null)
        {
            // A null exception logs an entry with an empty message and no exception block.
            Write(LogLevel.Error, ex?.Message, ex, context);
        }

        /// <summary>Sadece mesajdan log</summary>
        public static void Log(string message, string context = null)
        {
            Write(LogLevel.Error, message, null, context);
        }

        /// <summary>Hata logu</summary>
        public static void Error(string message, Exception ex = null, string context = null)
        {
            Write(LogLevel.Error, message, ex, context);
        }

        /// <summary>Kritik hata logu</summary>
        public static void Critical(string message, Exception ex = null, string context = null)
        {
            Write(LogLevel.Critical, message, ex, context);
        }

        #endregion

        #region Core

        private static void Write(LogLevel level, string message, Exception ex, string context)
        {
            try
            {
                // The lock spans both appends, so entries land in the same order in the day file
                // and in _log.txt.
                lock (_lock)
                {
                    string logEntry = BuildLogEntry(level, message, ex, context);
                    string logFile = GetLogFilePath();
                    File.AppendAllText(logFile, logEntry, Encoding.UTF8);

                    // Kökteki _log.txt'e de aynı kaydı düşür (sorun giderme için tek dosya).
                    File.AppendAllText(GetLogTxtFilePath(), logEntry, Encoding.UTF8);
                }
            }
            catch
            {
                // KRİTİK: Log yazamıyorsak asla hata fırlatma
            }
        }

        #endregion

        #region Helpers

        private static string BuildLogEntry(LogLevel level, string message, Exception ex, string context)
        {
            var sb = new StringBuilder();

            // The level name is upper-cased and left-aligned in 8 columns. DEBUG becomes 'DEBUG
            // ', CRITICAL exactly fills the width, and INFORMATION overruns it unpadded.
            sb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level.ToString().ToUpper(),-8}] {message}");

            if (!string.IsNullOrEmpty(context))
                sb.AppendLine($"  Context   : {context}");

            if (ex != null)
            {
                sb.AppendLine($"  Exception : {ex.GetType().Name}: {ex.Message}");

                if (ex.InnerException != null)
                    sb.AppendLine($"  Inner     : {ex.InnerException.Message}");

                // Only the inner exception's message is written; its type and stack trace are not.
                sb.AppendLine($"  StackTrace: {ex.StackTrace}");
            }

            sb.AppendLine(new string('-', 80));

            return sb.ToString();
        }

        private static string GetLogFilePath()
        {
            // The date is taken when each entry is written, so a process running past midnight
            // starts a new file.
            string filename = $"ixvonor_{DateTime.Today:yyyy-MM-dd}.log";
            return Path.Combine(LogDirectory, filename);
        }

        private static string GetLogTxtFilePath()
        {
            // Uygulamanın çalıştığı klasörde (kök) _log.txt
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "_log.txt");
        }

        private static string GetLogDirectory()
        {
            string baseDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "IXVONOR",
                "Logs");

            if (!Directory.Exists(baseDir))
                Directory.CreateDirectory(baseDir);

            CleanOldLogs(baseDir, retainDays: 30);

            return baseDir;
        }

        private static void CleanOldLogs(string logDir, int retainDays)
        {
            try
            {
                var cutoff = DateTime.Today.AddDays(-retainDays);

                foreach (var file in Directory.GetFiles(logDir, "ixvonor_*.log"))
                {
                    // Age is judged by file creation time, not by the date in the name. With
                    // retainDays 30, the cutoff is midnight 30 days before today.
                    if (File.GetCreationTime(file) < cutoff)
                        File.Delete(file);
                }
            }
            catch
            {
                // temizleme sırasında hata olsa bile uygulamayı durdurma
            }
        }

        public static string GetLogDirectoryPath() => LogDirectory;

        #endregion
    }
}
