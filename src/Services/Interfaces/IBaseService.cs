namespace SubdomainPlatform.Services.Interfaces
{
    /// <summary>
    /// Base service interface with common functionality
    /// </summary>
    public interface IBaseService
    {
        /// <summary>
        /// Log error for service
        /// </summary>
        Task LogErrorAsync(Exception ex, string message, params object[] args);

        /// <summary>
        /// Log information for service
        /// </summary>
        Task LogInformationAsync(string message, params object[] args);

        /// <summary>
        /// Log warning for service
        /// </summary>
        Task LogWarningAsync(string message, params object[] args);
    }
}
