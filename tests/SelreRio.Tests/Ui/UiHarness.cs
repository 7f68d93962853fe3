using Avalonia;
using Avalonia.Headless;
using Microsoft.Extensions.DependencyInjection;
using SelreRio.Core.Services;
using SelreRio.UI;
using SelreRio.UI.ViewModels;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(SelreRio.Tests.Ui.TestAppBuilder))]
// The tests share one HOME, where some of them lay out a Steam install that game detection finds.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelreRio.Tests.Ui;

public class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// The app's container (Core services plus the view model, as App builds it) over a fake game
/// folder, a Documents folder and a local mod hub of the test's own.
/// </summary>
public sealed class UiHarness : IDisposable
{
    public TempDir Dir { get; } = new();
    public SelreRioModServer Hub { get; }
    public ServiceProvider Services { get; }
    public MainWindowViewModel Vm { get; }
    public ConfigManager Config { get; }

    public string GamePath => Path.Combine(Dir.Path, "Fallout76");
    public string DataPath => Path.Combine(GamePath, "Data");
    public string DocumentsPath => Path.Combine(Dir.Path, "Documents", "My Games", "Fallout 76");
    public string CustomIniPath => Path.Combine(DocumentsPath, "Fallout76Custom.ini");

    private UiHarness(Action<TempDir>? prepare, Action<IServiceCollection>? register)
    {
        Hub = new SelreRioModServer(TestEnvironment.FreePort());
        Hub.Start();
        Directory.CreateDirectory(DataPath);
        Directory.CreateDirectory(DocumentsPath);
        prepare?.Invoke(Dir);

        Config = new ConfigManager(Path.Combine(Dir.Path, "config", "config.json"));
        Config.CurrentConfig.ModHubUrl = Hub.BaseUrl;
        Config.CurrentConfig.CustomDocumentsPath = DocumentsPath;
        Config.CurrentConfig.Settings.GamePath = GamePath;
        Config.Save();

        var collection = new ServiceCollection().AddSelreRioCoreServices()
            .AddSingleton(Config)
            .AddSingleton<MainWindowViewModel>();
        register?.Invoke(collection);
        Services = collection.BuildServiceProvider();
        Vm = Services.GetRequiredService<MainWindowViewModel>();
    }

    /// <summary>
    /// The view model once its catalog and mod scan have loaded; register replaces services of
    /// the container before it is built.
    /// </summary>
    public static async Task<UiHarness> StartAsync(Action<TempDir>? prepare = null, Action<IServiceCollection>? register = null)
    {
        var harness = new UiHarness(prepare, register);
        await TestEnvironment.WaitUntil(() => harness.Vm.CatalogMods.Count == 3 && !harness.Vm.IsScanning);
        return harness;
    }

    public void Dispose()
    {
        Hub.Stop();
        Services.Dispose();
        Dir.Dispose();
    }
}
