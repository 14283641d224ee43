using SubdomainPlatform.Services.Interfaces;

namespace SubdomainPlatform.Services.Utilities
{
    /// <summary>
    /// Writes background errors to the application log and the Calmemex log file
    /// </summary>
    public class ErrorLogService : IErrorLogService
    {
        private readonly ILogger<ErrorLogService> _logger;

        public ErrorLogService(ILogger<ErrorLogService> logger) => _logger = logger;

        public Task LogErrorAsync(string source, Exception exception, string? sessionId = null)
        {
            _logger.LogError(exception, "[{Source}] session {SessionId}", source, sessionId);
            CalmemexLogger.Append($"[{source}] session {sessionId}", exception);
            return Task.CompletedTask;
        }
    }
}
