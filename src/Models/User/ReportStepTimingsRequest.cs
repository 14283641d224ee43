namespace SubdomainPlatform.Models.User;

/// <summary>
/// Client-reported durations of the setup steps
/// </summary>
public class ReportStepTimingsRequest
{
    public string Email { get; set; } = string.Empty;
    public string? SessionId { get; set; }
    public List<StepTiming>? StepTimings { get; set; }
}

public class StepTiming
{
    public string? Title { get; set; }
    public int DurationSeconds { get; set; }
}
