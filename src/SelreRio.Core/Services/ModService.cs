/*
 * Catalog lookups go over HTTP to the address in the config. Listing archives combines the Data
 * folder with the INI archive list under the active key, and every install path ends in
 * CopyIntoData. CopyIntoData writes into the Data folder of the settings' GamePath and, for a
 * .ba2, registers and saves the INI. All calls share the singleton IniManager, which is reloaded
 * before each read or write, so INI edits made since the last call are picked up.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using SelreRio.Core.Models;
using SelreRio.Core.Settings;

namespace SelreRio.Core.Services;

public class ModInstallResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public int InstalledCount { get; set; }
}

public interface IModService
{
    Task<List<ModCatalogItem>> GetModCatalogAsync();
    Task<List<ModItem>> GetModsAsync(string gamePath);
    Task<ModInstallResult> InstallModAsync(ModCatalogItem item, string basePath);
    Task<ModInstallResult> InstallFromFolderAsync();
    Task<int> InstallAsync(IEnumerable<string> files, string basePath);
}

/// <summary>
/// Reads the local mod hub's catalog and the game's Data folder, and installs archives into it,
/// registering each .ba2 in the active archive list of Fallout76Custom.ini.
/// </summary>
public class ModService : IModService
{
    private readonly HttpClient _httpClient;
    private readonly ConfigManager _configManager;
    private readonly IniManager _iniManager;
    private readonly AutoUpdaterService _checksums;
    private readonly ApplicationSettings _settings;

    public ModService(HttpClient httpClient, ConfigManager configManager, IniManager iniManager,
        AutoUpdaterService checksums, IOptions<ApplicationSettings> settings)
    {
        _httpClient = httpClient;
        _configManager = configManager;
        _iniManager = iniManager;
        _checksums = checksums;
        _settings = settings.Value;
    }

    public async Task<List<ModCatalogItem>> GetModCatalogAsync()
    {
        var url = new Uri(new Uri(_configManager.CurrentConfig.ModHubUrl), "api/mods/catalog");
        var json = await _httpClient.GetStringAsync(url);
        // A JSON "null" body or a missing mods list gives an empty list; malformed JSON or an HTTP
        // error throws to the caller.
        return JsonSerializer.Deserialize<ModCatalogResponse>(json)?.Mods ?? new List<ModCatalogItem>();
    }

    /// <summary>
    /// Every .ba2 of the Data folder; enabled and ordered as the INI's archive list under the active
    /// key has it, the enabled ones numbered 1..n (listed archives missing from Data take no number).
    /// </summary>
    public Task<List<ModItem>> GetModsAsync(string gamePath) => Task.Run(() =>
    {
        var mods = new List<ModItem>();
        var dataDir = Path.Combine(gamePath ?? string.Empty, "Data");
        // A null, blank or Data-less game path gives an empty list rather than an error.
        if (string.IsNullOrWhiteSpace(gamePath) || !Directory.Exists(dataDir)) return mods;

        _iniManager.Reload();
        var files = Directory.GetFiles(dataDir, "*.ba2").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        // Keeps only listed names that exist in Data, first occurrence wins. So with the list
        // "A.ba2, Gone.ba2, B.ba2, a.ba2" and Data holding A and B, the order is [A, B], giving A
        // number 1 and B number 2.
        var loadOrder = _iniManager.GetResourceList(ActiveArchiveKey)
            .Where(a => files.Any(f => Path.GetFileName(f).Equals(a, StringComparison.OrdinalIgnoreCase)))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var file in files)
        {
            var fileName = Path.GetFileName(file);
            var index = loadOrder.FindIndex(a => a.Equals(fileName, StringComparison.OrdinalIgnoreCase));
            var mod = new ModItem
            {
                Name = Path.GetFileNameWithoutExtension(file),
                FileName = fileName,
                FullPath = file,
                FileSize = new FileInfo(file).Length,
                IsEnabled = index >= 0,
                LoadOrder = index >= 0 ? index + 1 : 9999,
                HasSpaceWarning = fileName.Contains(' '),
                SpaceWarningMessage = fileName.Contains(' ') ? "A space in the archive name can stop the game from loading it." : string.Empty
            };
            // A header or name-table failure marks the archive corrupt instead of dropping it.
            // Values set before the throw stay, and the rest keep ModItem's defaults.
            try
            {
                var header = Ba2ArchiveService.ValidateAndReadHeader(file);
                mod.ArchiveType = header.Type;
                mod.FileCount = header.FileCount;
                mod.Paths = Ba2ArchiveService.ReadFileNames(file);
            }
            catch (Exception ex)
            {
                mod.IsCorrupt = true;
                mod.ErrorMessage = ex.Message;
            }
            mods.Add(mod);
        }
        // Enabled archives come out in load order, then the rest by case-insensitive file name.
        return mods.OrderBy(m => m.LoadOrder).ThenBy(m => m.FileName, StringComparer.OrdinalIgnoreCase).ToList();
    });

    /// <summary>
    /// Downloads the catalog mod into basePath, refuses it unless its SHA256 matches the catalog,
    /// then copies it into the Data folder and registers it.
    /// </summary>
    public async Task<ModInstallResult> InstallModAsync(ModCatalogItem item, string basePath)
    {
        try
        {
            // An empty FileName becomes "{Id}.ba2". Separators are replaced, so the name cannot
            // point into a subfolder.
            var fileName = SecurityGuard.SanitizeFileName(string.IsNullOrWhiteSpace(item.FileName) ? item.Id + ".ba2" : item.FileName);
            Directory.CreateDirectory(basePath);
            var download = SecurityGuard.EnsureSafePath(basePath, fileName);
            // The whole download is held in memory before it is written.
            await File.WriteAllBytesAsync(download, await _httpClient.GetByteArrayAsync(item.DownloadUrl));

            // On a mismatch the downloaded file is deleted and nothing reaches the Data folder.
            if (!_checksums.VerifyChecksum(download, item.Sha256 ?? string.Empty))
            {
                File.Delete(download);
                return new ModInstallResult { Error = $"SHA256 checksum of '{fileName}' does not match the catalog." };
            }

            // The verified download stays in basePath after it is copied.
            CopyIntoData(download);
            DiagnosticLogger.Log($"Installed catalog mod '{item.Title}' as '{fileName}'.", "INFO");
            return new ModInstallResult { Success = true, InstalledCount = 1 };
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log($"Install of '{item.Title}' failed: {ex.Message}", "ERROR");
            return new ModInstallResult { Error = ex.Message };
        }
    }

    /// <summary>
    /// With UseFolderPath on, installs the .ba2 files of FolderPath that the Data folder lacks.
    /// </summary>
    public Task<ModInstallResult> InstallFromFolderAsync() => Task.Run(() =>
    {
        // With the option off or the folder missing, the result reports success with zero
        // installs.
        if (!_settings.UseFolderPath || !Directory.Exists(_settings.FolderPath))
        {
            return new ModInstallResult { Success = true };
        }
        try
        {
            var count = 0;
            foreach (var file in Directory.GetFiles(_settings.FolderPath, "*.ba2"))
            {
                // A name already present in Data is skipped, so existing archives are never
                // overwritten from this folder.
                if (File.Exists(Path.Combine(DataDir, Path.GetFileName(file)))) continue;
                // The first failure ends the loop. The result then carries only the error, though
                // files copied before it remain.
                CopyIntoData(file);
                count++;
            }
            return new ModInstallResult { Success = true, InstalledCount = count };
        }
        catch (Exception ex)
        {
            return new ModInstallResult { Error = ex.Message };
        }
    });

    /// <summary>
    /// Copies picked mod files (relative ones resolved against basePath) into the Data folder and
    /// returns how many were copied.
    /// </summary>
    public Task<int> InstallAsync(IEnumerable<string> files, string basePath) => Task.Run(() =>
    {
        var count = 0;
        // Path.Combine returns an absolute entry unchanged, so only relative entries depend on
        // basePath; files that do not exist are skipped silently.
        foreach (var file in files.Select(f => Path.Combine(basePath, f)).Where(File.Exists))
        {
            // A failing file is logged and the rest are still tried.
            try
            {
                CopyIntoData(file);
                count++;
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log($"Could not install '{file}': {ex.Message}", "WARN");
            }
        }
        return count;
    });

    /// <summary>
    /// Built from the settings' GamePath, not from the gamePath argument that GetModsAsync is
    /// given.
    /// </summary>
    private string DataDir => Path.Combine(_settings.GamePath, "Data");

    /// <summary>
    /// The archive list the load order is kept in, as ChangeArchiveKey sets it.
    /// </summary>
    private string ActiveArchiveKey => _configManager.CurrentConfig.ActiveFallout76IniArchive2Key;

    private void CopyIntoData(string sourceFile)
    {
        if (string.IsNullOrWhiteSpace(_settings.GamePath))
        {
            throw new InvalidOperationException("No game path is set.");
        }
        Directory.CreateDirectory(DataDir);
        var fileName = Path.GetFileName(sourceFile);
        // Overwrites an existing archive of the same name.
        File.Copy(sourceFile, SecurityGuard.EnsureSafePath(DataDir, fileName), true);

        if (fileName.EndsWith(".ba2", StringComparison.OrdinalIgnoreCase))
        {
            // The reload comes before registering so the save builds on the INI's current
            // contents.
            _iniManager.Reload();
            _iniManager.RegisterArchiveMod(fileName, ActiveArchiveKey);
            _iniManager.SaveAll();
        }
    }
}
