/*
 * Works out where the game is installed and where its per-user INI files live. It picks candidate
 * directories by operating system and returns the first one that exists. DetectGamePaths fills a
 * GamePathInfo. OverrideGameDirectory instead takes a caller-supplied game folder and borrows the
 * detected documents folder when none is given. GamePathInfo derives the three INI paths from the
 * documents folder and throws GamePathNotFoundException when the game folder is missing.
 */
namespace SelreRio.Core.Services
{
using System.Runtime.InteropServices;
using System.Text.Json;
using SelreRio.Core.Exceptions;

public class GamePathInfo
{
    public string GameDirectory { get; set; } = string.Empty;
    public string DocumentsDirectory { get; set; } = string.Empty;

    /// <summary>
    /// These paths are only computed; nothing checks that the files or the documents folder exist.
    /// </summary>
    public string CustomIniPath => Path.Combine(DocumentsDirectory, "Fallout76Custom.ini");
    public string PrefsIniPath => Path.Combine(DocumentsDirectory, "Fallout76Prefs.ini");
    public string DefaultIniPath => Path.Combine(DocumentsDirectory, "Fallout76.ini");

    /// <summary>
    /// Hits the disk on every read, so the answer can change as folders appear or vanish.
    /// </summary>
    public bool IsValid => !string.IsNullOrEmpty(GameDirectory) && Directory.Exists(GameDirectory);

    public void ValidateOrThrow()
    {
        if (!IsValid)
        {
            throw new GamePathNotFoundException(
                "Fallout 76 installation directory was not found or is invalid.",
                GameDirectory);
        }
    }
}

    public static class GamePathDetector
    {
        public static GamePathInfo DetectGamePaths()
        {
            var info = new GamePathInfo();

            // On Windows the game folder may come back empty when no candidate exists, while the
            // documents folder is always set.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                info.GameDirectory = DetectWindowsGameDir();
                info.DocumentsDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "My Games",
                    "Fallout 76");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                info.GameDirectory = DetectLinuxGameDir();
                info.DocumentsDirectory = DetectLinuxDocumentsDir();
            }
            else
            {
                // Other platforms get no game folder, so IsValid is false and ValidateOrThrow
                // throws for this result.
                info.GameDirectory = string.Empty;
                info.DocumentsDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Documents",
                    "My Games",
                    "Fallout 76");
            }

        return info;
    }

    public static GamePathInfo OverrideGameDirectory(string customGameDir, string? customDocsDir = null)
    {
        // Checks the folder before any detection, so a bad path fails fast with that path attached
        // to the exception.
        if (!Directory.Exists(customGameDir))
        {
            throw new GamePathNotFoundException($"Specified Fallout 76 directory '{customGameDir}' does not exist.", customGameDir);
        }

        // Detection runs only for a null argument; an empty string skips detection and is then
        // replaced by the fallback below.
        string docsDir = customDocsDir ?? DetectGamePaths().DocumentsDirectory;
        if (string.IsNullOrEmpty(docsDir))
        {
            docsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Documents",
                "My Games",
                "Fallout 76");
        }

        return new GamePathInfo
        {
            GameDirectory = customGameDir,
            DocumentsDirectory = docsDir
        };
    }

    /// <summary>
    /// Fixed candidate locations are checked in order, and the first existing folder wins.
    /// </summary>
    private static string DetectWindowsGameDir()
    {
        string possiblePath1 = @"C:\Program Files (x86)\Steam\steamapps\common\Fallout76";
        if (Directory.Exists(possiblePath1)) return possiblePath1;

        string possiblePath2 = @"C:\Program Files\WindowsApps\BethesdaSoftworks.Fallout76";
        if (Directory.Exists(possiblePath2)) return possiblePath2;

        return string.Empty;
    }

    private static string DetectLinuxGameDir()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The candidates cover different install layouts under the home folder, and their order
        // sets precedence when several exist.
        string[] possiblePaths =
        [
            Path.Combine(home, ".local", "share", "Steam", "steamapps", "common", "Fallout76"),
            Path.Combine(home, ".steam", "steam", "steamapps", "common", "Fallout76"),
            Path.Combine(home, ".var", "app", "com.valvesoftware.Steam", ".local", "share", "Steam", "steamapps", "common", "Fallout76")
        ];

        foreach (string path in possiblePaths)
        {
            if (Directory.Exists(path)) return path;
        }
        return string.Empty;
    }

    private static string DetectLinuxDocumentsDir()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Each candidate points into a compatibility prefix's emulated Documents folder, checked
        // in the same order as the game folders.
        string[] prefixes =
        [
            Path.Combine(home, ".local", "share", "Steam", "steamapps", "compatdata", "1151340", "pfx", "drive_c", "users", "steamuser", "Documents", "My Games", "Fallout 76"),
            Path.Combine(home, ".steam", "steam", "steamapps", "compatdata", "1151340", "pfx", "drive_c", "users", "steamuser", "Documents", "My Games", "Fallout 76"),
            Path.Combine(home, ".var", "app", "com.valvesoftware.Steam", ".local", "share", "Steam", "steamapps", "compatdata", "1151340", "pfx", "drive_c", "users", "steamuser", "Documents", "My Games", "Fallout 76")
        ];

        foreach (string prefix in prefixes)
        {
            if (Directory.Exists(prefix)) return prefix;
        }

        // Unlike the game folder, this never comes back empty: with no prefix present it falls
        // back to a Documents path under the home folder.
        return Path.Combine(home, "Documents", "My Games", "Fallout 76");
    }
    }
}
