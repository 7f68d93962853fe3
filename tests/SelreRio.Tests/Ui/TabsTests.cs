using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using SelreRio.Core.Services;
using SelreRio.UI.Views;
using SelreRio.UI.Views.Controls;

namespace SelreRio.Tests.Ui;

/// <summary>
/// Headless UI tests for tab switching and for the load-order, Pip-Boy HUD and spotlight panels.
/// The data-changing tests seed an INI and Data archives, run commands, and then reread the INI
/// from disk, either with IniManager or with a freshly parsed IniDocument. This proves that each
/// change is written through at once.
/// </summary>
public class TabsTests
{
    [AvaloniaFact]
    public async Task Tabs_ShowTheActiveTabsContent_AndSetNavigationSelectsTab()
    {
        // Seeds one archive in Data before the harness starts.
        using var ui = await UiHarness.StartAsync(dir => File.WriteAllBytes(dir.File("Fallout76/Data/A.ba2"), SelreRioModServer.CreateValidBa2Package("a.dds")));
        var window = new MainWindow { DataContext = ui.Vm };
        window.Show();
        // True when any control of type T in the window is effectively visible.
        bool Shown<T>() where T : Control => window.GetVisualDescendants().OfType<T>().Any(c => c.IsEffectivelyVisible);

        Assert.False(Shown<PipboyHudPreviewControl>());

        // Tab 2 is the Pip-Boy HUD tab. Exactly one Toggle-class button may be checked, and its
        // label is that tab's.
        ui.Vm.SwitchTabCommand.Execute(ui.Vm.AvailableTabs[2]);
        window.UpdateLayout();
        Assert.True(Shown<PipboyHudPreviewControl>());
        var checkedTabs = window.GetVisualDescendants().OfType<Avalonia.Controls.Primitives.ToggleButton>().Where(b => b.Classes.Contains("Toggle") && b.IsChecked == true);
        Assert.Equal("Pip-Boy HUD", Assert.Single(checkedTabs).Content);

        // NavigateTo selects a tab by index, so index 1 hides the HUD preview and shows the vault
        // card view.
        ui.Vm.NavigateToCommand.Execute(1);
        window.UpdateLayout();
        Assert.False(Shown<PipboyHudPreviewControl>());
        Assert.True(Shown<VaultModCardView>());
        window.Close();
    }

    [AvaloniaFact]
    public async Task LoadOrder_NumbersDataArchivesInListOrder_ToggleAndMoveRewriteTheIniList()
    {
        using var ui = await UiHarness.StartAsync(dir =>
        {
            // The list names A, Base01, B and D. Base01 has no file in Data, and C is in Data but
            // not listed.
            File.WriteAllText(dir.File("Documents/My Games/Fallout 76/Fallout76Custom.ini"), "[Archive]\nsResourceArchive2List=A.ba2, Base01.ba2, B.ba2, D.ba2\n");
            foreach (var name in new[] { "A.ba2", "B.ba2", "C.ba2", "D.ba2" })
                File.WriteAllBytes(dir.File("Fallout76/Data/" + name), SelreRioModServer.CreateValidBa2Package(name + ".dds"));
        });
        var vm = ui.Vm;
        string IniList() => string.Join(",", new IniManager(ui.CustomIniPath, ui.CustomIniPath + ".prefs").GetResourceArchive2List());
        SelreRio.UI.ViewModels.ModItemViewModel Mod(string name) => vm.Mods.Single(m => m.FileName == name);

        // Only listed archives that exist in Data are numbered, so Base01 is skipped: A=1, B=2,
        // D=3.
        Assert.Equal((1, 2, 3), (Mod("A.ba2").LoadOrder, Mod("B.ba2").LoadOrder, Mod("D.ba2").LoadOrder));
        vm.MoveModDownCommand.Execute(Mod("A.ba2"));
        // A swaps with B. The entry with no file in Data now comes ahead of the reordered
        // archives.
        Assert.Equal("Base01.ba2,B.ba2,A.ba2,D.ba2", IniList());

        vm.ToggleModCommand.Execute(Mod("C.ba2"));
        // Enabling C appends it, so it takes number 4.
        Assert.Equal(4, Mod("C.ba2").LoadOrder);
        vm.MoveModUpCommand.Execute(Mod("C.ba2"));
        Assert.Equal("Base01.ba2,B.ba2,A.ba2,C.ba2,D.ba2", IniList());
        // After moving C up, B, A, C, D gives C index 2 in Mods as well.
        Assert.Equal("C.ba2", vm.Mods[2].FileName);

        vm.ToggleModCommand.Execute(Mod("B.ba2"));
        // Disabling B removes it from the list and renumbers the rest: A=1, C=2, D=3.
        Assert.Equal("Base01.ba2,A.ba2,C.ba2,D.ba2", IniList());
        Assert.Equal((1, 2, 3), (Mod("A.ba2").LoadOrder, Mod("C.ba2").LoadOrder, Mod("D.ba2").LoadOrder));
        vm.MoveModDownCommand.Execute(Mod("D.ba2"));
        // D is already last, so moving it down changes nothing.
        Assert.Equal("Base01.ba2,A.ba2,C.ba2,D.ba2", IniList());
    }

