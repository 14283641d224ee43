namespace SubdomainPlatform.Models.User;

/// <summary>
/// A member entered on the team-members step
/// </summary>
public class TeamMember
{
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public string? Mobile { get; set; }
}
