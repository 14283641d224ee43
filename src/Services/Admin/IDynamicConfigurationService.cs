using SubdomainPlatform.Models.Admin;

namespace SubdomainPlatform.Services.Admin
{
    /// <summary>
    /// Interface for dynamic configuration management service
    /// </summary>
    public interface IDynamicConfigurationService
    {
        /// <summary>
        /// Get configuration value by section name
        /// </summary>
        /// <typeparam name="T">Configuration class type</typeparam>
        /// <param name="sectionName">Configuration section name</param>
        /// <returns>Configuration object</returns>
        T GetConfiguration<T>(string sectionName) where T : class, new();

        /// <summary>
        /// Save configuration to database and reload
        /// </summary>
        /// <typeparam name="T">Configuration class type</typeparam>
        /// <param name="sectionName">Configuration section name</param>
        /// <param name="configuration">Configuration object</param>
        /// <returns>True if successful</returns>
        Task<bool> SaveConfigurationAsync<T>(string sectionName, T configuration) where T : class;

        /// <summary>
        /// Load configuration from database
        /// </summary>
        /// <typeparam name="T">Configuration class type</typeparam>
        /// <param name="sectionName">Configuration section name</param>
        /// <returns>Configuration object</returns>
        Task<T> GetConfigurationAsync<T>(string sectionName) where T : class, new();

        /// <summary>
        /// Reload all configurations from database
        /// </summary>
        void ReloadConfiguration();

        /// <summary>
        /// Get Google Sheets configuration
        /// </summary>
        /// <returns>Google Sheets configuration</returns>
        Task<GoogleSheetsConfig> GetGoogleSheetsConfigurationAsync();

        /// <summary>
        /// Save Google Sheets configuration
        /// </summary>
        /// <param name="config">Configuration to save</param>
        /// <returns>True if successful</returns>
        Task<bool> SaveGoogleSheetsConfigurationAsync(GoogleSheetsConfig config);

        /// <summary>
        /// Get background service configuration
        /// </summary>
        /// <returns>Background service configuration</returns>
        Task<Dictionary<string, object>> GetBackgroundServiceConfigurationAsync();

        /// <summary>
        /// Save background service configuration
        /// </summary>
        /// <param name="config">Configuration to save</param>
        /// <returns>True if successful</returns>
        Task<bool> SaveBackgroundServiceConfigurationAsync(Dictionary<string, object> config);
    }
}
