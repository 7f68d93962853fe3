/*
 * Keeps one AppConfig in memory and stores it as indented JSON, reading property names without
 * regard to case. The constructor resolves the path and loads at once. A missing, unreadable or
 * null file yields defaults, which are saved back right away. Save makes its argument the current
 * config and writes it through a temporary file that is moved over the target. It logs and then
 * rethrows any failure.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using SelreRio.Core.Models;

namespace SelreRio.Core.Services
{
    public class ConfigManager
    {
        private readonly string _configFilePath;
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { WriteIndented = true, PropertyNameCaseInsensitive = true };

        public string ConfigFilePath => _configFilePath;
        public AppConfig CurrentConfig { get; private set; }

        public ConfigManager(string? configFilePath = null)
        {
            // Because loading runs here, constructing can create the directory and file, and it
            // can throw if saving the defaults fails.
            _configFilePath = configFilePath ?? GetDefaultConfigFilePath();
            CurrentConfig = Load();
        }

        public static string GetDefaultConfigFilePath()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The folder name's case differs by platform, giving "SelreRio/config.json" on Windows
            // and "selrerio/config.json" elsewhere, both under ApplicationData.
            var dirName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "SelreRio" : "selrerio";
            return Path.Combine(appData, dirName, "config.json");
        }

        public AppConfig Load()
        {
            try
            {
                if (File.Exists(_configFilePath))
                {
                    var json = File.ReadAllText(_configFilePath);
                    var config = JsonSerializer.Deserialize<AppConfig>(json, _jsonOptions);
                    // A file holding the JSON literal null deserializes to null and falls through
                    // to the defaults.
                    if (config != null)
                    {
                        DiagnosticLogger.Log($"Configuration loaded successfully from '{_configFilePath}'.", "INFO");
                        CurrentConfig = config;
                        return config;
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log($"Error reading config file at '{_configFilePath}': {ex.Message}. Falling back to default settings.", "WARN");
            }

            DiagnosticLogger.Log("Initializing default configuration.", "INFO");
            // Saving the defaults overwrites a file that failed to parse, so its old contents are
            // lost.
            var defaultConfig = new AppConfig();
            CurrentConfig = defaultConfig;
            Save(defaultConfig);
            return defaultConfig;
        }

        public void Save(AppConfig? config = null)
        {
            // A null argument saves the current config unchanged.
            if (config != null)
            {
                CurrentConfig = config;
            }

            try
            {
                var dirPath = Path.GetDirectoryName(_configFilePath);
                if (!string.IsNullOrEmpty(dirPath) && !Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }

                var json = JsonSerializer.Serialize(CurrentConfig, _jsonOptions);
                
                // Atomic write: write to temp then move/replace
                var tempPath = _configFilePath + ".tmp." + Guid.NewGuid().ToString("N");
                File.WriteAllText(tempPath, json);
                // The overwrite flag lets the move replace an existing config file; a unique temp
                // name per call keeps concurrent saves from sharing one temp file.
                File.Move(tempPath, _configFilePath, true);
                
                DiagnosticLogger.Log($"Configuration saved atomically to '{_configFilePath}'.", "INFO");
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log($"Failed to save configuration to '{_configFilePath}': {ex.Message}", "ERROR");
                // Rethrown after logging, so callers, including the constructor path through Load,
                // see the failure.
                throw;
            }
        }

        /// <summary>
        /// Save on a worker thread, for callers on the UI thread.
        /// </summary>
        public Task SaveAsync(AppConfig? config = null) => Task.Run(() => Save(config));

        /// <summary>
        /// Replaces the in-memory config and saves it straight away, so the file matches the
        /// defaults too.
        /// </summary>
        public void ResetToDefaults()
        {
            CurrentConfig = new AppConfig();
            Save(CurrentConfig);
            DiagnosticLogger.Log("Configuration reset to default settings.", "INFO");
        }
    }
}
