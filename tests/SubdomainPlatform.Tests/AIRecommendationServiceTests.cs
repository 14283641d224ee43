/*
 * Tests the AI recommendation service taken from the program's container, partly against the
 * configured chat address and partly against fixed chat answers from a small site started once for
 * the class. InitializeAsync must finish before any test, because it binds that site to a free
 * port and stores its address in _siteUrl. The branding and URL checks and ServiceAnsweredBy all
 * read that address. ServiceAnsweredBy builds a derived host whose chat completions setting points
 * at /chat/{answer}. The answer key then picks a reply from ChatAnswers, sent back in the
 * choices/message/content shape that the service parses.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services.Interfaces;

namespace SubdomainPlatform.Tests;

// Chat calls go to the AI stand-in on 127.0.0.1:5100; the organisation site, and chat answers in shapes the stand-in
// does not give, are served here on 127.0.0.1.
[Collection(nameof(OtherChatAddress))]
public class AIRecommendationServiceTests : IClassFixture<WebApplicationFactory<Program>>, IAsyncLifetime
{
    private readonly WebApplicationFactory<Program> _factory;
    /// <summary>
    /// A separate web app, not part of the program, started and disposed through the IAsyncLifetime
    /// methods.
    /// </summary>
    private readonly WebApplication _site = WebApplication.Create();
    private string _siteUrl = "";
    public AIRecommendationServiceTests(WebApplicationFactory<Program> factory) => _factory = factory;

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system choose a free port; the real address is only known
        // after StartAsync.
        _site.Urls.Add("http://127.0.0.1:0");
        // The style sheet uses #c0392b three times and #1e3a8a twice, so ranking colours by use
        // puts them first and second, as the branding test expects.
        _site.MapGet("/", () => Results.Content("<style>h1{color:#c0392b} a{color:#c0392b} .bar{background:#c0392b} nav{background:#1e3a8a} p{color:#1e3a8a}</style><h1>Acme</h1>", "text/html"));
        // Mapped for HEAD as well as GET so an image check works whichever method it sends; the
        // reply always carries the image/png content type.
        _site.MapMethods("/logo.png", new[] { "GET", "HEAD" }, () => Results.Bytes(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg=="), "image/png"));
        // The route value picks the reply text from ChatAnswers; a key missing from the dictionary
        // makes the indexer throw, so the request fails.
        _site.MapPost("/chat/{answer}", (string answer) => Results.Json(new { choices = new[] { new { message = new { content = ChatAnswers[answer] } } } }));
        await _site.StartAsync();
        // Reads the bound address, port included, after start; earlier the list holds only the
        // port-0 entry.
        _siteUrl = _site.Urls.First();
    }

    public async Task DisposeAsync() => await _site.DisposeAsync();

    /// <summary>
    /// Each call opens a new scope on the default host, so scoped dependencies of the service are
    /// not shared between tests.
    /// </summary>
    private IAIRecommendationService Service() => _factory.Services.CreateScope().ServiceProvider.GetRequiredService<IAIRecommendationService>();

    /// <summary>
    /// The products answer wraps a JSON array in a fenced block and mixes the ProductName and
    /// product_name keys with extra fields. The names answer is prose around a numbered list that
    /// holds bold markup and a " - " description.
    /// </summary>
    private static readonly Dictionary<string, string> ChatAnswers = new()
    {
        ["products"] = "```json\n[\n  { \"ProductName\": \"VioletLMS\", \"description\": \"A learning management system\" },\n  { \"product_name\": \"VioletLXP\", \"reason\": \"Suits this platform\" }\n]\n```",
        ["names"] = "Here are some platform names for Quillmoor:\n1. Quillmoor Academy\n2. **Larkspire Learn** - a bright learning hub\n3. Tidewell\n\nEach name is unique.",
    };

    /// <summary>
    /// WithWebHostBuilder gives a derived host in which only the chat completions URL differs from
    /// the default one.
    /// </summary>
    private IAIRecommendationService ServiceAnsweredBy(string answer) => _factory.WithWebHostBuilder(b => b.UseSetting("OpenAI:ChatCompletionsUrl", $"{_siteUrl}/chat/{answer}"))
        .Services.CreateScope().ServiceProvider.GetRequiredService<IAIRecommendationService>();

    [Fact]
    public async Task Product_recommendation_names_a_product()
    {
        var products = await Service().GetAIRecommendationAsync(new ProductRecommendationRequest { OrganizationName = "Acme", Industry = "Retail", UseCases = "Employee Training", NoOfUser = 500 });
        Assert.NotEmpty(products);
        Assert.All(products, p => Assert.False(string.IsNullOrWhiteSpace(p.ProductName)));
    }

    [Fact]
    public async Task Product_names_are_taken_from_a_json_answer()
    {
        var products = await ServiceAnsweredBy("products").GetAIRecommendationAsync(new ProductRecommendationRequest { OrganizationName = "Acme" });
        // Both key spellings must give a name, and the names must keep the array's order.
        Assert.Equal(new[] { "VioletLMS", "VioletLXP" }, products.Select(p => p.ProductName));
    }

    [Fact]
    public async Task Platform_names_are_single_words_and_the_first_is_recommended()
    {
        // Uses the live chat address; at least one name must begin with the organisation name,
        // written without a space.
        var response = await Service().GeneratePlatformNamesAsync(new PlatformNameRequest { Organization = "Acme", Industry = "Retail", UseCases = new() { "Sales Training" } });
        var names = response.PlatformNames;
        Assert.NotEmpty(names);
        Assert.Equal(names[0], response.RecommendedName);
        Assert.All(names, n => Assert.DoesNotContain(' ', n));
        Assert.Contains(names, n => n.StartsWith("Acme"));
    }

    [Fact]
    public async Task Platform_names_of_a_numbered_answer_are_its_items_whole()
    {
        var response = await ServiceAnsweredBy("names").GeneratePlatformNamesAsync(new PlatformNameRequest { Organization = "Quillmoor" });
        // Expected result from the names answer: list items only, intro and closing lines dropped,
        // numbering, bold markers and the text after " - " removed, and the words joined
        // ("Larkspire Learn" becomes "LarkspireLearn").
        Assert.Equal(new[] { "QuillmoorAcademy", "LarkspireLearn", "Tidewell" }, response.PlatformNames);
    }

    [Fact]
    public async Task Communication_medium_is_among_the_listed_options()
    {
        var medium = await Service().GetCommunicationMediumRecommendationAsync(new CommunicationMediumRecommendationRequest { UseCases = new() { "Sales Training" }, ExpectedUserCount = "5000" });
        var options = new[] { "Email", "SMS", "WhatsApp", "In App Notification", "Push Notification", "Desktop Notification", "MS Teams Notification" };
        // This Reasoning text marks the fallback path, so matching it would mean the chat answer
        // was not used.
        Assert.NotEqual("Fallback to default due to API error", medium.Reasoning);
        // Several media come back as one string joined by ", "; each part must be one of the seven
        // listed options.
        Assert.All(medium.RecommendedMedium.Split(", "), m => Assert.Contains(m, options));
    }

    [Fact]
    public async Task Branding_takes_the_site_colours_most_used_first()
    {
        var branding = await Service().GetBrandingAsync(_siteUrl);
        // The colours are compared in lower case, in the order of their use counts on the page.
        Assert.Equal(("#c0392b", "#1e3a8a"), (branding.PrimaryColor, branding.SecondaryColor));
        Assert.Matches("^#[0-9a-f]{6}$", branding.TertiaryColor);
        // The page holds only two colours, so the tertiary colour must come from somewhere other
        // than the page, yet still be six-digit lowercase hex and differ from the primary.
        Assert.NotEqual(branding.PrimaryColor, branding.TertiaryColor);
    }

    [Fact]
    public async Task Url_and_image_checks_follow_status_and_content_type()
    {
        var ai = Service();
        Assert.True(await ai.IsUrlWorkingAsync(_siteUrl));
        // Only "/" is mapped on the GET side here, so "/missing" gets a 404.
        Assert.False(await ai.IsUrlWorkingAsync(_siteUrl + "/missing"));
        Assert.True(await ai.IsValidImageUrlAsync(_siteUrl + "/logo.png"));
        // The root answers with text/html, so a working URL still fails the image check on its
        // content type.
        Assert.False(await ai.IsValidImageUrlAsync(_siteUrl));
    }
}
