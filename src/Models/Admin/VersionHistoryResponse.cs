/*
 * Summary of one saved configuration version, identified by Id and VersionNumber, without the file
 * content.
 */
namespace SubdomainPlatform.Models.Admin;

public class VersionHistoryResponse
{
    public int Id { get; set; }
    public string FileName { get; set; } = "";
    public string ModifiedBy { get; set; } = "";
    public DateTime ModifiedDate { get; set; }
    public string ChangeDescription { get; set; } = "";
    public int VersionNumber { get; set; }
}
