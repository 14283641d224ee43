namespace SubdomainPlatform.Models.User;

/// <summary>
/// SSO set-up posted by the form: one entry per identity provider.
/// </summary>
public class SSOConfigurationModel
{
    public List<ProviderConfiguration>? ProviderConfigurations { get; set; }
}

public class ProviderConfiguration
{
    public string? ProviderName { get; set; }
    public string? Protocol { get; set; }
}
