/*
 * Walks the onboarding form end to end over HTTP against PostgreSQL, using clients that do not
 * follow redirects, so the redirect target read by Target is what each step is checked on. The
 * internal static helpers are shared with FormEndpointTests: Post and PostTo encode a step as
 * StepId, navigation and indexed Fields, WaitForOtp pulls the six-digit code out of MailSink, and
 * SignUpAndValidate takes a new visitor through the personnel and OTP steps. Scalar and CountRows
 * run raw SQL, with the email as the only parameter, to seed rows or check the rows the endpoints
 * write.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace SubdomainPlatform.Tests;

/// <summary>
/// The onboarding form through the HTTP pipeline (needs PostgreSQL from db/setup.sh); OTP mails are read from the SMTP sink's log.
/// </summary>
public class SubdomainFormFlowTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly WebApplicationFactory<Program> _factory;
    public SubdomainFormFlowTests(WebApplicationFactory<Program> factory) => _factory = factory;

    private HttpClient Client() => NoRedirects(_factory);
    /// <summary>
    /// Each client keeps its own cookies, so one client stands for one visitor and session.
    /// </summary>
    internal static HttpClient NoRedirects(WebApplicationFactory<Program> factory) => factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    internal static Task<HttpResponseMessage> Post(HttpClient client, string stepId, string navigation, params (string Name, string? Value)[] fields)
        => PostTo(client, "/SubdomainForm/MultiStepForm", stepId, navigation, fields);

    internal static async Task<HttpResponseMessage> PostTo(HttpClient client, string url, string stepId, string navigation, params (string Name, string? Value)[] fields)
    {
        var form = new List<KeyValuePair<string, string>> { new("StepId", stepId), new("navigation", navigation) };
        for (var i = 0; i < fields.Length; i++)
        {
            form.Add(new($"Fields[{i}].Name", fields[i].Name));
            // A null value sends only the field's Name, so the bound Value stays unset, which is
            // how a blank answer is posted.
            if (fields[i].Value != null) form.Add(new($"Fields[{i}].Value", fields[i].Value!));
        }
        return await client.PostAsync(url, new FormUrlEncodedContent(form));
    }

    /// <summary>
    /// With no Location header, it returns the status in brackets, for example (200), so path
    /// assertions fail with the status visible.
    /// </summary>
    internal static string Target(HttpResponseMessage response) => response.Headers.Location?.OriginalString ?? $"({(int)response.StatusCode})";

    internal static async Task<string?> WaitForOtp(string email)
    {
        for (var i = 0; i < 50; i++)
        {
            var mail = MailSink.LastMessageTo(email);
            // Takes the first standalone six-digit number in the latest mail to the address.
            if (mail != null) return Regex.Match(mail, @"\b\d{6}\b").Value;
            await Task.Delay(100);
        }
        // Null once about five seconds pass without any mail to the address.
        return null;
    }

    private Task<(HttpClient Client, string Email)> SignUpAndValidate() => SignUpAndValidate(NoRedirects(_factory));

    internal static async Task<(HttpClient Client, string Email)> SignUpAndValidate(HttpClient client)
    {
        var email = $"flow{Guid.NewGuid():N}@example.org";
        await client.GetAsync("/");
        await Post(client, "stp_personneldetails", "next", ("FirstName", "Ada"), ("LastName", "Lovelace"), ("Email", email), ("MobileNumber", "5551234567"));
        var otp = await WaitForOtp(email);
        var response = await Post(client, "stp_otpdetails", "next", ("OTP", otp));
        // Reaching the organization step proves the OTP passed; every caller relies on this.
        Assert.EndsWith("/SubdomainForm/Step/stp_organizationdetails", Target(response));
        return (client, email);
    }

    /// <summary>
    /// PostgreSQL returns count(*) as bigint, which Npgsql reads as a long, hence the cast.
    /// </summary>
    private async Task<long> CountRows(string sql, string email) => (long)(await Scalar(sql, email))!;

    private async Task<object?> Scalar(string sql, string email)
    {
        var config = _factory.Services.GetRequiredService<IConfiguration>();
        await using var connection = new NpgsqlConnection(config.GetConnectionString("DefaultConnection"));
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        command.Parameters.AddWithValue("email", email);
        return await command.ExecuteScalarAsync();
    }

    [Fact]
    public async Task PersonnelStep_StoresUser_MailsOtp_AndMovesToOtpStep()
    {
        var client = Client();
        var email = $"signup{Guid.NewGuid():N}@example.org";
        var response = await Post(client, "stp_personneldetails", "next", ("FirstName", "Ada"), ("LastName", "Lovelace"), ("Email", email), ("MobileNumber", "5551234567"));

        Assert.EndsWith("/SubdomainForm/Step/stp_otpdetails", Target(response));
        Assert.Matches(@"^\d{6}$", await WaitForOtp(email));
        // Exactly one users row exists for the new address.
        Assert.Equal(1, await CountRows("SELECT count(*) FROM api.users WHERE useremail = @email", email));
    }

    [Fact]
    public async Task WrongOtp_CountsAttempts_AndLocksAfterFive()
    {
        var client = Client();
        var email = $"otp{Guid.NewGuid():N}@example.org";
        await Post(client, "stp_personneldetails", "next", ("FirstName", "Bo"), ("LastName", "Byte"), ("Email", email), ("MobileNumber", "5551234567"));
        var otp = await WaitForOtp(email);

        await Post(client, "stp_otpdetails", "next", ("OTP", "000000"));
        // The first wrong code is shown as attempt 1 of 5 on the OTP page.
        Assert.Contains("Invalid OTP. Please try again. (1/5)", await client.GetStringAsync("/SubdomainForm/Step/stp_otpdetails"));
        // Four more wrong codes make five, which triggers the lock.
        for (var i = 2; i <= 5; i++)
            await Post(client, "stp_otpdetails", "next", ("OTP", "000000"));
        Assert.Contains("Too many incorrect OTP attempts", await client.GetStringAsync("/SubdomainForm/Step/stp_otpdetails"));

        // The correct code is refused once the lock is on, and the visitor is sent back to the OTP
        // step.
        var locked = await Post(client, "stp_otpdetails", "next", ("OTP", otp));
        Assert.EndsWith("/SubdomainForm/Step/stp_otpdetails", Target(locked));

        // A resend that stores no new code (the user is no longer found) fails and keeps the lock
        await Scalar("UPDATE api.users SET useremail = 'gone-' || useremail, usercode = 'gone-' || usercode WHERE useremail = @email", email);
        // Matched as raw JSON text, so this relies on success being written as "success":false
        // with no space.
        Assert.Contains("\"success\":false", await (await client.PostAsync("/SubdomainForm/ResendOTP", null)).Content.ReadAsStringAsync());
        await Post(client, "stp_otpdetails", "next", ("OTP", otp));
        // After the failed resend, the correct code still meets the maximum-attempts message.
        Assert.Contains("You have reached the maximum OTP attempts", await client.GetStringAsync("/SubdomainForm/Step/stp_otpdetails"));
    }

    [Fact]
    public async Task StepPage_ShowsStoredAnswersOfTheSessionsOwnUserOnly()
    {
        var (owner, ownerEmail) = await SignUpAndValidate();
        await Post(owner, "stp_organizationdetails", "next", ("Organization", "Secret Engines"), ("Organizationwebsiteurl", null));
        var ownerSession = await Scalar("SELECT usersessionid FROM api.domainstepdetails WHERE useremailid = @email AND labelname = 'Organization'", ownerEmail);
        var (visitor, _) = await SignUpAndValidate();
        // The visitor passes the owner's email and session id in the query string and is still not
        // shown the owner's answer.
        Assert.DoesNotContain("Secret Engines", await visitor.GetStringAsync($"/SubdomainForm/Step/stp_organizationdetails?UserEmailID={ownerEmail}&sessionId={ownerSession}"));

        // A visitor with no e-mail yet is given no fixed account's answers
        var session = await Scalar("INSERT INTO api.domainstepdetails (labelname, labelvalues, stepname, useremailid, usersessionid) VALUES ('FirstName', 'Zed', 'Tell us about yourself', @email, gen_random_uuid()::text) RETURNING usersessionid", "test@example.com");
        // The seeded row uses a fixed address and a fresh session id; a new visitor naming that
        // session id is not shown Zed.
        Assert.DoesNotContain("value=\"Zed\"", await Client().GetStringAsync($"/SubdomainForm/Step/stp_personneldetails?sessionId={session}"));
    }

    [Fact]
    public async Task StepsAfterOtp_RedirectToStepOne_UntilOtpIsValidated()
    {
        var client = Client();
        var blocked = await client.GetAsync("/SubdomainForm/Step/stp_industrydetails");
        Assert.Contains("stp_personneldetails", Target(blocked));
        // Following the redirect by hand shows the message asking for OTP authentication.
        Assert.Contains("OTP Authentication is required", await client.GetStringAsync(Target(blocked)));

        var (validated, _) = await SignUpAndValidate();
        var open = await validated.GetAsync("/SubdomainForm/Step/stp_industrydetails");
        Assert.Equal(HttpStatusCode.OK, open.StatusCode);
    }

    [Fact]
    public async Task EveryStep_Renders_AndComplianceAppUsesItsSteps()
    {
        var (client, _) = await SignUpAndValidate();
        // Climbs five levels from the test build output to the repository root, then reads
        // src/wwwroot/formsteps.json, so the test follows the same file the app serves.
        var steps = System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "src", "wwwroot", "formsteps.json")))
            .RootElement.EnumerateArray().Select(s => s.GetProperty("StepId").GetString()!).ToList();
        Assert.Equal(23, steps.Count);
        foreach (var step in steps)
            Assert.Contains($"data-step=\"{step}\"", await client.GetStringAsync($"/SubdomainForm/Step/{step}"));

        var compliance = await Client().GetStringAsync("/SubdomainForm/Step?appname=violet_compliance");
        // The compliance form posts back with the appname kept in its action URL.
        Assert.Contains("action=\"/SubdomainForm/MultiStepForm?appname=violet_compliance\"", compliance);
    }

    [Fact]
    public async Task NextAndBack_FollowNavigationConditions_StoreAnswers_AndShowThemAgain()
    {
        var (client, email) = await SignUpAndValidate();
        await Post(client, "stp_organizationdetails", "next", ("Organization", "Analytical Engines"), ("Organizationwebsiteurl", null));

        // UsingLMS Yes leads to the LMS provider step, and back from there returns to the
        // current-LMS step.
        Assert.EndsWith("stp_lmsproviderdetails", Target(await Post(client, "stp_currentlmsdetails", "next", ("UsingLMS", "Yes"))));
        Assert.EndsWith("stp_currentlmsdetails", Target(await Post(client, "stp_lmsproviderdetails", "back", ("LMSProvider", null))));
        // Going back shows the stored answer again, as a checked Yes option.
        Assert.Contains("value=\"Yes\" checked=\"checked\"", await client.GetStringAsync("/SubdomainForm/Step/stp_currentlmsdetails"));
        // Both No and a missing answer skip the provider step.
        Assert.EndsWith("stp_expectedusercountdetails", Target(await Post(client, "stp_currentlmsdetails", "next", ("UsingLMS", "No"))));
        Assert.EndsWith("stp_expectedusercountdetails", Target(await Post(client, "stp_currentlmsdetails", "next", ("UsingLMS", null))));
        Assert.EndsWith("stp_currentlmsdetails", Target(await Post(client, "stp_expectedusercountdetails", "back", ("ExpectedUserCount", null))));

        Assert.Contains("value=\"Analytical Engines\"", await client.GetStringAsync("/SubdomainForm/Step/stp_organizationdetails"));
        // Exactly one stored row holds the organization answer for this email.
        Assert.Equal(1, await CountRows("SELECT count(*) FROM api.domainstepdetails WHERE useremailid = @email AND labelname = 'Organization' AND labelvalues = 'Analytical Engines'", email));
    }

    [Fact]
    public async Task LastStep_LeadsToComplete_WithVisitorsNameAndSteps_AndPostStepActsAsMultiStepForm()
    {
        var (client, _) = await SignUpAndValidate();
        // A POST to /SubdomainForm/Step is handled the same way as MultiStepForm and moves on to
        // the next step.
        var viaStep = await client.PostAsync("/SubdomainForm/Step", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["StepId"] = "stp_industrydetails", ["navigation"] = "next", ["Fields[0].Name"] = "Industry", ["Fields[0].Value"] = "Retail"
        }));
        Assert.EndsWith("/SubdomainForm/Step/stp_usecasesdetails", Target(viaStep));

        var last = await Post(client, "stp_productplandetails", "next", ("selectedSuiteName", "Pro"));
        Assert.Contains("/SubdomainForm/Complete", Target(last));
        var complete = await client.GetStringAsync(Target(last));
        // The completion page greets the visitor by the name given at sign-up and lists each
        // stored label and value.
        Assert.Contains("Thank you, Ada Lovelace", complete);
        Assert.Contains("<td>Industry</td><td>Retail</td>", complete);
        Assert.Contains("<td>selectedSuiteName</td><td>Pro</td>", complete);
    }

    [Fact]
    public async Task VisitorsOnBothFormsAtOnce_EachMoveThroughTheirOwnSteps()
    {
        // Twenty visitors sign up at the same time, each with its own client and session.
        var visitors = await Task.WhenAll(Enumerable.Range(0, 20).Select(_ => SignUpAndValidate()));
        var moves = await Task.WhenAll(visitors.Select(async (visitor, i) =>
        {
            // Even-numbered visitors use the compliance app and odd ones the default form.
            var compliance = i % 2 == 0;
            var targets = new List<string>();
            for (var move = 0; move < 3; move++)
                targets.Add(Target(await PostTo(visitor.Client, compliance ? "/SubdomainForm/MultiStepForm?appname=violet_compliance" : "/SubdomainForm/MultiStepForm", "stp_usecasesdetails", "next")));
            return (Compliance: compliance, Targets: targets);
        }));
        foreach (var (compliance, targets) in moves)
            Assert.All(targets, target => Assert.Contains(compliance ? "/Step/stp_nameforyourplatformdetails" : "/Step/stp_currentlmsdetails", target));
    }
}
