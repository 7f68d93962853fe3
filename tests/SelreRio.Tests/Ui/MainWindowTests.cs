/*
 * Headless tests that open the real MainWindow on a view model and inspect its visual tree. One
 * test uses the harness; the other uses the app-wide services to check that the window opens at
 * the saved size and position.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using SelreRio.Core.Services;
using SelreRio.UI;
using SelreRio.UI.Views;

namespace SelreRio.Tests.Ui;

public class MainWindowTests
{
    [AvaloniaFact]
    public async Task MainWindow_OnRealViewModel_ShowsCatalogCategoriesAndSelectedMod()
    {
        using var ui = await UiHarness.StartAsync();
        var window = new MainWindow { DataContext = ui.Vm };
        window.Show();

        // The window has exactly one ListBox, and it shows the three catalog items.
        var modList = window.GetVisualDescendants().OfType<ListBox>().Single();
        Assert.Equal(3, modList.ItemCount);
        Assert.Equal(new[] { "All", "Base", "F76+", "Optimal" }, ui.Vm.FilteredCategories);

        // Selecting in the ListBox sets SelectedMod through binding, and the title then shows at
        // font size 18.
        modList.SelectedIndex = 1;
        Assert.Same(ui.Vm.FilteredModBrowserItems[1], ui.Vm.SelectedMod);
        window.UpdateLayout();
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Optimal Stutter & FPS Booster" && t.FontSize == 18);
        window.Close();
    }

    [AvaloniaFact]
    public void MainWindow_OpensAtTheSavedSizeAndPosition()
    {
        // The config is changed before the window is created, so Show must read size and position
        // from it.
        var config = App.Services!.GetRequiredService<ConfigManager>().CurrentConfig;
        (config.WindowWidth, config.WindowHeight, config.WindowPositionX, config.WindowPositionY) = (1000, 700, 40, 30);

        var window = new MainWindow { DataContext = App.MainViewModel };
        window.Show();
        Assert.Equal((1000d, 700d), (window.Width, window.Height));
        Assert.Equal(new Avalonia.PixelPoint(40, 30), window.Position);
        window.CloseForReal();
    }
}
