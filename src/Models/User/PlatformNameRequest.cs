namespace SubdomainPlatform.Models.User;

/// <summary>
/// Request model for generating platform names based on user/organization information
/// </summary>
public class PlatformNameRequest
{
    /// <summary>
    /// User's first name
    /// </summary>
    public string? FirstName { get; set; }

    /// <summary>
    /// User's last name
    /// </summary>
    public string? LastName { get; set; }

    /// <summary>
    /// User's email address
    /// </summary>
    public string? Email { get; set; }

    /// <summary>
    /// User's mobile number
    /// </summary>
    public string? MobileNumber { get; set; }

    /// <summary>
    /// Organization name
    /// </summary>
    public string Organization { get; set; } = null!;

    /// <summary>
    /// Industry or sector
    /// </summary>
    public string? Industry { get; set; }

    /// <summary>
    /// Key use cases for the platform
    /// </summary>
    public List<string>? UseCases { get; set; }

    /// <summary>
    /// Organization website URL
    /// </summary>
    public string? OrganizationWebsiteUrl { get; set; }

    /// <summary>
    /// Current Learning Management System
    /// </summary>
    public string? CurrentLMS { get; set; }

    /// <summary>
    /// Selected product (School or University)
    /// </summary>
    public string? SelectedProduct { get; set; }

    /// <summary>
    /// Selected features for the platform
    /// </summary>
    public List<string>? SelectedFeatures { get; set; }

    /// <summary>
    /// Expected number of users
    /// </summary>
    public int ExpectedUserCount { get; set; }
}
