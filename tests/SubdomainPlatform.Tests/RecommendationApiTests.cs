/*
 * Posts to the platform-name and product-recommendation endpoints through AppFactory clients and
 * checks both their answers and what happens when the chat call fails. Tests that point
 * OpenAI:ChatCompletionsUrl at AppFactory.ErrorStatusUrl or UnreachableUrl expect either the
 * default names or a 500 with a fixed body. Most of them also wait for MailSink to see a failure
 * mail whose subject names the controller and the action. Both classes are in the same xUnit
 * collection, so their tests never run in parallel with each other.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace SubdomainPlatform.Tests;

[Collection(nameof(OtherChatAddress))]
public class PlatformNameApiTests
{
    /// <summary>
    /// One request body is shared by all the name tests; its organization's first word is the one
    /// the generated names are expected to contain.
    /// </summary>
    private static readonly object Request = new
    {
        Organization = "Harbor Logistics",
        Industry = "Shipping",
        UseCases = new[] { "Employee Training" },
        ExpectedUserCount = 300
    };

    /// <summary>
    /// The fallback names in their expected order; the first one is also the recommended name.
    /// </summary>
    private static readonly string[] Defaults = { "ThriveLearn", "IgnitusLMS", "BrightPath", "LearnQuest", "EduFlow" };

    private static async Task<(List<string> Names, string Recommended)> ReadAsync(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        var names = body.GetProperty("platformNames").EnumerateArray().Select(n => n.GetString()!).ToList();
        return (names, body.GetProperty("recommendedName").GetString()!);
    }

    [Fact]
    public async Task GeneratesNamesFromTheRequest()
    {
        var (names, recommended) = await ReadAsync(await AppFactory.Client().PostAsJsonAsync("/PlatformName/GeneratePlatformNames", Request));

        // Between one and five names, the first one recommended, at least one containing Harbor,
        // and none containing a space.
        Assert.InRange(names.Count, 1, 5);
        Assert.Equal(names[0], recommended);
        Assert.Contains(names, n => n.Contains("Harbor"));
        Assert.All(names, n => Assert.DoesNotContain(" ", n));
    }

    [Fact]
    public async Task ErrorStatusGivesDefaultsAndMailsAdmins()
    {
        var client = AppFactory.Client(("OpenAI:ChatCompletionsUrl", AppFactory.ErrorStatusUrl));
        var (names, recommended) = await ReadAsync(await client.PostAsJsonAsync("/PlatformName/GeneratePlatformNames", Request));

        Assert.Equal(Defaults, names);
        Assert.Equal("ThriveLearn", recommended);
        Assert.True(await MailSink.WaitForLineAsync("Subject: AI failure: PlatformNameController"));
    }

    [Fact]
    public async Task RegenerateFailureIsReportedUnderItsOwnContext()
    {
        var client = AppFactory.Client(("OpenAI:ChatCompletionsUrl", AppFactory.UnreachableUrl));
        // The regenerate route sits at the site root, not under /PlatformName.
        var (names, _) = await ReadAsync(await client.PostAsJsonAsync("/regenerate", Request));

        Assert.Equal(Defaults, names);
        // The subject carries the _Regenerate suffix, so this failure is reported apart from the
        // generate action's.
        Assert.True(await MailSink.WaitForLineAsync("Subject: AI failure: PlatformNameController_Regenerate"));
    }
}

[Collection(nameof(OtherChatAddress))]
public class ProductRecommendationApiTests
{
    private static async Task<List<string>> ProductsAsync(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        return body.EnumerateArray().Select(p => p.GetProperty("productName").GetString()!).ToList();
    }

    [Fact]
    public async Task RecommendsPerThePromptRules()
    {
        var client = AppFactory.Client();
        // UseCases is a single string here, whereas the platform-name request sends an array.
        var sales = await ProductsAsync(await client.PostAsJsonAsync("/api/ProductRecommendation/recommend",
            new { OrganizationName = "Acme", Industry = "Manufacturing", UseCases = "Sales Training", CurrentLMS = "No", ExpectedCourses = 50 }));
        var employees = await ProductsAsync(await client.PostAsJsonAsync("/api/ProductRecommendation/recommend",
            new { OrganizationName = "Acme", Industry = "Manufacturing", UseCases = "Employee Training", CurrentLMS = "No", ExpectedCourses = 50 }));

        // Each use case yields exactly one product: Sales Training gives VioletLXP and Employee
        // Training gives VioletLMS.
        Assert.Equal(new[] { "VioletLXP" }, sales);
        Assert.Equal(new[] { "VioletLMS" }, employees);
    }

    [Fact]
    public async Task EmptyUseCasesIsRejected()
    {
        // An empty UseCases gives a 400 whose body names the missing field.
        var response = await AppFactory.Client().PostAsJsonAsync("/api/ProductRecommendation/recommend", new { OrganizationName = "Acme", UseCases = "" });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("UseCases is required", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task TestEndpointRecommendsForTheSample()
    {
        // The GET test endpoint uses its own sample request, for which VioletLXP is expected.
        Assert.Equal(new[] { "VioletLXP" }, await ProductsAsync(await AppFactory.Client().GetAsync("/api/ProductRecommendation/test")));
    }

    [Fact]
    public async Task ChatServiceErrorGives500AndMailsAdmins()
    {
        var client = AppFactory.Client(("OpenAI:ChatCompletionsUrl", AppFactory.ErrorStatusUrl));
        var response = await client.GetAsync("/api/ProductRecommendation/test");

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        // The body is a fixed message, so no detail of the chat service's error reaches the
        // caller.
        Assert.Equal("Error getting recommendations", await response.Content.ReadAsStringAsync());
        Assert.True(await MailSink.WaitForLineAsync("Subject: AI failure: ProductRecommendationController_Test"));
    }

    [Fact]
    public async Task RecommendFailureKeepsTheErrorFromTheCaller()
    {
        var client = AppFactory.Client(("OpenAI:ChatCompletionsUrl", AppFactory.UnreachableUrl));
        // This test makes no mail assertion; it checks only that the caller gets the generic 500
        // body.
        var response = await client.PostAsJsonAsync("/api/ProductRecommendation/recommend", new { OrganizationName = "Acme", UseCases = "Sales Training" });

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal("Error getting recommendations", await response.Content.ReadAsStringAsync());
    }
}