    [AvaloniaFact]
    public async Task LoadOrder_ReadAndWrittenUnderTheChosenArchiveKey()
    {
        using var ui = await UiHarness.StartAsync(dir =>
        {
            File.WriteAllText(dir.File("Documents/My Games/Fallout 76/Fallout76Custom.ini"), "[Archive]\nsResourceArchive2List=A.ba2\n");
            foreach (var name in new[] { "A.ba2", "C.ba2" })
                File.WriteAllBytes(dir.File("Fallout76/Data/" + name), SelreRioModServer.CreateValidBa2Package(name + ".dds"));
        });
        var vm = ui.Vm;
        SelreRio.UI.ViewModels.ModItemViewModel Mod(string name) => vm.Mods.Single(m => m.FileName == name);

        // The key change triggers a rescan. A is listed only under sResourceArchive2List, so it
        // shows as disabled here.
        vm.ChangeArchiveKeyCommand.Execute("sResourceStartList");
        await TestEnvironment.WaitUntil(() => !vm.IsScanning);
        Assert.False(Mod("A.ba2").IsEnabled);
        vm.ToggleModCommand.Execute(Mod("C.ba2"));
        // The toggle writes to the chosen key, which then holds only C.
        Assert.Equal(new[] { "C.ba2" }, new IniManager(ui.CustomIniPath, ui.CustomIniPath + ".prefs").GetResourceList("sResourceStartList"));

        vm.RefreshModListCommand.Execute(null);
        await TestEnvironment.WaitUntil(() => !vm.IsScanning);
        // A refresh reads back from the same key, so C is enabled at load order 1.
        Assert.Equal((true, 1, false), (Mod("C.ba2").IsEnabled, Mod("C.ba2").LoadOrder, Mod("A.ba2").IsEnabled));
    }

