/*
 * Shares one logger, typed by the deriving service, across async wrappers that send errors,
 * information and warnings to it and finish synchronously.
 */
using SubdomainPlatform.Services.Interfaces;

namespace SubdomainPlatform.Services.Base
{
    public abstract class BaseService<T> : IBaseService
    {
        protected readonly ILogger<T> _logger;

        protected BaseService(ILogger<T> logger)
        {
            _logger = logger;
        }

        public virtual async Task LogErrorAsync(Exception ex, string message, params object[] args)
        {
            // The null-conditional call makes each wrapper skip logging when the constructor was
            // given a null logger.
            _logger?.LogError(ex, message, args);
            await Task.CompletedTask;
        }

        public virtual async Task LogInformationAsync(string message, params object[] args)
        {
            _logger?.LogInformation(message, args);
            await Task.CompletedTask;
        }

        public virtual async Task LogWarningAsync(string message, params object[] args)
        {
            _logger?.LogWarning(message, args);
            await Task.CompletedTask;
        }
    }
}
