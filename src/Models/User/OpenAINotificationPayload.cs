namespace SubdomainPlatform.Models.User;

/// <summary>
/// Represents a single failure item in OpenAI notification
/// </summary>
public class OpenAIFailureItem
{
    public string Item { get; set; } = null!; // e.g. "Name", "Course", "Description"
    public string Reason { get; set; } = null!; // short reason text
}

/// <summary>
/// Comprehensive notification payload for all OpenAI steps, sent via email
/// </summary>
public class OpenAINotificationPayload
{
    /// <summary>
    /// Shared by every notification from one request, so they can be correlated.
    /// </summary>
    public string RequestId { get; set; } = null!; // correlation id (guid/one per request)
    public string Context { get; set; } = null!; // "Name", "Courses", "Description", "ModifyDescription", "ModifyCourse", "ModifyEmailTemplate", etc.
    public OpenAINotificationStatus Status { get; set; } // Success, Partial, Failure
    public string? Summary { get; set; } // 1-2 sentence summary
    /// <summary>
    /// Each key names one parsed output, and its value holds that output's strings.
    /// </summary>
    public Dictionary<string, List<string>>? GeneratedData { get; set; } // parsed outputs, e.g., namesList: [...], domainCourses: [...]
    public List<string>? SuccessItems { get; set; } // ["Name: Academy", "Course: Discipline"]
    public List<OpenAIFailureItem>? FailureItems { get; set; } // [{item: "Name", reason: "JSON parse error"}]
    public string? RawAIResponse { get; set; } // trimmed, up to 8k characters for debug
    /// <summary>
    /// Held as text and left null when no HTTP response exists.
    /// </summary>
    public string? HttpStatusCode { get; set; }
    public string? ExceptionMessage { get; set; }
    /// <summary>
    /// Exception details are kept as strings so the payload serializes without exception objects.
    /// </summary>
    public string? StackTrace { get; set; } // only for failures
    public string? AdditionalInfo { get; set; } // extra info like schoolName, industry, etc.
    
    /// <summary>User information for personalized email</summary>
    public string? UserName { get; set; } // User's full name or first name
    public string? UserEmail { get; set; } // User's email address
    public string? UserPhone { get; set; } // User's phone/mobile number
    /// <summary>
    /// May hold "Not provided" rather than null, so don't rely on null checks alone.
    /// </summary>
    public string? OrganizationName { get; set; } // Organization/school name (or "Not provided" if not available)
    /// <summary>Organization/business website URL (from organizationWebsiteUrl).</summary>
    public string? OrganizationUrl { get; set; }
    public string? DomainName { get; set; } // Domain name being processed
    
    /// <summary>Email address used to send this notification (sender)</summary>
    public string? SenderEmail { get; set; } // Email address that sent this notification
    /// <summary>Support email address for receiving notifications</summary>
    public string? SupportEmail { get; set; } // Support email that receives this notification
    
    /// <summary>Main content generation time in milliseconds (for Name, Courses, Description)</summary>
    public long? MainContentGenerationTimeMs { get; set; }
    
    /// <summary>Course generation times in milliseconds: Key = course name, Value = time in ms</summary>
    public Dictionary<string, long>? CourseGenerationTimesMs { get; set; }
    
    /// <summary>AI step timings from server startup steps (e.g. PlatformName, Categories, SchoolBookCourses, SampleData_Day1)</summary>
    public Dictionary<string, long>? AIStepTimingsMs { get; set; }
}
