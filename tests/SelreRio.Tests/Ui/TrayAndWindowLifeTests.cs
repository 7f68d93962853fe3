/*
 * Headless UI tests drive the main window and its view model through tab switching, quick
 * optimize, update checks, window close and exit, and the game monitor. Most tests build their own
 * UiHarness and check what reached disk by parsing the INI file again or reloading the config
 * file. The window-life test and the monitor check at its start use the App's own container and
 * view model instead. That container is shared, so the window-life test puts back the config flags
 * it changes.
 */
using System.Diagnostics;
using System.Net;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using SelreRio.Core.Models;
using SelreRio.Core.Services;
using SelreRio.UI;
using SelreRio.UI.Views;

namespace SelreRio.Tests.Ui;

public class TrayAndWindowLifeTests
{
    [AvaloniaFact]
    public async Task ShowDashboard_BringsWindowBackOnFirstTab()
    {
        using var ui = await UiHarness.StartAsync();
        var window = new MainWindow { DataContext = ui.Vm };
        // ShowDashboardCommand can make this never-shown window visible only through this action,
        // so it must be set before the command runs.
        ui.Vm.ShowMainWindowAction = window.Show;
        // Moving to the fourth tab first means the later check on index 0 proves the command
        // resets the tab. This needs AvailableTabs to hold at least four entries.
        ui.Vm.SwitchTabCommand.Execute(ui.Vm.AvailableTabs[3]);

        ui.Vm.ShowDashboardCommand.Execute(null);

        Assert.True(window.IsVisible);
        Assert.Same(ui.Vm.AvailableTabs[0], ui.Vm.ActiveTab);
        // CloseForReal is used because plain Close only hides the window when
        // MinimizeToTrayOnClose is set.
        window.CloseForReal();
    }

    [AvaloniaFact]
    public async Task QuickOptimize_WritesQolSettingsAndMaxQospyPreset()
    {
        using var ui = await UiHarness.StartAsync();
        ui.Vm.RunQuickOptimizeCommand.Execute(null);

        var ini = IniDocument.Parse(ui.CustomIniPath);
        Assert.Equal("1", ini.GetValue("Display", "bBorderless"));
        Assert.Equal("0", ini.GetValue("Display", "iFPSClamp"));
        Assert.Equal("0.4627", ini.GetValue("Pipboy", "fPipboyEffectColorR"));
        // A new ConfigManager on the same file reads the saved JSON, so the check proves the
        // command persisted its choices and did not only change the in-memory config.
        var config = new ConfigManager(ui.Config.ConfigFilePath).CurrentConfig;
        Assert.Equal("MaxQospy", config.LastSelectedPreset);
        Assert.True(config.IsQuickboyMode);
        Assert.StartsWith("Quick-Optimize settings applied", ui.Vm.StatusMessage);
    }

    [AvaloniaFact]
    public async Task CheckUpdates_ReportsFailureWhenReleasesApiIsUnreachable()
    {
        using var ui = await UiHarness.StartAsync();
        // The releases API is reached through a proxy that nothing serves, so the request fails
        // here without leaving the machine; loopback requests go direct.
        var proxy = HttpClient.DefaultProxy;
        // DefaultProxy is process-wide, so the finally block must put the old one back.
        // BypassOnLocal keeps the loopback mod hub reachable.
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{TestEnvironment.FreePort()}", BypassOnLocal: true);
        try
        {
            ui.Vm.CheckUpdatesCommand.Execute(null);
            // The check runs in the background and the status is set only when it ends, so the
            // test waits on the flag before reading it.
            await TestEnvironment.WaitUntil(() => !ui.Vm.IsCheckingUpdates);
            Assert.StartsWith("Failed to check for updates", ui.Vm.StatusMessage);
        }
        finally
        {
            HttpClient.DefaultProxy = proxy;
        }
    }

    [AvaloniaFact]
    public void WindowLife_MinimizeToTrayHides_RealExitSavesState_StartMinimizedStartsHidden()
    {
        // These come from the App's shared container, not a harness, so changes here outlive the
        // test unless they are undone.
        var config = App.Services!.GetRequiredService<ConfigManager>();
        config.CurrentConfig.MinimizeToTrayOnClose = true;
        var window = new MainWindow { DataContext = App.MainViewModel };
        App.MainViewModel!.ExitApplicationAction = window.CloseForReal;
        window.Show();
        window.Width = 1111;
        window.Position = new Avalonia.PixelPoint(40, 30);

        // With MinimizeToTrayOnClose on, Close only hides the window. The saved width is still not
        // 1111, which shows that hiding does not save window state.
        window.Close();
        Assert.False(window.IsVisible);
        Assert.NotEqual(1111, new ConfigManager(config.ConfigFilePath).CurrentConfig.WindowWidth);

        // Exit goes through CloseForReal, which saves the size and position. Reloading the file
        // gives width 1111 at (40, 30).
        App.MainViewModel.ExitAppCommand.Execute(null);
        var saved = new ConfigManager(config.ConfigFilePath).CurrentConfig;
        Assert.Equal((1111d, 40d, 30d), (saved.WindowWidth, saved.WindowPositionX!.Value, saved.WindowPositionY!.Value));

        config.CurrentConfig.MinimizeToTrayOnClose = false;
        config.CurrentConfig.StartMinimizedToTray = true;
        // With StartMinimizedToTray set, Show on a new window leaves it hidden.
        var hidden = new MainWindow { DataContext = App.MainViewModel };
        hidden.Show();
        Assert.False(hidden.IsVisible);
        // Reset so later tests that share the App's config open visible windows.
        config.CurrentConfig.StartMinimizedToTray = false;
        hidden.CloseForReal();
    }

    [AvaloniaFact]
    public async Task GameMonitor_StartedWithApp_AppliesPresetWhenFallout76Appears()
    {
        Assert.True(App.Services!.GetRequiredService<GameMonitorService>().IsMonitoring);
        using var ui = await UiHarness.StartAsync();
        ui.Config.CurrentConfig.SelectedPreset = "Ultra";
        ui.Config.CurrentConfig.DisableMotionBlur = true;
        var monitor = ui.Services.GetRequiredService<GameMonitorService>();
        // No matching process runs yet, so one check finds nothing and applies nothing.
        Assert.False(monitor.CheckGameProcessOnce());

        var fakeGame = ui.Dir.File("bin/Fallout76");
        // A copy of sleep under the game's executable name lets the monitor's lookup by name find
        // it without the game. The argument 30 keeps it alive for up to 30 seconds.
        File.Copy("/bin/sleep", fakeGame);
        File.SetUnixFileMode(fakeGame, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var game = Process.Start(fakeGame, "30");
        try
        {
            // A single check finds the process and applies the selected preset ("Ultra") together
            // with the motion blur switch, both of which the INI then shows.
            Assert.True(monitor.CheckGameProcessOnce());
            var ini = IniDocument.Parse(ui.CustomIniPath);
            Assert.Equal("15000.0000", ini.GetValue("Display", "fShadowDistance"));
            Assert.Equal("0", ini.GetValue("ImageSpace", "bMBEnable"));
        }
        finally
        {
            // Disposing the Process object only frees the handle, so the process is killed here to
            // keep it from outliving the test.
            game.Kill();
        }
    }
}
