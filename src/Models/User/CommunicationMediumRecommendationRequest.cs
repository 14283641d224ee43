/*
 * Inputs for a communication-medium recommendation; strings default to empty and UseCases to an
 * empty list.
 */
namespace SubdomainPlatform.Models.User;

public class CommunicationMediumRecommendationRequest
{
    public List<string> UseCases { get; set; } = new();
    public string ExpectedUserCount { get; set; } = "";
    public string SelectedMOOCProvider { get; set; } = "";
    public string VirtualClassroomIntegration { get; set; } = "";
}
