namespace SubdomainPlatform.Models.Admin;

public class GoogleSheetsConfig
{
    public string ServiceAccountEmail { get; set; } = "";
    public string PrivateKey { get; set; } = "";
    public string SpreadsheetId { get; set; } = "";
    public string SheetName { get; set; } = "DomainStepDetails";
}
