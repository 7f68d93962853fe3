/*
 * Gives a test its own temporary folder and deletes it, with all its contents, on Dispose,
 * ignoring any failure to delete.
 */
namespace SelreRio.Tests;

/// <summary>
/// A folder of the test's own, removed afterwards.
/// </summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("selrerio-test-").FullName;

    /// <summary>
    /// Parent folders are always created, but the file is written only when text is given.
    /// </summary>
    public string File(string relative, string? text = null)
    {
        var full = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        if (text != null) System.IO.File.WriteAllText(full, text);
        return full;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch { }
    }
}
