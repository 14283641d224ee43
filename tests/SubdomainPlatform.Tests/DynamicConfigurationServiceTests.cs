/*
 * Checks that resolving IDynamicConfigurationService from the test host creates
 * dynamic-config.json in the working directory with defaults, writes saved Google Sheets settings
 * into that file, and picks up an edit made to the file from outside. The single test runs in a
 * fixed order: delete the file, resolve the service, read the defaults, save, then rewrite the
 * file and poll until the new value appears.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using SubdomainPlatform.Models.Admin;
using SubdomainPlatform.Services.Admin;

namespace SubdomainPlatform.Tests;

public class DynamicConfigurationServiceTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly WebApplicationFactory<Program> _factory;
    public DynamicConfigurationServiceTests(WebApplicationFactory<Program> factory) => _factory = factory;

    [Fact]
    public async Task File_is_created_with_defaults_saved_and_reloaded_when_changed()
    {
        var path = Path.Combine(Directory.GetCurrentDirectory(), "dynamic-config.json");
        // Deleting first means the File.Exists check below only passes if resolving the service
        // writes the file again; File.Delete does not throw when the file is already absent.
        File.Delete(path);
        var config = _factory.Services.GetRequiredService<IDynamicConfigurationService>();

        Assert.True(File.Exists(path));
        Assert.Equal("DomainStepDetails", (await config.GetGoogleSheetsConfigurationAsync()).SheetName);
        Assert.Equal("0 2 * * *", (await config.GetBackgroundServiceConfigurationAsync())["CronExpression"].ToString());

        Assert.True(await config.SaveGoogleSheetsConfigurationAsync(new GoogleSheetsConfig { SpreadsheetId = "sheet-1" }));
        Assert.Contains("sheet-1", File.ReadAllText(path));

        await Task.Delay(1500); // the watcher ignores changes within a second of the last load
        var changed = File.ReadAllText(path).Replace("sheet-1", "sheet-2");
        File.WriteAllText(path, ""); // saved whole: truncated first, then written
        await Task.Delay(300);
        File.WriteAllText(path, changed);
        // Polls up to 50 times at 100 ms, so the reload has about five seconds to appear before
        // the final assertion decides.
        for (var i = 0; i < 50 && config.GetConfiguration<GoogleSheetsConfig>("GoogleSheets").SpreadsheetId != "sheet-2"; i++)
            await Task.Delay(100);
        Assert.Equal("sheet-2", config.GetConfiguration<GoogleSheetsConfig>("GoogleSheets").SpreadsheetId);
    }
}
