/*
 * Appends one UTC-timestamped line per call to a shared log file, adding the exception's type name
 * and message when one is given. A process-wide lock serialises writers, and the directory is
 * created on demand.
 */
namespace SubdomainPlatform.Services.Utilities
{
    /// <summary>
    /// Appends timestamped lines to logfiles/calmemex.log (or the file named by CALMEMEX_LOG_PATH)
    /// </summary>
    public static class CalmemexLogger
    {
        private static readonly object Gate = new();

        public static string LogPath { get; set; } = Environment.GetEnvironmentVariable("CALMEMEX_LOG_PATH")
            ?? Path.Combine(AppContext.BaseDirectory, "logfiles", "calmemex.log");

        public static void Append(string message, Exception? ex = null)
        {
            var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} {message}{(ex == null ? "" : $" | {ex.GetType().Name}: {ex.Message}")}{Environment.NewLine}";
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                    File.AppendAllText(LogPath, line);
                }
            }
            catch (IOException ioEx)
            {
                // Only IOException is caught and echoed to the console; other errors, such as
                // denied access, reach the caller.
                Console.WriteLine($"[CalmemexLogger] {ioEx.Message}: {line}");
            }
        }
    }
}
