/*
 * Organization profile sent for product recommendations. The counts are nullable ints, so a
 * missing value stays null instead of becoming 0.
 */
namespace SubdomainPlatform.Models.User;

/// <summary>
/// Request model for AI product recommendations
/// </summary>
public class ProductRecommendationRequest
{
    public string? OrganizationName { get; set; }
    public string? Industry { get; set; }
    public string? UseCases { get; set; }
    public string? OrgURL { get; set; }
    public string? CurrentLMS { get; set; }
    public string? LMSProvider { get; set; }
    public int? ExpectedCourses { get; set; }
    public int? NoOfUser { get; set; }
}
