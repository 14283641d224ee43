/*
 * Runs an awaited operation and, if it throws, writes the exception to the optional ILogger and to
 * the Calmemex log file before rethrowing it unchanged; the generic overload passes the
 * operation's result through.
 */
using SubdomainPlatform.Services.Utilities;

namespace SubdomainPlatform.BackgroundServices
{
    /// <summary>
    /// Runs an operation and logs, then rethrows, any exception it raises
    /// </summary>
    public static class ExceptionLoggingService
    {
        public static async Task<T> ExecuteWithExceptionLogging<T>(Func<Task<T>> action, string operation, ILogger? logger = null)
        {
            try
            {
                return await action();
            }
            catch (Exception ex)
            {
                Log(ex, operation, logger);
                // A bare throw keeps the original stack trace, so callers still handle the failure
                // after it has been logged.
                throw;
            }
        }

        public static async Task ExecuteWithExceptionLogging(Func<Task> action, string operation, ILogger? logger = null)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                Log(ex, operation, logger);
                throw;
            }
        }

        private static void Log(Exception ex, string operation, ILogger? logger)
        {
            logger?.LogError(ex, "{Operation} failed", operation);
            CalmemexLogger.Append($"[Exception] {operation} failed", ex);
        }
    }
}
