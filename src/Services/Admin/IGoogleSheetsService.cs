using SubdomainPlatform.Models;

namespace SubdomainPlatform.Services.Admin
{
    /// <summary>
    /// Interface for Google Sheets upload service
    /// </summary>
    public interface IGoogleSheetsService
    {
        /// <summary>
        /// Upload domain step details to Google Sheets
        /// </summary>
        /// <param name="stepDetails">List of step details to upload</param>
        /// <returns>True if successful, false otherwise</returns>
        Task<bool> UploadDomainStepDetailsAsync(List<DomainStepDetail> stepDetails);

        /// <summary>
        /// Test Google Sheets connection
        /// </summary>
        /// <returns>True if connection successful, false otherwise</returns>
        Task<bool> TestConnectionAsync();
    }
}
