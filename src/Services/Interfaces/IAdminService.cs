using SubdomainPlatform.Models;
using SubdomainPlatform.Models.Admin;

namespace SubdomainPlatform.Services.Interfaces
{
    /// <summary>
    /// Interface for admin operations
    /// </summary>
    public interface IAdminService
    {
        /// <summary>
        /// Validate admin credentials
        /// </summary>
        /// <param name="username">Username/Email</param>
        /// <param name="password">Password</param>
        /// <returns>True if valid, false otherwise</returns>
        Task<bool> ValidateAdminCredentialsAsync(string username, string password);

        /// <summary>
        /// Validate admin user code exists in AdminUser table
        /// </summary>
        /// <param name="userCode">User code/Email</param>
        /// <returns>True if user exists, false otherwise</returns>
        Task<bool> ValidateAdminUserCodeAsync(string userCode);

        /// <summary>
        /// Send OTP for admin user
        /// </summary>
        /// <param name="userCode">User code/Email</param>
        /// <returns>True if OTP sent successfully</returns>
        Task<bool> SendOTPAsync(string userCode);

        /// <summary>
        /// Validate OTP
        /// </summary>
        /// <param name="userCode">User code/Email</param>
        /// <param name="otp">OTP</param>
        /// <returns>True if OTP is correct, false otherwise</returns>
        Task<bool> ValidateOTPAsync(string userCode, string otp);

        /// <summary>
        /// Get all domain step details with filtering
        /// </summary>
        /// <returns>List of domain step details</returns>
        Task<List<DomainStepDetail>> GetAllDomainStepDetailsAsync();

        /// <summary>
        /// Get filtered domain step details based on search criteria
        /// </summary>
        /// <param name="email">Filter by user email (optional)</param>
        /// <param name="status">Filter by domain status (optional)</param>
        /// <param name="sessionId">Filter by session ID (optional)</param>
        /// <param name="domainUrl">Filter by domain URL (optional)</param>
        /// <returns>List of filtered domain step details</returns>
        Task<List<DomainStepDetail>> GetFilteredDomainStepDetailsAsync(string? email, string? status, string? sessionId, string? domainUrl);

        /// <summary>
        /// Update domain step detail
        /// </summary>
        /// <param name="detail">Domain step detail to update</param>
        /// <returns>True if successful, false otherwise</returns>
        Task<bool> UpdateDomainStepDetailAsync(DomainStepDetail detail);

        /// <summary>
        /// Sets the label values for one label, identified by session, user email, step name, label
        /// name and sequence.
        /// </summary>
        Task<bool> SetDomainStepLabelValuesAsync(
            string userSessionId,
            string userEmail,
            string stepName,
            string labelName,
            int sequence,
            string labelValues);

        /// <summary>
        /// Delete domain step detail
        /// </summary>
        /// <param name="id">ID of the record to delete</param>
        /// <returns>True if successful, false otherwise</returns>
        Task<bool> DeleteDomainStepDetailAsync(int id);

        /// <summary>
        /// Delete all domain step detail rows for a session (SP without subdomain: <c>[Admin].[DeleteAllDomainDataBySession]</c>).
        /// </summary>
        Task<bool> DeleteDomainBySessionAsync(string sessionId);

        /// <summary>
        /// Get domain step detail by ID
        /// </summary>
        /// <param name="id">Domain step detail ID</param>
        /// <returns>Domain step detail or null if not found</returns>
        Task<DomainStepDetail?> GetDomainStepDetailByIdAsync(int id);

        /// <summary>
        /// Export data to Excel file
        /// </summary>
        /// <param name="filePath">File path to save Excel file</param>
        /// <param name="groupedData">Optional pre-computed grouped data (<c>List&lt;DomainExportSummaryRow&gt;</c> — id 0 + compliance labels by sequence, or <c>List&lt;FilterDomainDetails&gt;</c> — one row per matching domain step detail, plus OrgUrl, DomainName, MainTopic)</param>
        /// <param name="dynamicLabelColumns">Optional dynamic LabelName columns to append after Data payload headers (e.g., org, contact per step)</param>
        /// <returns>True if successful, false otherwise</returns>
        Task<bool> ExportDataToExcelAsync(string filePath, List<object>? groupedData = null, IReadOnlyList<string>? dynamicLabelColumns = null);

        /// <summary>
        /// Export domain step details directly to Excel file
        /// </summary>
        /// <param name="filePath">File path to save Excel file</param>
        /// <param name="stepDetails">Domain step details to export</param>
        /// <returns>True if successful, false otherwise</returns>
        Task<bool> ExportStepDetailsToExcelAsync(string filePath, List<DomainStepDetail> stepDetails);

        /// <summary>
        /// Send bulk email to multiple users
        /// </summary>
        /// <param name="emails">List of email addresses</param>
        /// <param name="subject">Email subject</param>
        /// <param name="body">Email body (HTML supported)</param>
        /// <returns>True if successful, false otherwise</returns>
        Task<bool> SendBulkEmailAsync(List<string> emails, string subject, string body);

        /// <summary>
        /// Callback method to update Status in Domain_StepDetail table
        /// </summary>
        /// <param name="affectedUserEmailId">Email ID of the user affected</param>
        /// <param name="actionedByEmailId">Email ID of the user who actioned</param>
        /// <param name="sessionId">Session ID to identify records</param>
        /// <param name="statusValue">Status value to update</param>
        /// <returns>True if successful, false otherwise</returns>
        Task<bool> LogDomainStatusStepAsync(string affectedUserEmailId, string actionedByEmailId, string sessionId, string statusValue);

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

        /// <summary>
        /// Get all service statuses
        /// </summary>
        /// <returns>Dictionary of service statuses</returns>
        Task<Dictionary<string, object>> GetServiceStatusAsync();

        /// <summary>
        /// Test Google Sheets connection
        /// </summary>
        /// <returns>True if connection successful</returns>
        Task<bool> TestGoogleSheetsConnectionAsync();

        /// <summary>
        /// Manually trigger Google Sheets upload
        /// </summary>
        /// <returns>True if upload successful</returns>
        Task<bool> TriggerManualUploadAsync();

        /// <summary>
        /// Get available timezones
        /// </summary>
        /// <returns>List of available timezones</returns>
        List<string> GetAvailableTimezones();
    }
}
