/*
 * Wraps one ModCatalogItem for the mod browser: it passes the catalog fields through, derives
 * display text and a category colour, and carries the install state and status text that the main
 * window view model sets.
 */
using System.Collections.Generic;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SelreRio.Core.Models;

namespace SelreRio.UI.ViewModels;

public partial class ModCatalogItemViewModel : ViewModelBase
{
    public ModCatalogItem CatalogItem { get; }

    public string Id => CatalogItem.Id;
    public string Title => CatalogItem.Title;
    public string Description => CatalogItem.Description;
    public string Category => CatalogItem.Category;
    public string Version => CatalogItem.Version;
    public string Author => CatalogItem.Author;
    public string DownloadUrl => CatalogItem.DownloadUrl;
    public string? Sha256 => CatalogItem.Sha256;
    public List<string> Tags => CatalogItem.Tags;

    /// <summary>
    /// Keeps at most 16 characters plus "...", so a 64-character hash shows as its first 16
    /// characters followed by "...".
    /// </summary>
    public string FormattedSha256 => string.IsNullOrEmpty(Sha256)
        ? "No checksum"
        : Sha256.Length > 16
            ? Sha256[..16] + "..."
            : Sha256;

    /// <summary>
    /// Falls back to the category when there are no tags; the browser search also matches against
    /// this text.
    /// </summary>
    public string TagsDisplay => Tags.Count > 0 ? string.Join(", ", Tags) : Category;

    /// <summary>
    /// The dot beside the mod in the list, one colour per catalog category.
    /// </summary>
    public Color CategoryColor => Category switch
    {
        "Base" => Color.Parse("#FFFFC107"),
        "Optimal" => Color.Parse("#FF00FF66"),
        "F76+" => Color.Parse("#FF0099FF"),
        _ => Color.Parse("#FF9EABB8")
    };

    [ObservableProperty]
    private bool _isInstalled;

    [ObservableProperty]
    private bool _isInstalling;

    [ObservableProperty]
    private string _statusText = "Available";

    public ModCatalogItemViewModel(ModCatalogItem item, bool isInstalled = false)
    {
        CatalogItem = item;
        // The backing fields are set directly, so construction raises no change notifications.
        _isInstalled = isInstalled;
        _statusText = isInstalled ? "Installed" : "Available";
    }
}
