using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using SubdomainPlatform.Controllers.User;
using SubdomainPlatform.Models;
using SubdomainPlatform.Services.Interfaces;
using static SubdomainPlatform.Tests.SubdomainFormFlowTests;

namespace SubdomainPlatform.Tests;

/// <summary>SubdomainFormController's other endpoints through the HTTP pipeline (database, SMTP sink and a site on 127.0.0.1).</summary>
public class FormEndpointTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly WebApplicationFactory<Program> _factory;
    public FormEndpointTests(WebApplicationFactory<Program> factory) => _factory = factory;

    /// <summary>
    /// Each call opens a new DI scope, so a scoped service resolved here is a separate instance
    /// from the ones any request uses.
    /// </summary>
    private T Service<T>() where T : notnull => _factory.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Fails the test on any status other than 200, so endpoints that report a problem are expected
    /// to answer OK with a message in the body; callers then read properties by their camelCase
    /// names.
    /// </summary>
    private static async Task<JsonElement> Json(Task<HttpResponseMessage> request)
    {
        var response = await request;
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// JsonElement.ToString gives the text of a string and the literal of other kinds, with
    /// booleans as True or False; the joined expectations below rely on that capitalised form.
    /// </summary>
    private static string Text(JsonElement json, string name) => json.GetProperty(name).ToString();

    [Fact]
    public async Task ValidateDomain_FindsStoredDomains_AndRejectsNonBase64()
    {
        var client = NoRedirects(_factory);
        // A name of 'd' plus 12 lowercase hex digits, unique per run, so rows left in the shared
        // database by earlier runs cannot make the domain look taken.
        var name = "d" + Guid.NewGuid().ToString("N")[..12];
        await Service<IDomainService>().SaveDomainDetailsAsync(new DomainStepDetail { LabelName = "DomainName", LabelValues = name, DomainUrl = $"{name}.hosting.example", SessionId = name, CreateDateTime = DateTime.Now });
        Task<HttpResponseMessage> Validate(string domain) => client.PostAsJsonAsync("/SubdomainForm/ValidateDomain", new { Domain = domain });
        string Base64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

        // Asks about the seeded name under learnhub.example, although the stored DomainUrl ends in
        // hosting.example, and expects it to be reported taken; the endpoint takes the domain
        // Base64-encoded.
        var taken = await Json(Validate(Base64(name + ".learnhub.example")));
        Assert.Equal("True|Domain already exists. Please choose another domain name.", $"{Text(taken, "exists")}|{Text(taken, "message")}");
        // Appending 'x' gives a name that no row holds.
        var free = await Json(Validate(Base64(name + "x")));
        Assert.Equal("False|Domain is available.", $"{Text(free, "exists")}|{Text(free, "message")}");
        // Input that is not Base64 still answers 200, with exists false and a format message, and
        // not with an error status.
        var invalid = await Json(Validate("not base64!"));
        Assert.Equal("False|Invalid domain format", $"{Text(invalid, "exists")}|{Text(invalid, "message")}");
    }

    [Fact]
    public async Task CheckDomainStatus_TellsWhetherAPlatformSiteAnswers_AndChecksNoOtherHost()
    {
        await using var site = WebApplication.Create();
        site.Urls.Add("http://127.0.0.1:0");
        site.MapGet("/", () => Results.Content("<h1>Acme</h1>", "text/html"));
        await site.StartAsync();
        // Port 0 lets the OS pick a free port; after StartAsync the site's Urls hold the address
        // that was actually bound, and the port is read from there.
        var port = new Uri(site.Urls.First()).Port;
        // The platform's domains are those under DomainSuffix; here the suffix is this machine's name
        var client = NoRedirects(_factory.WithWebHostBuilder(b => b.UseSetting("DomainSuffix", ".localhost")));

        // The reported domainUrl has an https scheme even though the probe site only serves plain
        // http.
        var up = await Json(client.GetAsync($"/SubdomainForm/CheckDomainStatus?domainName=localhost:{port}"));
        Assert.Equal($"True|https://localhost:{port}|Domain is responding", $"{Text(up, "isWorking")}|{Text(up, "domainUrl")}|{Text(up, "message")}");
        // Port 9 is expected to have nothing answering on localhost, which gives isWorking false.
        var down = await Json(client.GetAsync("/SubdomainForm/CheckDomainStatus?domainName=localhost:9"));
        Assert.Equal("False|Domain is not responding", $"{Text(down, "isWorking")}|{Text(down, "message")}");
        var other = await Json(client.GetAsync($"/SubdomainForm/CheckDomainStatus?domainName=127.0.0.1:{port}"));
        Assert.Equal("False|Domain name is not a platform domain", $"{Text(other, "success")}|{Text(other, "message")}");
        // With no domainName the answer is still a 200 that carries a message, because Json
        // asserts OK.
        Assert.Equal("Domain name is required", Text(await Json(client.GetAsync("/SubdomainForm/CheckDomainStatus")), "message"));
    }

    [Fact]
    public async Task ImageJob_UserCallsWhileItRuns_GetTheCachedAnswer_AndLeaveTheJobRunning()
    {
        await using var site = WebApplication.Create();
        site.Urls.Add("http://127.0.0.1:0");
        // Left incomplete until the end of the test, so the site's handler for the job's call back
        // does not return while the assertions run.
        var held = new TaskCompletionSource();
        site.MapPost("/SubdomainForm/GenerateImagesAndStoreData", () => held.Task); // the job's call back, held while it "runs"
        await site.StartAsync();
        // CreateClient always sends through the in-memory server; BaseAddress only sets the
        // scheme, host and port that the app sees in each request, which here are the local
        // site's.
        var (client, _) = await SignUpAndValidate(_factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, BaseAddress = new Uri(site.Urls.First()) }));
        var session = Guid.NewGuid().ToString();
        // Visiting a step with sessionId ties this id to the visitor, which the
        // IsImageJobActive(session) check below depends on.
        await client.GetAsync($"/SubdomainForm/Step/stp_industrydetails?sessionId={session}");
        Assert.Equal("started", Text(await Json(client.PostAsync("/SubdomainForm/StartTrialImageGeneration", null)), "status"));

        // Two direct calls made while the job is held both get the in-progress message, and
        // neither one starts or ends the job.
        for (var call = 0; call < 2; call++)
            Assert.StartsWith("Image generation already in progress", Text(await Json(client.PostAsync("/SubdomainForm/GenerateImagesAndStoreData", null)), "message"));
        Assert.True(PlatformNameCache.IsImageJobActive(session));
        // Releases the held handler so the job can finish after the assertions.
        held.SetResult();
    }

    [Fact]
    public async Task CheckEmailRegistration_IsTrueOnlyAfterTheLastStep_FromAnySession()
    {
        var (client, email) = await SignUpAndValidate(NoRedirects(_factory));
        // A second client with its own cookies asks the question, so the answer cannot come from
        // the signing-up visitor's session.
        var other = NoRedirects(_factory);
        Task<JsonElement> Check(string address) => Json(other.GetAsync($"/SubdomainForm/CheckEmailRegistration?email={Uri.EscapeDataString(address)}"));

        Assert.False((await Check(email)).GetProperty("alreadyRegistered").GetBoolean());
        // Seeds a GenerateRecommendedNames row for the address; the check still expects false, so
        // stored step rows alone do not count as registration.
        await Service<IAdminService>().SetDomainStepLabelValuesAsync("names" + email, email, "GenerateRecommendedNames", "Library", 16, "A~B");
        Assert.False((await Check(email)).GetProperty("alreadyRegistered").GetBoolean());

        Assert.Contains("/SubdomainForm/Complete", Target(await Post(client, "stp_productplandetails", "next", ("selectedSuiteName", "Pro"))));
        // Asking with the address upper-cased still finds it, so the lookup ignores case.
        var done = await Check(email.ToUpperInvariant());
        Assert.True(done.GetProperty("alreadyRegistered").GetBoolean());
        Assert.Contains("already registered", Text(done, "message"));
        Assert.Equal("Email is required.", Text(await Json(other.GetAsync("/SubdomainForm/CheckEmailRegistration")), "message"));
    }

    [Fact]
    public async Task DomainNameAndStepDetails_AreTheStoredValuesOfTheSession()
    {
        var (client, email) = await SignUpAndValidate(NoRedirects(_factory));
        // Built by hand instead of through Post because this step's form also carries the modal
        // and Fields[0].Type keys.
        var form = new Dictionary<string, string> { ["StepId"] = "stp_nameforyourplatformdetails", ["navigation"] = "next",
            ["modal"] = "false", ["Fields[0].Name"] = "PlatformName", ["Fields[0].Type"] = "text", ["Fields[0].Value"] = "oreasafety" }; // as the step renders it
        await client.PostAsync("/SubdomainForm/MultiStepForm", new FormUrlEncodedContent(form));

        // The stored domain is the posted platform name plus the learnhub.example suffix, for
        // example oreasafety becomes oreasafety.learnhub.example.
        Assert.Equal("oreasafety.learnhub.example", Text(await Json(client.GetAsync("/SubdomainForm/GetDomainNameByStepId?stepId=stp_nameforyourplatformdetails")), "data"));
        Assert.Contains("value=\"oreasafety.learnhub.example\"", await client.GetStringAsync("/SubdomainForm/Step/stp_nameforyourplatformdetails"));
        // A step that stored no domain gives a not-found message, still with a 200.
        Assert.Equal("Domain not found for the specified step.", Text(await Json(client.GetAsync("/SubdomainForm/GetDomainNameByStepId?stepId=stp_industrydetails")), "message"));
        Assert.Equal("Step ID is required.", Text(await Json(client.GetAsync("/SubdomainForm/GetDomainNameByStepId")), "message"));

        var rows = (await Json(client.GetAsync($"/SubdomainForm/GetDomainStepDetails?email={email}"))).GetProperty("data").EnumerateArray().ToList();
        Assert.Contains(rows, r => Text(r, "labelName") == "DomainName" && Text(r, "labelValues") == "oreasafety.learnhub.example");
        // The first row's userSessionID lets a client with no session read the same rows; an
        // unknown sessionId returns an empty list.
        var sessionId = Text(rows[0], "userSessionID");
        var other = NoRedirects(_factory);
        Assert.Equal(rows.Count, (await Json(other.GetAsync($"/SubdomainForm/GetDomainStepDetails?email={email}&sessionId={sessionId}"))).GetProperty("data").GetArrayLength());
        Assert.Equal(0, (await Json(other.GetAsync($"/SubdomainForm/GetDomainStepDetails?email={email}&sessionId=other"))).GetProperty("data").GetArrayLength());
    }

    [Fact]
    public async Task PlaceholderImages_OfTheLogoAndCourseFallbacks_AreServed()
    {
        var client = NoRedirects(_factory);
        // Both fallback images must answer with success and an image/png content type.
        foreach (var path in new[] { "/images/logo_placeholder.png", "/images/course.png" })
            Assert.Equal("image/png", (await client.GetAsync(path)).EnsureSuccessStatusCode().Content.Headers.ContentType?.MediaType);
    }

    [Fact]
    public async Task ReportStepTimings_LogsOncePerSession_AndWritesTheFileForEightSteps()
    {
        var client = NoRedirects(_factory);
        var session = Guid.NewGuid().ToString("N");
        // Eight steps lasting 10 to 80 seconds; the eighth, 80 s, is written to the file as 1m
        // 20s.
        var steps = Enumerable.Range(1, 8).Select(i => new { Title = $"Step {i}", DurationSeconds = i * 10 }).ToList();
        Task<JsonElement> Report(object body) => Json(client.PostAsJsonAsync("/SubdomainForm/ReportStepTimings", body));

        Assert.True((await Report(new { Email = "t@example.org", SessionId = session, StepTimings = steps })).GetProperty("success").GetBoolean());
        // A second report for the same session is refused with Already reported.
        Assert.Equal("Already reported.", Text(await Report(new { Email = "t@example.org", SessionId = session, StepTimings = steps }), "message"));
        var logs = Path.Combine(Service<IWebHostEnvironment>().ContentRootPath, "logfiles");
        // Assert.Single requires exactly one log file whose name starts with this session id.
        var file = Assert.Single(Directory.GetFiles(logs, $"step_timings_{session}_*.txt"));
        Assert.Contains("Step 8: Step 8 — 1m 20s", await File.ReadAllTextAsync(file));

        var shortSession = Guid.NewGuid().ToString("N");
        // Only seven steps: the report is accepted, but no file is written for the session.
        await Report(new { Email = "t@example.org", SessionId = shortSession, StepTimings = steps.Take(7) });
        Assert.Empty(Directory.GetFiles(logs, $"step_timings_{shortSession}_*.txt"));
        // Reports with no SessionId are expected to carry no message, for either address.
        Assert.False((await Report(new { Email = "a@example.org", StepTimings = steps })).TryGetProperty("message", out _));
        Assert.False((await Report(new { Email = "b@example.org", StepTimings = steps })).TryGetProperty("message", out _));
        // A report with no StepTimings list gives the no-timings message.
        Assert.Equal("No step timings to log.", Text(await Report(new { Email = "t@example.org", SessionId = session }), "message"));
        Assert.Equal("Email is required.", Text(await Report(new { SessionId = session, StepTimings = steps }), "message"));
    }

    [Fact]
    public async Task ResendOTP_MailsANewCodeThatValidates()
    {
        var client = NoRedirects(_factory);
        var email = $"resend{Guid.NewGuid():N}@example.org";
        await Post(client, "stp_personneldetails", "next", ("FirstName", "Ada"), ("LastName", "Lovelace"), ("Email", email), ("MobileNumber", "5551234567"));
        var first = await WaitForOtp(email);

        // ResendOTP takes no body; the address comes from the visitor's session.
        Assert.Equal("OTP has been resent successfully", Text(await Json(client.PostAsync("/SubdomainForm/ResendOTP", null)), "message"));
        var second = first;
        // WaitForOtp returns the code from the latest mail, so it keeps returning the first code
        // until the resent mail arrives; polls for about five seconds.
        for (var i = 0; i < 50 && second == first; i++) { await Task.Delay(100); second = await WaitForOtp(email); }
        Assert.NotEqual(first, second);
        // The resent code passes the OTP step and leads on to the organization step.
        Assert.EndsWith("/SubdomainForm/Step/stp_organizationdetails", Target(await Post(client, "stp_otpdetails", "next", ("OTP", second))));

        // A fresh client has no email in its session, so the resend fails.
        var stranger = await Json(NoRedirects(_factory).PostAsync("/SubdomainForm/ResendOTP", null));
        Assert.Equal("False|User email not found in session", $"{Text(stranger, "success")}|{Text(stranger, "message")}");
    }

    [Fact]
    public async Task ClearOTPFlags_AsksForTheOtpAgain_AndKeepsTheVisitor()
    {
        var (client, _) = await SignUpAndValidate(NoRedirects(_factory));
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/SubdomainForm/Step/stp_industrydetails")).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/SubdomainForm/ClearOTPFlags", null)).StatusCode);
        // After the flags are cleared, steps after the OTP step redirect back to step one again.
        Assert.Contains("stp_personneldetails", Target(await client.GetAsync("/SubdomainForm/Step/stp_industrydetails")));
        // The resend still succeeds, so clearing the flags keeps the visitor's email in the
        // session.
        Assert.True((await Json(client.PostAsync("/SubdomainForm/ResendOTP", null))).GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task ClearSession_DropsSessionAndCacheEntries()
    {
        var (client, _) = await SignUpAndValidate(NoRedirects(_factory));
        var session = Guid.NewGuid().ToString();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"/SubdomainForm/Step/stp_industrydetails?sessionId={session}")).StatusCode);
        // Seeds the cache directly under the session id so the test can see ClearSession remove
        // it.
        PlatformNameCache.StoreDomains(session, new List<string> { "taken" });

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/SubdomainForm/ClearSession", null)).StatusCode);
        Assert.Null(PlatformNameCache.GetDomains(session));
        // The visitor loses both the OTP pass and the stored email, as the redirect and the failed
        // resend show.
        Assert.Contains("stp_personneldetails", Target(await client.GetAsync("/SubdomainForm/Step/stp_industrydetails")));
        Assert.Equal("User email not found in session", Text(await Json(client.PostAsync("/SubdomainForm/ResendOTP", null)), "message"));
    }
}
