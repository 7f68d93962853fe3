namespace SelreRio.Core.Services;

/// <summary>
/// Marks an INI entry as unchanged, modified, added or removed between two states.
/// </summary>
public enum IniDiffType
{
    Unchanged,
    Modified,
    Added,
    Removed
}
