/*
 * Stores mod profiles as indented JSON files in a Profiles folder and moves them between machines
 * as zip packages. A package holds profile.json, ini_tweaks.json and a manifest.json whose SHA-256
 * checksums cover the other two entries. ExportProfilePackage hashes the exact bytes it writes,
 * and ImportProfilePackage recomputes those hashes before deserializing and then saves the profile
 * through SaveProfile. Saving and deleting pass the name through SecurityGuard, while LoadProfile
 * combines the given name directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SelreRio.Core.Services;

public class ModProfile
{
    public string Name { get; set; } = "Default Profile";
    public string Description { get; set; } = "";
    public string TargetArchiveKey { get; set; } = IniManager.Archive2ListKey;
    public List<string> EnabledMods { get; set; } = new List<string>();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

public class ProfilePackageManifest
{
    public string ProfileName { get; set; } = "";
    public string Version { get; set; } = "1.0";
    public DateTime ExportDate { get; set; } = DateTime.UtcNow;
    public string Maintainer { get; set; } = "maintainer@feeds.example";
    /// <summary>
    /// Maps an entry name to its lowercase hex SHA-256. Import checks only the entries listed here.
    /// </summary>
    public Dictionary<string, string> FileChecksums { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

public class ProfileManager
{
    private readonly string _profilesDirectory;
    /// <summary>
    /// Shared by profile files and packages: property names match case-insensitively on read, and
    /// output is indented on write.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public ProfileManager(string baseDirectory)
    {
        _profilesDirectory = Path.Combine(baseDirectory, "Profiles");
        if (!Directory.Exists(_profilesDirectory))
        {
            // Creation errors are swallowed. GetProfileNames then reports no profiles, and
            // SaveProfile fails when it writes.
            try { Directory.CreateDirectory(_profilesDirectory); } catch { }
        }
    }

    public string ProfilesDirectory => _profilesDirectory;

    public List<string> GetProfileNames()
    {
        if (!Directory.Exists(_profilesDirectory))
        {
            return new List<string>();
        }

        // Names are the file names without .json, so they come from the sanitized names
        // SaveProfile wrote, not from the Name stored inside each file.
        return Directory.GetFiles(_profilesDirectory, "*.json")
            .Select(Path.GetFileNameWithoutExtension)
            .Where(name => !string.IsNullOrEmpty(name))
            .Select(name => name!)
            .ToList();
    }

    /// <summary>
    /// Returns null both when the file is missing and when it cannot be read or parsed, so callers
    /// cannot tell the two apart.
    /// </summary>
    public ModProfile? LoadProfile(string name)
    {
        string path = Path.Combine(_profilesDirectory, name + ".json");
        if (!File.Exists(path)) return null;

        try
        {
            string json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<ModProfile>(json, _jsonOptions);
        }
        catch
        {
            return null;
        }
    }

    public void SaveProfile(ModProfile profile)
    {
        if (string.IsNullOrWhiteSpace(profile.Name))
        {
            throw new ArgumentException("Profile name cannot be empty.", nameof(profile));
        }

        // The file name comes from the sanitized Name, and an existing file with that name is
        // overwritten.
        string safeName = SecurityGuard.SanitizeFileName(profile.Name);
        string path = SecurityGuard.EnsureSafePath(_profilesDirectory, safeName + ".json");
        string json = JsonSerializer.Serialize(profile, _jsonOptions);
        File.WriteAllText(path, json);
    }

    /// <summary>
    /// True only when the file existed and was deleted. A missing file and a delete error both give
    /// false.
    /// </summary>
    public bool DeleteProfile(string name)
    {
        string safeName = SecurityGuard.SanitizeFileName(name);
        string path = SecurityGuard.EnsureSafePath(_profilesDirectory, safeName + ".json");
        if (File.Exists(path))
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }
        return false;
    }

    public string ExportProfilePackage(string profileName, string destinationZipFilePath, Dictionary<string, string>? iniTweaks = null)
    {
        // LoadProfile's null covers missing and unreadable profiles alike, and both are reported
        // as FileNotFoundException.
        var profile = LoadProfile(profileName) 
            ?? throw new FileNotFoundException($"Profile '{profileName}' not found.", profileName);

        return ExportProfilePackage(profile, destinationZipFilePath, iniTweaks);
    }

    public string ExportProfilePackage(ModProfile profile, string destinationZipFilePath, Dictionary<string, string>? iniTweaks = null)
    {
        SecurityGuard.SanitizePath(destinationZipFilePath);

        string dir = Path.GetDirectoryName(destinationZipFilePath) ?? "";
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        if (File.Exists(destinationZipFilePath))
        {
            File.Delete(destinationZipFilePath);
        }

        string profileJson = JsonSerializer.Serialize(profile, _jsonOptions);
        // A null tweaks dictionary is written as an empty JSON object, so every package carries
        // ini_tweaks.json.
        string iniTweaksJson = JsonSerializer.Serialize(iniTweaks ?? new Dictionary<string, string>(), _jsonOptions);

        byte[] profileBytes = Encoding.UTF8.GetBytes(profileJson);
        byte[] tweaksBytes = Encoding.UTF8.GetBytes(iniTweaksJson);

        // The hashes are taken over the same byte arrays added to the zip. Import hashes the
        // decompressed entry bytes, so an untouched package yields equal values.
        string hashProfile = ComputeSha256(profileBytes);
        string hashTweaks = ComputeSha256(tweaksBytes);

        var manifest = new ProfilePackageManifest
        {
            ProfileName = profile.Name,
            Version = "1.0",
            ExportDate = DateTime.UtcNow,
            Maintainer = "maintainer@feeds.example",
            FileChecksums = new Dictionary<string, string>
            {
                ["profile.json"] = hashProfile,
                ["ini_tweaks.json"] = hashTweaks
            }
        };

        string manifestJson = JsonSerializer.Serialize(manifest, _jsonOptions);

        using (var fs = new FileStream(destinationZipFilePath, FileMode.Create, FileAccess.Write))
        using (var archive = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            AddEntry(archive, "profile.json", profileBytes);
            AddEntry(archive, "ini_tweaks.json", tweaksBytes);
            // The manifest is written last and is not itself hashed.
            AddEntry(archive, "manifest.json", Encoding.UTF8.GetBytes(manifestJson));
        }

        DiagnosticLogger.Log($"Exported portable profile package '{profile.Name}' to '{destinationZipFilePath}'.", "INFO");
        return destinationZipFilePath;
    }

    public (ModProfile Profile, Dictionary<string, string> Tweaks) ImportProfilePackage(string packageZipFilePath)
    {
        SecurityGuard.SanitizePath(packageZipFilePath);

        if (!File.Exists(packageZipFilePath))
        {
            throw new FileNotFoundException("Profile package zip file not found.", packageZipFilePath);
        }

        using (var fs = new FileStream(packageZipFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var archive = new ZipArchive(fs, ZipArchiveMode.Read))
        {
            // manifest.json and profile.json are required. ini_tweaks.json is optional, and when
            // it is absent the tweaks come back as an empty dictionary.
            var manifestEntry = archive.GetEntry("manifest.json");
            if (manifestEntry == null)
            {
                throw new InvalidDataException("Invalid .f76profile package: Missing manifest.json");
            }

            var profileEntry = archive.GetEntry("profile.json") 
                ?? throw new InvalidDataException("Invalid .f76profile package: Missing profile.json");
            var tweaksEntry = archive.GetEntry("ini_tweaks.json");

            using (var manifestStream = manifestEntry.Open())
            {
                var manifest = JsonSerializer.Deserialize<ProfilePackageManifest>(manifestStream, _jsonOptions)
                    ?? throw new InvalidDataException("Failed to deserialize package manifest.");

                byte[] profileBytes = ReadEntryBytes(profileEntry);

                string computedHashProfile = ComputeSha256(profileBytes);
                // The check runs only when the manifest lists the entry. The comparison ignores
                // case, so uppercase hex in a manifest still matches the lowercase hash computed
                // here.
                if (manifest.FileChecksums.TryGetValue("profile.json", out var expectedHashProfile))
                {
                    if (!string.Equals(computedHashProfile, expectedHashProfile, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException($"SHA256 checksum mismatch for profile.json in '{packageZipFilePath}'. Expected: {expectedHashProfile}, Actual: {computedHashProfile}");
                    }
                }

                string profileJson = Encoding.UTF8.GetString(profileBytes);
                var profile = JsonSerializer.Deserialize<ModProfile>(profileJson, _jsonOptions)
                    ?? throw new InvalidDataException("Failed to deserialize ModProfile from package.");

                var tweaks = new Dictionary<string, string>();
                if (tweaksEntry != null)
                {
                    byte[] tweaksBytes = ReadEntryBytes(tweaksEntry);

                    string computedHashTweaks = ComputeSha256(tweaksBytes);
                    if (manifest.FileChecksums.TryGetValue("ini_tweaks.json", out var expectedHashTweaks))
                    {
                        if (!string.Equals(computedHashTweaks, expectedHashTweaks, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException($"SHA256 checksum mismatch for ini_tweaks.json in '{packageZipFilePath}'. Expected: {expectedHashTweaks}, Actual: {computedHashTweaks}");
                        }
                    }

                    string tweaksJson = Encoding.UTF8.GetString(tweaksBytes);
                    var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(tweaksJson, _jsonOptions);
                    if (parsed != null)
                    {
                        tweaks = parsed;
                    }
                }

                // Before returning, the profile is saved into the Profiles folder, replacing any
                // profile with the same sanitized name. The tweaks are only returned, not applied
                // here.
                SaveProfile(profile);
                DiagnosticLogger.Log($"Imported portable profile package '{profile.Name}' ({profile.EnabledMods.Count} mods).", "INFO");
                return (profile, tweaks);
            }
        }
    }

    private static void AddEntry(ZipArchive archive, string entryName, byte[] data)
    {
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        using (var stream = entry.Open())
        {
            stream.Write(data, 0, data.Length);
        }
    }

    /// <summary>
    /// Reads the whole decompressed entry into memory.
    /// </summary>
    private static byte[] ReadEntryBytes(ZipArchiveEntry entry)
    {
        using (var ms = new MemoryStream())
        using (var stream = entry.Open())
        {
            stream.CopyTo(ms);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Produces 64 lowercase hex characters, the same format that export writes into manifests.
    /// </summary>
    private static string ComputeSha256(byte[] data)
    {
        using (var sha256 = SHA256.Create())
        {
            return Convert.ToHexString(sha256.ComputeHash(data)).ToLowerInvariant();
        }
    }
}
