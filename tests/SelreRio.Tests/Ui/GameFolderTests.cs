/*
 * Headless UI tests for the game-folder commands: Steam detection, a chosen folder, and DLL backup
 * and restore. Paths chosen through the view model are checked in the config file by reading it
 * with a new ConfigManager.
 */
using Avalonia.Headless.XUnit;
using SelreRio.Core.Services;

namespace SelreRio.Tests.Ui;

public class GameFolderTests
{
    [AvaloniaFact]
    public async Task DetectGame_FindsSteamInstall_OrSaysThereIsNone()
    {
        using var ui = await UiHarness.StartAsync();
        // A Steam-style install with a Data folder under the test's own HOME.
        var steamGame = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".local", "share", "Steam", "steamapps", "common", "Fallout76");
        Directory.CreateDirectory(Path.Combine(steamGame, "Data"));
        try
        {
            ui.Vm.DetectGameCommand.Execute(null);
            Assert.Equal(steamGame, ui.Vm.GamePath);
            // A fresh ConfigManager reads the file, so this proves the detected path was saved.
            Assert.Equal(steamGame, new ConfigManager(ui.Config.ConfigFilePath).CurrentConfig.Settings.GamePath);
        }
        finally
        {
            Directory.Delete(steamGame, true);
        }
        // Once the folder is deleted, detection finds nothing and says so in StatusMessage.
        ui.Vm.DetectGameCommand.Execute(null);
        Assert.Equal("No Fallout 76 installation was found.", ui.Vm.StatusMessage);
    }

    [AvaloniaFact]
    public async Task GamePathPicker_SetsAndSavesPath_AndRescansMods()
    {
        using var ui = await UiHarness.StartAsync();
        var other = Path.Combine(ui.Dir.Path, "OtherInstall");
        File.WriteAllBytes(ui.Dir.File("OtherInstall/Data/Found.ba2"), SelreRioModServer.CreateValidBa2Package("a.dds"));
        // Replacing the picker handler returns a fixed folder instead of opening a dialog.
        ui.Vm.FolderPickerHandler = () => Task.FromResult<string?>(other);

        await ui.Vm.SetGamePathCommand.ExecuteAsync(null);

        Assert.Equal(other, ui.Vm.GamePath);
        Assert.Equal(other, new ConfigManager(ui.Config.ConfigFilePath).CurrentConfig.Settings.GamePath);
        // The rescan after the path change runs in the background, so the test waits for Found.ba2
        // to appear.
        await TestEnvironment.WaitUntil(() => ui.Vm.Mods.Any(m => m.FileName == "Found.ba2"));
    }

    [AvaloniaFact]
    public async Task BackupAndRestoreDll_CopyGameDllsBothWays_AndNeedAGamePath()
    {
        using var ui = await UiHarness.StartAsync();
        // A DLL in the harness's Fallout76 folder, which the backup and restore commands use as
        // the game folder.
        var dll = ui.Dir.File("Fallout76/dxgi.dll", "original");

        ui.Vm.BackupDllCommand.Execute(null);
        Assert.StartsWith("Backed up 1 DLL(s)", ui.Vm.StatusMessage);
        File.WriteAllText(dll, "overwritten by a mod");
        ui.Vm.RestoreDllCommand.Execute(null);
        Assert.StartsWith("Restored 1 DLL(s)", ui.Vm.StatusMessage);
        Assert.Equal("original", File.ReadAllText(dll));

        // With an empty game path, the backup command refuses with a message.
        ui.Vm.GamePath = "";
        ui.Vm.BackupDllCommand.Execute(null);
        Assert.Equal("Set the game path first.", ui.Vm.StatusMessage);
    }
}
