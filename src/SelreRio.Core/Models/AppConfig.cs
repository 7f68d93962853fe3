/*
 * Typed home for the app's persisted settings. Other services read it through
 * ConfigManager.CurrentConfig. ModService builds the catalog address from ModHubUrl and uses
 * ActiveFallout76IniArchive2Key both to read and to register the archive load order.
 * HttpClientService reads NewsFeedUrl on every fetch. The service registration reads Settings,
 * CustomDocumentsPath and NostrRelayUrl once, when it builds the singletons that need them.
 */
using SelreRio.Core.Services;
using SelreRio.Core.Settings;

namespace SelreRio.Core.Models;

/// <summary>
/// Everything the app persists, saved as JSON by ConfigManager.
/// </summary>
public class AppConfig
{
    /// <summary>
    /// ModService takes GamePath, UseFolderPath and FolderPath from this object through the
    /// IOptions wrapper.
    /// </summary>
    public ApplicationSettings Settings { get; set; } = new();

    public string CustomGamePath { get; set; } = string.Empty;
    public string CustomGameExePath { get; set; } = string.Empty;
    /// <summary>
    /// When this is non-empty, IniManager is built from it instead of from path detection.
    /// </summary>
    public string CustomDocumentsPath { get; set; } = string.Empty;
    public string ActiveFallout76IniArchive2Key { get; set; } = IniManager.Archive2ListKey;

    public bool EnableAutostart { get; set; }
    public bool UseElevatedTaskSchedulerAutostart { get; set; }
    public bool StartMinimizedToTray { get; set; }
    public bool MinimizeToTrayOnClose { get; set; }

    public string SelectedPreset { get; set; } = "Balanced";
    public string? LastSelectedPreset { get; set; }
    public string LastSelectedMode { get; set; } = string.Empty;
    public double TargetFov { get; set; }
    public bool SkipIntro { get; set; }
    public bool DisableMouseAccel { get; set; }
    public bool DisableMotionBlur { get; set; }

    public bool IsQuickboyMode { get; set; }
    public double PipboyRed { get; set; }
    public double PipboyGreen { get; set; }
    public double PipboyBlue { get; set; }
    public bool IsSpotlightActive { get; set; }
    public double SpotlightRed { get; set; }
    public double SpotlightGreen { get; set; }
    public double SpotlightBlue { get; set; }
    public double SpotlightRadius { get; set; }
    public double SpotlightIntensity { get; set; }

    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    public double? WindowPositionX { get; set; }
    public double? WindowPositionY { get; set; }
    public string WindowState { get; set; } = "Normal";

    /// <summary>
    /// ModService resolves "api/mods/catalog" relative to this, so the trailing slash is needed;
    /// without it the last path segment would be replaced.
    /// </summary>
    public string ModHubUrl { get; set; } = "http://127.0.0.1:5055/";
    public string NewsFeedUrl { get; set; } = "https://bethesda.net/en/feeds/v2/gamenews.rss";
    /// <summary>
    /// Handed to NostrRelayBridgeService once, when that singleton is constructed.
    /// </summary>
    public string NostrRelayUrl { get; set; } = "ws://203.0.113.41";
}
