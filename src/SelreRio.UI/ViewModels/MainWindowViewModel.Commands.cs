/*
 * Connects the main window's commands and settings to the app's services. Most commands change
 * view-model state, copy the matching value into the shared config, save it, and then call the INI
 * manager, the conflict scanner, the profile manager or the preset and QoL managers. The game
 * location comes either from discovery or from a picked file or folder and is stored in
 * GameExecutablePath and GameDocumentsPath. GetSelectedGamePaths lets a non-empty override win
 * over those, and RefreshGameLocation points the INI manager at the Documents folder and sets
 * GamePath. Every service field stays unset until InitializeServices fills it. Each load-order
 * edit goes through ApplyLoadOrder, which renumbers the enabled mods, rewrites the INI archive
 * list under ActiveArchiveKey and reorders Mods in place.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Timers;
using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelreRio.Core.Models;
using SelreRio.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace SelreRio.UI.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{

    #region HUD & spotlight settings, change handlers and commands

    /// <summary>
    /// Each colour channel is a byte divided by 255, so it stays within 0..1; for example 0x96 is
    /// 150, which gives about 0.588.
    /// </summary>
    [ObservableProperty]
    private double _pipboyBlue = 0x96 / 255.0;

    /// <summary>
    /// The Quickboy channels use the same 0..1 scale; 5/255 is about 0.020 and 242/255 about 0.949.
    /// </summary>
    [ObservableProperty]
    private double _quickboyRed = 5.0 / 255.0;

    [ObservableProperty]
    private double _quickboyGreen = 242.0 / 255.0;

    [ObservableProperty]
    private double _quickboyBlue = 16.0 / 255.0;

    /// <summary>
    /// The spotlight channels use the 0..1 scale as well, but radius and intensity below are plain
    /// values with no 255 scaling.
    /// </summary>
    [ObservableProperty]
    private double _spotlightRed = 14.0 / 255.0;

    [ObservableProperty]
    private double _spotlightGreen = 169.0 / 255.0;

    [ObservableProperty]
    private double _spotlightBlue = 217.0 / 255.0;

    [ObservableProperty]
    private double _spotlightRadius = 180.0;

    [ObservableProperty]
    private double _spotlightIntensity = 80.0;

    /// <summary>
    /// The spotlight starts off; ApplyPreset copies its current state into the config.
    /// </summary>
    [ObservableProperty]
    private bool _isSpotlightActive;

    /// <summary>
    /// The generated setter calls this hook only when the value really changes. The autostart entry
    /// is updated first, and the config is written only when it holds a different value, so a value
    /// it already has is not saved a second time.
    /// </summary>
    partial void OnEnableAutostartChanged(bool value)
    {
        _autostartManager?.SetAutostart(value);
        var cfg = _configManager.CurrentConfig;
        if (cfg.EnableAutostart != value)
        {
            cfg.EnableAutostart = value;
            _configManager.Save(cfg);
        }
    }

    /// <summary>
    /// The elevated scheduled task is created or removed on every change, including the ones made
    /// by AcceptElevatedAutostart and DeclineElevatedAutostart. Declining while the value is
    /// already false does not reach this hook.
    /// </summary>
    partial void OnUseElevatedTaskSchedulerAutostartChanged(bool value)
    {
        if (value)
            _taskSchedulerManager.CreateElevatedTask();
        else
            _taskSchedulerManager.RemoveElevatedTask();

        var cfg = _configManager.CurrentConfig;
        if (cfg.UseElevatedTaskSchedulerAutostart != value)
        {
            cfg.UseElevatedTaskSchedulerAutostart = value;
            _configManager.Save(cfg);
        }
    }

    /// <summary>
    /// The two tray options follow the same pattern: save only when the config disagrees with the
    /// new value.
    /// </summary>
    partial void OnStartMinimizedToTrayChanged(bool value)
    {
        var cfg = _configManager.CurrentConfig;
        if (cfg.StartMinimizedToTray != value)
        {
            cfg.StartMinimizedToTray = value;
            _configManager.Save(cfg);
        }
    }

    partial void OnMinimizeToTrayOnCloseChanged(bool value)
    {
        var cfg = _configManager.CurrentConfig;
        if (cfg.MinimizeToTrayOnClose != value)
        {
            cfg.MinimizeToTrayOnClose = value;
            _configManager.Save(cfg);
        }
    }

    /// <summary>
    /// The category filter and the search text both re-run the catalog filter, so the shown list
    /// updates as soon as either one changes.
    /// </summary>
    partial void OnSelectedModCategoryFilterChanged(string value)
    {
        ApplyCatalogFilter();
    }

    partial void OnModBrowserSearchQueryChanged(string value)
    {
        ApplyCatalogFilter();
    }

    /// <summary>
    /// The mode flag and each HUD channel all go to one notification method, so a single changed
    /// value refreshes everything that depends on the HUD colours.
    /// </summary>
    partial void OnIsQuickboyModeChanged(bool value)
    {
        NotifyHudPropertiesChanged();
    }

    partial void OnPipboyRedChanged(double value) => NotifyHudPropertiesChanged();
    partial void OnPipboyGreenChanged(double value) => NotifyHudPropertiesChanged();
    partial void OnPipboyBlueChanged(double value) => NotifyHudPropertiesChanged();

    partial void OnQuickboyRedChanged(double value) => NotifyHudPropertiesChanged();
    partial void OnQuickboyGreenChanged(double value) => NotifyHudPropertiesChanged();
    partial void OnQuickboyBlueChanged(double value) => NotifyHudPropertiesChanged();

    /// <summary>
    /// Any spotlight channel, its radius, its intensity or its on/off state refreshes the
    /// spotlight-derived properties together.
    /// </summary>
    partial void OnSpotlightRedChanged(double value) => NotifySpotlightPropertiesChanged();
    partial void OnSpotlightGreenChanged(double value) => NotifySpotlightPropertiesChanged();
    partial void OnSpotlightBlueChanged(double value) => NotifySpotlightPropertiesChanged();
    partial void OnSpotlightRadiusChanged(double value) => NotifySpotlightPropertiesChanged();
    partial void OnSpotlightIntensityChanged(double value) => NotifySpotlightPropertiesChanged();
    partial void OnIsSpotlightActiveChanged(bool value) => NotifySpotlightPropertiesChanged();

    /// <summary>
    /// A null or empty mode is ignored. Otherwise the mode is set, saved asynchronously only if it
    /// differs from the config, and navigation always moves to index 4, even when that mode was
    /// already selected.
    /// </summary>
    [RelayCommand]
    private async Task SelectSuiteModeAsync(string? mode)
    {
        if (!string.IsNullOrEmpty(mode))
        {
            CurrentSuiteMode = mode;
            var cfg = _configManager.CurrentConfig;
            if (cfg.LastSelectedMode != mode)
            {
                cfg.LastSelectedMode = mode;
                await _configManager.SaveAsync(cfg);
            }
            SetNavigation(4);
        }
    }

    /// <summary>
    /// Both prompt answers only hide the prompt and set the flag. The flag's change hook then
    /// creates or removes the scheduled task and saves the config.
    /// </summary>
    [RelayCommand]
    private void AcceptElevatedAutostart()
    {
        ShowElevatedAutostartPrompt = false;
        UseElevatedTaskSchedulerAutostart = true;
    }

    [RelayCommand]
    private void DeclineElevatedAutostart()
    {
        ShowElevatedAutostartPrompt = false;
        UseElevatedTaskSchedulerAutostart = false;
    }

    /// <summary>
    /// The index is passed on to SetNavigation without any range check.
    /// </summary>
    [RelayCommand]
    private void NavigateTo(int index)
    {
        SetNavigation(index);
    }

    [RelayCommand]
    private void LaunchGame()
    {
        LaunchGameExecutable();
    }

    [RelayCommand]
    private async Task BrowseGameOverrideAsync()
    {
        // Without a top-level for AppWindow the command does nothing; the other picker commands
        // below behave the same way.
        var topLevel = TopLevel.GetTopLevel(this.AppWindow);
        if (topLevel != null)
        {
            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Select Fallout 76 Executable (Galaxy64.exe)",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("Executables") { Patterns = new[] { "*.exe" } }
                }
            });
            // A cancelled picker returns no files, and every path stays as it was.
            if (files != null && files.Count > 0)
            {
                // The file's URI is turned into a local path. It becomes the executable override,
                // and SetManualGameLocation then takes its folder as the manual game path. For
                // example, D:\Game\App.exe gives D:\Game.
                var selectedPath = files[0].Path.LocalPath;
                GameExecutableOverride = selectedPath;
                SetManualGameLocation(selectedPath);
            }
        }
    }

    [RelayCommand]
    private async Task BrowseDocumentOverrideAsync()
    {
        // The same top-level check as the executable picker applies here.
        var topLevel = TopLevel.GetTopLevel(this.AppWindow);
        if (topLevel != null)
        {
            var options = new Avalonia.Platform.Storage.FolderPickerOpenOptions
            {
                Title = "Select Fallout 76 My Games Folder",
                AllowMultiple = false
            };
            var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(options);
            if (folders != null && folders.Count > 0)
            {
                // Only the shown paths change here; the INI manager is pointed at this folder when
                // SaveAdvancedSettings runs.
                var selectedPath = folders[0].Path.LocalPath;

                GameDocumentsOverride = selectedPath;
                // Discovery runs again so the executable path comes from a fresh detection, while
                // the picked folder replaces the detected Documents path.
                var foundPaths = _gamePathDiscovery.Discover();
                var updated = new GamePaths
                {
                    GameExecutable = foundPaths.GameExecutable,
                    DocumentsPath = selectedPath
                };
                UpdateGameLocation(updated);
            }
        }
    }

    [RelayCommand]
    private void SaveAdvancedSettings()
    {
        // 1. Save config
        var cfg = _configManager.CurrentConfig;
        cfg.CustomGameExePath = GameExecutableOverride;
        cfg.CustomGamePath = ManualGamePath;
        cfg.CustomDocumentsPath = GameDocumentsOverride;
        cfg.EnableAutostart = EnableAutostart;
        cfg.UseElevatedTaskSchedulerAutostart = UseElevatedTaskSchedulerAutostart;
        cfg.StartMinimizedToTray = StartMinimizedToTray;
        cfg.MinimizeToTrayOnClose = MinimizeToTrayOnClose;
        _configManager.Save(cfg);

        // 2. Update Documents path tracking if Docs were manually overridden
        var currentPaths = GetSelectedGamePaths();
        // The Documents override wins when it is set; an empty result leaves the INI manager on
        // its current folder.
        if (!string.IsNullOrEmpty(currentPaths.DocumentsPath))
        {
            _iniManager.SetGameDocumentsPath(currentPaths.DocumentsPath);
        }

        // 3. Restart logs watchdog to reflect custom directory instantly
        _logWatchdog.Stop();
        if (VaultLogService != null)
        {
            if (VaultLogService.StartMonitoring())
            {
                _logWatchdog.Wired = true;
            }
        }
        _logWatchdog.Start();

        // 4. Re-validate game paths overall
        RefreshGameLocation();
    }

    [RelayCommand]
    private void ResetPathsToDefault()
    {
        // With all three overrides empty, GetSelectedGamePaths falls back to the detected paths,
        // and RefreshGameLocation takes the executable's folder as the game folder.
        GameExecutableOverride = "";
        GameDocumentsOverride = "";
        ManualGamePath = "";

        var foundPaths = _gamePathDiscovery.Discover();
        UpdateGameLocation(foundPaths);

        // Persist reset
        var cfg = _configManager.CurrentConfig;
        // The empty strings are saved too, so the next start loads no overrides.
        cfg.CustomGameExePath = "";
        cfg.CustomGamePath = "";
        cfg.CustomDocumentsPath = "";
        _configManager.Save(cfg);

        // The game path, the INI services and the mod list follow the detected install.
        ApplyGameLocationAndRescan();
    }

    [RelayCommand]
    private void RefreshDiagnosticLogText()
    {
        // The text is read again from the logger on each refresh.
        DiagnosticLogText = DiagnosticLogger.GetFullLogText();
    }

    [RelayCommand]
    private void ClearDiagnosticLogs()
    {
        DiagnosticLogger.Clear();
        // The placeholder stays until the next refresh reads the now-empty log.
        DiagnosticLogText = "Diagnostic logs cleared successfully.";
    }

    [RelayCommand]
    private async Task BrowseGamePathAsync()
    {
        var topLevel = TopLevel.GetTopLevel(this.AppWindow);
        if (topLevel != null)
        {
            var options = new Avalonia.Platform.Storage.FolderPickerOpenOptions
            {
                Title = "Select Fallout 76 Game Folder",
                AllowMultiple = false
            };
            var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(options);
            if (folders != null && folders.Count > 0)
            {
                // A folder fails File.Exists, so SetManualGameLocation appends the default
                // executable name to it. The executable override is not touched.
                var selectedDir = folders[0].Path.LocalPath;
                SetManualGameLocation(selectedDir);
                DiagnosticLogger.Log($"Manual game path selected: {selectedDir}");
            }
        }
    }

    [RelayCommand]
    private void RedetectGamePaths()
    {
        // Discovery, the location update and the mod rescan all run in this one call, before the
        // status text is set.
        SuiteDetectionRefresh();
        StatusMessage = "Game path detection refreshed.";
    }

    [RelayCommand]
    private void RefreshModList()
    {
        ReloadModList();
    }

    [RelayCommand]
    private void ChangeArchiveKey(string? key)
    {
        // An empty key is ignored. A non-empty key always becomes active, but the config is saved
        // and the mods rescanned only when the saved key differs, so picking the current key again
        // writes nothing.
        if (!string.IsNullOrEmpty(key))
        {
            ActiveArchiveKey = key;
            var cfg = _configManager.CurrentConfig;
            if (cfg.ActiveFallout76IniArchive2Key != key)
            {
                cfg.ActiveFallout76IniArchive2Key = key;
                _configManager.Save(cfg);
                SuiteDetectionRefresh();
            }
        }
    }

    [RelayCommand]
    private void ToggleMod(ModItemViewModel? item)
    {
        // ApplyLoadOrder runs after the flip. A mod being enabled still carries 9999 from when it
        // was disabled; that is more than Mods.Count, so it is appended after the last enabled
        // mod.
        if (item != null)
        {
            item.IsEnabled = !item.IsEnabled;
            ApplyLoadOrder(item);
        }
    }

    [RelayCommand]
    private void MoveModUp(ModItemViewModel? item)
    {
        // Load orders run 1..n among the enabled mods, so the first one cannot move up. A disabled
        // mod at 9999 finds no neighbour at 9998, so nothing happens.
        if (item != null && item.LoadOrder > 1)
        {
            var prevItem = Mods.FirstOrDefault(m => m.LoadOrder == item.LoadOrder - 1);
            if (prevItem != null)
            {
                // Only the two LoadOrder values are exchanged; ApplyLoadOrder then writes the INI
                // list and sorts Mods to match.
                var tempIndex = item.LoadOrder;
                item.LoadOrder = prevItem.LoadOrder;
                prevItem.LoadOrder = tempIndex;
                ApplyLoadOrder(item);
            }
        }
    }

    [RelayCommand]
    private void MoveModDown(ModItemViewModel? item)
    {
        // The last enabled mod finds no mod at LoadOrder + 1 and stays where it is. For example,
        // swapping 2 and 3 gives the item 3 and its neighbour 2.
        if (item != null && item.LoadOrder < Mods.Count)
        {
            var nextItem = Mods.FirstOrDefault(m => m.LoadOrder == item.LoadOrder + 1);
            if (nextItem != null)
            {
                var tempIndex = item.LoadOrder;
                item.LoadOrder = nextItem.LoadOrder;
                nextItem.LoadOrder = tempIndex;
                ApplyLoadOrder(item);
            }
        }
    }

    [RelayCommand]
    private void ScanConflicts()
    {
        // Detection runs on the calling thread between the two IsScanning writes. It checks every
        // mod in Mods, enabled or not, against the Data folder under GamePath.
        IsScanning = true;
        _lastConflictResults = _modScanner.DetectConflicts(Mods.Select(m => m.Model), DataFolderPath);
        
        // The list is cleared before refilling, so a scan with no results also removes the earlier
        // conflicts.
        ConflictingMods.Clear();
        if (_lastConflictResults.Any())
        {
            var conflictingFiles = _lastConflictResults.Select(x => x.FilePath).ToList();
            
            foreach (var conflict in conflictingFiles)
            {
                // Find all loaded mods that provide this conflicting file path
                var providers = Mods.Where(m => m.Paths.Contains(conflict)).ToList();
                // A mod that supplies several conflicting files is added once, because of the
                // Contains check.
                foreach (var m in providers)
                {
                    if (!ConflictingMods.Contains(m))
                        ConflictingMods.Add(m);
                }
            }
        }

        // The first number in the message counts the mods involved; ConflictedFilesCount counts
        // the conflict results.
        HasConflicts = ConflictingMods.Count > 0;
        StatusMessage = $"Scan complete. Found {ConflictingMods.Count} conflicting assets in {ConflictedFilesCount} files/counts.";
        DiagnosticLogger.Log(StatusMessage);

        IsScanning = false;
    }

    [RelayCommand]
    private void SaveProfile()
    {
        // The current INI list under the active key is written twice: to plugins.txt beside the
        // config and as the profile. The name is fixed, so each save replaces the one profile.
        var archives = CurrentArchiveList();
        File.WriteAllLines(PluginsFilePath, archives);
        _modProfileManager.SaveProfile(new ModProfile { Name = LoadOrderProfileName, TargetArchiveKey = ActiveArchiveKey, EnabledMods = archives });
        // The reported path is built here from the profiles folder, the fixed name and .json.
        string path = Path.Combine(_modProfileManager.ProfilesDirectory, LoadOrderProfileName + ".json");
        StatusMessage = $"Load Order profile saved to local path: {path}";
    }

    [RelayCommand]
    private void LoadProfile()
    {
        // The property pattern matches any profile that is not null; a null result shows the "no
        // profile" message instead.
        if (_modProfileManager.LoadProfile(LoadOrderProfileName) is { } profile)
        {
            // The key is set first so that WriteArchiveList writes under the profile's key. The
            // new key is not saved to the config here.
            ActiveArchiveKey = profile.TargetArchiveKey;
            // The whole plugins file and the INI's archive list are replaced by the profile's
            // list before the mod list is reloaded.
            File.WriteAllLines(PluginsFilePath, profile.EnabledMods);
            WriteArchiveList(profile.EnabledMods);
            ReloadModList();
            StatusMessage = $"Successfully restored profile from {LoadOrderProfileName}.json.";
            DiagnosticLogger.Log(StatusMessage);
        }
        else
        {
            StatusMessage = "No profile JSON found on disk. Save a profile first.";
        }
    }

    [RelayCommand]
    private void DeleteProfile()
    {
        // The status text is set after the call whatever the manager did with the file.
        _modProfileManager.DeleteProfile(LoadOrderProfileName);
        StatusMessage = "Profile configuration removed.";
    }

    [RelayCommand]
    private async Task InstallModAsync()
    {
        var topLevel = TopLevel.GetTopLevel(this.AppWindow);
        if (topLevel != null)
        {
            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Select Mod File(s) to Install",
                AllowMultiple = true,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("Fallout 76 Mod Packages") { Patterns = new[] { "*.ba2", "*.esm", "*.esl", "*.esp" } }
                }
            });
            if (files != null && files.Count > 0)
            {
                var filesList = files.Select(f => f.Path.LocalPath).ToList();
                // The app's base directory is passed along with the files. Only a positive copy
                // count updates the status and rescans, so zero copies leaves the old status in
                // place.
                int copiedCount = await _modService.InstallAsync(filesList, AppContext.BaseDirectory);
                if (copiedCount > 0)
                {
                    StatusMessage = $"Successfully installed {copiedCount} files to the Data folder.";
                    DiagnosticLogger.Log(StatusMessage);
                    ReloadModList();
                }
            }
        }
    }

    [RelayCommand]
    private void ApplyPreset(string? presetKey)
    {
        // The manager calls back with the mode flag or with one of the two fixed colour sets. The
        // max and min lambdas ignore their argument. Each channel assignment triggers a HUD
        // refresh; for example, 0xFF/255 is exactly 1.0.
        string? warning = _presetManager.Apply(
            presetKey,
            isQuickboy => IsQuickboyMode = isQuickboy,
            max =>
            {
                PipboyRed = 0x76 / 255.0;
                PipboyGreen = 0xFF / 255.0;
                PipboyBlue = 0x96 / 255.0;
            },
            min =>
            {
                PipboyRed = 0x08 / 255.0;
                PipboyGreen = 0x60 / 255.0;
                PipboyBlue = 0x15 / 255.0;
            });

        // A warning replaces the status text but is not logged; only a success is logged.
        if (warning != null)
        {
            StatusMessage = warning;
        }
        else
        {
            StatusMessage = $"Applied visual preset: {presetKey}.";
            DiagnosticLogger.Log(StatusMessage);
        }

        // Persist changes to configuration
        var cfg = _configManager.CurrentConfig;
        cfg.IsQuickboyMode = IsQuickboyMode;
        cfg.PipboyRed = PipboyRed;
        cfg.PipboyGreen = PipboyGreen;
        cfg.PipboyBlue = PipboyBlue;
        cfg.IsSpotlightActive = IsSpotlightActive;
        cfg.SpotlightRed = SpotlightRed;
        cfg.SpotlightGreen = SpotlightGreen;
        cfg.SpotlightBlue = SpotlightBlue;
        cfg.SpotlightIntensity = SpotlightIntensity;
        cfg.SpotlightRadius = SpotlightRadius;
        cfg.LastSelectedPreset = presetKey;
        _configManager.Save(cfg);
    }

    [RelayCommand]
    private void ApplyQoLSettings()
    {
        // Seven flags are passed in this fixed order, and the result carries either a warning or
        // an applied count.
        var result = _qolManager.Apply(
            BorderlessWindow,
            DisableIntro,
            DisableBattleNetWelcome,
            SkipAllIntroMovies,
            UnlockFpsUncap,
            DisableVsync,
            SescRestorer);

        // The restored flag is only ever set to true here, even when the result holds a warning.
        if (SescRestorer)
            HasSescRestored = true;

        StatusMessage = result.Warning != null 
            ? $"Failed to apply settings: {result.Warning}" 
            : $"Applied {result.AppliedCount} customized preference settings successfully.";
        DiagnosticLogger.Log(StatusMessage);
    }

    [RelayCommand]
    private async Task Load76FeedAsync()
    {
        try
        {
            // Perform real-time asynchronous HTTP GET request to retrieve RSS 2.0 XML
            DiagnosticLogger.Log("Dispatching HTTP GET request to Bethesda.net/feeds/v2/gamenews.rss...");
            // Both services are taken from the app container on every call, not held in fields.
            var httpClient = App.Services.GetRequiredService<IHttpClientService>();
            string responseXml = await httpClient.GetRssFeedXmlAsync();

            var feedService = App.Services.GetRequiredService<IPatchNotesService>();
            var items = await feedService.FetchPatchNotesAsync(window: null);

            // On success the old items are replaced only after the fetch has finished.
            F76NewsItems.Clear();
            foreach (var item in items)
            {
                F76NewsItems.Add(item);
            }

            DiagnosticLogger.Log($"Fetched and parsed {F76NewsItems.Count} dynamic F76 developer news patch updates from Bethesda.net RSS 2.0 API.");
        }
        catch (Exception ex)
        {
            // Any failure from either service replaces the list with one error item, so the view
            // shows the message instead of stale news.
            DiagnosticLogger.Log($"Error retrieving RSS news feed payload: {ex.Message}");
            F76NewsItems.Clear();
            F76NewsItems.Add(new F76NewsItem { Title = "Error loading feed", PostTime = "Failed", CleanBody = ex.Message });
        }
    }

    [RelayCommand]
    private void ShowDashboard()
    {
        // Index 0 goes to the same SetNavigation used by NavigateTo.
        SetNavigation(0);
    }

    [RelayCommand]
    private void RunQuickOptimize()
    {
        // With the windowed-mode warning active, nothing is changed and only the refusal is shown
        // and logged.
        if (WindowedModeCompatibilityWarning)
        {
            StatusMessage = "Cannot optimize windowed mode: executable patch is active.";
            DiagnosticLogger.Log(StatusMessage);
            return;
        }

        // Twelve flags are set; some are deliberately turned off (intro movies, vsync, menu audio)
        // rather than left as they were.
        BorderlessWindow = true;
        DisableIntro = true;
        DisableBattleNetWelcome = true;
        SkipAllIntroMovies = false;
        UnlockFpsUncap = true;
        DisableVsync = false;
        ClearFocusLossThrottleCap = true;
        DisableMenuAudio = false;
        ClearCaveSunBlackoutBug = true;
        EnableKeyboardChatPopup = true;
        SescRestorer = true;
        OneClickDownload = true;

        // Each of the two calls sets and logs its own status. The final message overwrites both on
        // screen, but their log entries remain.
        ApplyQoLSettings();
        ApplyPreset("MaxQospy");

        StatusMessage = "Quick-Optimize settings applied successfully! Double-click graphics manager agent icon in tray to open JIP Surge graphics panel.";
        DiagnosticLogger.Log(StatusMessage);
    }

    [RelayCommand]
    private async void CheckUpdates()
    {
        // Every exception is caught inside, so none escapes this async void method, and the
        // finally block always clears IsCheckingUpdates.
        IsCheckingUpdates = true;
        try
        {
            const string repoOwner = "BrinoLin";
            const string repoName = "Fallout76-System-Configuration";
            const string currentVersion = "v1.3.5";

            DiagnosticLogger.Log($"Checking for suite updates on GitHub releases API (https://api.github.com/repos/{repoOwner}/{repoName}/releases/latest)...");

            // Perform real GitHub API network request using HttpClient.
            using var httpClient = new HttpClient();
            // GitHub's API rejects requests without a User-Agent header, so one is always added.
            httpClient.DefaultRequestHeaders.Add("User-Agent", $"F76-System-Configuration/{currentVersion} (Desktop Client)");
            var response = await httpClient.GetAsync($"https://api.github.com/repos/{repoOwner}/{repoName}/releases/latest");

            if (response.IsSuccessStatusCode)
            {
                var jsonStr = await response.Content.ReadAsStringAsync();
                using var doc = System.Text.Json.JsonDocument.Parse(jsonStr);
                var root = doc.RootElement;

                // GetProperty throws if tag_name or name is missing, and the outer catch reports
                // that. A JSON null falls back to the current version or to a generated name.
                string latestVersion = root.GetProperty("tag_name").GetString() ?? currentVersion;
                string releaseName = root.GetProperty("name").GetString() ?? $"Update {latestVersion}";
                string releaseBody = root.TryGetProperty("body", out var bodyProp) ? (bodyProp.GetString() ?? "No release notes available.") : "No release notes available.";
                string releaseAssetUrl = "";

                // The first asset whose name ends in ".exe" and that has a download URL wins.
                // Without one, the URL stays empty.
                if (root.TryGetProperty("assets", out var assetsProp) && assetsProp.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var asset in assetsProp.EnumerateArray())
                    {
                        if (asset.TryGetProperty("name", out var nameProp) && (nameProp.GetString()?.EndsWith(".exe") ?? false))
                        {
                            if (asset.TryGetProperty("browser_download_url", out var urlProp))
                            {
                                releaseAssetUrl = urlProp.GetString() ?? "";
                                break;
                            }
                        }
                    }
                }

                bool isUpdateAvailable = IsVersionNewer(currentVersion, latestVersion);

                LatestVersion = latestVersion;
                ReleaseName = releaseName;
                ReleaseBody = releaseBody;
                ReleaseAssetUrl = releaseAssetUrl;
                IsUpdateAvailable = isUpdateAvailable;

                // The dialog opens only when the tag is strictly newer; an equal or older tag
                // reports that the app is up to date.
                if (IsUpdateAvailable)
                {
                    UpdateDialogText = $"Version {LatestVersion} of F76 System Configuration is available! (You have {currentVersion}).\n\n{ReleaseBody}";
                    IsUpdateDialogOpen = true;
                    StatusMessage = $"Update available on GitHub: {LatestVersion}.";
                    DiagnosticLogger.Log(StatusMessage);
                }
                else
                {
                    StatusMessage = $"You are running the latest version ({currentVersion}).";
                    DiagnosticLogger.Log(StatusMessage);
                }
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                StatusMessage = $"No GitHub releases found for {repoOwner}/{repoName}. You are running the current local build ({currentVersion}).";
                DiagnosticLogger.Log(StatusMessage);
            }
            else
            {
                StatusMessage = $"Failed to check for updates: GitHub API returned {response.StatusCode}.";
                DiagnosticLogger.Log(StatusMessage);
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to check for updates: {ex.Message}";
            DiagnosticLogger.Log(StatusMessage);
        }
        finally
        {
            IsCheckingUpdates = false;
        }
    }

    private bool IsVersionNewer(string current, string latest)
    {
        try
        {
            // A leading v or V is stripped so that Version can parse the rest. For example, 1.2.0
            // against 1.3.0 returns true, and equal versions return false.
            string c = current.TrimStart('v', 'V');
            string l = latest.TrimStart('v', 'V');
            var vCurrent = new Version(c);
            var vLatest = new Version(l);
            return vLatest > vCurrent;
        }
        catch
        {
            // If either string fails to parse, for example 1.3-beta, the untrimmed strings are
            // compared ordinally, ignoring case. So 2.0-rc against 1.2.0 is newer because '2'
            // sorts after '1'.
            return string.Compare(latest, current, StringComparison.OrdinalIgnoreCase) > 0;
        }
    }

    [RelayCommand]
    private void ExitApp()
    {
        // The app's exit closes the window for real (saving its state) and ends the desktop
        // lifetime; without a window the process ends directly.
        if (ExitApplicationAction != null)
            ExitApplicationAction();
        else
            Environment.Exit(0);
    }

    #endregion

    #region Services and state the commands above use

    /// <summary>
    /// Profile files are named from this constant plus .json, which gives a single profile slot.
    /// </summary>
    private const string LoadOrderProfileName = "fallout76_load_order_profile";

    /// <summary>
    /// These fields are set only in InitializeServices; the null! initialisers just silence the
    /// nullability checks until then.
    /// </summary>
    private ConfigManager _configManager = null!;
    private AutostartManager _autostartManager = null!;
    private ITaskSchedulerManager _taskSchedulerManager = null!;
    private GamePathDiscovery _gamePathDiscovery = null!;
    /// <summary>
    /// The INI manager every INI service shares; pointing it at a Documents folder points them all.
    /// </summary>
    private IniManager _iniManager = null!;
    private LogWatchdog _logWatchdog = null!;
    private ConflictManager _modScanner = null!;
    private ProfileManager _modProfileManager = null!;
    private VisualPresetManager _presetManager = null!;
    private QoLManager _qolManager = null!;
    /// <summary>
    /// It starts empty, so ConflictedFilesCount is 0 before the first scan.
    /// </summary>
    private List<ModConflict> _lastConflictResults = new();

    /// <summary>
    /// Set in InitializeServices; SaveAdvancedSettings checks it for null before restarting
    /// monitoring.
    /// </summary>
    public VaultLogService? VaultLogService { get; private set; }

    /// <summary>
    /// These four have the hand-written change hooks above, which apply the setting and save the
    /// config.
    /// </summary>
    [ObservableProperty] private bool _enableAutostart;
    [ObservableProperty] private bool _useElevatedTaskSchedulerAutostart;
    [ObservableProperty] private bool _startMinimizedToTray;
    [ObservableProperty] private bool _minimizeToTrayOnClose;
    [ObservableProperty] public partial bool ShowElevatedAutostartPrompt { get; set; }
    [ObservableProperty] public partial string CurrentSuiteMode { get; set; } = string.Empty;
    [ObservableProperty] public partial string StatusMessage { get; set; } = "Ready.";
    [ObservableProperty] public partial string DiagnosticLogText { get; set; } = string.Empty;
    /// <summary>
    /// This starts at the INI manager's default key until InitializeServices loads the saved one.
    /// </summary>
    [ObservableProperty] public partial string ActiveArchiveKey { get; set; } = IniManager.Archive2ListKey;

    /// <summary>
    /// A non-empty override wins over the detected path of the same kind.
    /// </summary>
    [ObservableProperty] public partial string GameExecutableOverride { get; set; } = string.Empty;
    [ObservableProperty] public partial string GameDocumentsOverride { get; set; } = string.Empty;
    [ObservableProperty] public partial string ManualGamePath { get; set; } = string.Empty;
    [ObservableProperty] public partial string GameExecutablePath { get; set; } = string.Empty;
    [ObservableProperty] public partial string GameDocumentsPath { get; set; } = string.Empty;

    [ObservableProperty] public partial bool BorderlessWindow { get; set; }
    [ObservableProperty] public partial bool DisableIntro { get; set; }
    [ObservableProperty] public partial bool DisableBattleNetWelcome { get; set; }
    [ObservableProperty] public partial bool SkipAllIntroMovies { get; set; }
    [ObservableProperty] public partial bool UnlockFpsUncap { get; set; }
    [ObservableProperty] public partial bool DisableVsync { get; set; }
    [ObservableProperty] public partial bool SescRestorer { get; set; }
    [ObservableProperty] public partial bool HasSescRestored { get; set; }
    [ObservableProperty] public partial bool ClearFocusLossThrottleCap { get; set; }
    [ObservableProperty] public partial bool DisableMenuAudio { get; set; }
    [ObservableProperty] public partial bool ClearCaveSunBlackoutBug { get; set; }
    [ObservableProperty] public partial bool EnableKeyboardChatPopup { get; set; }
    [ObservableProperty] public partial bool OneClickDownload { get; set; }
    [ObservableProperty] public partial bool WindowedModeCompatibilityWarning { get; set; }

    [ObservableProperty] public partial bool IsCheckingUpdates { get; set; }
    [ObservableProperty] public partial string ReleaseName { get; set; } = string.Empty;
    [ObservableProperty] public partial string ReleaseBody { get; set; } = string.Empty;
    [ObservableProperty] public partial string ReleaseAssetUrl { get; set; } = string.Empty;
    [ObservableProperty] public partial bool IsUpdateDialogOpen { get; set; }
    [ObservableProperty] public partial string UpdateDialogText { get; set; } = string.Empty;

    /// <summary>
    /// It counts conflict results, not distinct mods.
    /// </summary>
    public ObservableCollection<F76NewsItem> F76NewsItems { get; } = new();
    public ObservableCollection<ModItemViewModel> ConflictingMods { get; } = new();
    public int ConflictedFilesCount => _lastConflictResults.Count;

    /// <summary>
    /// With an empty GamePath this is just the relative path "Data".
    /// </summary>
    private string DataFolderPath => Path.Combine(GamePath, "Data");

    /// <summary>
    /// A plain-text copy of the load order that the profile commands write beside the config.
    /// </summary>
    public string PluginsFilePath => Path.Combine(Path.GetDirectoryName(_configManager.ConfigFilePath)!, "plugins.txt");

    /// <summary>
    /// Takes the shared services from the app's container and the saved choices from its config.
    /// </summary>
    private void InitializeServices(IServiceProvider services)
    {
        // Each service is resolved as a required service, so a missing registration throws at this
        // point.
        _configManager = services.GetRequiredService<ConfigManager>();
        _autostartManager = services.GetRequiredService<AutostartManager>();
        _taskSchedulerManager = services.GetRequiredService<ITaskSchedulerManager>();
        _gamePathDiscovery = services.GetRequiredService<GamePathDiscovery>();
        _iniManager = services.GetRequiredService<IniManager>();
        _logWatchdog = services.GetRequiredService<LogWatchdog>();
        _modScanner = services.GetRequiredService<ConflictManager>();
        _modProfileManager = services.GetRequiredService<ProfileManager>();
        _presetManager = services.GetRequiredService<VisualPresetManager>();
        _qolManager = services.GetRequiredService<QoLManager>();
        _iniLivePreview = services.GetRequiredService<IniLivePreviewService>();
        VaultLogService = services.GetRequiredService<VaultLogService>();

        var cfg = _configManager.CurrentConfig;
        // The backing fields are set so that loading the saved choices does not re-apply them.
#pragma warning disable MVVMTK0034
        _enableAutostart = cfg.EnableAutostart;
        _useElevatedTaskSchedulerAutostart = cfg.UseElevatedTaskSchedulerAutostart;
        _startMinimizedToTray = cfg.StartMinimizedToTray;
        _minimizeToTrayOnClose = cfg.MinimizeToTrayOnClose;
#pragma warning restore MVVMTK0034
        ActiveArchiveKey = cfg.ActiveFallout76IniArchive2Key;
        CurrentSuiteMode = cfg.LastSelectedMode;
        // The overrides are restored before detection, so GetSelectedGamePaths prefers them from
        // the first command onward.
        GameExecutableOverride = cfg.CustomGameExePath;
        GameDocumentsOverride = cfg.CustomDocumentsPath;
        ManualGamePath = cfg.CustomGamePath;
        UpdateGameLocation(_gamePathDiscovery.Discover());

        // Wired takes StartMonitoring's result here, whereas SaveAdvancedSettings only ever sets
        // it to true.
        _logWatchdog.Wired = VaultLogService.StartMonitoring();
        _logWatchdog.Start();
        LoadVisualsFromIni();
    }

    /// <summary>
    /// A picked executable or folder becomes the manual game location and the game path.
    /// </summary>
    private void SetManualGameLocation(string path)
    {
        // File.Exists is false for a directory, so a folder is kept as it is and gets the default
        // executable name appended. A file gives its folder, for example D:\Game\App.exe becomes
        // D:\Game.
        var isExecutable = File.Exists(path);
        ManualGamePath = isExecutable ? Path.GetDirectoryName(path)! : path;
        GameExecutablePath = isExecutable ? path : Path.Combine(path, GamePathDiscovery.GameExecutableName);
        // Setting GamePath triggers the rescan that follows a changed game path.
        GamePath = ManualGamePath;
    }

    private void UpdateGameLocation(GamePaths paths)
    {
        // Only the detected paths are copied; the overrides and GamePath are left as they are.
        GameExecutablePath = paths.GameExecutable;
        GameDocumentsPath = paths.DocumentsPath;
    }

    /// <summary>
    /// With GameExecutableOverride empty and GameExecutablePath set to D:\Game\App.exe, the result
    /// uses the detected file; any non-empty override replaces it.
    /// </summary>
    private GamePaths GetSelectedGamePaths() => new()
    {
        GameExecutable = string.IsNullOrEmpty(GameExecutableOverride) ? GameExecutablePath : GameExecutableOverride,
        DocumentsPath = string.IsNullOrEmpty(GameDocumentsOverride) ? GameDocumentsPath : GameDocumentsOverride
    };

    /// <summary>
    /// Applies the selected location: the INI services follow the Documents folder, then the manual
    /// folder (else the executable's) becomes the game path, whose change rescans with that INI.
    /// </summary>
    private void RefreshGameLocation()
    {
        var paths = GetSelectedGamePaths();
        if (!string.IsNullOrEmpty(paths.DocumentsPath))
        {
            _iniManager.SetGameDocumentsPath(paths.DocumentsPath);
        }
        // A manual folder wins; otherwise the executable's folder is used.
        var gameDir = !string.IsNullOrEmpty(ManualGamePath)
            ? ManualGamePath
            : Path.GetDirectoryName(paths.GameExecutable);
        // GamePath is set only when the folder exists and differs, so an unchanged path does not
        // start another rescan.
        if (!string.IsNullOrEmpty(gameDir) && Directory.Exists(gameDir) && gameDir != GamePath)
        {
            GamePath = gameDir;
        }
        StatusMessage = $"Game: {(string.IsNullOrEmpty(GamePath) ? "not found" : GamePath)}; INI folder: {paths.DocumentsPath}";
    }

    /// <summary>
    /// Detects the install again, applies it and rescans the mods with the active archive key.
    /// </summary>
    private void SuiteDetectionRefresh()
    {
        UpdateGameLocation(_gamePathDiscovery.Discover());
        ApplyGameLocationAndRescan();
    }

    /// <summary>
    /// Applies the selected location and rescans the mods once: a changed game path starts its own
    /// rescan, so only an unchanged one is rescanned here (the INI folder may still have moved).
    /// </summary>
    private void ApplyGameLocationAndRescan()
    {
        // The snapshot tells whether RefreshGameLocation changed GamePath. If it did, the change
        // has already started a rescan; if not, the single rescan runs here.
        var gamePath = GamePath;
        RefreshGameLocation();
        if (GamePath == gamePath) ReloadModList();
    }

    /// <summary>
    /// The rescan is started but not awaited, so callers go on before the list is rebuilt.
    /// </summary>
    private void ReloadModList() => RefreshModsAsync().FireAndForget();

    private void LaunchGameExecutable()
    {
        // The executable override wins. When it and the detected path are both empty, the default
        // executable name under GamePath is tried.
        var exe = GetSelectedGamePaths().GameExecutable;
        if (string.IsNullOrEmpty(exe) && !string.IsNullOrEmpty(GamePath))
        {
            exe = Path.Combine(GamePath, GamePathDiscovery.GameExecutableName);
        }
        if (!File.Exists(exe))
        {
            StatusMessage = "Cannot launch: the game executable was not found.";
            return;
        }
        // The shell starts the file with its own folder as the working directory.
        Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true });
        StatusMessage = $"Launched {Path.GetFileName(exe)}.";
        DiagnosticLogger.Log(StatusMessage);
    }

    private List<string> CurrentArchiveList()
    {
        // The manager is reloaded before each read and each write of the archive list, which is
        // always taken under the active key.
        _iniManager.Reload();
        return _iniManager.GetResourceList(ActiveArchiveKey);
    }

    private void WriteArchiveList(List<string> archives)
    {
        _iniManager.Reload();
        _iniManager.SetResourceArchiveList(archives, ActiveArchiveKey);
        // SaveAll writes the change out after the list under the active key has been replaced.
        _iniManager.SaveAll();
    }

    /// <summary>
    /// After a toggle or move: enabled mods are numbered 1..n in their order (a newly enabled one
    /// last), disabled ones leave the list, the INI's archive list is rewritten and Mods sorted.
    /// </summary>
    private void ApplyLoadOrder(ModItemViewModel changed)
    {
        // A mod just enabled from 9999 goes after the highest enabled order. For example, with
        // A=1, B=2 and C=3 enabled, a newly enabled D gets 4.
        if (changed.IsEnabled && changed.LoadOrder > Mods.Count)
        {
            // With no other mod enabled, DefaultIfEmpty(0) gives the first one order 1.
            changed.LoadOrder = Mods.Where(m => m.IsEnabled && m != changed).Select(m => m.LoadOrder).DefaultIfEmpty(0).Max() + 1;
        }
        var enabled = Mods.Where(m => m.IsEnabled).OrderBy(m => m.LoadOrder).ToList();
        // Renumbering closes any gaps. For example, orders 1, 3, 4 become 1, 2, 3.
        for (var i = 0; i < enabled.Count; i++) enabled[i].LoadOrder = i + 1;
        foreach (var mod in Mods)
        {
            // Disabled mods are parked at 9999 so that they sort last. Each item's model copies
            // the final flag and order.
            if (!mod.IsEnabled) mod.LoadOrder = 9999;
            mod.Model.IsEnabled = mod.IsEnabled;
            mod.Model.LoadOrder = mod.LoadOrder;
        }

        var existing = CurrentArchiveList();
        var names = enabled.Select(m => m.FileName).ToList();
        // Archives the INI lists that are not in the Data folder stay, ahead of the managed ones.
        var kept = existing.Where(a => !Mods.Any(m => m.FileName.Equals(a, StringComparison.OrdinalIgnoreCase))).ToList();
        WriteArchiveList(kept.Concat(names).ToList());

        // Mods is sorted by order and then by name, so disabled mods end up grouped alphabetically
        // at the end. Moving items inside the same collection keeps its instance, and bound views
        // receive moves rather than a reset.
        var sorted = Mods.OrderBy(m => m.LoadOrder).ThenBy(m => m.FileName, StringComparer.OrdinalIgnoreCase).ToList();
        for (var i = 0; i < sorted.Count; i++)
        {
            var from = Mods.IndexOf(sorted[i]);
            if (from != i) Mods.Move(from, i);
        }
        StatusMessage = $"Load order saved: {names.Count} archive(s) enabled.";
    }

    #endregion
}
