namespace SelreRio.Core.Services;

/// <summary>
/// One .ba2 archive of the game's Data folder, as ModService reads it.
/// </summary>
public class ModItem
{
    public string Name { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public bool IsEnabled { get; set; }
    public int LoadOrder { get; set; } = 9999;
    public string ArchiveType { get; set; } = "GNRL";
    public uint FileCount { get; set; }
    public bool IsCorrupt { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public bool HasSpaceWarning { get; set; }
    public string SpaceWarningMessage { get; set; } = string.Empty;

    /// <summary>
    /// The entry paths of the archive's name table.
    /// </summary>
    public List<string> Paths { get; set; } = new();
}
