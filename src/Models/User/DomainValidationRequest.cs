namespace SubdomainPlatform.Models.User;

/// <summary>
/// Request model for domain validation API
/// </summary>
public class DomainValidationRequest
{
    /// <summary>
    /// Domain name to validate (with or without extension)
    /// Example: "globalacademy" or "globalacademy.com"
    /// </summary>
    public string Domain { get; set; } = null!;
}
