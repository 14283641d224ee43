namespace SubdomainPlatform.Models.User;

/// <summary>
/// Logo and colours of an organisation, from the branding API or the colour extraction.
/// </summary>
public class BrandingResponse
{
    public string? LogoUrl { get; set; }
    public string? LogoDevUrl { get; set; }
    public string? PrimaryColor { get; set; }
    public string? SecondaryColor { get; set; }
    public string? TertiaryColor { get; set; }
    public string? FontFamily { get; set; }
    public string? CustomCSS { get; set; }
    public List<string>? LogoDecisionLog { get; set; }
}
