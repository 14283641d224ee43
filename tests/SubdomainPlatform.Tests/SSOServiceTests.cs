/*
 * Builds an ISSOService for a hand-made request. The request's session comes from the app's
 * ISessionStore and can be seeded with the platform-name step's stored domain; it is attached to a
 * DefaultHttpContext that is set on the shared IHttpContextAccessor before the service is
 * resolved. Tests check which domain the provider guides and the SAML metadata use, and that
 * saving a configuration writes the email and session id into that same session.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Session;
using Microsoft.Extensions.DependencyInjection;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services.User;
using SubdomainPlatform.Services.Utilities;

namespace SubdomainPlatform.Tests;

public class SSOServiceTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly WebApplicationFactory<Program> _factory;
    public SSOServiceTests(WebApplicationFactory<Program> factory) => _factory = factory;

    /// <summary>
    /// Returns the session object that the service sees through the context, so a test can read
    /// back what the service wrote to it.
    /// </summary>
    private (ISSOService Sso, ISession Session, HttpContext Context) Request(string? sessionDomain, string query = "")
    {
        // The arguments are a random key, a 5-minute idle timeout, a 5-second I/O timeout, a
        // callback that always allows the session, and a flag marking the key as new.
        var session = _factory.Services.GetRequiredService<ISessionStore>()
            .Create(Guid.NewGuid().ToString(), TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(5), () => true, true);
        if (sessionDomain != null)
            session.SetObjectAsJson("MultiStepForm_UserData", new[] { new DynamicStepModel { StepId = "stp_nameforyourplatformdetails",
                Fields = new() { new FieldModel { Name = "PlatformName", Value = "acme", DomainName = sessionDomain } } } }); // as the platform-name step leaves it
        var context = new DefaultHttpContext();
        context.Features.Set<ISessionFeature>(new SessionFeature { Session = session });
        context.Request.QueryString = new QueryString(query);
        _factory.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = context;
        return (_factory.Services.CreateScope().ServiceProvider.GetRequiredService<ISSOService>(), session, context);
    }

    [Theory]
    [InlineData("azure-ad")]
    [InlineData("ADFS")]
    [InlineData("google-workspace")]
    [InlineData("okta")]
    [InlineData("apple-sso")]
    public async Task Guide_of_each_provider_names_the_session_domain(string provider)
    {
        // The seeded domain has spaces around it, yet the guide shows it without them in the ACS
        // URL, for every provider listed.
        var guide = await Request(" acme.learnhub.example ").Sso.GetConfigurationGuideAsync(provider);
        Assert.Contains("https://acme.learnhub.example/saml/acs", guide);
        Assert.DoesNotContain("yourdomain.com", guide);
    }

    [Fact]
    public async Task Guide_domain_comes_from_argument_then_query_and_stays_placeholder_without_one()
    {
        // The argument wins over both the query's domain and the session's; the query is used when
        // there is no session domain; with neither, the yourdomain.com placeholder stays.
        Assert.Contains("arg.example/saml", await Request("acme.example", "?domain=query.example").Sso.GetConfigurationGuideAsync("okta", "arg.example"));
        Assert.Contains("query.example/saml", await Request(null, "?domain=query.example").Sso.GetConfigurationGuideAsync("okta"));
        Assert.Contains("https://yourdomain.com/saml/acs", await Request(null).Sso.GetConfigurationGuideAsync("okta"));
        // A provider name containing a path segment gives FileNotFoundException and no guide.
        await Assert.ThrowsAsync<FileNotFoundException>(() => Request("acme.example").Sso.GetConfigurationGuideAsync("../appsettings"));
    }

    [Fact]
    public async Task Metadata_uses_session_domain_and_saving_stores_user_in_session()
    {
        var (sso, session, _) = Request("acme.learnhub.example");
        var xml = System.Xml.Linq.XDocument.Parse(await sso.GenerateSAMLMetadataAsync("okta"));
        // The metadata's entityID is the session domain's /saml/metadata URL.
        Assert.Equal("https://acme.learnhub.example/saml/metadata", xml.Root!.Attribute("entityID")!.Value);

        var config = new SSOConfigurationModel { ProviderConfigurations = new() { new ProviderConfiguration { ProviderName = "okta", Protocol = "SAML" } } };
        // An empty email makes the save fail; a real address succeeds and is stored in the session
        // together with the session id.
        Assert.False(await sso.SaveSSOConfigurationAsync(config, "", "s-1"));
        Assert.True(await sso.SaveSSOConfigurationAsync(config, "ann@acme.example", "s-1"));
        Assert.Equal("ann@acme.example", session.GetString("UserEmailID"));
        Assert.Equal("s-1", session.GetString("SessionID"));
    }
}
