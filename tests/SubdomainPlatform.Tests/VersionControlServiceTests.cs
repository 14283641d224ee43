/*
 * Exercises the version store through the app's own service container. Each test resolves the
 * service from a new scope and uses a random file name so that its versions stay apart from other
 * tests in the shared folder. The tests then check numbering, history order, content reads,
 * restoring to a file, and pruning.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using SubdomainPlatform.Services.Admin;

namespace SubdomainPlatform.Tests;

public class VersionControlServiceTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly WebApplicationFactory<Program> _factory;
    public VersionControlServiceTests(WebApplicationFactory<Program> factory) => _factory = factory;

    private VersionControlService Service() => _factory.Services.CreateScope().ServiceProvider.GetRequiredService<VersionControlService>();

    [Fact]
    public async Task Versions_are_saved_read_and_restored()
    {
        var versions = Service();
        // The "N" format gives 32 hex digits without hyphens, so the name is unique for each run.
        var name = $"steps{Guid.NewGuid():N}.json";
        Assert.Equal(1, (await versions.CreateVersionAsync(name, "[1]", "ann", "first")).VersionNumber);
        Assert.Equal(2, (await versions.CreateVersionAsync(name, "[2]", "bob", "second")).VersionNumber);

        var latest = Assert.Single(await versions.GetVersionHistoryAsync(name), v => v.VersionNumber == 2);
        Assert.Equal(("bob", "second"), (latest.ModifiedBy, latest.ChangeDescription));
        Assert.Equal("[1]", await versions.GetVersionContentAsync(name, 1));

        var target = Path.GetTempFileName();
        // Restoring version 1 writes its content into the target file. The later call asks for
        // version 7, which does not exist, and expects false.
        Assert.True(await versions.RestoreVersionAsync(name, 1, target));
        Assert.Equal("[1]", File.ReadAllText(target));
        Assert.False(await versions.RestoreVersionAsync(name, 7, target));
        File.Delete(target);
    }

    [Fact]
    public async Task Twelve_versions_are_listed_newest_first_and_clean_up_keeps_the_newest()
    {
        var versions = Service();
        var name = $"steps{Guid.NewGuid():N}.json";
        for (var i = 1; i <= 12; i++) await versions.CreateVersionAsync(name, $"[{i}]", "ann", $"change {i}");

        Assert.Equal(Enumerable.Range(1, 12).Reverse(), (await versions.GetVersionHistoryAsync(name)).Select(v => v.VersionNumber));

        // Keeping 10 of 12 versions drops versions 1 and 2, leaving 3 through 12.
        await versions.CleanOldVersionsAsync(name, 10);
        Assert.Equal(Enumerable.Range(3, 10).Reverse(), (await versions.GetVersionHistoryAsync(name)).Select(v => v.VersionNumber));
        // Versions are stored under wwwroot/versions in the current directory, named by the file's
        // stem followed by "_v".
        var left = Directory.GetFiles(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "versions"), Path.GetFileNameWithoutExtension(name) + "_v*");
        Assert.Equal(20, left.Length); // ten versions, each with its .meta.json
        // Numbering continues after the highest kept version, so the next one is 13, not 11.
        Assert.Equal(13, (await versions.CreateVersionAsync(name, "[13]", "ann", "next")).VersionNumber);
    }
}
