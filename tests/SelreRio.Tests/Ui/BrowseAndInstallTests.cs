/*
 * Headless UI tests that drive the main view model through its commands and properties against the
 * catalog set up by UiHarness. They check how the filters, search and version toggle decide which
 * items are shown, and how installs change the progress and status texts. They also cover
 * selection stepping and opening a search page through the xdg-open program found first on PATH.
 */
using Avalonia.Headless.XUnit;

namespace SelreRio.Tests.Ui;

public class BrowseAndInstallTests
{
    [AvaloniaFact]
    public async Task Filters_CategorySearchShowAllAndLatest_AndStatusTextsFollow()
    {
        using var ui = await UiHarness.StartAsync();
        var vm = ui.Vm;
        // Joins the Category of each shown item in list order, for example "Base|Optimal|F76+".
        string Titles() => string.Join("|", vm.FilteredModBrowserItems.Select(m => m.Category));

        vm.SetModBrowserCategoryFilterCommand.Execute("Optimal");
        Assert.Equal("Optimal", Titles());
        // One of the three catalog items is in Optimal and none is installed yet, so the text
        // reads 0/1 (0%).
        Assert.Equal("Optimal: 0/1 installed (0%)", vm.CategoryProgressText);
        Assert.Equal("Showing 1 of 3 mods", vm.ModCountText);

        // ShowAllMods overrides the Optimal filter that is still set, so all three items come
        // back.
        vm.ShowAllMods = true;
        Assert.Equal("Base|Optimal|F76+", Titles());
        // "tactical" does not appear in the category "F76+", yet it selects that item, so the
        // search looks at other text of the item.
        vm.ModBrowserSearch = "tactical";
        Assert.Equal("F76+", Titles());
        vm.ModBrowserSearch = "";
        vm.ShowLatestVersionOnly = true;
        Assert.Equal("F76+", Titles());

        // With both toggles off again, the Optimal filter applies once more before the install.
        vm.ShowAllMods = false;
        vm.ShowLatestVersionOnly = false;
        await vm.InstallModFromBrowserCommand.ExecuteAsync(vm.CatalogMods.Single(m => m.Category == "Optimal"));
        Assert.Equal("Optimal: 1/1 installed (100%)", vm.CategoryProgressText);
        Assert.Equal(100, vm.CategoryProgress);
        // Counts one catalog install and one registered archive.
        Assert.StartsWith("1 of 3 catalog mods installed, 1 archives", vm.TotalDisplayText);
    }

    [AvaloniaFact]
    public async Task InstallButton_DownloadsChecksCopiesAndRegisters_AndFailureGoesToStatus()
    {
        using var ui = await UiHarness.StartAsync();
        var vm = ui.Vm;
        vm.FolderPath = Path.Combine(ui.Dir.Path, "Downloads");
        var item = vm.CatalogMods.Single(m => m.Id == "mod-f76plus-01");

        await vm.InstallModFromBrowserCommand.ExecuteAsync(item);

        Assert.True(item.IsInstalled);
        Assert.Equal("Installed", item.StatusText);
        Assert.Equal($"Installed: {item.Title}", vm.StatusMessage);
        // The installed archive is named after the catalog Id and appended to
        // sResourceArchive2List in the custom INI.
        Assert.True(File.Exists(Path.Combine(ui.DataPath, "mod-f76plus-01.ba2")));
        Assert.Contains("sResourceArchive2List=mod-f76plus-01.ba2", File.ReadAllText(ui.CustomIniPath));
        Assert.Single(vm.Mods);

        var tampered = vm.CatalogMods.Single(m => m.Id == "mod-base-01");
        // A hash of 64 'a' characters will not match the download, so the install must stop at the
        // SHA256 check. It reports the failure in StatusMessage and leaves no archive in Data.
        tampered.CatalogItem.Sha256 = new string('a', 64);
        await vm.InstallModFromBrowserCommand.ExecuteAsync(tampered);
        Assert.False(tampered.IsInstalled);
        Assert.StartsWith($"Failed to install {tampered.Title}: SHA256", vm.StatusMessage);
        Assert.False(File.Exists(Path.Combine(ui.DataPath, "mod-base-01.ba2")));
    }

    [AvaloniaFact]
    public async Task NextPrevStepThroughShownList_AndOpenNexusNeedsASelection()
    {
        using var ui = await UiHarness.StartAsync();
        var vm = ui.Vm;
        // The xdg-open found first on PATH appends each URL it is given to this log under the
        // test's HOME.
        var log = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".local", "share", "xdg-open-stub.log");

        vm.OpenNexusCommand.Execute(null);
        Assert.Equal("Select a mod to open its Nexus page.", vm.StatusMessage);

        // With nothing selected, Next picks the first shown item.
        vm.NextModCommand.Execute(null);
        Assert.Same(vm.FilteredModBrowserItems[0], vm.SelectedMod);
        vm.NextModCommand.Execute(null);
        vm.NextModCommand.Execute(null);
        // The list has three items, so the fourth Next stays on the last one and does not wrap.
        vm.NextModCommand.Execute(null);
        Assert.Same(vm.FilteredModBrowserItems[2], vm.SelectedMod);
        vm.PreviousModCommand.Execute(null);
        Assert.Same(vm.FilteredModBrowserItems[1], vm.SelectedMod);

        vm.OpenNexusCommand.Execute(vm.SelectedMod);
        // The opener runs asynchronously, so the log is polled. Spaces in the title arrive escaped
        // as %20.
        await TestEnvironment.WaitUntil(() => File.Exists(log) && File.ReadAllText(log).Contains("Optimal%20Stutter"));
        Assert.StartsWith("https://www.nexusmods.com/fallout76/search/?gsearch=", File.ReadAllLines(log).Last());

        vm.SetModBrowserCategoryFilterCommand.Execute("Base");
        // Changing the category clears the selection.
        Assert.Null(vm.SelectedMod);
    }
}
