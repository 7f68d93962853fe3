/*
 * The mod side of the main window: it scans the game folder's archives into Mods, loads the online
 * catalog into CatalogMods and filters it for the browser, finds file conflicts, and runs the
 * update check and install. Changing any of the four path properties saves them to settings and
 * starts a background rescan unless _suppressRefresh is set. Each rescan goes RefreshModsAsync,
 * then LoadModsAsync, then UpdateCatalogModInstallStatus; when IsScanning drops back to false,
 * AnalyzeConflictGroups rebuilds ConflictGroups. The constructor copies paths from settings, may
 * detect the game, then starts the scan, update check and catalog load without awaiting them.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Options;
using SelreRio.Core.Models;
using SelreRio.Core.Services;
using SelreRio.Core.Settings;

namespace SelreRio.UI.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private readonly IModService _modService;
    private readonly IUpdateService _updateService;
    private readonly ISteamDetector _steamDetector;
    /// <summary>
    /// Settings object read once from options; SaveSettings writes the path properties into it, and
    /// RefreshModBrowserAsync copies paths back out of it after a folder install.
    /// </summary>
    private readonly ApplicationSettings _settings;
    /// <summary>
    /// While true, the path change handlers neither save settings nor start a rescan; the
    /// constructor and RefreshModBrowserAsync set it while copying settings into the path properties.
    /// </summary>
    private bool _suppressRefresh = false;

    public MainWindowViewModel(
        IModService modService,
        IUpdateService updateService,
        ISteamDetector steamDetector,
        IOptions<ApplicationSettings> settingsOptions,
        IServiceProvider services)
    {
        InitializeServices(services);
        _modService = modService;
        _updateService = updateService;
        _steamDetector = steamDetector;
        _settings = settingsOptions.Value;

        // Initialize paths from settings; suppressed, so copying one path does not save the
        // others before they are read.
        _suppressRefresh = true;
        GamePath = _settings.GamePath;
        FolderPath = _settings.FolderPath;
        ArchivePath = _settings.ArchivePath;
        UseFolderPath = _settings.UseFolderPath;
        _suppressRefresh = false;

        // The collections are created only after the path copy above; the suppression keeps the
        // path handlers from starting a scan before Mods exists.
        Mods = new ObservableCollection<ModItemViewModel>();
        CatalogMods = new ObservableCollection<ModCatalogItemViewModel>();

        // Detect Fallout 76 installation if game path is empty
        if (string.IsNullOrWhiteSpace(GamePath))
        {
            try
            {
                var fo76Path = _steamDetector.DetectFallout76Path();
                if (!string.IsNullOrWhiteSpace(fo76Path))
                {
                    // _suppressRefresh is already false here, so this assignment also goes through
                    // OnGamePathChanged, which saves and starts a scan of its own.
                    GamePath = fo76Path;
                    SaveSettings();
                }
            }
            catch (Exception ex)
            {
                // A detection failure is only shown to the user; construction goes on with an
                // empty game path.
                ErrorMessage = $"Steam detection failed: {ex.Message}";
                HasError = true;
            }
        }

        // Not awaited; a failure in the scan is only written to the diagnostic log by
        // FireAndForget.
        RefreshModsAsync().FireAndForget();
        // Executing these async commands starts them, and the constructor returns while they are
        // still running.
        CheckForUpdatesCommand.Execute(null);
        RefreshModBrowserCommand.Execute(null);
    }

    public ObservableCollection<ModItemViewModel> Mods { get; }
    public ObservableCollection<ModCatalogItemViewModel> CatalogMods { get; }

    [ObservableProperty]
    private string _gamePath = string.Empty;

    /// <summary>
    /// The toolkit calls this only when the new value differs from the old one, so assigning the
    /// same path again neither saves nor rescans.
    /// </summary>
    partial void OnGamePathChanged(string value)
    {
        if (!_suppressRefresh)
        {
            SaveSettings();
            RefreshModsAsync().FireAndForget();
        }
    }

    [ObservableProperty]
    private string _folderPath = string.Empty;

    partial void OnFolderPathChanged(string value)
    {
        if (!_suppressRefresh)
        {
            SaveSettings();
            RefreshModsAsync().FireAndForget();
        }
    }

    [ObservableProperty]
    private string _archivePath = string.Empty;

    partial void OnArchivePathChanged(string value)
    {
        if (!_suppressRefresh)
        {
            SaveSettings();
            RefreshModsAsync().FireAndForget();
        }
    }

    [ObservableProperty]
    private bool _useFolderPath = false;

    partial void OnUseFolderPathChanged(bool value)
    {
        if (!_suppressRefresh)
        {
            SaveSettings();
            RefreshModsAsync().FireAndForget();
        }
    }

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    /// <summary>
    /// The search text is not saved; it only narrows the list that LoadModsAsync builds, so each
    /// change rescans the folder.
    /// </summary>
    partial void OnSearchQueryChanged(string value)
    {
        if (!_suppressRefresh)
        {
            RefreshModsAsync().FireAndForget();
        }
    }

    [ObservableProperty]
    private bool _isScanning = false;

    partial void OnIsScanningChanged(bool value)
    {
        // Runs on the true-to-false change at the end of RefreshModsAsync, so conflicts are
        // recomputed after every scan, including one that failed.
        if (!value)
        {
            AnalyzeConflictGroups();
        }
    }

    [ObservableProperty]
    private bool _updateAvailable = false;

    [ObservableProperty]
    private string _latestVersion = string.Empty;

    /// <summary>
    /// Read from the service on every get and never announced by a change notification.
    /// </summary>
    public string CurrentVersion => _updateService.GetCurrentVersion();

    [ObservableProperty]
    private string _updateStatus = "Ready";

    public ObservableCollection<ModConflictViewModel> ConflictGroups { get; } = new ObservableCollection<ModConflictViewModel>();

    [ObservableProperty]
    private bool _hasConflicts = false;

    [ObservableProperty]
    private int _conflictCount = 0;

    [ObservableProperty]
    private bool _isBrowsingForMods = false;

    [ObservableProperty]
    private string _modBrowserSearch = string.Empty;

    [ObservableProperty]
    private string _modBrowserCategory = "All";

    [ObservableProperty]
    private bool _isBrowserLoading = false;

    [ObservableProperty]
    private string _modBrowserStatus = "Loading mods";

    /// <summary>
    /// The window's status bar shows StatusMessage, so browser news goes there too.
    /// </summary>
    partial void OnModBrowserStatusChanged(string value) => StatusMessage = value;

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        if (_updateService == null)
        {
            return;
        }

        UpdateStatus = "Checking for updates...";
        var update = await _updateService.CheckForUpdatesAsync();

        if (update.HasUpdate)
        {
            UpdateAvailable = true;
            LatestVersion = update.LatestVersion;
            UpdateStatus = $"Update available: v{update.LatestVersion}";
            OnPropertyChanged(nameof(LatestVersion));
            OnPropertyChanged(nameof(UpdateAvailable));
        }
        else
        {
            UpdateAvailable = false;
            UpdateStatus = "You are up to date!";
            OnPropertyChanged(nameof(UpdateAvailable));
        }
    }

    [RelayCommand]
    private async Task DownloadAndInstallUpdateAsync()
    {
        // Keeps a second click from starting another download while one is in progress.
        if (!UpdateAvailable || IsUpdating)
        {
            return;
        }

        IsUpdating = true;
        DownloadProgress = 0;
        UpdateStatus = "Preparing to download...";

        try
        {
            // The callback maps percent to a phase text: for example 55 gives "Download complete,
            // creating update script... (55%)", and 80 or more gives the launching text.
            var progress = new Progress<double>(percent =>
            {
                DownloadProgress = (int)percent;
                OnPropertyChanged(nameof(DownloadProgress));

                if (percent < 40)
                {
                    UpdateStatus = $"Downloading update... ({(int)percent}%)";
                }
                else if (percent < 80)
                {
                    UpdateStatus = $"Download complete, creating update script... ({(int)percent}%)";
                }
                else
                {
                    UpdateStatus = $"Launching updater... ({(int)percent}%)";
                }
            });

            // Only the failure path clears IsUpdating; on success the app is shut down when it
            // runs under a desktop lifetime.
            await _updateService.DownloadAndInstallUpdateAsync(progress);

            // Close the application via app lifetime
            if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.Shutdown();
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Update failed: {ex.Message}";
            HasError = true;
            IsUpdating = false;
            UpdateStatus = "Update failed";
            DownloadProgress = 0;
        }
    }

    [RelayCommand]
    private void DismissError()
    {
        HasError = false;
        ErrorMessage = string.Empty;
    }

    [RelayCommand]
    private async Task RefreshModBrowserAsync()
    {
        if (_modService == null)
        {
            return;
        }

        IsBrowserLoading = true;
        ModBrowserStatus = "Loading mods...";

        try
        {
            // The catalog view models are built before the folder install, so their install marks
            // come from Mods as it stood before that install.
            var catalog = await _modService.GetModCatalogAsync();
            PopulateCatalogMods(catalog);
            
            ModInstallResult? reloadResult = null;
            
            if (!string.IsNullOrWhiteSpace(GamePath))
            {
                try
                {
                    // After a folder install the paths are copied back from _settings with the
                    // handlers suppressed, so the copy neither saves nor starts a rescan.
                    reloadResult = await _modService.InstallFromFolderAsync();
                    _suppressRefresh = true;
                    GamePath = _settings.GamePath;
                    FolderPath = _settings.FolderPath;
                    ArchivePath = _settings.ArchivePath;
                    _suppressRefresh = false;
                }
                catch
                {
                    // Resets the flag if the install or the copy throws, so later path edits save
                    // and rescan again.
                    _suppressRefresh = false;
                }
            }
            
            // Example: 40 catalog mods, 3 new installs, 12 entries in Mods and 5 must-haves give
            // "Found 40 mods, installed 3 new, 12 total installed (5 must-have)".
            var installedCount = Mods.Count;
            var totalCount = catalog.Count;
            var newInstalls = reloadResult?.InstalledCount ?? 0;
            var mustHaveCount = CatalogMods.Count(m => m.CatalogItem.IsMustHave);
            // Counts must-have catalog items that are not yet marked installed.
            var quickstartCount = CatalogMods.Count(m => !m.IsInstalled && m.CatalogItem.IsMustHave);
            
            if (newInstalls > 0)
            {
                ModBrowserStatus = $"Found {totalCount} mods, installed {newInstalls} new, {installedCount} total installed ({mustHaveCount} must-have)";
            }
            else
            {
                ModBrowserStatus = $"Found {totalCount} mods, {installedCount} total installed ({mustHaveCount} must-have, {quickstartCount} ready for Quickboy)";
            }
        }
        catch (Exception ex)
        {
            // Also cleared here because the catalog load itself may throw before the inner try is
            // reached.
            _suppressRefresh = false;
            ModBrowserStatus = $"Failed to load catalog: {ex.Message}";
            ErrorMessage = ex.Message;
            HasError = true;
        }
        finally
        {
            IsBrowserLoading = false;
        }
    }

    [RelayCommand]
    private void SetModBrowserCategoryFilter(string category)
    {
        // Assigning the property runs OnModBrowserCategoryChanged, which re-filters the list.
        ModBrowserCategory = category;
    }

    [RelayCommand]
    private async Task InstallModFromBrowserAsync(ModCatalogItemViewModel? item)
    {
        if (item == null || _modService == null) return;

        item.IsInstalling = true;
        ModBrowserStatus = $"Installing {item.Title}...";

        try
        {
            Mods.Clear();
            foreach (var modItem in await _modService.GetModsAsync(GamePath))
            {
                Mods.Add(new ModItemViewModel(modItem));
            }

            // With FolderPath empty the mod goes to the user's Downloads folder; if USERPROFILE is
            // unset, Path.Combine with "" yields the relative path "Downloads".
            var basePath = string.IsNullOrWhiteSpace(FolderPath)
                ? Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE") ?? "", "Downloads")
                : FolderPath;

            var result = await _modService.InstallModAsync(item.CatalogItem, basePath);

            item.IsInstalling = false;

            Mods.Clear();
            // LoadModsAsync rebuilds Mods with the SearchQuery filter and re-marks the catalog
            // items before the result is reported.
            await LoadModsAsync();

            if (result.Success)
            {
                ModBrowserStatus = $"Installed: {item.Title}";
                // Set after the re-marking, so a successful install shows as installed even when
                // no file name in Mods matches the item.
                item.IsInstalled = true;
            }
            else
            {
                ModBrowserStatus = $"Failed to install {item.Title}: {result.Error}";
                ErrorMessage = result.Error ?? "Unknown error";
                HasError = true;
            }
        }
        catch (Exception ex)
        {
            item.IsInstalling = false;
            ErrorMessage = ex.Message;
            HasError = true;
            ModBrowserStatus = $"Failed: {item.Title}";
        }
    }

    /// <summary>
    /// Replaces every catalog view model and rebuilds the category list: "All" first, then the
    /// distinct non-blank categories in sorted order, without "general" (matched exactly,
    /// case-sensitive).
    /// </summary>
    private void PopulateCatalogMods(List<ModCatalogItem> catalog)
    {
        CatalogMods.Clear();
        foreach (var item in catalog)
        {
            CatalogMods.Add(new ModCatalogItemViewModel(item));
        }

        var filteredCategories = new HashSet<string>(
            CatalogMods.Select(m => m.Category)
                .Where(c => !string.IsNullOrWhiteSpace(c) && c != "general")
        );

        FilteredCategories?.Clear();
        FilteredCategories?.Add("All");
        foreach (var category in filteredCategories.OrderBy(c => c))
        {
            FilteredCategories?.Add(category);
        }

        UpdateCatalogModInstallStatus();
        ApplyCatalogFilter();
    }

    private void UpdateCatalogModInstallStatus()
    {
        // These are bare file names, lowercased, such as "betterinventory.ba2".
        var installedPaths = new HashSet<string>(
            Mods.Select(m => m.FileName.ToLowerInvariant())
        );

        var installedIds = new HashSet<string>(
            Mods.Select(m => Path.GetFileNameWithoutExtension(m.FileName).ToLowerInvariant())
        );

        foreach (var catalogItem in CatalogMods)
        {
            var catalogId = catalogItem.Id.ToLowerInvariant();

            // An item counts as installed if its Id equals a file name without extension, if any
            // file name contains the Id, or if any file name contains the catalog file name's
            // stem; for example, Id "betterinventory" matches "BetterInventory.ba2".
            var isInstalled = installedIds.Contains(catalogId)
                || installedPaths.Any(p => p.Contains(catalogId, StringComparison.OrdinalIgnoreCase))
                || (catalogItem.CatalogItem?.FileName != null &&
                    installedPaths.Any(p => p.Contains(Path.GetFileNameWithoutExtension(catalogItem.CatalogItem.FileName).ToLowerInvariant(),
                        StringComparison.OrdinalIgnoreCase)));

            catalogItem.IsInstalled = isInstalled;
            catalogItem.StatusText = isInstalled ? "Installed" : "Available";
        }

        UpdateBrowserStatusTexts();
    }

    [RelayCommand]
    private void ToggleQuickboyMode(object? param)
    {
        // The HUD control's Pip-Boy and Quick-Boy buttons pass "False" and "True".
        if (param is string mode && bool.TryParse(mode, out var quickboy))
        {
            IsQuickboyMode = quickboy;
        }
        if (param is ModCatalogItemViewModel item)
        {
            if (item.CatalogItem != null)
            {
                // Flips the flag on the shared ModCatalogItem, which the must-have counts in
                // RefreshModBrowserAsync read through CatalogItem.
                item.CatalogItem.IsMustHave = !item.CatalogItem.IsMustHave;
                item.StatusText = item.CatalogItem.IsMustHave ? "⭐ Must Have" : (item.IsInstalled ? "Installed" : "Available");
                OnPropertyChanged(nameof(ModBrowserStatus));
            }
        }
    }

    partial void OnModBrowserSearchChanged(string value)
    {
        ApplyCatalogFilter();
    }

    partial void OnModBrowserCategoryChanged(string value)
    {
        ApplyCatalogFilter();
    }

    /// <summary>
    /// "All" followed by the catalog's categories, rebuilt by PopulateCatalogMods.
    /// </summary>
    public ObservableCollection<string> FilteredCategories { get; } = new() { "All" };

    /// <summary>
    /// The one catalog filter: category (unless Show All Mods), search text over title,
    /// description, author and tags, and with "Latest 2.3.5 only" versions from 2.3.5 up. The
    /// selection is kept when it is still shown.
    /// </summary>
    private void ApplyCatalogFilter()
    {
        // The filters are chained lazily and run only when the new collection is built below.
        IEnumerable<ModCatalogItemViewModel> shown = CatalogMods;
        if (!ShowAllMods && !string.IsNullOrEmpty(ModBrowserCategory) && ModBrowserCategory != "All")
        {
            shown = shown.Where(m => string.Equals(m.Category, ModBrowserCategory, StringComparison.OrdinalIgnoreCase));
        }
        if (!string.IsNullOrWhiteSpace(ModBrowserSearch))
        {
            var text = ModBrowserSearch.Trim();
            shown = shown.Where(m => m.Title.Contains(text, StringComparison.OrdinalIgnoreCase)
                || m.Description.Contains(text, StringComparison.OrdinalIgnoreCase)
                || m.Author.Contains(text, StringComparison.OrdinalIgnoreCase)
                || m.TagsDisplay.Contains(text, StringComparison.OrdinalIgnoreCase));
        }
        if (ShowLatestVersionOnly)
        {
            // Versions that Version.TryParse rejects, such as "v2.4", are dropped along with those
            // below the floor.
            shown = shown.Where(m => Version.TryParse(m.Version, out var v) && v >= LatestVersionFloor);
        }

        var selected = SelectedMod;
        // A new collection is assigned on each call, so the view rebinds to it rather than seeing
        // item-by-item changes.
        FilteredModBrowserItems = new ObservableCollection<ModCatalogItemViewModel>(shown);
        // The selection is kept only when that same object is still in the filtered list.
        SelectedMod = selected != null && FilteredModBrowserItems.Contains(selected) ? selected : null;
        UpdateBrowserStatusTexts();
    }

    /// <summary>
    /// Persists the mod paths with the rest of the config.
    /// </summary>
    private void SaveSettings()
    {
        // All four paths are written whichever one changed, so a single edit stores the current
        // values of the others too.
        _settings.GamePath = GamePath;
        _settings.FolderPath = FolderPath;
        _settings.ArchivePath = ArchivePath;
        _settings.UseFolderPath = UseFolderPath;
        _configManager.Save();
    }

    private async Task RefreshModsAsync()
    {
        IsScanning = true;
        try
        {
            // Exceptions are not caught here; they reach the caller, which for the path handlers
            // is FireAndForget's log.
            await LoadModsAsync();
        }
        finally
        {
            IsScanning = false;
        }
    }

    /// <summary>
    /// Lists the Data folder's archives (those whose name contains SearchQuery), then marks the
    /// catalog items they install.
    /// </summary>
    private async Task LoadModsAsync()
    {
        // The service is awaited before Mods is cleared, so the old list stays visible while the
        // folder is read.
        var mods = await _modService.GetModsAsync(GamePath);
        Mods.Clear();
        // The query is trimmed for each file: " tex " matches "Textures.ba2".
        foreach (var mod in mods.Where(m => string.IsNullOrWhiteSpace(SearchQuery) || m.FileName.Contains(SearchQuery.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            Mods.Add(new ModItemViewModel(mod));
        }
        UpdateCatalogModInstallStatus();
    }

    /// <summary>
    /// Rebuilds ConflictGroups from the archives of enabled mods and the Data folder's loose files.
    /// </summary>
    private void AnalyzeConflictGroups()
    {
        ConflictGroups.Clear();
        // Without a game path, ConflictGroups is left empty and the counts drop to zero.
        if (!string.IsNullOrWhiteSpace(GamePath))
        {
            foreach (var conflict in _modScanner.DetectConflicts(Mods.Select(m => m.Model), DataFolderPath))
            {
                ConflictGroups.Add(new ModConflictViewModel(conflict));
            }
        }
        ConflictCount = ConflictGroups.Count;
        HasConflicts = ConflictCount > 0;
    }
}

internal static class TaskExtensions
{
    /// <summary>
    /// Runs a task without awaiting it; a failure is written to the diagnostic log.
    /// </summary>
    public static void FireAndForget(this Task task)
    {
        // Only faulted tasks are logged; a cancelled task is ignored, and GetBaseException unwraps
        // the AggregateException to the inner error.
        task.ContinueWith(t => DiagnosticLogger.LogError("Background task failed.", t.Exception?.GetBaseException()),
            TaskContinuationOptions.OnlyOnFaulted);
    }
}
