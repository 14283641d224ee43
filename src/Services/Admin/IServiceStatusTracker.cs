namespace SubdomainPlatform.Services.Admin
{
    /// <summary>
    /// Service for tracking background service and external service statuses
    /// </summary>
    public interface IServiceStatusTracker
    {
        /// <summary>
        /// Update background service status
        /// </summary>
        Task UpdateBackgroundServiceStatusAsync(bool isRunning, DateTime? lastRun = null, DateTime? nextRun = null, string? status = null);

        /// <summary>
        /// Update Google Sheets service status
        /// </summary>
        Task UpdateGoogleSheetsStatusAsync(bool isConnected, DateTime? lastUpload = null, string? status = null);

        /// <summary>
        /// Update database service status
        /// </summary>
        Task UpdateDatabaseStatusAsync(bool isConnected, DateTime? lastBackup = null, string? status = null);

        /// <summary>
        /// Get all service statuses
        /// </summary>
        Task<Dictionary<string, object>> GetServiceStatusAsync();

        /// <summary>
        /// Log service event
        /// </summary>
        Task LogServiceEventAsync(string serviceName, string eventType, string message, Dictionary<string, object>? additionalData = null);
    }
}
