namespace SelreRio.Core.Services;

/// <summary>
/// Path checks for every file the app reads or writes on the user's behalf.
/// </summary>
public static class SecurityGuard
{
    /// <summary>
    /// Refuses an empty path, one with invalid characters and one with a ".." segment.
    /// </summary>
    public static string SanitizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Path cannot be empty.", nameof(path));
        }
        if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            throw new ArgumentException($"Path '{path}' contains invalid characters.", nameof(path));
        }
        if (path.Split('/', '\\').Any(segment => segment == ".."))
        {
            throw new UnauthorizedAccessException($"Path traversal is not allowed: '{path}'.");
        }
        return path;
    }

    /// <summary>
    /// Returns the full path of name inside baseDir, refused when it resolves outside baseDir.
    /// </summary>
    public static string EnsureSafePath(string baseDir, string name)
    {
        var root = Path.GetFullPath(baseDir);
        var full = Path.GetFullPath(Path.Combine(root, name.Replace('\\', '/')));
        var rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        if (!full.StartsWith(rootWithSeparator, StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException($"'{name}' resolves outside of '{baseDir}'.");
        }
        return full;
    }

    /// <summary>
    /// Replaces every character that is not allowed in a file name, and the path separators, with '_'.
    /// </summary>
    public static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\' }).ToHashSet();
        var cleaned = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return cleaned.Trim('.').Length == 0 ? "_" : cleaned;
    }
}
