/*
 * Turns GamePathDetector's result into the game folder, or into the full executable path and
 * Documents folder. Detection runs again on every call.
 */
namespace SelreRio.Core.Services;

public class GamePaths
{
    public string GameExecutable { get; set; } = string.Empty;
    public string DocumentsPath { get; set; } = string.Empty;
}

public interface ISteamDetector
{
    string DetectFallout76Path();
}

/// <summary>
/// The UI's view of GamePathDetector: the game folder, or its executable and Documents folder.
/// </summary>
public class GamePathDiscovery : ISteamDetector
{
    public const string GameExecutableName = "Fallout76.exe";

    public string DetectFallout76Path() => GamePathDetector.DetectGamePaths().GameDirectory;

    public GamePaths Discover()
    {
        // The executable stays empty when detection is not valid, while the Documents folder is
        // passed through either way.
        var info = GamePathDetector.DetectGamePaths();
        return new GamePaths
        {
            GameExecutable = info.IsValid ? Path.Combine(info.GameDirectory, GameExecutableName) : string.Empty,
            DocumentsPath = info.DocumentsDirectory
        };
    }
}
