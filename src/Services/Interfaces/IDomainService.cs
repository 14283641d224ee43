using SubdomainPlatform.Models;
using SubdomainPlatform.Models.Entities;

namespace SubdomainPlatform.Services.Interfaces
{
    /// <summary>
    /// Interface for domain management operations
    /// </summary>
    public interface IDomainService
    {
        /// <summary>
        /// Validate domain URL
        /// </summary>
        /// <param name="domainUrl">Domain URL to validate</param>
        /// <returns>True if domain is valid, false otherwise</returns>
        Task<bool> ValidateDomainAsync(string domainUrl);

        /// <summary>
        /// Check domain availability
        /// </summary>
        /// <param name="domainUrl">Domain URL to check</param>
        /// <returns>True if domain is available, false otherwise</returns>
        Task<bool> CheckDomainAvailabilityAsync(string domainUrl);

        /// <summary>
        /// Check if domain name exists by calling stored procedure
        /// </summary>
        /// <param name="domainName">Domain name to check</param>
        /// <returns>True if domain exists, false if it does not; a check that fails throws</returns>
        Task<bool> CheckDomainExistsAsync(string domainName);

        /// <summary>
        /// Generate domain from platform name
        /// </summary>
        /// <param name="platformName">Platform name</param>
        /// <returns>Generated domain URL</returns>
        Task<string> GenerateDomainUrlAsync(string platformName);

        /// <summary>
        /// Save domain details to Domain_StepDetail table
        /// </summary>
        /// <param name="domainDetail">Domain detail to save</param>
        /// <returns>True if successful, false otherwise</returns>
        Task<bool> SaveDomainDetailsAsync(DomainStepDetail domainDetail);

        /// <summary>
        /// Get domain details by session ID
        /// </summary>
        /// <param name="sessionId">Session ID</param>
        /// <returns>Domain detail or null if not found</returns>
        Task<DomainStepDetail?> GetDomainDetailsAsync(string sessionId);

        /// <summary>
        /// Callback method to update Status in Domain_StepDetail table when a user clicks a link in email
        /// </summary>
        /// <param name="affectedUserEmailId">Email ID of the user affected (whose status to update)</param>
        /// <param name="actionedByEmailId">Email ID of the user who actioned (clicked the link)</param>
        /// <param name="sessionId">Session ID to identify the record</param>
        /// <param name="statusValue">Status value to update (true/false)</param>
        /// <returns>True if successful, false otherwise</returns>
        Task<bool> LogDomainStatusStepAsync(string affectedUserEmailId, string actionedByEmailId, string sessionId, string statusValue);

        /// <summary>
        /// Get domain suggestions from database (AI-generated suggestions would require external AI service)
        /// </summary>
        /// <param name="platformName">Platform name to generate suggestions for</param>
        /// <returns>List of suggested domain names</returns>
        Task<List<string>> GetDomainSuggestionsAsync(string platformName);

        /// <summary>
        /// Get all domain names from database (fetched only once and cached)
        /// </summary>
        /// <returns>List of all domain names</returns>
        Task<List<string>> GetAllDomainListAsync();

        /// <summary>
        /// Get all domain names ONLY from Development and Staging environments (parent-org customer DBs) from Admin_MasterMapping.
        /// Protection DBs are excluded — they do not host org URLs and would make the platform's own domain falsely appear as a duplicate.
        /// </summary>
        /// <returns>Deduplicated list of domain names (no https://) from Development/Staging only</returns>
        Task<List<string>> GetAllDomainListFromAllEnvironmentsAsync();
    
        /// <summary>
        /// Background work after the OTP is validated: caches the existing domain names for the session's platform-name generation
        /// </summary>
        Task CacheExistingDomainsAsync(string sessionId, string openAIKey, SubdomainPlatform.Models.User.DynamicStepModel[]? formData);
    }
}
