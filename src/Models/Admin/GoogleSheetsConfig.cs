/*
 * Plain settings holder for the sheet export; only SheetName has a non-empty default.
 */
namespace SubdomainPlatform.Models.Admin
{
    /// <summary>Google Sheets export settings named by IAdminService.</summary>
    public class GoogleSheetsConfig
    {
        public string ServiceAccountEmail { get; set; } = string.Empty;
        public string PrivateKey { get; set; } = string.Empty;
        public string SpreadsheetId { get; set; } = string.Empty;
        public string SheetName { get; set; } = "DomainStepDetails";
    }
}
