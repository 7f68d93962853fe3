/*
 * Finds data paths supplied by more than one source, where a source is an enabled archive or a
 * loose file under the data directory. It maps each normalized path to the sources that provide
 * it, filling the map first from archive name tables and then from loose files. A loose file only
 * joins a path that some archive already provides. Paths with two or more sources are returned as
 * conflicts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SelreRio.Core.Services
{
    public class ModConflict
    {
        public string FilePath { get; set; } = string.Empty;
        public List<string> ModNames { get; set; } = new List<string>();
    }

    public class ConflictManager
    {
        /// <summary>
        /// Loose files with these extensions are never matched against archive entries.
        /// </summary>
        private static readonly HashSet<string> ExcludedLooseExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".ba2", ".esm", ".esp", ".exe", ".dll", ".ini", ".txt"
        };

        /// <summary>
        /// The one key form that archive entries and loose files are compared in.
        /// </summary>
        public static string NormalizeEntryPath(string path) => path.Replace("\\", "/").TrimStart('/').ToLowerInvariant();

        /// <summary>
        /// Filters on IsEnabled again, so a disabled item passed in is ignored; archives that are
        /// missing on disk are skipped.
        /// </summary>
        public List<ModConflict> DetectConflicts(IEnumerable<ModItem> enabledMods, string dataDir)
        {
            var fileToMods = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Records the archive files already read, so the loose-file pass skips them.
            var processedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1. Scan enabled active BA2 archives via binary BA2ArchiveService
            var activeMods = enabledMods.Where(m => m.IsEnabled).ToList();
            foreach (var mod in activeMods)
            {
                if (!File.Exists(mod.FullPath)) continue;
                processedPaths.Add(mod.FullPath);
                var modName = mod.FileName;

                var entries = new List<string>();
                try
                {
                    entries = Ba2ArchiveService.ReadFileNames(mod.FullPath);
                }
                catch
                {
                    // Safely skip corrupt or proprietary/compressed BA2 archives
                }

                foreach (var entry in entries)
                {
                    // For example, an entry "Textures\Armor.DDS" becomes "textures/armor.dds",
                    // matching the form used for loose files.
                    var normalizedPath = NormalizeEntryPath(entry);
                    if (string.IsNullOrWhiteSpace(normalizedPath)) continue;

                    if (!fileToMods.TryGetValue(normalizedPath, out var modsList))
                    {
                        modsList = new List<string>();
                        fileToMods[normalizedPath] = modsList;
                    }

                    // A path listed twice in one archive is counted once, so duplicates inside a
                    // single archive never make a conflict.
                    if (!modsList.Contains(modName, StringComparer.OrdinalIgnoreCase))
                    {
                        modsList.Add(modName);
                    }
                }
            }

            // 2. Scan loose files in the data directory
            if (Directory.Exists(dataDir))
            {
                try
                {
                    // Recurses into all subfolders; each file is keyed by its path relative to the
                    // data directory.
                    var looseFiles = Directory.GetFiles(dataDir, "*.*", SearchOption.AllDirectories);
                    foreach (var looseFile in looseFiles)
                    {
                        if (processedPaths.Contains(looseFile)) continue;

                        var ext = Path.GetExtension(looseFile);
                        if (ExcludedLooseExtensions.Contains(ext)) continue;

                        var relativePath = NormalizeEntryPath(Path.GetRelativePath(dataDir, looseFile));

                        // Only paths already supplied by an archive are extended, so a loose file
                        // with no archive counterpart is ignored.
                        if (fileToMods.TryGetValue(relativePath, out var mods))
                        {
                            var looseModName = $"Loose File ({Path.GetFileName(looseFile)})";
                            if (!mods.Contains(looseModName, StringComparer.OrdinalIgnoreCase))
                            {
                                mods.Add(looseModName);
                            }
                        }
                    }
                }
                catch
                {
                    // Continue if directory scan fails
                }
            }

            // 3. Filter to only multi-modified conflicting files
            var conflicts = new List<ModConflict>();
            foreach (var kvp in fileToMods)
            {
                // A path from one archive plus a matching loose file has a count of 2 and is
                // reported; a path from one archive alone is not.
                if (kvp.Value.Count > 1)
                {
                    conflicts.Add(new ModConflict
                    {
                        FilePath = kvp.Key,
                        ModNames = kvp.Value
                    });
                }
            }

            return conflicts;
        }
    }
}
