namespace SelreRio.Core.Settings;

/// <summary>
/// The mod paths of the UI, stored inside AppConfig so that ConfigManager persists them.
/// </summary>
public class ApplicationSettings
{
    public string GamePath { get; set; } = string.Empty;
    public string FolderPath { get; set; } = string.Empty;
    public string ArchivePath { get; set; } = string.Empty;
    public bool UseFolderPath { get; set; }
}
