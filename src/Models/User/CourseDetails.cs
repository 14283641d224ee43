namespace SubdomainPlatform.Models.User;

/// <summary>
/// A row of virtual_classroom_course_details as returned by its INSERT
/// </summary>
public class CourseDetails
{
    public string? CourseId { get; set; }
    public string? CourseTitle { get; set; }
    public string? CourseSource { get; set; }
    public string? CourseEstimatedHours { get; set; }
    public string? CourseURL { get; set; }
    public string? ImageURL { get; set; }
    public string? ImageAlt { get; set; }
    public string? Content { get; set; }
}
