/*
 * Tests the user, domain and admin services and the DomainApi endpoints against the database,
 * through one host shared by every test in the class. Data written through one service is read
 * back through another, or over HTTP with GetJson, which also asserts an OK status before parsing.
 * Tag gives twelve hex characters that make e-mails, sessions and domain names unique, so earlier
 * runs cannot match the filters.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using SubdomainPlatform.Models;
using SubdomainPlatform.Models.Entities;
using SubdomainPlatform.Services.Interfaces;

namespace SubdomainPlatform.Tests;

// Needs the database from db/setup.sh; each test uses its own e-mail and session ids.
public class DataLayerTests
{
    private static readonly WebApplicationFactory<Program> Factory = new();

    /// <summary>
    /// Each call opens its own scope, so every service instance gets fresh scoped dependencies.
    /// </summary>
    private static T Service<T>() where T : notnull => Factory.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    private static string Tag() => Guid.NewGuid().ToString("N")[..12];

    private static async Task<JsonElement> GetJson(string url)
    {
        var response = await Factory.CreateClient().GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    [Fact]
    public async Task SignUpAddsANewUserAndReportsAnExistingOne()
    {
        var users = Service<IUserService>();
        // The profile carries one user master value, Region=EU, so sign-up with extra fields is
        // covered.
        var profile = new UserProfile { Ref_Domain_ID = 1, Email = $"{Tag()}@example.org", FirstName = "Ann", User_Password = "pw",
            UserMasters = new() { new() { UserMaster_Name = "Region", UserMasterData_Name = "EU" } } };

        var (userId, status) = await users.UserSignUpAsync(profile);
        Assert.Equal("UserAdded", status);
        Assert.True(userId > 0);

        // Signing the same profile up again must report the existing user and give no positive id.
        var again = await users.UserSignUpAsync(profile);
        Assert.Equal("UserExists", again.Status);
        Assert.True(again.UserId <= 0);
    }

    [Fact]
    public async Task StoredOtpValidatesUntilTheAttemptsRunOut()
    {
        var users = Service<IUserService>();
        var email = $"{Tag()}@example.org";
        // Before sign-up there is no user, so the OTP request is refused.
        Assert.Equal("No user found with this code or email.", await users.UserOTPRequest(new ClsOTPRequest { Ref_Domain_ID = 1, UserEmail = email, PlainOTP = "123456" }));
        var region = Tag();
        // A unique region lets the user be found below by that field instead of by e-mail.
        await users.UserSignUpAsync(new UserProfile { Ref_Domain_ID = 1, Email = email, UserMasters = new() { new() { UserMaster_Name = "Region", UserMasterData_Name = region } } });

        Assert.True(await users.SendOTPAsync(email, "session"));
        // Stores 482913 as the user's login code; the reply must mention OTP.
        Assert.Contains("OTP", await users.UserOTPRequest(new ClsOTPRequest { Ref_Domain_ID = 1, UserEmail = email, PlainOTP = "482913", Flag = "LOGINWITHOTP" }));

        Assert.Equal("false", await users.ValidateUserOTP(new ClsOTPRequest { Ref_Domain_ID = 1, UserEmail = email, OTP = "111111" }));
        Assert.Equal("true", await users.ValidateUserOTP(new ClsOTPRequest { Ref_Domain_ID = 1, UserEmail = email, OTP = "482913" }));
        // The same code is accepted when the user is found by the Region field.
        Assert.Equal("true", await users.ValidateUserOTP(new ClsOTPRequest { Ref_Domain_ID = 1, UserFieldCode = "Region", UserFieldValue = region, OTP = "482913" }));
        // Together with the three calls above, the loop makes six validations, right and wrong
        // codes alike.
        for (var i = 0; i < 3; i++) await users.ValidateUserOTP(new ClsOTPRequest { Ref_Domain_ID = 1, UserEmail = email, OTP = "482913" });
        // The seventh validation is refused with the maximum-attempts message even though the code
        // is right.
        Assert.Contains("Maximum", await users.ValidateUserOTP(new ClsOTPRequest { Ref_Domain_ID = 1, UserEmail = email, OTP = "482913" }));
    }

    [Fact]
    public async Task ADomainIsTakenOnceSavedWithOrWithoutItsSuffix()
    {
        var domains = Service<IDomainService>();
        var name = "d" + Tag();
        // A fresh name must not be taken before it is saved.
        Assert.False(await domains.CheckDomainExistsAsync(name));

        var session = Tag();
        Assert.True(await domains.SaveDomainDetailsAsync(new DomainStepDetail
        {
            LabelName = "DomainName", LabelValues = name, DomainUrl = $"{name}.hosting.example", SessionId = session,
            Email = $"{name}@example.org", CreateDateTime = DateTime.Now
        }));

        Assert.True(await domains.CheckDomainExistsAsync(name));
        // The name counts as taken whatever suffix follows it.
        Assert.True(await domains.CheckDomainExistsAsync($"{name}.learning.example"));
        // A longer name that merely starts with the saved one is not taken.
        Assert.False(await domains.CheckDomainExistsAsync(name + "x"));
        Assert.Equal(name, (await domains.GetDomainDetailsAsync(session))?.LabelValues);
        Assert.Contains(name, await domains.GetAllDomainListFromAllEnvironmentsAsync());
    }

    [Fact]
    public async Task AStepLabelIsUpdatedInPlace()
    {
        var session = Tag();
        var email = $"{session}@example.org";
        var domains = Service<IDomainService>();
        Assert.True(await domains.LogDomainStatusStepAsync(email, "admin@example.org", session, "false"));
        // A second log for the same session must overwrite the first one's values, not add rows.
        Assert.True(await domains.LogDomainStatusStepAsync(email, "boss@example.org", session, "true"));

        var rows = await Service<IAdminService>().GetFilteredDomainStepDetailsAsync(null, null, session, null);
        Assert.Equal(new[] { "ActionedBy=boss@example.org", "Status=true" }, rows.Select(r => $"{r.LabelName}={r.LabelValues}").OrderBy(s => s));
        // Both labels must sit under one step.
        Assert.Single(rows.Select(r => r.Ref_Step_ID).Distinct());
    }

    [Fact]
    public async Task StepDetailsListFiltersAndPagesSessions()
    {
        var tag = Tag();
        var admin = Service<IAdminService>();
        // The three sessions share the tag, which also appears in each e-mail's domain, so
        // filtering the e-mail by the tag matches all three.
        var sessions = new[] { "a", "b", "c" }.Select(s => tag + s).ToArray();
        foreach (var s in sessions)
        {
            // The Organization step is written before the Personnel step even though its sequence
            // is higher, so the order checks below test sorting.
            await admin.SetDomainStepLabelValuesAsync(s, $"{s}@{tag}.org", "Organization", "OrgName", 2, "Org " + s);
            await admin.SetDomainStepLabelValuesAsync(s, $"{s}@{tag}.org", "Personnel", "FirstName", 1, "Ann");
        }

        // With three sessions and a page size of two, page 1 holds two and says a next page
        // exists.
        var page1 = await GetJson($"/api/DomainApi/domain-step-details?email={tag}&pageSize=2");
        Assert.Equal(3, page1.GetProperty("pagination").GetProperty("totalCount").GetInt32());
        Assert.Equal(2, page1.GetProperty("data").GetArrayLength());
        Assert.True(page1.GetProperty("pagination").GetProperty("hasNextPage").GetBoolean());
        var page2 = await GetJson($"/api/DomainApi/domain-step-details?email={tag}&pageSize=2&page=2");
        Assert.Equal(1, page2.GetProperty("data").GetArrayLength());

        var one = await GetJson($"/api/DomainApi/domain-step-details?email={tag}&sessionId={sessions[1]}");
        var session = Assert.Single(one.GetProperty("data").EnumerateArray());
        Assert.Equal(sessions[1], session.GetProperty("sessionId").GetString());
        // Steps come back sorted by sequence, 1 then 2.
        Assert.Equal(new[] { 1, 2 }, session.GetProperty("steps").EnumerateArray().Select(s => s.GetProperty("sequence").GetInt32()));
        // No session has recorded completion, so the Completed filter matches none.
        Assert.Equal(0, (await GetJson($"/api/DomainApi/domain-step-details?email={tag}&status=Completed")).GetProperty("data").GetArrayLength());
    }

    [Fact]
    public async Task SessionDetailsNeedASessionId()
    {
        var session = Tag();
        await Service<IAdminService>().SetDomainStepLabelValuesAsync(session, $"{session}@example.org", "Personnel", "FirstName", 1, "Ann");
        var details = await GetJson($"/api/DomainApi/domain-step-details/{session}");
        Assert.Equal("Ann", Assert.Single(details.GetProperty("data").EnumerateArray()).GetProperty("labelValues").GetString());

        // %20 decodes to a single space, and a blank session id must be rejected with 400.
        var blank = await Factory.CreateClient().GetAsync("/api/DomainApi/domain-step-details/%20");
        Assert.Equal(HttpStatusCode.BadRequest, blank.StatusCode);
    }

    [Fact]
    public async Task ReportedProvisioningFailureMarksTheHostingStepFailed()
    {
        var session = Tag();
        var email = $"{session}@example.org";
        // Seeds the hosting step as In Progress, sequence 3, the row the failure report must
        // change.
        await Service<IAdminService>().SetDomainStepLabelValuesAsync(session, email, "Domain Configuration Progress", "Configuring AWS Hosting", 3, "In Progress");

        var response = await Factory.CreateClient().PostAsJsonAsync("/api/DomainApi/report-provisioning-failure",
            new { Domain = "acme.hosting.example", UserEmail = email, SessionId = session, ErrorMessage = "timeout" });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        // Still a single row, so the report updated the step in place and added none.
        var row = Assert.Single((await GetJson($"/api/DomainApi/domain-step-details/{session}")).GetProperty("data").EnumerateArray());
        Assert.Equal("Configuring AWS Hosting", row.GetProperty("labelName").GetString());
        Assert.Equal("Failed", row.GetProperty("labelValues").GetString());
    }
}
