/*
 * Wires the Core services into dependency injection as singletons. Those that need configuration
 * read ConfigManager.CurrentConfig once, when they are first resolved.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SelreRio.Core.Crypto;
using SelreRio.Core.Settings;

namespace SelreRio.Core.Services;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers every Core service as a singleton, all sharing one ConfigManager and one IniManager.
    /// </summary>
    public static IServiceCollection AddSelreRioCoreServices(this IServiceCollection services)
    {
        services.AddSingleton<ConfigManager>();
        // Wraps the Settings object that CurrentConfig holds when this is first resolved.
        services.AddSingleton<IOptions<ApplicationSettings>>(sp => Options.Create(sp.GetRequiredService<ConfigManager>().CurrentConfig.Settings));
        // One shared client with a 30-second timeout serves ModService, HttpClientService and any
        // other service taking HttpClient.
        services.AddSingleton<HttpClient>(_ => new HttpClient { Timeout = TimeSpan.FromSeconds(30) });
        services.AddSingleton<IniManager>(sp =>
        {
            var config = sp.GetRequiredService<ConfigManager>().CurrentConfig;
            // A blank custom Documents path falls back to detection; otherwise the INI paths come
            // from a GamePathInfo holding only that folder.
            var paths = string.IsNullOrWhiteSpace(config.CustomDocumentsPath)
                ? GamePathDetector.DetectGamePaths()
                : new GamePathInfo { DocumentsDirectory = config.CustomDocumentsPath };
            return new IniManager(paths.CustomIniPath, paths.PrefsIniPath);
        });

        services.AddSingleton<AutoUpdaterService>();
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddSingleton<IModService, ModService>();
        services.AddSingleton<GamePathDiscovery>();
        // Resolves to the same GamePathDiscovery instance as the concrete registration.
        services.AddSingleton<ISteamDetector>(sp => sp.GetRequiredService<GamePathDiscovery>());
        services.AddSingleton<ITaskSchedulerManager, TaskSchedulerManager>();
        services.AddSingleton<AutostartManager>();
        services.AddSingleton<IHttpClientService, HttpClientService>();
        services.AddSingleton<IPatchNotesService, PatchNotesService>();

        services.AddSingleton<OptimizationService>();
        services.AddSingleton<GameMonitorService>();
        services.AddSingleton<IniLivePreviewService>();
        services.AddSingleton<ConflictManager>();
        // Profiles live in the folder of the config file; the "!" assumes that path has a
        // directory part.
        services.AddSingleton<ProfileManager>(sp => new ProfileManager(
            Path.GetDirectoryName(sp.GetRequiredService<ConfigManager>().ConfigFilePath)!));
        services.AddSingleton<QoLManager>();
        services.AddSingleton<VisualPresetManager>();
        services.AddSingleton<VaultLogService>();
        services.AddSingleton<LogWatchdog>();

        services.AddSingleton<NostrIdentity>();
        // The relay address is read once here, so later config changes do not reach this instance.
        services.AddSingleton<NostrRelayBridgeService>(sp => new NostrRelayBridgeService(
            sp.GetRequiredService<NostrIdentity>(), sp.GetRequiredService<ConfigManager>().CurrentConfig.NostrRelayUrl));
        return services;
    }
}
