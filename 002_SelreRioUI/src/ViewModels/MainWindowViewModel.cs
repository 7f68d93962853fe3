using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelreRio.Core.Models;
using SelreRio.Core.Settings;
using SelreRio.Core.Services;

namespace SelreRio.UI.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    [ObservableProperty]
    public partial ObservableCollection<string> MinervaInventory { get; set; } = [];

    // Season progression (global)
    [ObservableProperty] public partial int SeasonNumber { get; set; } = 0;
    [ObservableProperty] public partial string SeasonTitle { get; set; } = "Season 0";
    [ObservableProperty] public partial int SeasonCurrentRank { get; set; } = 0;
    [ObservableProperty] public partial int SeasonMaxRank { get; set; } = 150;
    [ObservableProperty] public partial int SeasonDaysRemaining { get; set; } = 0;
    [ObservableProperty] public partial double SeasonRankPercentage { get; set; } = 0.0;

    [ObservableProperty]
    public partial ObservableCollection<ActiveEventDetail> ActiveEvents { get; set; } = [];

    [ObservableProperty]
    public partial string CurrentVersionText { get; set; } = "";

    [ObservableProperty]
    public partial string UpdateStatusMessage { get; set; } = "Not Checked.";

    [ObservableProperty]
    public partial bool IsUpdateAvailable { get; set; } = false;

    [ObservableProperty]
    public partial string ChangelogText { get; set; } = "";

    [ObservableProperty] 
    public partial double DownloadProgress { get; set; } = 0;
    [ObservableProperty] 
    public partial bool IsUpdating { get; set; } = false;

    [ObservableProperty]
    public partial string PendingDownloadUrl { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string PendingSha256 { get; set; } = string.Empty;

    // --- Mod Browser Tabs & Listings ---

    [ObservableProperty]
    public partial ObservableCollection<ModCatalogItemViewModel> ModBrowserItems { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<ModCatalogItemViewModel> FilteredModBrowserItems { get; set; } = [];

    [ObservableProperty]
    public partial string SelectedModCategoryFilter { get; set; } = "All";

    [ObservableProperty]
    public partial string ModBrowserSearchQuery { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsModBrowserLoading { get; set; } = false;

    [ObservableProperty]
    public partial bool IsModBrowserOfflineMode { get; set; } = false;

    [ObservableProperty]
    public partial string ModBrowserStatusMessage { get; set; } = "Catalog cached & synced.";

    [ObservableProperty] public partial double ModBrowserDownloadProgress { get; set; } = 0.0;

    [ObservableProperty]
    public partial bool IsModDownloading { get; set; } = false;

    [ObservableProperty]
    public partial string ModDownloadingStatusText { get; set; } = "Downloading...";

    [ObservableProperty] public partial bool HasError { get; set; } = false;
    [ObservableProperty] public partial string ErrorTitle { get; set; } = "Engine Centrifuge Stress Test Failed!";
    [ObservableProperty] public partial string ErrorMessage { get; set; } = "";
    [ObservableProperty] public partial string ExceptionType { get; set; } = "";
    [ObservableProperty] public partial string StackTraceText { get; set; } = "";

    // --- CRT & Settings Flags ---
    [ObservableProperty]
    public partial bool IsQuickboyMode { get; set; } = false;

    [ObservableProperty]
    public partial double PipboyRed { get; set; } = 255.0;

    [ObservableProperty]
    public partial double PipboyGreen { get; set; } = 255.0;

}