    [AvaloniaFact]
    public async Task PipboyHud_ModeButtonsPresetsAndSliders_WriteIniAndReadItAtStart()
    {
        using var ui = await UiHarness.StartAsync(dir => File.WriteAllText(dir.File("Documents/My Games/Fallout 76/Fallout76Custom.ini"),
            "[Pipboy]\nfPipboyEffectColorR=1.0000\nfPipboyEffectColorG=0.7500\nfPipboyEffectColorB=0.1000\n"));
        var vm = ui.Vm;
        // Colours scale by 255: R 1.0 gives 255 = FF, G 0.75 gives 191.25 and then 191 = BF, and B
        // 0.1 gives 25.5 and then 26 = 1A.
        Assert.Equal("#FFBF1A", vm.ActiveHudHex);

        // The two mode backgrounds must trade brushes when the mode flips.
        var (active, idle) = (vm.PipboyModeBgBrush, vm.QuickboyModeBgBrush);
        vm.ToggleQuickboyModeCommand.Execute("True");
        Assert.True(vm.IsQuickboyMode);
        Assert.Equal((idle, active), (vm.PipboyModeBgBrush, vm.QuickboyModeBgBrush));
        // The preset applies to the Quickboy colour, because Quickboy mode is active.
        vm.ApplyColorPresetCommand.Execute("VaultBlue");
        Assert.Equal("#0099FF", vm.ActiveHudHex);
        Assert.Equal(Avalonia.Media.Color.Parse("#0099FF"), ((Avalonia.Media.SolidColorBrush)vm.ActiveHudBrush).Color);

        vm.ToggleQuickboyModeCommand.Execute("False");
        // Back in Pip-Boy mode, the Pip-Boy colour is unchanged by the preset.
        Assert.Equal("#FFBF1A", vm.ActiveHudHex);
        vm.ActiveHudGreen = 0;
        Assert.Equal("#FF001A", vm.ActiveHudHex);

        var ini = IniDocumentValues(ui);
        // Values are written with four decimals. VaultBlue's 0x99 is 153/255 = 0.6, so its
        // Quickboy green is 0.6000 and its red is 0.0000.
        Assert.Equal(("0.0000", "0.6000", "0.0000"), (ini("fPipboyEffectColorG"), ini("fQuickboyEffectColorG"), ini("fQuickboyEffectColorR")));
    }

    [AvaloniaFact]
    public async Task Spotlight_ToggleFivePresetsAndSliders_ChangePreviewAndIni()
    {
        using var ui = await UiHarness.StartAsync(dir => File.WriteAllText(dir.File("Documents/My Games/Fallout 76/Fallout76Custom.ini"),
            "[Pipboy]\nfSpotlightRadius=100.0000\nfSpotlightIntensity=5.0000\n"));
        var vm = ui.Vm;
        // These two values come from the seeded radius of 100 and from the spotlight being off.
        Assert.Equal(40, vm.SpotlightCanvasDiameter);
        Assert.Equal(0, vm.CurrentSpotlightOpacity);
        Assert.Equal("SPOTLIGHT OFF", vm.SpotlightStatusText);

        vm.ToggleSpotlightCommand.Execute(null);
        Assert.Equal("🔦 Spotlight ON", vm.SpotlightButtonText);
        Assert.Equal(1.0, vm.CurrentSpotlightOpacity, 3);
        vm.ApplySpotlightPresetCommand.Execute("TacticalRed");
        Assert.Equal("#FF1A1A", vm.SpotlightHex);
        Assert.StartsWith("SPOTLIGHT ON · #FF1A1A", vm.SpotlightStatusText);
        // A radius of 3000 gives a preview diameter of 260.
        vm.SpotlightRadius = 3000;
        Assert.Equal(260, vm.SpotlightCanvasDiameter);

        var ini = IniDocumentValues(ui);
        // TacticalRed's 1A is 26/255 = 0.10196, written as 0.1020.
        Assert.Equal(("3000.0000", "1.0000", "0.1020"), (ini("fSpotlightRadius"), ini("fSpotlightColorR"), ini("fSpotlightColorG")));
        // A new ConfigManager reads the file, so this proves the on state was saved there.
        Assert.True(new ConfigManager(ui.Config.ConfigFilePath).CurrentConfig.IsSpotlightActive);
    }

    /// <summary>
    /// Parses the INI once, when called, so later lookups see the file as it was then. All keys are
    /// read from the Pipboy section.
    /// </summary>
    private static Func<string, string?> IniDocumentValues(UiHarness ui)
    {
        var doc = SelreRio.Core.Models.IniDocument.Parse(ui.CustomIniPath);
        return key => doc.GetValue("Pipboy", key);
    }
}
