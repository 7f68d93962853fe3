/*
 * Tests that build the Core services the way the app does and call them against a local mod hub
 * and folders in a TempDir. Container writes the wanted config to disk first and then registers
 * that ConfigManager in the service collection. Because of this, the services read the test's
 * paths and URLs rather than the user's. Hub tests start a server, call it, and stop it in finally
 * so the port is freed even when an assertion fails.
 */
using Microsoft.Extensions.DependencyInjection;
using SelreRio.Core.Services;

namespace SelreRio.Tests.Core;

public class CoreServicesTests
{
    /// <summary>
    /// The Core container as the app builds it, with its config in the test's folder.
    /// </summary>
    private static ServiceProvider Container(TempDir dir, Action<SelreRio.Core.Models.AppConfig> configure)
    {
        // The config is saved before the container is built, so anything that reads it from disk
        // sees the test's values.
        var configManager = new ConfigManager(Path.Combine(dir.Path, "config", "config.json"));
        configure(configManager.CurrentConfig);
        configManager.Save();
        // This instance is registered last, so GetRequiredService<ConfigManager> returns it even
        // if AddSelreRioCoreServices registers its own.
        return new ServiceCollection().AddSelreRioCoreServices().AddSingleton(configManager).BuildServiceProvider();
    }

    [Fact]
    public async Task HostedHub_ServesTheCatalogFromStartToStop()
    {
        using var dir = new TempDir();
        using var services = Container(dir, _ => { });
        var mods = services.GetRequiredService<IModService>();
        var hub = new LocalBridgeHostedService();

        // With the default config, the mod service reaches the catalog only while this hosted hub
        // runs. After StopAsync, the same call fails with HttpRequestException.
        await hub.StartAsync(CancellationToken.None);
        try
        {
            Assert.Equal(3, (await mods.GetModCatalogAsync()).Count);
        }
        finally
        {
            await hub.StopAsync(CancellationToken.None);
        }
        await Assert.ThrowsAsync<HttpRequestException>(mods.GetModCatalogAsync);
    }

    [Fact]
    public async Task ModService_ListsCorruptAndSpacedArchives_AndInstallsFolderAndPickedFiles()
    {
        using var dir = new TempDir();
        // The file has a .ba2 name but text content, and a space in its name, so it should be
        // flagged both as corrupt and for the space.
        File.WriteAllText(dir.File("Fallout76/Data/Broken Mod.ba2"), "not an archive at all, but long enough");
        File.WriteAllBytes(dir.File("Incoming/new.ba2"), SelreRioModServer.CreateValidBa2Package("a.dds"));
        using var services = Container(dir, c =>
        {
            c.CustomDocumentsPath = Path.Combine(dir.Path, "Documents");
            c.Settings.GamePath = Path.Combine(dir.Path, "Fallout76");
            c.Settings.FolderPath = Path.Combine(dir.Path, "Incoming");
            c.Settings.UseFolderPath = true;
        });
        var mods = services.GetRequiredService<IModService>();

        Assert.Equal(1, (await mods.InstallFromFolderAsync()).InstalledCount);
        // The archive is already in Data, so a second pass over the same folder installs nothing.
        Assert.Equal(0, (await mods.InstallFromFolderAsync()).InstalledCount);
        File.WriteAllText(dir.File("Picked/patch.esp"), "plugin");
        // "missing.ba2" is not in Picked. It is skipped without throwing, and the count is 1, for
        // patch.esp only.
        Assert.Equal(1, await mods.InstallAsync(new[] { "patch.esp", "missing.ba2" }, Path.Combine(dir.Path, "Picked")));
        Assert.True(File.Exists(Path.Combine(dir.Path, "Fallout76", "Data", "patch.esp")));

        var list = await mods.GetModsAsync(Path.Combine(dir.Path, "Fallout76"));
        // patch.esp is not listed, and the installed archive comes before the corrupt one.
        Assert.Equal(new[] { "new.ba2", "Broken Mod.ba2" }, list.Select(m => m.FileName));
        var broken = list[1];
        Assert.True(broken.IsCorrupt);
        Assert.False(broken.IsEnabled);
        Assert.True(broken.HasSpaceWarning);
    }

    [Fact]
    public async Task ModService_WithoutGamePath_ReportsErrorInsteadOfThrowing()
    {
        using var dir = new TempDir();
        // A real hub on a free port serves the catalog, so only the missing game path can make the
        // install fail.
        var hub = new SelreRioModServer(TestEnvironment.FreePort());
        hub.Start();
        try
        {
            using var services = Container(dir, c =>
            {
                c.ModHubUrl = hub.BaseUrl;
                c.CustomDocumentsPath = Path.Combine(dir.Path, "Documents");
            });
            var mods = services.GetRequiredService<IModService>();
            // No GamePath is set, so the install returns a failed result with a message instead of
            // throwing.
            var result = await mods.InstallModAsync((await mods.GetModCatalogAsync())[0], dir.Path);
            Assert.False(result.Success);
            Assert.Equal("No game path is set.", result.Error);
        }
        finally
        {
            hub.Stop();
        }
    }

    [Fact]
    public async Task UpdateService_UnreachableEndpoint_MeansNoUpdate()
    {
        // Nothing listens on loopback port 1, so both endpoints fail and the check reports no
        // update.
        var updater = new AutoUpdaterService
        {
            UpdateEndpoint = "https://127.0.0.1:1/api/update",
            SecondaryUpdateEndpoint = "https://127.0.0.1:1/mirror"
        };
        var service = new UpdateService(updater);
        var result = await service.CheckForUpdatesAsync();
        Assert.False(result.HasUpdate);
    }
}
