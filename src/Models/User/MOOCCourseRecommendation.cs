namespace SubdomainPlatform.Models.User;

/// <summary>
/// One MOOC course suggested by the AI (JSON keys as the prompts ask for them)
/// </summary>
public class MOOCCourseRecommendation
{
    public string? CourseName { get; set; }
    public string? CourseDescription { get; set; }
    public string? CourseCategory { get; set; }
    public string? TopicName { get; set; }
    public string? LaunchUrl { get; set; }
}

/// <summary>
/// Provider and industry for a MOOC course recommendation
/// </summary>
public class MOOCCourseRecommendationRequest
{
    public string? Provider { get; set; }
    public string? Industry { get; set; }
}
