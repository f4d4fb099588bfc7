/*
 * Writes formatted log entries for every level to two text files and never lets a logging failure
 * reach the caller. Each public method maps to a level and forwards to Write. Write builds the
 * entry with BuildLogEntry and, under one shared lock, appends it to a per-day file in the local
 * application data Logs folder and to _log.txt in the application's base directory. The log folder
 * is resolved once, when the class is first used. That same step creates the folder and deletes
 * dated logs older than 30 days.
 */
using System;
using System.IO;
using System.Text;

namespace IXVONOR.WPF.Services
{
    /// <summary>
    /// Merkezi hata loglama servisi.
    /// Tüm catch bloklarından çağırılır. Loglama hatası asla dışarı exception atmaz.
    /// Log dosyası: %LocalAppData%\IXVONOR\Logs\ixvonor_YYYY-MM-DD.log
    /// </summary>
    public static class ErrorLogger
    {
        /// <summary>
        /// Set once per process, the first time the class is used, so folder creation and old-log
        /// cleanup happen at that moment rather than on every write.
        /// </summary>
        private static readonly string LogDirectory = GetLogDirectory();
        private static readonly object _lock = new object();

        private enum LogLevel
        {
            Debug,
            Information,
            Warning,
            Error,
            Critical
        }

        // Overload metodlar — farklı çağrı sayısı ve sırası
        public static void Debug(string message, string context = null)
            => Write(LogLevel.Debug, message, null, context);

        public static void Info(string message, string context = null)
            => Write(LogLevel.Information, message, null, context);

        public static void Warning(string message, string context = null, Exception ex = null)
            => Write(LogLevel.Warning, message, ex, context);

        /// <summary>
        /// A null exception gives an empty message line and no exception block.
        /// </summary>
        public static void Log(Exception ex, string context = null)
            => Write(LogLevel.Error, ex?.Message, ex, context);

        public static void Log(string message, string context = null)
            => Write(LogLevel.Error, message, null, context);

        public static void Error(string message, Exception ex = null, string context = null)
            => Write(LogLevel.Error, message, ex, context);

        public static void Critical(string message, Exception ex = null, string context = null)
            => Write(LogLevel.Critical, message, ex, context);

        private static void Write(LogLevel level, string message, Exception ex, string context)
        {
            try
            {
                // Held across both appends, so entries from concurrent threads of this process
                // never interleave inside a file and reach both files in the same order.
                lock (_lock)
                {
                    var entry = BuildLogEntry(level, message, ex, context);
                    // If this append throws, the second file is not written for this entry; the
                    // empty catch below swallows the error.
                    File.AppendAllText(GetLogFilePath(), entry, Encoding.UTF8);
                    // Aynı kayıt uygulama klasöründeki _log.txt dosyasına da eklenir.
                    File.AppendAllText(GetLogTxtFilePath(), entry, Encoding.UTF8);
                }
            }
            catch
            {
                // Loglama servisi THROW ETMEmeli — yoksa asıl hata ortadan kalkar
                // Log dosyası erişilemiyorsa sessizce devam et
            }
        }

        private static string BuildLogEntry(LogLevel level, string message, Exception ex, string context)
        {
            var sb = new StringBuilder();
            // Level names are upper-cased and padded to 8 characters: Debug becomes 'DEBUG   ',
            // while INFORMATION (11 letters) is left unpadded.
            sb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level.ToString().ToUpper(),-8}] {message}");

            if (!string.IsNullOrEmpty(context))
            {
                sb.AppendLine($"  Context   : {context}");
            }

            if (ex != null)
            {
                sb.AppendLine($"  Exception : {ex.GetType().Name}: {ex.Message}");
                // Only one inner level is written, and only its message, not its type or stack
                // trace.
                if (ex.InnerException != null)
                {
                    sb.AppendLine($"  Inner     : {ex.InnerException.Message}");
                }
                sb.AppendLine($"  StackTrace: {ex.StackTrace}");
            }

            // An 80-dash line closes every entry so multi-line entries stay easy to tell apart.
            sb.AppendLine(new string('-', 80));
            return sb.ToString();
        }

        private static string GetLogFilePath()
        {
            // Uses the date at the moment of writing, so writes after midnight go to a new file.
            string fileName = $"ixvonor_{DateTime.Today:yyyy-MM-dd}.log";
            return Path.Combine(LogDirectory, fileName);
        }

        /// <summary>Her zaman yazılan "düz metin" başvuru logu: uygulama klasöründe _log.txt.</summary>
        private static string GetLogTxtFilePath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "_log.txt");
        }

        private static string GetLogDirectory()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "IXVONOR", "Logs");

            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Called only from here, so cleanup runs once per process start and never during
            // writes.
            CleanOldLogs(dir, 30);
            return dir;
        }

        private static void CleanOldLogs(string logDir, int retainDays)
        {
            try
            {
                // With 30 retained days, the cutoff is midnight 30 days ago; any matching file
                // whose creation time is earlier gets deleted.
                DateTime cutOff = DateTime.Today.AddDays(-retainDays);
                // Only the dated files match this pattern, so _log.txt in the base directory is
                // never trimmed here.
                foreach (var file in Directory.GetFiles(logDir, "ixvonor_*.log"))
                {
                    if (File.GetCreationTime(file) < cutOff)
                    {
                        File.Delete(file);
                    }
                }
            }
            catch
            {
                // Eski log temizleme hatasını yut
            }
        }

        public static string GetLogDirectoryPath()
        {
            return LogDirectory;
        }
    }
}
