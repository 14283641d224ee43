using SubdomainPlatform.Models.User;

namespace SubdomainPlatform.Services.User
{
    /// <summary>
    /// Service interface for SSO configuration operations
    /// </summary>
    public interface ISSOService
    {
        /// <summary>
        /// Get domain name from session
        /// </summary>
        /// <returns>Domain name or empty string</returns>
        Task<string> GetDomainNameFromSessionAsync();

        /// <summary>
        /// Get configuration guide HTML from stored procedure
        /// </summary>
        /// <param name="provider">SSO provider identifier</param>
        /// <param name="domain">Optional domain name for dynamic replacement</param>
        /// <returns>HTML configuration guide</returns>
        Task<string> GetConfigurationGuideAsync(string provider, string? domain = null);

        /// <summary>
        /// Generate SAML metadata for a provider
        /// </summary>
        /// <param name="provider">SSO provider identifier</param>
        /// <returns>Generated metadata XML</returns>
        Task<string> GenerateSAMLMetadataAsync(string provider);

        /// <summary>
        /// Replace placeholders in HTML content with domain name
        /// </summary>
        /// <param name="htmlContent">HTML content with placeholders</param>
        /// <param name="domainName">Domain name to replace placeholders with</param>
        /// <returns>HTML content with placeholders replaced</returns>
        string ReplaceDomainPlaceholders(string htmlContent, string domainName);

        /// <summary>
        /// Save SSO configuration to database
        /// </summary>
        /// <param name="configuration">SSO configuration to save</param>
        /// <param name="userEmail">User email from session</param>
        /// <param name="sessionId">Session ID from session</param>
        /// <returns>True if saved successfully, false otherwise</returns>
        Task<bool> SaveSSOConfigurationAsync(SSOConfigurationModel configuration, string userEmail, string sessionId);
    }
}
