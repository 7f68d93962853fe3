/*
 * Holds two parsed INI documents, a custom one and a prefs one, loaded from paths set by the
 * constructor or SetGameDocumentsPath. Callers change them through these methods or through the
 * exposed CustomIni and PrefsIni, and SaveAll is the only method here that calls Save on them.
 * Archive lists live as comma-separated values under the "Archive" section of the custom document.
 * Every archive edit reads that value with GetResourceList, changes the list, and writes the whole
 * value back with SetResourceArchiveList.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using SelreRio.Core.Models;

namespace SelreRio.Core.Services
{
    public class IniManager
    {
        private string _customIniPath;
        private string _prefsIniPath;

        /// <summary>
        /// Starting with empty documents keeps the properties non-null before Reload. Reload swaps
        /// in new instances, so a reference taken earlier from CustomIni or PrefsIni no longer
        /// points at the live document after Reload or SetGameDocumentsPath.
        /// </summary>
        private IniDocument _customIni = new IniDocument();
        private IniDocument _prefsIni = new IniDocument();

        public IniDocument CustomIni => _customIni;
        public string CustomIniPath => _customIniPath;
        public IniDocument PrefsIni => _prefsIni;

        public const string Archive2ListKey = "sResourceArchive2List";
        public const string StartListKey = "sResourceStartList";
        public const string IndexFileListKey = "sResourceIndexFileList";
        public const string Archive1ListKey = "sResourceArchive1List";

        public IniManager(string customIniPath, string prefsIniPath)
        {
            _customIniPath = customIniPath;
            _prefsIniPath = prefsIniPath;
            // Loading here means the documents reflect disk as soon as the manager is built.
            Reload();
        }

        /// <summary>
        /// Points every service that shares this manager at the INI files of another Documents folder.
        /// </summary>
        public void SetGameDocumentsPath(string documentsPath)
        {
            // GamePathInfo derives both INI paths from the Documents folder, so the two paths
            // always change together.
            var paths = new GamePathInfo { DocumentsDirectory = documentsPath };
            _customIniPath = paths.CustomIniPath;
            _prefsIniPath = paths.PrefsIniPath;
            Reload();
        }

        /// <summary>
        /// A missing file yields an empty document instead of an error. Edits that were not saved
        /// are discarded, because both documents are replaced.
        /// </summary>
        public void Reload()
        {
            if (File.Exists(_customIniPath))
            {
                _customIni = IniDocument.Parse(_customIniPath);
            }
            else
            {
                _customIni = new IniDocument();
            }

            if (File.Exists(_prefsIniPath))
            {
                _prefsIni = IniDocument.Parse(_prefsIniPath);
            }
            else
            {
                _prefsIni = new IniDocument();
            }
        }

        public void SaveAll()
        {
            _customIni.Save(_customIniPath);
            // The custom file is always written. The prefs file is written only when it already
            // exists, so a missing prefs file is never created, and prefs edits made meanwhile
            // (such as from ApplyFpsUncap) are dropped.
            if (File.Exists(_prefsIniPath))
            {
                _prefsIni.Save(_prefsIniPath);
            }
        }

        /// <summary>
        /// A null or blank value gives an empty list. Example: "a.ba2, ,b.ba2 " splits, trims and
        /// drops empties to ["a.ba2", "b.ba2"].
        /// </summary>
        public List<string> GetResourceList(string archiveKey = Archive2ListKey)
        {
            string val = _customIni.GetValue("Archive", archiveKey);
            if (string.IsNullOrWhiteSpace(val)) return new List<string>();
            return val.Split(',')
                      .Select(s => s.Trim())
                      .Where(s => !string.IsNullOrEmpty(s))
                      .ToList();
        }

        public List<string> GetResourceArchive2List()
        {
            return GetResourceList(Archive2ListKey);
        }

        /// <summary>
        /// The index list is chosen only when it is set and the Archive2 list is empty. The start
        /// list is chosen only under the same condition. If both are set and Archive2 is empty, the
        /// index list wins because it is checked first; any non-empty Archive2 list keeps the
        /// default.
        /// </summary>
        public string DetectPrimaryArchiveKey()
        {
            string indexList = _customIni.GetValue("Archive", IndexFileListKey);
            string archive2List = _customIni.GetValue("Archive", Archive2ListKey);
            string startList = _customIni.GetValue("Archive", StartListKey);

            if (!string.IsNullOrEmpty(indexList) && string.IsNullOrEmpty(archive2List))
            {
                return IndexFileListKey;
            }
            if (!string.IsNullOrEmpty(startList) && string.IsNullOrEmpty(archive2List))
            {
                return StartListKey;
            }
            return Archive2ListKey; // Default fallback
        }

        /// <summary>
        /// Replaces the whole value in memory without saving; an empty list writes an empty string.
        /// </summary>
        public void SetResourceArchiveList(List<string> archives, string archiveKey = Archive2ListKey)
        {
            // Formatting: ", " separated list
            string value = string.Join(", ", archives);
            _customIni.SetValue("Archive", archiveKey, value);
        }

        /// <summary>
        /// The duplicate check ignores case, so "Mod.ba2" is not added when "mod.ba2" is present,
        /// and nothing is written in that case.
        /// </summary>
        public void RegisterArchiveMod(string ba2FileName, string archiveKey = Archive2ListKey)
        {
            var list = GetResourceList(archiveKey);
            if (!list.Contains(ba2FileName, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(ba2FileName);
                SetResourceArchiveList(list, archiveKey);
            }
        }

        public void UnregisterArchiveMod(string ba2FileName, string archiveKey = Archive2ListKey)
        {
            var list = GetResourceList(archiveKey);
            // Removes every case-insensitive match and rewrites the value only when at least one
            // entry was removed.
            if (list.RemoveAll(a => a.Equals(ba2FileName, StringComparison.OrdinalIgnoreCase)) > 0)
            {
                SetResourceArchiveList(list, archiveKey);
            }
        }

        /// <summary>
        /// Keys are checked in the order listed and the first match is reported; foundKey stays
        /// empty when the method returns false.
        /// </summary>
        public bool IsRegisteredInAnyList(string ba2FileName, out string foundKey)
        {
            foundKey = string.Empty;
            var keys = new[] { Archive2ListKey, StartListKey, IndexFileListKey, Archive1ListKey };
            foreach (var key in keys)
            {
                var list = GetResourceList(key);
                if (list.Contains(ba2FileName, StringComparer.OrdinalIgnoreCase))
                {
                    foundKey = key;
                    return true;
                }
            }
            return false;
        }

        public void ApplyFpsUncap(bool uncap)
        {
            // The same value goes to both documents, but the prefs copy reaches disk only if the
            // prefs file already exists when SaveAll runs.
            _customIni.SetValue("Display", "iPresentInterval", uncap ? "0" : "1");
            _prefsIni.SetValue("Display", "iPresentInterval", uncap ? "0" : "1");
        }

        public void ApplyFovPreset(float fov)
        {
            // One decimal in invariant culture, so 90 becomes "90.0" whatever the system locale.
            string sFov = fov.ToString("F1", CultureInfo.InvariantCulture);
            _customIni.SetValue("Display", "fDefault1stPersonFOV", sFov);
            _customIni.SetValue("Display", "fDefaultWorldFOV", sFov);
        }

        public void ApplyPerformancePreset(string presetName)
        {
            // Matching ignores case, so "Ultra" and "HIGH" both apply the top tier. An
            // unrecognised name changes nothing, and nothing is saved here in any case.
            switch (presetName.ToLowerInvariant())
            {
                case "competitive":
                case "low":
                    _customIni.SetValue("Display", "fShadowDistance", "3000.0000");
                    _customIni.SetValue("Display", "fDirShadowDistance", "3000.0000");
                    _customIni.SetValue("Display", "iShadowMapResolution", "1024");
                    _customIni.SetValue("Display", "bVolumetricLightingEnable", "0");
                    _customIni.SetValue("Display", "bSAOEnable", "0");
                    _customIni.SetValue("Grass", "fGrassStartFadeDistance", "2000.0000");
                    _customIni.SetValue("Grass", "bAllowCreateGrass", "0");
                    _customIni.SetValue("ImageSpace", "bDoDepthOfField", "0");
                    _customIni.SetValue("ImageSpace", "bMBEnable", "0");
                    break;

                case "balanced":
                case "medium":
                    _customIni.SetValue("Display", "fShadowDistance", "9000.0000");
                    _customIni.SetValue("Display", "fDirShadowDistance", "9000.0000");
                    _customIni.SetValue("Display", "iShadowMapResolution", "2048");
                    _customIni.SetValue("Display", "bVolumetricLightingEnable", "1");
                    _customIni.SetValue("Display", "bSAOEnable", "1");
                    _customIni.SetValue("Grass", "fGrassStartFadeDistance", "4500.0000");
                    _customIni.SetValue("Grass", "bAllowCreateGrass", "1");
                    _customIni.SetValue("ImageSpace", "bDoDepthOfField", "1");
                    _customIni.SetValue("ImageSpace", "bMBEnable", "0");
                    break;

                case "ultra":
                case "high":
                    _customIni.SetValue("Display", "fShadowDistance", "15000.0000");
                    _customIni.SetValue("Display", "fDirShadowDistance", "15000.0000");
                    _customIni.SetValue("Display", "iShadowMapResolution", "4096");
                    _customIni.SetValue("Display", "bVolumetricLightingEnable", "1");
                    _customIni.SetValue("Display", "bSAOEnable", "1");
                    _customIni.SetValue("Grass", "fGrassStartFadeDistance", "7000.0000");
                    _customIni.SetValue("Grass", "bAllowCreateGrass", "1");
                    _customIni.SetValue("ImageSpace", "bDoDepthOfField", "1");
                    _customIni.SetValue("ImageSpace", "bMBEnable", "0");
                    break;
            }
        }
    }
}
