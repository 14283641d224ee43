/*
 * Drives the multi-step sign-up form over real HTTP and checks what its AI jobs leave in pages, in
 * PostgreSQL tables, in PlatformNameCache and in the mail log. Each test starts with Visitor,
 * which signs up a fresh e-mail, reads the one-time code from the mail log and walks the first
 * steps. Visitor returns a client that keeps the session cookie, plus the session id stored for
 * that e-mail. Post encodes step submissions in the binder's Fields[i] shape, while Rows and
 * WaitForRows query the database directly. The Live fixture serves an organisation site with an
 * SVG logo for the branding checks.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using SubdomainPlatform.Controllers.User;

namespace SubdomainPlatform.Tests;

/// <summary>
/// The form's AI jobs over HTTP, answered by the AI stand-in on 127.0.0.1:5100 (mail through the shared SMTP sink).
/// The program listens on a port because the image job calls it back; the organisation's site is served here.
/// </summary>
public class AIWorkTests : IClassFixture<AIWorkTests.Live>
{
    /// <summary>
    /// UseKestrel(0) makes the factory listen on a real free port instead of the in-memory test
    /// server, so code inside the program can reach it over HTTP.
    /// </summary>
    public class Live : WebApplicationFactory<Program>, IAsyncLifetime
    {
        private readonly WebApplication _site = WebApplication.Create();
        public string SiteUrl { get; private set; } = "";
        public Live() => UseKestrel(0);

        public async Task InitializeAsync()
        {
            _site.Urls.Add("http://127.0.0.1:0");
            // The page links its logo through an img with class "logo" and a relative path, so
            // finding it needs resolving against the site's address.
            _site.MapGet("/", () => Results.Content("<style>h1{color:#2b6cb0}</style><img class=\"logo\" src=\"/brand/logo.svg\"><h1>Site</h1>", "text/html"));
            // The SVG fills #123a7b twice and #e3572b once, so colours ranked by use give them
            // first and second.
            _site.MapGet("/brand/logo.svg", () => Results.Content("<svg xmlns=\"http://www.w3.org/2000/svg\"><rect fill=\"#123a7b\"/><rect fill=\"#123a7b\"/><circle fill=\"#e3572b\"/></svg>", "image/svg+xml"));
            await _site.StartAsync();
            SiteUrl = _site.Urls.First();
        }

        /// <summary>
        /// Implemented explicitly because the factory already has a DisposeAsync returning
        /// ValueTask, and two public methods cannot differ by return type alone.
        /// </summary>
        async Task IAsyncLifetime.DisposeAsync() => await _site.DisposeAsync();
    }

    private readonly Live _app;
    public AIWorkTests(Live app) => _app = app;

    /// <summary>
    /// Every submission carries the step id and navigation=next. A field value is sent in one of
    /// three ways, depending on its content.
    /// </summary>
    private static async Task<HttpResponseMessage> Post(HttpClient client, string stepId, params (string Name, string? Value)[] fields)
    {
        var form = new List<KeyValuePair<string, string>> { new("StepId", stepId), new("navigation", "next") };
        for (var i = 0; i < fields.Length; i++)
        {
            form.Add(new($"Fields[{i}].Name", fields[i].Name));
            // A value containing '|' becomes repeated ValueList entries: "Udemy|Coursera" gives
            // two Fields[i].ValueList pairs.
            foreach (var value in fields[i].Value?.Contains('|') == true ? fields[i].Value!.Split('|') : Array.Empty<string>())
                form.Add(new($"Fields[{i}].ValueList", value));
            // A null value compares as null here, not false, so only the field's Name is posted.
            if (fields[i].Value?.Contains('|') == false) form.Add(new($"Fields[{i}].Value", fields[i].Value!));
        }
        return await client.PostAsync("/SubdomainForm/MultiStepForm", new FormUrlEncodedContent(form));
    }

    private async Task<List<string>> Rows(string sql, params object[] args)
    {
        await using var connection = new NpgsqlConnection(_app.Services.GetRequiredService<IConfiguration>().GetConnectionString("DefaultConnection"));
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        for (var i = 0; i < args.Length; i++) command.Parameters.AddWithValue($"p{i}", args[i]);
        var rows = new List<string>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
        return rows;
    }

    private async Task<List<string>> WaitForRows(string sql, params object[] args)
    {
        // Polls up to 100 times with a 200 ms pause after each empty result, about 20 seconds in
        // all, while background jobs write their rows.
        for (var i = 0; i < 100; i++, await Task.Delay(200))
            if (await Rows(sql, args) is { Count: > 0 } rows) return rows;
        // An empty list lets the caller's assertion fail instead of the wait throwing.
        return new();
    }

    /// <summary>A signed-up visitor past the organisation, industry and use-case steps, with the session id of its rows.</summary>
    private async Task<(HttpClient Client, string SessionId)> Visitor(string organization, string? website = null)
    {
        // Starts Kestrel if it is not running yet, so the address below exists.
        _app.StartServer();
        var address = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // The client goes to the Kestrel address, not the in-memory server, and by default keeps
        // cookies, so later requests stay in the same form session.
        var client = _app.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri(address) });
        // A unique address per visitor keeps both the mail lookup and the database rows apart from
        // other tests.
        var email = $"aiwork{Guid.NewGuid():N}@example.org";
        await client.GetAsync("/");
        await Post(client, "stp_personneldetails", ("FirstName", "Ada"), ("LastName", "Byron"), ("Email", email), ("MobileNumber", "5551234567"));
        // Waits for the mail sent to this address and takes the six digits after "password is" as
        // the code.
        await Post(client, "stp_otpdetails", ("OTP", Regex.Match(await MailSink.WaitForMessageAsync("To: " + email), @"password is (\d{6})").Groups[1].Value));
        await Post(client, "stp_organizationdetails", ("Organization", organization), ("Organizationwebsiteurl", website));
        await Post(client, "stp_industrydetails", ("Industry", "Manufacturing"));
        await Post(client, "stp_usecasesdetails", ("SalesTraning", "true"), ("Others", "Safety drills"));
        // Takes the newest row of this e-mail that has a session id; Single throws if the steps
        // stored none.
        return (client, (await Rows("SELECT usersessionid FROM api.domainstepdetails WHERE useremailid = @p0 AND usersessionid IS NOT NULL ORDER BY id DESC LIMIT 1", email)).Single());
    }

    /// <summary>
    /// Six hex characters make each organisation unique; the space inside tests how names get
    /// compacted.
    /// </summary>
    private static string Org() => "Orea " + Guid.NewGuid().ToString("N")[..6];

    [Fact]
    public async Task ProductRecommendation_IsShownOnTheProductStep_AndPreSelectedOnTheSolutionStep()
    {
        var (client, _) = await Visitor(Org());
        await Post(client, "stp_currentlmsdetails", ("UsingLMS", "No"));
        // The product is expected from the chat service's answer for this request.
        Assert.Contains("<li>VioletLXP</li>", await client.GetStringAsync("/SubdomainForm/Step/stp_aisuggestproductdetails"));
        Assert.Contains("value=\"VioletLXP\" checked=\"checked\"", await client.GetStringAsync("/SubdomainForm/Step/stp_solutionwouldexploredetails"));
    }

    [Fact]
    public async Task PlatformNames_FromTheBackgroundJob_LeaveTakenDomainsOut_AndContentNamesAreMailedToAdmins()
    {
        var org = Org();
        var compact = org.Replace(" ", "");
        // Marks "<organisation without spaces>academy" as a taken domain before the visit, so that
        // platform name must be left out.
        await Rows("INSERT INTO api.domainstepdetails (labelname, domainurl) VALUES ('DomainUrl', @p0) RETURNING id", compact.ToLowerInvariant() + "academy.hosting.example");
        // The finally block deletes the seeded domain row even when an assertion fails, so later
        // runs do not see it as taken.
        try
        {
            var (client, _) = await Visitor(org);
            await Post(client, "stp_currentlmsdetails", ("UsingLMS", "No"));
            await Post(client, "stp_expectedusercountdetails", ("ExpectedUserCount", "1000"));
            await Post(client, "stp_addfeaturedetails", ("Gamification", "true"));
            // By this page the background job has produced the names; the Hub and industry names
            // stay and the taken Academy name is gone.
            var page = await client.GetStringAsync("/SubdomainForm/Step/stp_nameforyourplatformdetails");
            Assert.Contains($"<li>{compact}Hub</li>", page);
            Assert.Contains("<li>ManufacturingAcademy</li>", page);
            Assert.DoesNotContain($"{compact}Academy", page);

            // An empty form is enough, because the action takes what it needs from the session.
            var names = await (await client.PostAsync("/SubdomainForm/GenerateRecommendedNames", new FormUrlEncodedContent(new Dictionary<string, string>()))).Content.ReadFromJsonAsync<JsonElement>();
            // Course entries are " ~ "-separated parts; the second part must start with the
            // organisation name as typed, space included.
            Assert.StartsWith(org, names.GetProperty("recommendedNames").GetProperty("Course")[0].GetString()!.Split(" ~ ")[1]);
            // The success mail to admins is found by the organisation line in its body.
            Assert.Contains("Subject: AI Success: GenerateRecommendedNames", await MailSink.WaitForMessageAsync($"Organization: {org}"));
        }
        finally
        {
            await Rows("DELETE FROM api.domainstepdetails WHERE domainurl = @p0 RETURNING id", compact.ToLowerInvariant() + "academy.hosting.example");
        }
    }

    [Fact]
    public async Task ContentNames_AreStoredUnderTheSessionsUser_NotAPostedEmail()
    {
        // The session id is used below to find the rows by session, not by e-mail.
        var (client, sessionId) = await Visitor(Org());
        var other = $"other{Guid.NewGuid():N}@example.org";
        // Posts another user's e-mail; the action must ignore it and use the session's user.
        await client.PostAsync("/SubdomainForm/GenerateRecommendedNames", new FormUrlEncodedContent(new Dictionary<string, string> { ["Email"] = other }));
        Assert.Empty(await Rows("SELECT id FROM api.domainstepdetails WHERE useremailid = @p0", other));
        // Library rows must exist under this session instead.
        Assert.NotEmpty(await Rows("SELECT id FROM api.domainstepdetails WHERE usersessionid = @p0 AND labelname = 'Library'", sessionId));
    }

    [Fact]
    public async Task Branding_ShowsTheSitesLogo_AndColoursTakenFromIt()
    {
        // Passes the local site as the organisation website so the logo and colours come from it.
        var (client, _) = await Visitor(Org(), _app.SiteUrl);
        var logo = _app.SiteUrl + "/brand/logo.svg";
        // The logo's relative path must be shown resolved to an absolute URL on the site.
        Assert.Contains($"<img src=\"{logo}\"", await client.GetStringAsync("/SubdomainForm/Step/stp_logoforyourplatformdetails"));
        await Post(client, "stp_logoforyourplatformdetails", ("PlatformLogo", logo));
        var colours = await client.GetStringAsync("/SubdomainForm/Step/stp_colorforyourplatformdetails");
        // The colours are shown in upper case, most used first: #123A7B fills two shapes and
        // #E3572B one.
        Assert.Contains("name=\"Fields[0].Value\" value=\"#123A7B\"", colours);
        Assert.Contains("name=\"Fields[1].Value\" value=\"#E3572B\"", colours);
    }

    [Fact]
    public async Task CommunicationMedium_IsPreSelectedOnItsStep()
    {
        var (client, _) = await Visitor(Org());
        // Choosing Teams as the virtual classroom must pre-check the Teams notification medium
        // next to Email.
        await Post(client, "stp_virtualclassroomintegration", ("virtualclassroomintegration", "Microsoft Teams"));
        var step = await client.GetStringAsync("/SubdomainForm/Step/stp_communicationmediumintegration");
        Assert.Contains("value=\"Email\" checked=\"checked\"", step);
        Assert.Contains("value=\"MS Teams Notification\" checked=\"checked\"", step);
    }

    [Fact]
    public async Task MoocProviders_StartCourseRecommendations_AndTheActionAnswersPerProvider()
    {
        var (client, sessionId) = await Visitor(Org());
        // Both providers go in one field as repeated ValueList entries.
        await Post(client, "stp_mooccontentprovider", ("mooccontentprovider", "Udemy|Coursera"));
        Dictionary<string, List<SubdomainPlatform.Models.User.MOOCCourseRecommendation>>? cached = null;
        // Polls the cache up to 50 times, 200 ms apart, until it holds one entry for each of the
        // two providers.
        for (var i = 0; i < 50 && cached?.Count != 2; i++, await Task.Delay(200)) cached = PlatformNameCache.GetMOOCRecommendations(sessionId);
        Assert.All(cached!["Udemy"], c => Assert.Contains("udemy", c.LaunchUrl));

        // This action sits at the root path, not under /SubdomainForm, and answers for one
        // provider at a time.
        var answer = await (await client.PostAsJsonAsync("/GenerateMOOCCourseRecommendations", new { Provider = "Coursera", Industry = "Retail" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(answer.GetProperty("succeeded").GetBoolean());
        Assert.StartsWith("https://www.coursera.org/learn/", answer.GetProperty("data")[0].GetProperty("launchUrl").GetString());
        // An empty provider gets the required-fields message instead of courses.
        var missing = await (await client.PostAsJsonAsync("/GenerateMOOCCourseRecommendations", new { Provider = "", Industry = "Retail" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Provider and Industry are required.", missing.GetProperty("message").GetString());
    }

    [Fact]
    public async Task ContentNoticeDeferredForMoocProviders_IsSentMergedWithTheCoursesWhenTheMoocJobEnds()
    {
        var org = Org();
        var (client, sessionId) = await Visitor(org);
        // What GenerateRecommendedNames leaves when MOOC providers are chosen and their job still runs
        PlatformNameCache.SetPendingUnifiedNotification(sessionId, new PendingUnifiedNotificationState { MainGeneratedData = new() { ["Course"] = new() { "Safety ~ Deferred Drill" } }, OrganizationName = org });
        // Choosing providers starts the MOOC job; when it ends, the job must send the pending
        // notice together with the courses.
        await Post(client, "stp_mooccontentprovider", ("mooccontentprovider", "Udemy|Coursera"));
        var mail = await MailSink.WaitForMessageAsync($"Organization: {org}");
        Assert.Contains("Subject: AI Success: GenerateRecommendedNames", mail);
        Assert.Contains("Deferred Drill", mail);
        Assert.Contains("MOOC: Coursera", mail);
        // Null shows the job removed the pending notice from the cache, so a later run cannot send
        // it a second time.
        Assert.Null(PlatformNameCache.GetAndRemovePendingUnifiedNotification(sessionId));
    }

    [Fact]
    public async Task TrialImageJob_StoresFallbackContentWithThumbnails_AndTwoBanners()
    {
        var (client, sessionId) = await Visitor(Org());
        // Sends a request with no body and returns the "status" field of the JSON reply.
        async Task<string> Call(string method, string action) => (await (await client.SendAsync(new HttpRequestMessage(new HttpMethod(method), "/SubdomainForm/" + action)))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetString()!;
        Assert.Equal("started", await Call("POST", "StartTrialImageGeneration"));
        // A second start for the same session while the first job runs must not start another one.
        Assert.Equal("already_running", await Call("POST", "StartTrialImageGeneration"));
        // Asked right after the start, the job has not finished yet.
        Assert.Equal("pending", await Call("GET", "GetContentPersistenceStatus"));
        // Polls up to 100 times, about 20 seconds, until the content is stored.
        for (var i = 0; i < 100 && await Call("GET", "GetContentPersistenceStatus") != "completed"; i++) await Task.Delay(200);

        // Rows are grouped by object type; the first column is "Type:count", the second the number
        // of rows with a non-empty image.
        var types = (await Rows("SELECT objecttype || ':' || count(*), count(NULLIF(objectimage, '')) FROM api.gen_domainobjectrecommendation WHERE usersessionid = @p0 GROUP BY objecttype ORDER BY objecttype", sessionId)).Select(t => t.Split('|')).ToList();
        Assert.Equal(new[] { "Assessment:5", "Classroom:5", "Elearn:20", "LearningPath:5", "Library:5" }, types.Select(t => t[0]));
        // Classroom rows must have no images, and every other type must have at least one.
        Assert.All(types, t => Assert.Equal(t[0] != "Classroom:5", t[1] != "0"));
        // Banners are stored apart from the content, as labelled step rows, and may arrive later,
        // so they are awaited.
        var banners = await WaitForRows("SELECT labelname, labelvalues FROM api.domainstepdetails WHERE usersessionid = @p0 AND labelname LIKE 'Banner-%' ORDER BY labelname", sessionId);
        Assert.Equal(new[] { "Banner-1", "Banner-2" }, banners.Select(b => b.Split('|')[0]));
        Assert.All(banners, b => Assert.Contains("/uploads/banners/", b));
    }

    [Fact]
    public async Task TrialWaitingPage_ShowsProductsAndContent_AndTheChoiceLeadsToThePlanStep()
    {
        var org = Org();
        var (client, _) = await Visitor(org);
        await Post(client, "stp_currentlmsdetails", ("UsingLMS", "No"));
        // Runs name generation first, because the waiting page lists the generated content.
        await client.PostAsync("/SubdomainForm/GenerateRecommendedNames", new FormUrlEncodedContent(new Dictionary<string, string>()));
        var page = await client.GetStringAsync("/SubdomainForm/TrialWaitingPage");
        Assert.Contains("<li>VioletLXP</li>", page);
        Assert.Contains($"<li>{org} Sales Training Playbook</li>", page);
        // Suites are offered as choices; the recommended product must not appear among them.
        Assert.Contains("<option>Ultra</option>", page);
        Assert.DoesNotContain("<option>VioletLXP</option>", page);

        // Stores the chosen suite and purchase type for the session.
        await client.PostAsJsonAsync("/SubdomainForm/StoreTrialSelection", JsonSerializer.Serialize(new { suiteName = "Ultra", purchaseType = "Trial" }));
        var next = await client.PostAsync("/SubdomainForm/ContinueFromWaitingPage", null);
        // The client follows the redirect, so the request message holds the final URL.
        Assert.Equal("/SubdomainForm/Step/stp_productplandetails?navigation=next", next.RequestMessage!.RequestUri!.PathAndQuery);
        // The stored suite must come back pre-checked on the plan step.
        Assert.Contains("value=\"Ultra\" checked=\"checked\"", await next.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task VirtualClassroomJob_StoresTheFirstCourse_AndItsCreationMetadata()
    {
        var (client, sessionId) = await Visitor(Org());
        // Choosing Zoom starts the virtual classroom job, which writes its rows in the background.
        await Post(client, "stp_virtualclassroomintegration", ("virtualclassroomintegration", "Zoom"));
        var course = (await WaitForRows("SELECT courseid, coursetitle FROM virtual_classroom_course_details WHERE sessionid = @p0", sessionId)).Single().Split('|');
        // The stored course must be the first one returned, whose id is "mooc-1".
        Assert.Equal("mooc-1", course[0]);
        var metadata = await WaitForRows("SELECT courselinkid, coursetitle FROM coursecreationmetadata WHERE sessionid = @p0", sessionId);
        // The metadata row must carry the same id and title as the course row.
        Assert.Equal(string.Join("|", course), metadata.Single());
    }

    [Fact]
    public async Task ContentRecords_KeepSlotLimits_TrainingNames_AndLaunchUrlsApartFromThumbnails()
    {
        var (client, sessionId) = await Visitor(Org());
        var names = (await (await client.PostAsync("/SubdomainForm/GenerateRecommendedNames", new FormUrlEncodedContent(new Dictionary<string, string>())))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("recommendedNames");
        // Returns the " ~ "-separated parts of the i-th entry of one type in the JSON answer.
        string[] Parts(string type, int i) => names.GetProperty(type)[i].GetString()!.Split(" ~ ");
        // Sorted by type and then sequence, so index 0 is each type's first slot.
        var rows = await Rows("SELECT objecttype, objectname, coalesce(extra, '') FROM api.gen_domainobjectrecommendation WHERE usersessionid = @p0 ORDER BY objecttype, sequence", sessionId);
        var byType = rows.Select(r => r.Split('|')).GroupBy(r => r[0]).ToDictionary(g => g.Key, g => g.ToList());

        // Four of the types are capped at exactly five rows, while Elearn may hold from five to
        // twenty.
        Assert.All(new[] { "Assessment", "Classroom", "LearningPath", "Library" }, t => Assert.Equal(5, byType[t].Count));
        Assert.InRange(byType["Elearn"].Count, 5, 20);
        // The third part of a classroom entry is stored as the object name.
        Assert.Equal(Parts("ClassroomTraining", 0)[2], byType["Classroom"][0][1]);
        // The sixth part of a course entry, the launch URL going by this test's name, is stored in
        // the Elearn row's extra column.
        Assert.Equal(Parts("Course", 0)[5], byType["Elearn"][0][2]);
        // The fourth part of a library entry must not be stored in extra.
        Assert.DoesNotContain(byType["Library"], r => r[2] == Parts("Library", 0)[3]);
    }
}
