namespace SubdomainPlatform.Models.Admin;

/// <summary>
/// One saved version of a configuration file.
/// </summary>
public class ConfigurationVersion
{
    public string FileName { get; set; } = "";
    public string Content { get; set; } = "";
    public string ModifiedBy { get; set; } = "";
    public DateTime ModifiedDate { get; set; }
    public string ChangeDescription { get; set; } = "";
    public int VersionNumber { get; set; }
}
