/*
 * Headless tests of the main view model's jobs: autostart, game and documents paths, the
 * diagnostic log, archive conflicts, load order profiles, presets, the news feed, game launch,
 * update failures and relay chat. Each test starts its own UiHarness and checks the results on
 * disk, in a reloaded config, or in the view model's state. Some tests also write under the shared
 * HOME, use the App's container, set a process environment variable, or run local servers. Each of
 * those tests removes or restores what it changed. An in-process HTTP handler stands in for the
 * update endpoint, so a failed checksum can be tested without the network.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using NostrRelay;
using SelreRio.Core.Crypto;
using SelreRio.Core.Models;
using SelreRio.Core.Services;
using SelreRio.UI;
using SelreRio.UI.ViewModels;

namespace SelreRio.Tests.Ui;

public class ViewModelJobsTests
{
    /// <summary>
    /// Tests run one at a time and share this HOME, so the autostart files and the Steam layout
    /// below are seen by every test until they are removed.
    /// </summary>
    private static string Home => Environment.GetEnvironmentVariable("HOME")!;

    [AvaloniaFact]
    public async Task Autostart_DesktopEntryAndElevatedTask_FollowTheSwitches()
    {
        using var ui = await UiHarness.StartAsync();
        var entry = Path.Combine(Home, ".config", "autostart", "selreriosuite.desktop");
        var task = Path.Combine(Home, ".local", "share", "schtasks-stub", AutostartManager.AppName);

        // Setting the property alone writes the desktop entry, with no command run.
        ui.Vm.EnableAutostart = true;
        Assert.Contains("Exec=", File.ReadAllText(entry));
        // Accepting creates the stub task file and saves UseElevatedTaskSchedulerAutostart to the
        // config file.
        ui.Vm.AcceptElevatedAutostartCommand.Execute(null);
        Assert.True(File.Exists(task));
        Assert.True(new ConfigManager(ui.Config.ConfigFilePath).CurrentConfig.UseElevatedTaskSchedulerAutostart);

        ui.Vm.EnableAutostart = false;
        // With autostart switched off and the elevated task declined, the desktop entry and the
        // task file are both gone, and EnableAutostart is saved as false.
        ui.Vm.DeclineElevatedAutostartCommand.Execute(null);
        Assert.False(File.Exists(entry));
        Assert.False(File.Exists(task));
        Assert.False(new ConfigManager(ui.Config.ConfigFilePath).CurrentConfig.EnableAutostart);

        // A task store that cannot be made (a file stands there) is a failed create.
        Environment.SetEnvironmentVariable("SCHTASKS_STUB_DIR", ui.Config.ConfigFilePath);
        try
        {
            // The failure comes back as false rather than an exception.
            Assert.False(ui.Services.GetRequiredService<ITaskSchedulerManager>().CreateElevatedTask());
        }
        finally
        {
            // The variable is process-wide, so it is cleared even when the assert fails.
            Environment.SetEnvironmentVariable("SCHTASKS_STUB_DIR", null);
        }
    }

    [AvaloniaFact]
    public async Task AdvancedPaths_SaveResetToTheDetectedInstall_AndRedetectFollowsIt()
    {
        // Lays out a Steam library under HOME: a game folder and a documents folder inside the
        // compatdata prefix. Game detection finds this layout once the paths are reset to default.
        var steam = Path.Combine(Home, ".local", "share", "Steam", "steamapps");
        var steamGame = Path.Combine(steam, "common", "Fallout76");
        var steamDocs = Path.Combine(steam, "compatdata", "1151340", "pfx", "drive_c", "users", "steamuser", "Documents", "My Games", "Fallout 76");
        Directory.CreateDirectory(steamDocs);
        // The INI lists Steam.ba2, and that archive exists in Data. After the reset, the mod scan
        // therefore finds exactly one enabled mod.
        File.WriteAllText(Path.Combine(steamDocs, "Fallout76Custom.ini"), "[Archive]\nsResourceArchive2List=Steam.ba2\n");
        Directory.CreateDirectory(Path.Combine(steamGame, "Data"));
        File.WriteAllBytes(Path.Combine(steamGame, "Data", "Steam.ba2"), SelreRioModServer.CreateValidBa2Package("a.dds"));
        try
        {
            using var ui = await UiHarness.StartAsync();
            var ini = ui.Services.GetRequiredService<IniManager>();
            var other = Directory.CreateDirectory(Path.Combine(ui.Dir.Path, "OtherInstall")).FullName;
            var otherDocs = Directory.CreateDirectory(Path.Combine(ui.Dir.Path, "OtherDocs")).FullName;
            ui.Vm.ManualGamePath = other;
            ui.Vm.GameDocumentsOverride = otherDocs;

            ui.Vm.SaveAdvancedSettingsCommand.Execute(null);
            var saved = new ConfigManager(ui.Config.ConfigFilePath).CurrentConfig;
            // Saving stores both overrides and switches the view model's GamePath to the manual
            // folder at once. The INI path then follows the documents override.
            Assert.Equal((other, otherDocs, other), (saved.CustomGamePath, saved.CustomDocumentsPath, ui.Vm.GamePath));
            Assert.Equal(Path.Combine(otherDocs, "Fallout76Custom.ini"), ini.CustomIniPath);
            // Saving starts a rescan. The test waits for it to end so the scan checked after the
            // reset is the reset's own.
            await TestEnvironment.WaitUntil(() => !ui.Vm.IsScanning);

            ui.Vm.ResetPathsToDefaultCommand.Execute(null);
            // The reset falls back to the detected Steam install and saves an empty documents
            // override. The INI path then moves to the Steam documents folder.
            Assert.Equal((steamGame, ""), (ui.Vm.GamePath, new ConfigManager(ui.Config.ConfigFilePath).CurrentConfig.CustomDocumentsPath));
            Assert.Equal(Path.Combine(steamDocs, "Fallout76Custom.ini"), ini.CustomIniPath);
            await TestEnvironment.WaitUntil(() => ui.Vm.Mods.Count == 1 && ui.Vm.Mods[0].IsEnabled);
            ui.Vm.SaveAdvancedSettingsCommand.Execute(null);
            // Saving after the reset keeps CustomGamePath empty, so the detected path is not
            // pinned as a manual one.
            Assert.Equal("", new ConfigManager(ui.Config.ConfigFilePath).CurrentConfig.CustomGamePath);

            var moved = Path.Combine(Home, ".steam", "steam", "steamapps", "common", "Fallout76");
            Directory.CreateDirectory(Path.GetDirectoryName(moved)!);
            // Moving the install into the other Steam root shows that redetection searches that
            // location too.
            Directory.Move(steamGame, moved);
            ui.Vm.RedetectGamePathsCommand.Execute(null);
            Assert.Equal(moved, ui.Vm.GamePath);
        }
        finally
        {
            // Cleanup under the shared HOME, so other tests do not detect this install.
            Directory.Delete(Path.Combine(Home, ".local", "share", "Steam"), true);
            if (Directory.Exists(Path.Combine(Home, ".steam"))) Directory.Delete(Path.Combine(Home, ".steam"), true);
        }
    }

    [AvaloniaFact]
    public async Task DiagnosticLog_ShowsLoggedLines_AndClears()
    {
        using var ui = await UiHarness.StartAsync();
        DiagnosticLogger.Log("marker line for the log view");
        ui.Vm.RefreshDiagnosticLogTextCommand.Execute(null);
        Assert.Contains("marker line for the log view", ui.Vm.DiagnosticLogText);
        ui.Vm.ClearDiagnosticLogsCommand.Execute(null);
        // Clearing posts its text update to the UI thread, so the queued jobs are run before the
        // assert.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Diagnostic logs cleared successfully.", ui.Vm.DiagnosticLogText);
        Assert.DoesNotContain("marker line", DiagnosticLogger.GetFullLogText());
    }

    [AvaloniaFact]
    public async Task ConflictScan_ListsModsSharingAnEntry()
    {
        using var ui = await UiHarness.StartAsync(dir =>
        {
            // A and B hold the same entry with different case and separators, and C holds an
            // unrelated one. The scan matches the entries after normalizing to lowercase with
            // forward slashes. That gives one conflicted file, "interface/hud.swf", shared by two
            // mods.
            File.WriteAllText(dir.File("Documents/My Games/Fallout 76/Fallout76Custom.ini"), "[Archive]\nsResourceArchive2List=A.ba2, B.ba2, C.ba2\n");
            File.WriteAllBytes(dir.File("Fallout76/Data/A.ba2"), SelreRioModServer.CreateValidBa2Package("Interface\\HUD.swf"));
            File.WriteAllBytes(dir.File("Fallout76/Data/B.ba2"), SelreRioModServer.CreateValidBa2Package("interface/hud.swf"));
            File.WriteAllBytes(dir.File("Fallout76/Data/C.ba2"), SelreRioModServer.CreateValidBa2Package("other.dds"));
        });
        ui.Vm.ScanConflictsCommand.Execute(null);

        Assert.Equal(new[] { "A.ba2", "B.ba2" }, ui.Vm.ConflictingMods.Select(m => m.FileName));
        Assert.Equal(1, ui.Vm.ConflictedFilesCount);
        Assert.Equal("interface/hud.swf", Assert.Single(ui.Vm.ConflictGroups).FilePath);
        Assert.True(ui.Vm.HasConflicts);
    }

    [AvaloniaFact]
    public async Task LoadOrderProfile_SaveLoadDelete()
    {
        using var ui = await UiHarness.StartAsync(dir =>
            File.WriteAllText(dir.File("Documents/My Games/Fallout 76/Fallout76Custom.ini"), "[Archive]\nsResourceArchive2List=A.ba2, B.ba2\n"));
        // The profile is built from the INI's archive list, and the status message ends with the
        // JSON file's name.
        ui.Vm.SaveProfileCommand.Execute(null);
        Assert.EndsWith("fallout76_load_order_profile.json", ui.Vm.StatusMessage);

        // The INI is overwritten with a different list so that loading the profile visibly
        // restores A and B.
        File.WriteAllText(ui.CustomIniPath, "[Archive]\nsResourceArchive2List=Z.ba2\n");
        ui.Vm.LoadProfileCommand.Execute(null);
        Assert.Contains("sResourceArchive2List=A.ba2, B.ba2", File.ReadAllText(ui.CustomIniPath));
        // Loading also writes the plugins file, one archive per line in profile order.
        Assert.Equal(new[] { "A.ba2", "B.ba2" }, File.ReadAllLines(ui.Vm.PluginsFilePath));

        ui.Vm.DeleteProfileCommand.Execute(null);
        ui.Vm.LoadProfileCommand.Execute(null);
        // After the delete, loading reports that no profile exists instead of failing.
        Assert.Equal("No profile JSON found on disk. Save a profile first.", ui.Vm.StatusMessage);
    }

    [AvaloniaFact]
    public async Task VisualPresetAndQolSettings_ApplyOrWarn()
    {
        using var ui = await UiHarness.StartAsync();
        ui.Vm.ApplyPresetCommand.Execute("NoSuchPreset");
        Assert.StartsWith("Unknown visual preset 'NoSuchPreset'", ui.Vm.StatusMessage);

        ui.Vm.DisableVsync = true;
        ui.Vm.SescRestorer = true;
        ui.Vm.ApplyQoLSettingsCommand.Execute(null);
        // The count matches the two switches turned on above. DisableVsync shows up as
        // iPresentInterval 0.
        Assert.Equal("Applied 2 customized preference settings successfully.", ui.Vm.StatusMessage);
        Assert.True(ui.Vm.HasSescRestored);
        Assert.Equal("0", IniDocument.Parse(ui.CustomIniPath).GetValue("Display", "iPresentInterval"));
    }

    [AvaloniaFact]
    public async Task NewsFeed_FillsItemsFromConfiguredRss_OrShowsTheError()
    {
        // The feed URL is set on the App container's config, not on the harness's.
        var config = App.Services!.GetRequiredService<ConfigManager>().CurrentConfig;
        var port = TestEnvironment.FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // Answers every request, whatever its path, with the same one-item RSS until the listener
        // stops.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(
                    "<rss version=\"2.0\"><channel><item><title>Patch Notes</title><description>Hello</description></item></channel></rss>"));
                context.Response.Close();
            }
        });
        using var ui = await UiHarness.StartAsync();
        config.NewsFeedUrl = $"http://127.0.0.1:{port}/gamenews.rss";

        await ui.Vm.Load76FeedCommand.ExecuteAsync(null);
        Assert.Equal("Patch Notes", Assert.Single(ui.Vm.F76NewsItems).Title);

        // A fresh free port has no listener, so the request fails. The view model then shows a
        // single error item in place of the feed.
        config.NewsFeedUrl = $"http://127.0.0.1:{TestEnvironment.FreePort()}/gone.rss";
        await ui.Vm.Load76FeedCommand.ExecuteAsync(null);
        Assert.Equal("Error loading feed", Assert.Single(ui.Vm.F76NewsItems).Title);
    }

    [AvaloniaFact]
    public async Task SuiteModeAndLaunchGame()
    {
        using var ui = await UiHarness.StartAsync();
        var marker = Path.Combine(ui.Dir.Path, "launched");
        var exe = ui.Dir.File("Fallout76/Fallout76.exe", $"#!/bin/sh\ntouch '{marker}'\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        await ui.Vm.SelectSuiteModeCommand.ExecuteAsync("Optimal");
        Assert.Equal("Optimal", new ConfigManager(ui.Config.ConfigFilePath).CurrentConfig.LastSelectedMode);

        ui.Vm.GameExecutableOverride = exe;
        ui.Vm.LaunchGameCommand.Execute(null);
        await TestEnvironment.WaitUntil(() => File.Exists(marker));

        // A missing executable is reported in the status message at once, with nothing started.
        ui.Vm.GameExecutableOverride = Path.Combine(ui.Dir.Path, "missing.exe");
        ui.Vm.LaunchGameCommand.Execute(null);
        Assert.Equal("Cannot launch: the game executable was not found.", ui.Vm.StatusMessage);
    }

    [AvaloniaFact]
    public async Task UpdateInstallFailureAndHandledErrors_ShowInErrorBanner()
    {
        using var ui = await UiHarness.StartAsync();
        // The flag is forced without any real release, so the install fails. It leaves "Update
        // failed" in the status and raises the error banner, which the dismiss command then
        // clears.
        ui.Vm.UpdateAvailable = true;
        await ui.Vm.DownloadAndInstallUpdateCommand.ExecuteAsync(null);
        Assert.Equal("Update failed", ui.Vm.UpdateStatus);
        Assert.True(ui.Vm.HasError);
        ui.Vm.DismissErrorCommand.Execute(null);
        Assert.False(ui.Vm.HasError);

        ui.Vm.HandleException(new InvalidOperationException("boom"), "Background failure");
        // The banner is set asynchronously, so the test waits for HasError before reading the
        // title, message and exception type name.
        await TestEnvironment.WaitUntil(() => ui.Vm.HasError);
        Assert.Equal(("Background failure", "boom", "InvalidOperationException"), (ui.Vm.ErrorTitle, ui.Vm.ErrorMessage, ui.Vm.ExceptionType));
    }

    [AvaloniaFact]
    public async Task UpdateWithWrongChecksum_EndsOnUpdateFailed_WithNoLateProgress()
    {
        // The register callback runs before the container is built, so this HttpClient with
        // UpdateHost replaces the default one for the view model's services.
        using var ui = await UiHarness.StartAsync(register: services => services.AddSingleton(new HttpClient(new UpdateHost())));
        // The view model checks for updates on its own at start, so the test only waits until it
        // has seen release 2.0.0.
        await TestEnvironment.WaitUntil(() => ui.Vm.UpdateAvailable);

        await ui.Vm.DownloadAndInstallUpdateCommand.ExecuteAsync(null);
        // Runs any queued UI jobs, so a progress update posted late would show up as a nonzero
        // DownloadProgress.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(("Update failed", 0d), (ui.Vm.UpdateStatus, ui.Vm.DownloadProgress));
        Assert.Contains("SHA256", ui.Vm.ErrorMessage);
    }

    /// <summary>
    /// Answers the update endpoint in process, with release 2.0.0 whose package does not match its
    /// SHA256; other requests (the local hub's) go on as usual.
    /// </summary>
    private sealed class UpdateHost() : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Requests to other hosts go to the real handler. On the update host, /api/update returns
        /// the release JSON, and every other path returns the same three bytes as the package.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            request.RequestUri!.Host != "updates.example" ? base.SendAsync(request, cancellationToken)
            : Task.FromResult(new HttpResponseMessage
            {
                Content = request.RequestUri.AbsolutePath == "/api/update"
                    ? new StringContent($"{{\"version\":\"2.0.0\",\"downloadUrl\":\"https://updates.example/p.zip\",\"sha256\":\"{new string('0', 64)}\"}}")
                    : new ByteArrayContent(new byte[] { 1, 2, 3 })
            });
    }

    [AvaloniaFact]
    public async Task Chat_SentMessageReachesAnotherClientsChannel()
    {
        // An in-process relay on a free port, shared by both chat clients.
        using var relay = new RelayServer(TestEnvironment.FreePort());
        relay.Start();
        var alice = new ChatViewModel(new NostrRelayBridgeService(new NostrIdentity(), relay.Url));
        // Each client has its own identity. Bob reads the channel once before anything is sent.
        var bob = new ChatViewModel(new NostrRelayBridgeService(new NostrIdentity(), relay.Url)) { Channel = "trading" };
        await bob.RefreshMessagesCommand.ExecuteAsync(null);
        alice.Channel = "trading";

        alice.MessageText = "WTB plans";
        await alice.SendCommand.ExecuteAsync(null);
        // Sending clears the input box and adds the sent message to the sender's own list.
        Assert.Equal("", alice.MessageText);
        Assert.Equal("WTB plans", Assert.Single(alice.Messages).content);

        // Polls for up to 100 rounds of 50 ms until Bob's refresh picks up the message from the
        // relay.
        for (var i = 0; i < 100 && bob.Messages.Count == 0; i++)
        {
            await Task.Delay(50);
            await bob.RefreshMessagesCommand.ExecuteAsync(null);
        }
        var received = Assert.Single(bob.Messages);
        Assert.Equal("WTB plans", received.content);
        using var publicKey = ECDsa.Create();
        // The pubkey is hex-encoded SubjectPublicKeyInfo, and sig is a signature over the hash in
        // id. A successful verify shows the received message is signed by the key it names.
        publicKey.ImportSubjectPublicKeyInfo(Convert.FromHexString(received.pubkey), out _);
        Assert.True(publicKey.VerifyHash(Convert.FromHexString(received.id), Convert.FromHexString(received.sig)));
    }
}
