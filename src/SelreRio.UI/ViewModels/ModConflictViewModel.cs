/*
 * Holds one conflict for display: the conflicting file path, the mod names joined with ", " (for
 * example ["A", "B"] gives "A, B"), and how many mods share the file, all copied once from the
 * ModConflict.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SelreRio.Core.Services;

namespace SelreRio.UI.ViewModels;

/// <summary>
/// ViewModel for displaying a mod file conflict.
/// </summary>
public partial class ModConflictViewModel : ObservableObject
{
    public ModConflict Model { get; }

    [ObservableProperty]
    private string _filePath = string.Empty;

    [ObservableProperty]
    private string _modNamesSummary = string.Empty;

    [ObservableProperty]
    private int _conflictModCount = 0;

    public ModConflictViewModel(ModConflict model)
    {
        Model = model;
        FilePath = model.FilePath;
        ModNamesSummary = string.Join(", ", model.ModNames);
        ConflictModCount = model.ModNames.Count;
    }
}
