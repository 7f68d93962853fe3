namespace SelreRio.Core.Services;

/// <summary>
/// The named visual presets: each picks the HUD mode and, for the Qospy ones, the full or the dim
/// colour set, which the caller applies.
/// </summary>
public class VisualPresetManager
{
    private static readonly Dictionary<string, (bool Quickboy, bool? Max)> Presets = new(StringComparer.OrdinalIgnoreCase)
    {
        ["MaxQospy"] = (true, true),
        ["MinQospy"] = (true, false),
        ["Pipboy"] = (false, null),
        ["Quickboy"] = (true, null)
    };

    /// <summary>
    /// Returns a warning for an unknown key and changes nothing then.
    /// </summary>
    public string? Apply(string? presetKey, Action<bool> setQuickboy, Action<string> applyMax, Action<string> applyMin)
    {
        if (presetKey == null || !Presets.TryGetValue(presetKey, out var preset))
        {
            return $"Unknown visual preset '{presetKey}'. Known presets: {string.Join(", ", Presets.Keys)}.";
        }
        setQuickboy(preset.Quickboy);
        if (preset.Max == true) applyMax(presetKey);
        if (preset.Max == false) applyMin(presetKey);
        return null;
    }
}
