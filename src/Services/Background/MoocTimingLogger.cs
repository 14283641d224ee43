/*
 * Writes one Calmemex log line per timed step, giving session, category, operation, the
 * stopwatch's elapsed milliseconds and any extra values as JSON; RecordAsync finishes
 * synchronously.
 */
using System.Diagnostics;
using System.Text.Json;
using SubdomainPlatform.Services.Utilities;

namespace SubdomainPlatform.BackgroundServices
{
    /// <summary>
    /// Timing records of the MOOC background jobs, appended to the Calmemex log
    /// </summary>
    public static class MoocTimingLogger
    {
        public static string Timestamp() => DateTime.UtcNow.ToString("HH:mm:ss.fff");

        public static Task RecordAsync(string sessionId, string category, string operation, Stopwatch stopwatch, object? variables = null)
        {
            var extra = variables == null ? string.Empty : " " + JsonSerializer.Serialize(variables);
            // A null stopwatch is logged as 0ms.
            CalmemexLogger.Append($"[MOOC-TIMING] [{category}] session={sessionId} {operation} elapsed={stopwatch?.ElapsedMilliseconds ?? 0}ms{extra}");
            return Task.CompletedTask;
        }
    }
}
