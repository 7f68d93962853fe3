using Avalonia.Media;

namespace SelreRio.Core.Services;

/// <summary>
/// Lists the selectable color presets, with Custom as the final option.
/// </summary>
public enum ColorPreset
{
    ClassicGreen,
    PipBoyAmber,
    VaultBlue,
    SynthWhite,
    BloodRed,
    Custom
}
