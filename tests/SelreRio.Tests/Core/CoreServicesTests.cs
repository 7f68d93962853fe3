using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using NostrRelay;
using SelreRio.Core.Crypto;
using SelreRio.Core.Services;

namespace SelreRio.Tests.Core;

public class CoreServicesTests
{
    /// <summary>
    /// The Core container as the app builds it, with its config in the test's folder.
    /// </summary>
    private static ServiceProvider Container(TempDir dir, Action<SelreRio.Core.Models.AppConfig> configure)
    {
        var configManager = new ConfigManager(Path.Combine(dir.Path, "config", "config.json"));
        configure(configManager.CurrentConfig);
        configManager.Save();
        return new ServiceCollection().AddSelreRioCoreServices().AddSingleton(configManager).BuildServiceProvider();
    }

    [Fact]
    public async Task HostedHub_ServesCatalog_AndModServiceInstallsIntoGameFolder()
    {
        using var dir = new TempDir();
        var port = TestEnvironment.FreePort();
        var hub = new LocalBridgeHostedService(new SelreRioModServer(port));
        await hub.StartAsync(CancellationToken.None);
        try
        {
            using var services = Container(dir, c =>
            {
                c.ModHubUrl = $"http://127.0.0.1:{port}/";
                c.CustomDocumentsPath = Path.Combine(dir.Path, "Documents");
                c.Settings.GamePath = Path.Combine(dir.Path, "Fallout76");
            });
            var mods = services.GetRequiredService<IModService>();

            var catalog = await mods.GetModCatalogAsync();
            Assert.Equal(3, catalog.Count);

            var result = await mods.InstallModAsync(catalog[1], Path.Combine(dir.Path, "Downloads"));
            Assert.True(result.Success, result.Error);
            Assert.True(File.Exists(Path.Combine(dir.Path, "Fallout76", "Data", "mod-opt-01.ba2")));
            Assert.Contains("sResourceArchive2List=mod-opt-01.ba2", File.ReadAllText(Path.Combine(dir.Path, "Documents", "Fallout76Custom.ini")));

            var installed = Assert.Single(await mods.GetModsAsync(Path.Combine(dir.Path, "Fallout76")));
            Assert.True(installed.IsEnabled);
            Assert.Equal(1, installed.LoadOrder);
            Assert.Equal(new[] { "perf_tweak.ini" }, installed.Paths);

            catalog[0].Sha256 = new string('0', 64);
            var refused = await mods.InstallModAsync(catalog[0], Path.Combine(dir.Path, "Downloads"));
            Assert.False(refused.Success);
            Assert.Contains("SHA256", refused.Error);
            Assert.False(File.Exists(Path.Combine(dir.Path, "Fallout76", "Data", "mod-base-01.ba2")));
        }
        finally
        {
            await hub.StopAsync(CancellationToken.None);
        }
        await Assert.ThrowsAsync<HttpRequestException>(() => new HttpClient().GetStringAsync($"http://127.0.0.1:{port}/api/mods/catalog"));
    }

    [Fact]
    public async Task ModService_ListsCorruptAndSpacedArchives_AndInstallsFolderAndPickedFiles()
    {
        using var dir = new TempDir();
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
        Assert.Equal(0, (await mods.InstallFromFolderAsync()).InstalledCount);
        File.WriteAllText(dir.File("Picked/patch.esp"), "plugin");
        Assert.Equal(1, await mods.InstallAsync(new[] { "patch.esp", "missing.ba2" }, Path.Combine(dir.Path, "Picked")));
        Assert.True(File.Exists(Path.Combine(dir.Path, "Fallout76", "Data", "patch.esp")));

        var list = await mods.GetModsAsync(Path.Combine(dir.Path, "Fallout76"));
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
        using var services = Container(dir, c => c.CustomDocumentsPath = Path.Combine(dir.Path, "Documents"));
        var item = new SelreRio.Core.Models.ModCatalogItem { Id = "x", Title = "X", DownloadUrl = "http://127.0.0.1:1/x" };
        var result = await services.GetRequiredService<IModService>().InstallModAsync(item, dir.Path);
        Assert.False(result.Success);
        Assert.False(string.IsNullOrEmpty(result.Error));
    }

    [Fact]
    public async Task UpdateService_UnreachableEndpoint_MeansNoUpdate()
    {
        var updater = new AutoUpdaterService
        {
            UpdateEndpoint = "https://127.0.0.1:1/api/update",
            SecondaryUpdateEndpoint = "https://127.0.0.1:1/mirror"
        };
        var service = new UpdateService(updater);
        var result = await service.CheckForUpdatesAsync();
        Assert.False(result.HasUpdate);
        await Assert.ThrowsAsync<SelreRio.Core.Exceptions.UpdateFailedException>(() => service.DownloadAndInstallUpdateAsync(new Progress<double>()));
    }

    [Fact]
    public async Task NostrBridge_PublishedMessageComesBackFromRelayUnderItsChannel()
    {
        using var relay = new RelayServer(TestEnvironment.FreePort());
        relay.Start();
        var sender = new NostrRelayBridgeService(new NostrIdentity(), relay.Url);
        var receiver = new NostrRelayBridgeService(new NostrIdentity(), relay.Url);
        await sender.StartAsync();
        await receiver.StartAsync();

        await sender.PublishAsync("trading", "WTS bloodied handmade");

        await TestEnvironment.WaitUntil(() => receiver.GetMessages("trading").Any());
        var received = Assert.Single(receiver.GetMessages("trading"));
        Assert.Equal("WTS bloodied handmade", received.content);
        Assert.Matches("^[0-9a-f]{64}$", received.id);
        Assert.False(string.IsNullOrEmpty(received.sig));
        Assert.Empty(receiver.GetMessages("general"));
        Assert.Single(sender.GetMessages("trading"));
    }

    [Fact]
    public async Task PatchNotes_ReadsRssItemsFromConfiguredFeed()
    {
        using var dir = new TempDir();
        var port = TestEnvironment.FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var recent = DateTimeOffset.UtcNow.AddDays(-1).ToString("r");
        var rss = "<rss version=\"2.0\"><channel><title>News</title>"
            + $"<item><title> Patch 60 </title><pubDate>{recent}</pubDate><description>&lt;p&gt;Fixed &amp;amp; tuned&lt;/p&gt;</description></item>"
            + "<item><title>Old</title><pubDate>Mon, 01 Jan 2024 10:00:00 GMT</pubDate><description>x</description></item>"
            + "</channel></rss>";
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                var body = Encoding.UTF8.GetBytes(rss);
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        using var services = Container(dir, c => c.NewsFeedUrl = $"http://127.0.0.1:{port}/gamenews.rss");
        var notes = services.GetRequiredService<IPatchNotesService>();

        var all = await notes.FetchPatchNotesAsync(null);
        Assert.Equal(new[] { "Patch 60", "Old" }, all.Select(i => i.Title));
        Assert.Equal("Fixed & tuned", all[0].CleanBody);
        Assert.Single(await notes.FetchPatchNotesAsync(TimeSpan.FromDays(30)));
        server.Stop();
    }
}
