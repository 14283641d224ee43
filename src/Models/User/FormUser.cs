namespace SubdomainPlatform.Models.User;

/// <summary>
/// A user known from stored step rows: e-mail and latest session
/// </summary>
public class FormUser
{
    public string Email { get; set; } = string.Empty;
    public string? SessionID { get; set; }
}
