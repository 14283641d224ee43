namespace SubdomainPlatform.Models.User;

/// <summary>
/// Conditional jump of a step: when FieldName Operator Value/Values holds, go to NextStep
/// </summary>
public class NavigationCondition
{
    public string? FieldName { get; set; }
    public string? Operator { get; set; }
    public string? Value { get; set; }
    public List<string>? Values { get; set; }
    public string? NextStep { get; set; }
    public string? Description { get; set; }
}
