/*
 * Holds the main window's bindable state and commands. This covers season progress, update status,
 * the mod browser lists and filters, an error banner, tab navigation, game-folder and DLL backup
 * actions, and the Pip-Boy HUD and spotlight colour editors. Services come from a
 * dependency-injection container, which is either passed in or built by the parameterless
 * constructor. Background code reports failures through HandleException, which logs at once and
 * posts the banner update to the UI dispatcher. The HUD and spotlight editors re-raise change
 * notifications for their derived preview properties and write the values back to
 * Fallout76Custom.ini. They skip that write while LoadVisualsFromIni is filling them, which the
 * _loadingVisuals flag marks.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SelreRio.Core.Models;
using SelreRio.Core.Settings;
using SelreRio.Core.Services;

namespace SelreRio.UI.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    [ObservableProperty]
    public partial ObservableCollection<string> MinervaInventory { get; set; } = [];

    // Season progression (global)
    [ObservableProperty] public partial int SeasonNumber { get; set; } = 0;
    [ObservableProperty] public partial string SeasonTitle { get; set; } = "Season 0";
    [ObservableProperty] public partial int SeasonCurrentRank { get; set; } = 0;
    [ObservableProperty] public partial int SeasonMaxRank { get; set; } = 150;
    [ObservableProperty] public partial int SeasonDaysRemaining { get; set; } = 0;
    [ObservableProperty] public partial double SeasonRankPercentage { get; set; } = 0.0;

    [ObservableProperty]
    public partial ObservableCollection<ActiveEventDetail> ActiveEvents { get; set; } = [];

    [ObservableProperty]
    public partial string CurrentVersionText { get; set; } = "";

    [ObservableProperty]
    public partial string UpdateStatusMessage { get; set; } = "Not Checked.";

    [ObservableProperty]
    public partial bool IsUpdateAvailable { get; set; } = false;

    [ObservableProperty]
    public partial string ChangelogText { get; set; } = "";

    [ObservableProperty] 
    public partial double DownloadProgress { get; set; } = 0;
    [ObservableProperty] 
    public partial bool IsUpdating { get; set; } = false;

    [ObservableProperty]
    public partial string PendingDownloadUrl { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string PendingSha256 { get; set; } = string.Empty;

    // --- Mod Browser Tabs & Listings ---

    [ObservableProperty]
    public partial ObservableCollection<ModCatalogItemViewModel> ModBrowserItems { get; set; } = [];

    /// <summary>
    /// The subset of the catalog the list shows. NextMod, PreviousMod and ModCountText read this
    /// collection, not ModBrowserItems.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<ModCatalogItemViewModel> FilteredModBrowserItems { get; set; } = [];

    [ObservableProperty]
    public partial string SelectedModCategoryFilter { get; set; } = "All";

    [ObservableProperty]
    public partial string ModBrowserSearchQuery { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsModBrowserLoading { get; set; } = false;

    [ObservableProperty]
    public partial bool IsModBrowserOfflineMode { get; set; } = false;

    [ObservableProperty]
    public partial string ModBrowserStatusMessage { get; set; } = "Catalog cached & synced.";

    [ObservableProperty] public partial double ModBrowserDownloadProgress { get; set; } = 0.0;

    [ObservableProperty]
    public partial bool IsModDownloading { get; set; } = false;

    [ObservableProperty]
    public partial string ModDownloadingStatusText { get; set; } = "Downloading...";

    [ObservableProperty] public partial bool HasError { get; set; } = false;
    /// <summary>
    /// Placeholder only: HandleException replaces it with its context string before it turns
    /// HasError on.
    /// </summary>
    [ObservableProperty] public partial string ErrorTitle { get; set; } = "Engine Centrifuge Stress Test Failed!";
    [ObservableProperty] public partial string ErrorMessage { get; set; } = "";
    [ObservableProperty] public partial string ExceptionType { get; set; } = "";
    [ObservableProperty] public partial string StackTraceText { get; set; } = "";

    // --- CRT & Settings Flags ---
    [ObservableProperty]
    public partial bool IsQuickboyMode { get; set; } = false;

    /// <summary>
    /// LoadVisualsFromIni overwrites this with the value read from the INI.
    /// </summary>
    [ObservableProperty]
    public partial double PipboyRed { get; set; } = 255.0;

    [ObservableProperty]
    public partial double PipboyGreen { get; set; } = 255.0;

    /// <summary>
    /// App's fallback when its container was never built: the same services, built here.
    /// </summary>
    public MainWindowViewModel() : this(new ServiceCollection().AddSelreRioCoreServices().BuildServiceProvider())
    {
    }

    /// <summary>
    /// Resolves the four services the main constructor needs and passes the provider on as well.
    /// GetRequiredService throws if any of them is not registered.
    /// </summary>
    private MainWindowViewModel(IServiceProvider services) : this(
        services.GetRequiredService<IModService>(),
        services.GetRequiredService<IUpdateService>(),
        services.GetRequiredService<ISteamDetector>(),
        services.GetRequiredService<IOptions<ApplicationSettings>>(),
        services)
    {
    }

    /// <summary>
    /// The UI thread's dispatcher, taken when the view model is built there, so that background
    /// threads post to it without reading Dispatcher.UIThread themselves.
    /// </summary>
    private readonly Dispatcher _uiDispatcher = Dispatcher.UIThread;

    // --- Window hooks, set by App and MainWindow ---
    public Action? ShowMainWindowAction { get; set; }
    public Action? ExitApplicationAction { get; set; }
    /// <summary>
    /// While this is null, SetGamePathAsync treats the missing picker like a cancelled one and
    /// changes nothing.
    /// </summary>
    public Func<Task<string?>>? FolderPickerHandler { get; set; }
    public Func<Task<string?>>? FilePickerHandler { get; set; }
    public Window? AppWindow { get; set; }

    /// <summary>
    /// Logs the error and shows it in the error banner, from any thread.
    /// </summary>
    public void HandleException(Exception ex, string context)
    {
        // Logged straight away on the calling thread. Only the property updates are posted, so the
        // bound banner properties change on the UI thread.
        DiagnosticLogger.LogError(context, ex);
        _uiDispatcher.Post(() =>
        {
            ErrorTitle = context;
            ErrorMessage = ex.Message;
            ExceptionType = ex.GetType().Name;
            StackTraceText = ex.StackTrace ?? string.Empty;
            // Set last, so the banner turns on with its title, message, type and stack trace
            // already filled.
            HasError = true;
        });
    }

    // --- Tabs ---
    public class UITab
    {
        public UITab(string displayName, int index)
        {
            DisplayName = displayName;
            Index = index;
        }

        public string DisplayName { get; }
        public int Index { get; }
    }

    /// <summary>
    /// Each tab's Index equals its position in this array. SetNavigation indexes the array by it,
    /// and TabEqualityConverter compares it with a numeric parameter.
    /// </summary>
    private static readonly UITab[] Tabs =
    {
        new("Mod Browser", 0), new("Load Order", 1), new("Pip-Boy HUD", 2), new("Spotlight", 3)
    };

    public IReadOnlyList<UITab> AvailableTabs => Tabs;

    [ObservableProperty] public partial UITab ActiveTab { get; set; } = Tabs[0];

    [RelayCommand]
    private void SwitchTab(UITab? tab)
    {
        // A null tab leaves the selection as it is, but the notification below is still raised.
        if (tab != null) ActiveTab = tab;
        // Re-raised so that a tab button clicked while already active shows checked again.
        OnPropertyChanged(nameof(ActiveTab));
    }

    /// <summary>
    /// Selects tab i (when there is one) and brings the window back.
    /// </summary>
    private void SetNavigation(int index)
    {
        // An out-of-range index, such as 4 or -1, keeps the current tab, but the window is still
        // shown.
        if (index >= 0 && index < Tabs.Length) ActiveTab = Tabs[index];
        ShowMainWindowAction?.Invoke();
    }

    // --- Mod browser selection, filters and status texts ---
    private static readonly Version LatestVersionFloor = new(2, 3, 5);
    private const string NexusSearchUrl = "https://www.nexusmods.com/fallout76/search/?gsearch=";

    [ObservableProperty] public partial ModCatalogItemViewModel? SelectedMod { get; set; }
    [ObservableProperty] public partial bool ShowLatestVersionOnly { get; set; }
    [ObservableProperty] public partial bool ShowAllMods { get; set; }
    [ObservableProperty] public partial string ModCountText { get; set; } = string.Empty;
    [ObservableProperty] public partial double CategoryProgress { get; set; }
    [ObservableProperty] public partial string CategoryProgressText { get; set; } = string.Empty;
    [ObservableProperty] public partial string TotalDisplayText { get; set; } = string.Empty;

    /// <summary>
    /// Toggling either flag re-runs the catalog filter at once.
    /// </summary>
    partial void OnShowLatestVersionOnlyChanged(bool value) => ApplyCatalogFilter();
    partial void OnShowAllModsChanged(bool value) => ApplyCatalogFilter();

    private void UpdateBrowserStatusTexts()
    {
        // With ShowAllMods set or no category chosen, every catalog mod counts as category "All".
        var category = ShowAllMods || string.IsNullOrEmpty(ModBrowserCategory) ? "All" : ModBrowserCategory;
        // Category names are matched case-insensitively, so "weapons" and "Weapons" count
        // together.
        var inCategory = CatalogMods.Where(m => category == "All" || string.Equals(m.Category, category, StringComparison.OrdinalIgnoreCase)).ToList();
        var installed = inCategory.Count(m => m.IsInstalled);
        // The empty case returns 0 instead of dividing by zero. For example, 3 installed out of 12
        // gives 25, shown as "Weapons: 3/12 installed (25%)".
        CategoryProgress = inCategory.Count == 0 ? 0 : 100.0 * installed / inCategory.Count;
        CategoryProgressText = $"{category}: {installed}/{inCategory.Count} installed ({CategoryProgress:F0}%)";
        ModCountText = $"Showing {FilteredModBrowserItems.Count} of {CatalogMods.Count} mods";
        // The last figure counts Mods, the archives found in Data, which is separate from the
        // catalog.
        TotalDisplayText = $"{CatalogMods.Count(m => m.IsInstalled)} of {CatalogMods.Count} catalog mods installed, {Mods.Count} archives in Data";
    }

    [RelayCommand]
    private void NextMod()
    {
        // With nothing listed, the selection is left unchanged.
        if (FilteredModBrowserItems.Count == 0) return;
        // No selection, or a selection no longer in the filtered list, gives -1, so the first item
        // is chosen. On the last item the index is clamped, so the selection stays there.
        var index = SelectedMod == null ? -1 : FilteredModBrowserItems.IndexOf(SelectedMod);
        SelectedMod = FilteredModBrowserItems[Math.Min(index + 1, FilteredModBrowserItems.Count - 1)];
    }

    [RelayCommand]
    private void PreviousMod()
    {
        if (FilteredModBrowserItems.Count == 0) return;
        // No selection starts at 0 and a missing one gives -1; both clamp to the first item. On
        // the first item the selection stays.
        var index = SelectedMod == null ? 0 : FilteredModBrowserItems.IndexOf(SelectedMod);
        SelectedMod = FilteredModBrowserItems[Math.Max(index - 1, 0)];
    }

    [RelayCommand]
    private void OpenNexus(ModCatalogItemViewModel? mod)
    {
        // A command parameter wins; without one, the current selection is used.
        mod ??= SelectedMod;
        if (mod == null)
        {
            StatusMessage = "Select a mod to open its Nexus page.";
            return;
        }
        try
        {
            // UseShellExecute hands the URL to the default browser. The title is escaped as query
            // data, so "Better Inventory" becomes "Better%20Inventory".
            Process.Start(new ProcessStartInfo(NexusSearchUrl + Uri.EscapeDataString(mod.Title)) { UseShellExecute = true });
            StatusMessage = $"Opened the Nexus page of {mod.Title}.";
        }
        catch (Exception ex)
        {
            // A failure to launch is only reported in the status line.
            StatusMessage = $"Could not open the browser: {ex.Message}";
        }
    }

    // --- Game folder ---
    [RelayCommand]
    private void DetectGame()
    {
        var path = _steamDetector.DetectFallout76Path();
        // A null or blank result leaves GamePath unchanged.
        if (string.IsNullOrWhiteSpace(path))
        {
            StatusMessage = "No Fallout 76 installation was found.";
            return;
        }
        GamePath = path;
        StatusMessage = $"Fallout 76 found: {path}";
    }

    [RelayCommand]
    private async Task SetGamePathAsync()
    {
        // A missing handler or a cancelled pick gives null, and the early return keeps the current
        // path.
        var folder = FolderPickerHandler == null ? null : await FolderPickerHandler();
        if (string.IsNullOrWhiteSpace(folder)) return;
        GamePath = folder;
        StatusMessage = $"Game path set: {folder}";
    }

    /// <summary>
    /// The backup folder sits beside the config file. The null-forgiving operator assumes
    /// ConfigFilePath has a directory part.
    /// </summary>
    private string DllBackupFolder => Path.Combine(Path.GetDirectoryName(_configManager.ConfigFilePath)!, "dll_backup");

    /// <summary>
    /// Game folder to backup folder. In the report, {0} is the file count and {1} the destination.
    /// </summary>
    [RelayCommand]
    private void BackupDll() => CopyDlls(GamePath, DllBackupFolder, "Backed up {0} DLL(s) to {1}.");

    /// <summary>
    /// The same helper in the opposite direction: backup folder to game folder.
    /// </summary>
    [RelayCommand]
    private void RestoreDll() => CopyDlls(DllBackupFolder, GamePath, "Restored {0} DLL(s) to {1}.");

    private void CopyDlls(string from, string to, string report)
    {
        // GamePath is checked in both directions, including a restore, where it is the
        // destination.
        if (string.IsNullOrWhiteSpace(GamePath) || !Directory.Exists(GamePath))
        {
            StatusMessage = "Set the game path first.";
            return;
        }
        try
        {
            // A missing source is not an error: nothing is copied and the report says 0. Only
            // *.dll files at the top level are taken.
            var dlls = Directory.Exists(from) ? Directory.GetFiles(from, "*.dll") : Array.Empty<string>();
            Directory.CreateDirectory(to);
            // Existing files with the same name in the destination are overwritten.
            foreach (var dll in dlls) File.Copy(dll, Path.Combine(to, Path.GetFileName(dll)), true);
            StatusMessage = string.Format(report, dlls.Length, to);
        }
        catch (Exception ex)
        {
            StatusMessage = $"DLL copy failed: {ex.Message}";
        }
        // Both the success and the failure message end up in the diagnostic log.
        DiagnosticLogger.Log(StatusMessage);
    }

    // --- Pip-Boy HUD: the sliders edit the active mode's channels as 0-255 ---
    private IniLivePreviewService _iniLivePreview = null!;
    private bool _loadingVisuals;
    private static readonly IBrush ActiveButtonBrush = new SolidColorBrush(Color.Parse("#FF5C4A12"));
    private static readonly IBrush IdleButtonBrush = new SolidColorBrush(Color.Parse("#FF232A33"));

    /// <summary>
    /// The slider value for the active mode's red channel. The getter converts the stored channel
    /// to 0-255, and the setter stores value / 255. For example, 128 is stored as about 0.502.
    /// Switching mode changes which channel the slider shows.
    /// </summary>
    public double ActiveHudRed
    {
        get => IniLivePreviewService.ToByteComponent((float)(IsQuickboyMode ? QuickboyRed : PipboyRed));
        set { if (IsQuickboyMode) QuickboyRed = value / 255.0; else PipboyRed = value / 255.0; }
    }

    public double ActiveHudGreen
    {
        get => IniLivePreviewService.ToByteComponent((float)(IsQuickboyMode ? QuickboyGreen : PipboyGreen));
        set { if (IsQuickboyMode) QuickboyGreen = value / 255.0; else PipboyGreen = value / 255.0; }
    }

    public double ActiveHudBlue
    {
        get => IniLivePreviewService.ToByteComponent((float)(IsQuickboyMode ? QuickboyBlue : PipboyBlue));
        set { if (IsQuickboyMode) QuickboyBlue = value / 255.0; else PipboyBlue = value / 255.0; }
    }

    /// <summary>
    /// The casts to byte truncate any fractional channel value.
    /// </summary>
    private Color ActiveHudColor => Color.FromRgb((byte)ActiveHudRed, (byte)ActiveHudGreen, (byte)ActiveHudBlue);
    /// <summary>
    /// A new brush on every read, so a re-raised notification picks up the current colour.
    /// </summary>
    public IBrush ActiveHudBrush => new SolidColorBrush(ActiveHudColor);
    public string ActiveHudHex => IniLivePreviewService.ColorToHex(ActiveHudColor);
    public IBrush PipboyModeBgBrush => IsQuickboyMode ? IdleButtonBrush : ActiveButtonBrush;
    public IBrush QuickboyModeBgBrush => IsQuickboyMode ? ActiveButtonBrush : IdleButtonBrush;

    [RelayCommand]
    private void ApplyColorPreset(string? presetName)
    {
        // Only an exact, case-sensitive enum name is accepted. A null or unknown name leaves the
        // colours unchanged and reports it.
        if (!Enum.TryParse<ColorPreset>(presetName, out var preset))
        {
            StatusMessage = $"Unknown colour preset '{presetName}'.";
            return;
        }
        // The preset's channels go through the byte conversion, then through the ActiveHud
        // setters. That way they land in whichever mode, Pip-Boy or Quick-Boy, is active.
        var (r, g, b) = IniLivePreviewService.GetPresetRgb(preset);
        ActiveHudRed = IniLivePreviewService.ToByteComponent(r);
        ActiveHudGreen = IniLivePreviewService.ToByteComponent(g);
        ActiveHudBlue = IniLivePreviewService.ToByteComponent(b);
        StatusMessage = $"{(IsQuickboyMode ? "Quick-Boy" : "Pip-Boy")} colour set to {preset} ({ActiveHudHex}).";
    }

    /// <summary>
    /// Refreshes everything the HUD preview shows and writes the colours to Fallout76Custom.ini.
    /// </summary>
    private void NotifyHudPropertiesChanged()
    {
        // Every derived preview property is re-raised by name, because none of them has its own
        // backing field to raise a change.
        foreach (var name in new[] { nameof(ActiveHudRed), nameof(ActiveHudGreen), nameof(ActiveHudBlue), nameof(ActiveHudBrush),
                     nameof(ActiveHudHex), nameof(PipboyModeBgBrush), nameof(QuickboyModeBgBrush) })
        {
            OnPropertyChanged(name);
        }
        // The write is skipped while loading, so reading the INI doesn't write it straight back,
        // and also before the preview service exists. Both colours are written each time, not just
        // the active one.
        if (_loadingVisuals || _iniLivePreview == null) return;
        WriteVisualsToIni(() => _iniLivePreview.WritePipboyHudSettings(_iniManager, new PipboyHudColorModel
        {
            PipboyColor = IniLivePreviewService.FloatToColor((float)PipboyRed, (float)PipboyGreen, (float)PipboyBlue),
            QuickboyColor = IniLivePreviewService.FloatToColor((float)QuickboyRed, (float)QuickboyGreen, (float)QuickboyBlue)
        }));
    }

    // --- Spotlight: colour channels as 0-255 once read from the INI ---
    private static readonly Dictionary<string, (double R, double G, double B)> SpotlightPresets = new()
    {
        ["Warm"] = (255, 214, 153),
        ["VaultBlue"] = (0, 153, 255),
        ["UltraWhite"] = (255, 255, 255),
        ["TacticalRed"] = (255, 26, 26),
        ["NeonGreen"] = (26, 255, 77)
    };

    private Color SpotlightColor => IniLivePreviewService.FloatToColor((float)SpotlightRed, (float)SpotlightGreen, (float)SpotlightBlue);
    /// <summary>
    /// Recomputed from radius and intensity on every read, so each derived property sees the
    /// current values.
    /// </summary>
    private (double Diameter, double Opacity, double GlowOpacity) SpotlightVisuals =>
        IniLivePreviewService.CalculateSpotlightVisuals((float)SpotlightRadius, (float)SpotlightIntensity);

    public string SpotlightButtonText => IsSpotlightActive ? "🔦 Spotlight ON" : "🔦 Spotlight OFF";
    public IBrush SpotlightButtonBgBrush => IsSpotlightActive ? ActiveButtonBrush : IdleButtonBrush;
    public string SpotlightHex => IniLivePreviewService.ColorToHex(SpotlightColor);
    public string SpotlightStatusText => IsSpotlightActive
        ? $"SPOTLIGHT ON · {SpotlightHex} · radius {SpotlightRadius:F0} · intensity {SpotlightIntensity:F1}"
        : "SPOTLIGHT OFF";
    public IBrush SpotlightStatusColor => new SolidColorBrush(IsSpotlightActive ? Color.Parse("#FF00FF66") : Color.Parse("#FF9EABB8"));
    public double SpotlightCanvasDiameter => SpotlightVisuals.Diameter;
    /// <summary>
    /// When the spotlight is off, opacity drops to 0 while the diameter is kept, so turning it on
    /// again needs no resize.
    /// </summary>
    public double CurrentSpotlightOpacity => IsSpotlightActive ? SpotlightVisuals.Opacity : 0.0;
    public IBrush SpotlightCoreBrush => new SolidColorBrush(SpotlightColor);
    public IBrush ActiveSpotlightBrush
    {
        get
        {
            var c = SpotlightColor;
            // The glow alpha comes from GlowOpacity scaled to a byte and truncated; for example,
            // 0.5 gives 127. The gradient fades from that alpha at the centre to fully transparent
            // at the edge, in the same colour.
            var glow = Color.FromArgb((byte)(SpotlightVisuals.GlowOpacity * 255), c.R, c.G, c.B);
            return new RadialGradientBrush
            {
                GradientStops = { new GradientStop(glow, 0), new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1) }
            };
        }
    }

    [RelayCommand]
    private void ToggleSpotlight()
    {
        // The new on/off state is saved to the config right away.
        IsSpotlightActive = !IsSpotlightActive;
        var cfg = _configManager.CurrentConfig;
        cfg.IsSpotlightActive = IsSpotlightActive;
        _configManager.Save(cfg);
    }

    [RelayCommand]
    private void ApplySpotlightPreset(string? presetName)
    {
        // Preset keys match exactly and case-sensitively, and a null name is rejected before the
        // lookup.
        if (presetName == null || !SpotlightPresets.TryGetValue(presetName, out var rgb))
        {
            StatusMessage = $"Unknown spotlight preset '{presetName}'.";
            return;
        }
        (SpotlightRed, SpotlightGreen, SpotlightBlue) = rgb;
        StatusMessage = $"Spotlight colour set to {presetName} ({SpotlightHex}).";
    }

    /// <summary>
    /// Refreshes the spotlight preview and writes its values to Fallout76Custom.ini.
    /// </summary>
    private void NotifySpotlightPropertiesChanged()
    {
        foreach (var name in new[] { nameof(SpotlightButtonText), nameof(SpotlightButtonBgBrush), nameof(SpotlightHex), nameof(SpotlightStatusText),
                     nameof(SpotlightStatusColor), nameof(SpotlightCanvasDiameter), nameof(CurrentSpotlightOpacity), nameof(SpotlightCoreBrush),
                     nameof(ActiveSpotlightBrush) })
        {
            OnPropertyChanged(name);
        }
        // The same guard as for the HUD: nothing is written during a load or before the preview
        // service is set.
        if (_loadingVisuals || _iniLivePreview == null) return;
        WriteVisualsToIni(() => _iniLivePreview.WriteSpotlightSettings(_iniManager, new SpotlightModel
        {
            SpotlightColor = SpotlightColor,
            Radius = (float)SpotlightRadius,
            Intensity = (float)SpotlightIntensity
        }));
    }

    /// <summary>
    /// The INI manager is reloaded before each write, so the write starts from the file's current
    /// contents.
    /// </summary>
    private void WriteVisualsToIni(Action write)
    {
        try
        {
            _iniManager.Reload();
            write();
        }
        catch (Exception ex)
        {
            // Errors are reported, not rethrown. A failed write leaves the edited values in place
            // in the UI.
            StatusMessage = $"Could not write Fallout76Custom.ini: {ex.Message}";
        }
    }

    /// <summary>
    /// Reads the HUD and spotlight values from Fallout76Custom.ini, and the two modes from the config.
    /// </summary>
    private void LoadVisualsFromIni()
    {
        // While this is set, property changes raised by the assignments below skip the INI write.
        _loadingVisuals = true;
        try
        {
            // Both modes' colours are read every time, whichever one is active.
            var hud = _iniLivePreview.ReadPipboyHudSettings(_iniManager);
            (PipboyRed, PipboyGreen, PipboyBlue) = (hud.PipboyR, hud.PipboyG, hud.PipboyB);
            (QuickboyRed, QuickboyGreen, QuickboyBlue) = (hud.QuickboyR, hud.QuickboyG, hud.QuickboyB);
            var spot = _iniLivePreview.ReadSpotlightSettings(_iniManager);
            var color = spot.SpotlightColor;
            (SpotlightRed, SpotlightGreen, SpotlightBlue) = (color.R, color.G, color.B);
            (SpotlightRadius, SpotlightIntensity) = (spot.Radius, spot.Intensity);
            // The mode and the on/off flag come from the app config, not the INI.
            IsQuickboyMode = _configManager.CurrentConfig.IsQuickboyMode;
            IsSpotlightActive = _configManager.CurrentConfig.IsSpotlightActive;
        }
        finally
        {
            // Reset in finally, so a failed read does not leave every later edit unwritten.
            _loadingVisuals = false;
        }
    }
}

/// <summary>
/// True when the active tab is the one given: the tab itself (two values of a multi-binding) or
/// its index as the converter parameter.
/// </summary>
public class TabEqualityConverter : IValueConverter, IMultiValueConverter
{
    /// <summary>
    /// A shared instance for bindings to reference, since the converter keeps no state.
    /// </summary>
    public static readonly TabEqualityConverter Instance = new();

    /// <summary>
    /// The single-value form compares the tab's Index with a numeric parameter. For example,
    /// parameter "2" is true for Pip-Boy HUD, and a non-numeric parameter gives false.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is MainWindowViewModel.UITab tab && int.TryParse(parameter?.ToString(), out var index) && tab.Index == index;

    /// <summary>
    /// One-way only: a value coming back from the view never changes the tab.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;

    /// <summary>
    /// The multi-value form needs exactly two values with a non-null first one. UITab does not
    /// override Equals, so both values must be the same Tabs entry.
    /// </summary>
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) =>
        values.Count == 2 && values[0] != null && Equals(values[0], values[1]);
}
