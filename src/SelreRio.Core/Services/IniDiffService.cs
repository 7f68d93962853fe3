/*
 * Compares INI data key by key and records each key as unchanged, modified, added or removed in an
 * IniDiffReport, whose counters are recomputed from its item list on every read.
 * CompareAgainstDefaults checks a document against a built-in or supplied table of reference
 * values. Compare checks a target document against a base document. Both walk the first input's
 * keys and remember each as a section:key string. They then walk the other side to catch keys the
 * first input lacked. Values are compared trimmed and case-insensitively.
 */
namespace SelreRio.Core.Services
{
    using SelreRio.Core.Models;

public class IniDiffItem
{
    public string Section { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public string? VanillaValue { get; set; }
    public string? CurrentValue { get; set; }
    public IniDiffType DiffType { get; set; }
    /// <summary>
    /// Anything but Unchanged counts here, so Added and Removed entries are also reported as
    /// modified.
    /// </summary>
    public bool IsModified => DiffType != IniDiffType.Unchanged;
}

public class IniDiffReport
{
    public List<IniDiffItem> Items { get; set; } = [];
    /// <summary>
    /// Counts every item, including unchanged and default-only entries, not just the keys present
    /// in the document.
    /// </summary>
    public int TotalKeysCompared => Items.Count;
    public int ModifiedCount => Items.Count(i => i.DiffType == IniDiffType.Modified);
    public int AddedCount => Items.Count(i => i.DiffType == IniDiffType.Added);
    public int RemovedCount => Items.Count(i => i.DiffType == IniDiffType.Removed);
    public bool HasDifferences => Items.Any(i => i.IsModified);
}

public class IniDiffService
{
    /// <summary>
    /// Section and key lookups ignore case. The table is a shared static instance, so any change to
    /// its contents affects every later call that relies on the built-in defaults.
    /// </summary>
    public static readonly Dictionary<string, Dictionary<string, string>> VanillaDefaults =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Display"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["iPresentInterval"] = "1",
                ["fShadowDistance"] = "9000.0000",
                ["fDirShadowDistance"] = "9000.0000",
                ["iShadowMapResolution"] = "2048",
                ["bVolumetricLightingEnable"] = "1",
                ["bSAOEnable"] = "1",
                ["fDefault1stPersonFOV"] = "80.0",
                ["fDefaultWorldFOV"] = "80.0"
            },
            ["Grass"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["bAllowCreateGrass"] = "1",
                ["fGrassStartFadeDistance"] = "4500.0000"
            },
            ["General"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["sIntroSequence"] = "BGS_LOGO.bk2, FalloutIntro.bk2",
                ["uMainMenuMusicAttenuateSeconds"] = "7"
            },
            ["Controls"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["bMouseAcceleration"] = "1",
                ["fPitchSpeed"] = "0.0020"
            },
            ["ImageSpace"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["bMBEnable"] = "1",
                ["bDoDepthOfField"] = "1"
            }
        };

    public IniDiffReport CompareAgainstDefaults(IniDocument customIni, Dictionary<string, Dictionary<string, string>>? customDefaults = null)
    {
        // A supplied table replaces the built-in one wholesale rather than merging with it, and
        // its case handling is whatever comparer the caller gave it.
        var defaults = customDefaults ?? VanillaDefaults;
        var report = new IniDiffReport();
        var customKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var customSectionPair in customIni.Sections)
        {
            string section = customSectionPair.Key;
            var customSection = customSectionPair.Value;

            foreach (var customKvPair in customSection.KeyValues)
            {
                string key = customKvPair.Key;
                string customVal = customKvPair.Value;

                // The composite key lets the second pass test section and key together, and the
                // set ignores case, so "Display:bSAOEnable" and "display:bsaoenable" match.
                string compositeKey = $"{section}:{key}";
                customKeys.Add(compositeKey);

                string? vanillaVal = null;
                if (defaults.TryGetValue(section, out var defSection) &&
                    defSection.TryGetValue(key, out string? dv))
                {
                    vanillaVal = dv;
                    // This is a text comparison, not a numeric one: " 1 " equals "1", but "80"
                    // against "80.0" is reported as Modified.
                    bool isSame = string.Equals(customVal?.Trim(), vanillaVal?.Trim(), StringComparison.OrdinalIgnoreCase);
                    report.Items.Add(new IniDiffItem
                    {
                        Section = section,
                        Key = key,
                        VanillaValue = vanillaVal,
                        CurrentValue = customVal,
                        DiffType = isSame ? IniDiffType.Unchanged : IniDiffType.Modified
                    });
                }
                else
                {
                    // Newly injected key or modded setting
                    report.Items.Add(new IniDiffItem
                    {
                        Section = section,
                        Key = key,
                        VanillaValue = null,
                        CurrentValue = customVal,
                        DiffType = IniDiffType.Added
                    });
                }
            }
        }

