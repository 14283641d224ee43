/*
 * Describes one form input together with the ways it can carry values: a single Value, a
 * ValueList, selectable Options, or entered TeamMembers.
 */
namespace SubdomainPlatform.Models.User;

/// <summary>
/// One input of a form step
/// </summary>
public class FieldModel
{
    public string? Name { get; set; }
    public string? Label { get; set; }
    public string? Type { get; set; }
    public string? Value { get; set; }
    public string? Placeholder { get; set; }
    public string? HelpText { get; set; }
    public string? ButtonText { get; set; }
    public string? DefaultValue { get; set; }
    public string? DomainName { get; set; }
    public string? SenderEmail { get; set; }
    public string? SupportEmail { get; set; }
    public string? AILogoURL { get; set; }
    /// <summary>
    /// A plain bool that defaults to false, whereas AutoSubmit is nullable, so an absent value
    /// stays null and can be told apart from false.
    /// </summary>
    public bool Required { get; set; }
    public bool? AutoSubmit { get; set; }
    public List<string>? ValueList { get; set; }
    public List<FieldOption>? Options { get; set; }
    public List<TeamMember>? TeamMembers { get; set; }
}

/// <summary>
/// A choice of a field (posted as Fields[i].Options[j].Name / .Selected)
/// </summary>
public class FieldOption
{
    /// <summary>
    /// Selected defaults to false when a post omits it, so an unchecked choice and a missing one
    /// look the same.
    /// </summary>
    public string? Name { get; set; }
    public bool Selected { get; set; }
}
