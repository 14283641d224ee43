namespace SubdomainPlatform.Models.User;

/// <summary>
/// One step of the dynamic onboarding form (formsteps*.json item, also posted back by the Step view)
/// </summary>
public class DynamicStepModel
{
    public string? StepId { get; set; }
    public string? Step { get; set; }
    public string? Title { get; set; }
    public string? ParentClassName { get; set; }
    public string? NextStep { get; set; }
    public string? PreviousStep { get; set; }
    public string? ContactName { get; set; }
    public string? EmailID { get; set; }
    public bool HideFromProgressBar { get; set; }
    public bool? EnableOtherToText { get; set; }
    public List<FieldModel>? Fields { get; set; }
    public List<NavigationCondition>? NavigationConditions { get; set; }
}
