/*
 * Keeps the main window's size, position and maximized state in the configuration held by
 * ConfigManager: it restores them when the window opens and writes them back when it closes or
 * when SaveWindowState is called. When the configuration asks for tray behaviour, closing hides
 * the window instead, and CloseForReal sets a flag that lets the next close proceed and save. When
 * a MainWindowViewModel becomes the data context, the window gives it two delegates that open the
 * platform folder and file pickers and return the chosen local path or null.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using SelreRio.UI.ViewModels;
using SelreRio.Core.Services;

namespace SelreRio.UI.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only by CloseForReal and never reset, so once it is set every later close skips the
    /// hide-to-tray branch.
    /// </summary>
    private bool _isClosingForReal;

    public MainWindow()
    {
        InitializeComponent();
        
        // Bind the folder picker and file picker when the ViewModel is attached
        this.DataContextChanged += OnDataContextChanged;
        
        // Restore window state on load
        this.Opened += OnWindowOpened;
        
        // Intercept closing to check for MinimizeToTray settings
        this.Closing += OnWindowClosing;
    }

    /// <summary>
    /// Signals that the window should completely close (bypassing tray minimization checks).
    /// </summary>
    public void CloseForReal()
    {
        // The flag is set before Close so that OnWindowClosing, which reads it, lets the close
        // proceed instead of cancelling it.
        _isClosingForReal = true;
        this.Close();
    }

    private void OnWindowOpened(object? sender, EventArgs e)
    {
        RestoreWindowState();
    }

    private void RestoreWindowState()
    {
        try
        {
            var configManager = App.Services?.GetService(typeof(ConfigManager)) as ConfigManager;
            var config = configManager?.CurrentConfig;

            if (config != null)
            {
                // A width or height of 200 or less, including an unset zero, keeps the default
                // size; for example, 800 by 150 keeps both default dimensions.
                if (config.WindowWidth > 200 && config.WindowHeight > 200)
                {
                    this.Width = config.WindowWidth;
                    this.Height = config.WindowHeight;
                }

                if (config.WindowPositionX.HasValue && config.WindowPositionY.HasValue)
                {
                    // The position is applied only when both coordinates are stored, and the int
                    // casts truncate any fraction toward zero.
                    this.Position = new PixelPoint((int)config.WindowPositionX.Value, (int)config.WindowPositionY.Value);
                }

                // Any value other than "Maximized" in any casing, including null, gives Normal.
                if (string.Equals(config.WindowState, "Maximized", StringComparison.OrdinalIgnoreCase))
                {
                    this.WindowState = WindowState.Maximized;
                }
                else
                {
                    this.WindowState = WindowState.Normal;
                }

                // Honor the persisted tray preference on startup
                if (config.StartMinimizedToTray)
                {
                    // Hide runs after the bounds are applied, so a later Show presents the
                    // restored size and position.
                    this.Hide();
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("Error restoring window state: " + ex.Message, "WARN");
        }
    }

    private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        try
        {
            var configManager = App.Services?.GetService(typeof(ConfigManager)) as ConfigManager;
            var config = configManager?.CurrentConfig;

            // In this branch the close is cancelled and state is not saved, so the saved bounds
            // stay as they were at the last real close.
            if (config != null && config.MinimizeToTrayOnClose && !_isClosingForReal)
            {
                e.Cancel = true;
                this.Hide();
                return;
            }

            SaveWindowState();
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("Error saving window state on closing: " + ex.Message, "WARN");
        }
    }

    /// <summary>
    /// Immediately persists current window bounds/state to config.
    /// </summary>
    public void SaveWindowState()
    {
        try
        {
            var configManager = App.Services?.GetService(typeof(ConfigManager)) as ConfigManager;
            var config = configManager?.CurrentConfig;

            if (config != null)
            {
                config.WindowState = this.WindowState == WindowState.Maximized ? "Maximized" : "Normal";
                
                // Bounds are recorded only in Normal state, so a maximized window keeps the last
                // normal size and position for the next session.
                if (this.WindowState == WindowState.Normal)
                {
                    config.WindowWidth = this.Width;
                    config.WindowHeight = this.Height;
                    config.WindowPositionX = this.Position.X;
                    config.WindowPositionY = this.Position.Y;
                }

                // Save receives the same CurrentConfig instance that was just changed in place.
                configManager?.Save(config);
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("Error persisting window bounds: " + ex.Message, "WARN");
        }
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
        {
            // A data context that is not a MainWindowViewModel leaves any earlier view model's
            // handlers pointing at this window.
            vm.FolderPickerHandler = PickFolderAsync;
            vm.FilePickerHandler = PickBa2FileAsync;
        }
    }

    private async Task<string?> PickFolderAsync()
    {
        var topLevel = GetTopLevel(this);
        // Without a top level there is no storage provider, so the method reports no choice, the
        // same as a cancelled dialog.
        if (topLevel == null) return null;

        var storageProvider = topLevel.StorageProvider;
        
        var settings = new FolderPickerOpenOptions
        {
            Title = "Select Fallout 76 Game Directory",
            AllowMultiple = false
        };

        var result = await storageProvider.OpenFolderPickerAsync(settings);
        var folder = result.FirstOrDefault();
        
        // A cancelled dialog yields an empty list, so FirstOrDefault gives null and null is
        // returned.
        return folder?.Path.LocalPath;
    }

    private async Task<string?> PickBa2FileAsync()
    {
        var topLevel = GetTopLevel(this);
        if (topLevel == null) return null;

        var storageProvider = topLevel.StorageProvider;
        
        var settings = new FilePickerOpenOptions
        {
            Title = "Select BA2 Mod Archive",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Bethesda Archive 2 (*.ba2)")
                {
                    Patterns = new[] { "*.ba2" }
                }
            }
        };

        var result = await storageProvider.OpenFilePickerAsync(settings);
        var file = result.FirstOrDefault();
        
        return file?.Path.LocalPath;
    }
}
