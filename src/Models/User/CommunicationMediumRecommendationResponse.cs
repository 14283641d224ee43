namespace SubdomainPlatform.Models.User;

/// <summary>
/// Recommended medium(s), comma-separated when several, e.g. "Email, SMS".
/// </summary>
public class CommunicationMediumRecommendationResponse
{
    public string RecommendedMedium { get; set; } = "";
    public string Reasoning { get; set; } = "";
}
