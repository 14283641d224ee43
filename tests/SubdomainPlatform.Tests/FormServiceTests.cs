/*
 * Exercises IFormService directly, resolving a fresh instance from a new scope of one shared
 * WebApplicationFactory for each use. Tests check which step file an instance loads, the order and
 * links of its steps, that GetStepAsync hands out copies, next and previous lookup, and field
 * validation. LoadStepsForApp switches an instance to a named app's steps; without it the default
 * file's 23 steps are loaded. StepOrder holds the 23 default step ids in the order the tests
 * expect.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services.Interfaces;

namespace SubdomainPlatform.Tests;

public class FormServiceTests
{
    /// <summary>
    /// Static, so every test in the class shares one host, while each Service call still gets its
    /// own scope and instance.
    /// </summary>
    private static readonly WebApplicationFactory<Program> Factory = new();

    // The order of the controller's fallback map (SubdomainFormController.ConditionsAndStepSave.cs GetStepIdToIndexMapping)
    private static readonly string[] StepOrder =
    {
        "stp_personneldetails", "stp_otpdetails", "stp_organizationdetails", "stp_industrydetails", "stp_usecasesdetails",
        "stp_currentlmsdetails", "stp_lmsproviderdetails", "stp_expectedusercountdetails", "stp_aisuggestproductdetails",
        "stp_solutionwouldexploredetails", "stp_addfeaturedetails", "stp_nameforyourplatformdetails",
        "stp_logoforyourplatformdetails", "stp_colorforyourplatformdetails", "stp_contentlibrarydetails",
        "stp_mooccontentprovider", "stp_virtualclassroomintegration", "stp_communicationmediumintegration",
        "stp_hrmsplatformintegration", "stp_singlesignonintegration", "stp_videostreamingintegrations",
        "stp_addteammemberforsetupandtesting", "stp_productplandetails"
    };

    private static IFormService Service(string? appName = null)
    {
        var service = Factory.Services.CreateScope().ServiceProvider.GetRequiredService<IFormService>();
        // Only a non-null name loads an app's steps; null keeps the default file.
        if (appName != null) service.LoadStepsForApp(appName);
        return service;
    }

    /// <summary>
    /// Fills the first four fields in order (first name, a fixed last name of Doe, email, phone),
    /// relying on the field order that FindsAStepAsACopyAndMissesAnUnknownOne checks.
    /// </summary>
    private static async Task<DynamicStepModel> Personnel(string first, string email, string phone)
    {
        var step = (await Service().GetStepAsync("stp_personneldetails"))!;
        string?[] values = { first, "Doe", email, phone };
        for (var i = 0; i < values.Length; i++) step.Fields![i].Value = values[i];
        return step;
    }

    [Fact]
    public async Task DefaultFileLoadsTheStepsInFallbackMapOrder()
    {
        var service = Service();
        Assert.False(service.IsComplianceMode());
        Assert.Equal(StepOrder, (await service.GetAllStepsAsync()).Select(s => s.StepId));
    }

    [Fact]
    public async Task ComplianceAppLoadsItsThirteenStepsAndOtherNamesTheDefault()
    {
        // The exact name violet_compliance switches on compliance mode and loads 13 steps, all
        // drawn from the default ids.
        var compliance = Service("violet_compliance");
        var steps = await compliance.GetAllStepsAsync();
        Assert.True(compliance.IsComplianceMode());
        Assert.Equal(13, steps.Count);
        Assert.All(steps, s => Assert.Contains(s.StepId, StepOrder));

        // The same name with different capitals is not matched and falls back to the default 23
        // steps.
        var other = Service("Violet_Compliance");
        Assert.False(other.IsComplianceMode());
        Assert.Equal(23, (await other.GetAllStepsAsync()).Count);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("violet_compliance")]
    public async Task EveryStepLinkNamesAStepOfTheSameFile(string? appName)
    {
        var steps = await Service(appName).GetAllStepsAsync();
        var ids = steps.Select(s => s.StepId).ToHashSet();
        // Gathers every link a step can follow: NextStep, PreviousStep and each navigation
        // condition's NextStep; null links, such as the first step's previous, are skipped below.
        var links = steps.SelectMany(s => new[] { s.NextStep, s.PreviousStep }
            .Concat(s.NavigationConditions?.Select(c => c.NextStep) ?? Enumerable.Empty<string?>()));
        Assert.All(links.Where(l => l != null), l => Assert.Contains(l, ids));
        // Every field of every step must carry both a Name and a Type.
        Assert.All(steps.SelectMany(s => s.Fields!), f => Assert.False(string.IsNullOrEmpty(f.Name) || string.IsNullOrEmpty(f.Type)));
    }

    [Fact]
    public async Task FindsAStepAsACopyAndMissesAnUnknownOne()
    {
        var service = Service();
        var step = (await service.GetStepAsync("stp_personneldetails"))!;
        Assert.Equal(new[] { "FirstName", "LastName", "Email", "MobileNumber" }, step.Fields!.Select(f => f.Name));
        step.Fields![0].Value = "changed";
        // Setting a value on the returned step leaves the next fetch's value null, so GetStepAsync
        // returns a copy and not the loaded step.
        Assert.Null((await service.GetStepAsync("stp_personneldetails"))!.Fields![0].Value);
        Assert.Null(await service.GetStepAsync("stp_nosuchstep"));
    }

    [Fact]
    public async Task NextAndPreviousFollowTheLoadedFile()
    {
        var service = Service();
        Assert.Equal("stp_otpdetails", await service.GetNextStepIdAsync("stp_personneldetails"));
        Assert.Equal("stp_currentlmsdetails", await service.GetPreviousStepIdAsync("stp_lmsproviderdetails"));
        // The last step has no next and the first has no previous, and an unknown id also gives
        // null.
        Assert.Null(await service.GetNextStepIdAsync("stp_productplandetails"));
        Assert.Null(await service.GetPreviousStepIdAsync("stp_personneldetails"));
        Assert.Null(await service.GetNextStepIdAsync("stp_nosuchstep"));

        var compliance = Service("violet_compliance");
        // In the compliance file the use-cases step goes straight to the platform-name step, and
        // the LMS provider step has no next.
        Assert.Equal("stp_nameforyourplatformdetails", await compliance.GetNextStepIdAsync("stp_usecasesdetails"));
        Assert.Null(await compliance.GetNextStepIdAsync("stp_lmsproviderdetails"));
    }

    [Fact]
    public async Task ValidatesRequiredEmailAndPhoneFields()
    {
        var service = Service();
        // A phone with a plus sign and spaces is accepted; a whitespace-only first name, an email
        // with no @ sign, a phone of letters and a step with no fields are all rejected.
        Assert.True(await service.ValidateStepDataAsync(await Personnel("Jane", "jane@harbor.test", "+1 555 123 4567")));
        Assert.False(await service.ValidateStepDataAsync(await Personnel(" ", "jane@harbor.test", "+15551234567")));
        Assert.False(await service.ValidateStepDataAsync(await Personnel("Jane", "jane.harbor.test", "+15551234567")));
        Assert.False(await service.ValidateStepDataAsync(await Personnel("Jane", "jane@harbor.test", "call me")));
        Assert.False(await service.ValidateStepDataAsync(new DynamicStepModel { Fields = new() }));
    }
}
