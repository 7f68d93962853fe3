/*
 * Holds one scanned archive for the mod list, copying the ModItem's fields into observable
 * properties once at construction and formatting its size. Paths is the exception: it reads the
 * model again each time and normalizes the entry paths to the form ConflictManager uses.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SelreRio.Core.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRio.UI.ViewModels;

/// <summary>
/// ViewModel for an individual mod item.
/// </summary>
public partial class ModItemViewModel : ObservableObject
{
    public ModItem Model { get; }

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _fileName = string.Empty;

    [ObservableProperty]
    private string _fullPath = string.Empty;

    [ObservableProperty]
    private bool _isEnabled;

    [ObservableProperty]
    private string _archiveType = "GNRL";

    [ObservableProperty]
    private uint _fileCount;

    [ObservableProperty]
    private string _formattedSize = "0 KB";

    [ObservableProperty]
    private bool _isCorrupt;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private int _loadOrder = 9999;

    [ObservableProperty]
    private bool _hasSpaceWarning;

    [ObservableProperty]
    private string _spaceWarningMessage = string.Empty;

    /// <summary>
    /// The archive's entry paths in the form ConflictManager reports them ("textures/a.dds").
    /// </summary>
    public List<string> Paths => Model.Paths.Select(ConflictManager.NormalizeEntryPath).ToList();

    /// <summary>
    /// Later changes to the model are not reflected in these copied properties.
    /// </summary>
    public ModItemViewModel(ModItem model)
    {
        Model = model;
        Name = model.Name;
        FileName = model.FileName;
        FullPath = model.FullPath;
        IsEnabled = model.IsEnabled;
        ArchiveType = model.ArchiveType;
        FileCount = model.FileCount;
        IsCorrupt = model.IsCorrupt;
        ErrorMessage = model.ErrorMessage;
        FormattedSize = FormatBytes(model.FileSize);
        LoadOrder = model.LoadOrder;
        HasSpaceWarning = model.HasSpaceWarning;
        SpaceWarningMessage = model.SpaceWarningMessage;
    }

    private static string FormatBytes(long bytes)
    {
        // Zero or a negative size gives "0 B" before the logarithm, which would not be defined for
        // those values.
        if (bytes <= 0) return "0 B";
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        // The power of 1024 picks the unit; for example, 1536 bytes gives log base 1024 of about
        // 1.06, so order 1 and 1536 / 1024 = 1.5, shown as "1.5 KB".
        int order = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
        double normalized = Math.Round(bytes / Math.Pow(1024, order), 1);
        return $"{normalized} {sizes[order]}";
    }
}