        // Add vanilla defaults that are not present in the custom config
        foreach (var defSectionPair in defaults)
        {
            string section = defSectionPair.Key;
            var defSection = defSectionPair.Value;

            foreach (var defKvPair in defSection)
            {
                string key = defKvPair.Key;
                string vanillaVal = defKvPair.Value;
                string compositeKey = $"{section}:{key}";

                if (!customKeys.Contains(compositeKey))
                {
                    // Defaults the document never mentions are listed with a null CurrentValue but
                    // marked Unchanged rather than Removed. HasDifferences therefore ignores them,
                    // while TotalKeysCompared still counts them.
                    report.Items.Add(new IniDiffItem
                    {
                        Section = section,
                        Key = key,
                        VanillaValue = vanillaVal,
                        CurrentValue = null,
                        DiffType = IniDiffType.Unchanged // Keep vanilla if not customized
                    });
                }
            }
        }

        return report;
    }

    public IniDiffReport Compare(IniDocument baseIni, IniDocument targetIni)
    {
        var report = new IniDiffReport();
        // The set is case-insensitive, so a target key that differs from a base key only in letter
        // case counts as the same key in the removal pass.
        var processedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1. Iterate through target sections and keys
        foreach (var targetSectionPair in targetIni.Sections)
        {
            string section = targetSectionPair.Key;
            var targetSection = targetSectionPair.Value;

            foreach (var targetKvPair in targetSection.KeyValues)
            {
                string key = targetKvPair.Key;
                string targetVal = targetKvPair.Value;
                string compositeKey = $"{section}:{key}";
                processedKeys.Add(compositeKey);

                // A null result is treated as the key being absent from the base, which makes the
                // target entry Added.
                string? baseVal = baseIni.GetValue(section, key);

                if (baseVal == null)
                {
                    // Added key
                    report.Items.Add(new IniDiffItem
                    {
                        Section = section,
                        Key = key,
                        VanillaValue = null,
                        CurrentValue = targetVal,
                        DiffType = IniDiffType.Added
                    });
                }
                else
                {
                    // Compare values
                    bool isSame = string.Equals(targetVal?.Trim(), baseVal?.Trim(), StringComparison.OrdinalIgnoreCase);
                    // In this method VanillaValue holds the base document's value, so the fields
                    // read as base and target rather than vanilla and current.
                    report.Items.Add(new IniDiffItem
                    {
                        Section = section,
                        Key = key,
                        VanillaValue = baseVal,
                        CurrentValue = targetVal,
                        DiffType = isSame ? IniDiffType.Unchanged : IniDiffType.Modified
                    });
                }
            }
        }

        // 2. Iterate through base sections to find removed keys
        foreach (var baseSectionPair in baseIni.Sections)
        {
            string section = baseSectionPair.Key;
            var baseSection = baseSectionPair.Value;

            foreach (var baseKvPair in baseSection.KeyValues)
            {
                string key = baseKvPair.Key;
                string baseVal = baseKvPair.Value;
                string compositeKey = $"{section}:{key}";

                // Keys found only in the base become Removed. For example, a base with Display:A
                // and Display:B against a target with only Display:A yields one Unchanged or
                // Modified item plus one Removed item.
                if (!processedKeys.Contains(compositeKey))
                {
                    report.Items.Add(new IniDiffItem
                    {
                        Section = section,
                        Key = key,
                        VanillaValue = baseVal,
                        CurrentValue = null,
                        DiffType = IniDiffType.Removed
                    });
                }
            }
        }

        return report;
    }
}
}
