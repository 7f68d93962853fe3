/*
 * Builds a dependency-injection container of core services and view models, then, once the
 * framework is ready, resolves the main view model and connects a desktop window and a tray menu
 * to it, and starts game monitoring. The window and tray do not hold app logic themselves. They
 * reach it through the view model's commands and through the show and exit delegates assigned
 * here. Unhandled and unobserved task exceptions go to the view model's HandleException.
 * Initialize must run before OnFrameworkInitializationCompleted, because that method reads the
 * container that Initialize builds.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using SelreRio.Core.Services;
using SelreRio.UI.ViewModels;
using SelreRio.UI.Views;

namespace SelreRio.UI;

public class App : Application
{
    private TrayIcon? _trayIcon;

    public static IServiceProvider? Services { get; private set; }
    /// <summary>
    /// This stays null until OnFrameworkInitializationCompleted, so exceptions raised before then
    /// reach the handlers but are not reported.
    /// </summary>
    public static MainWindowViewModel? MainViewModel { get; private set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // The container must exist here, because OnFrameworkInitializationCompleted resolves the
        // view model and the game monitor from Services.
        ConfigureServices();
        SetupUnhandledExceptionHandling();
    }

    private void ConfigureServices()
    {
        var collection = new ServiceCollection();

        // Configure Core Layer Services
        collection.AddSelreRioCoreServices();

        // Register ViewModels
        collection.AddSingleton<MainWindowViewModel>();
        // Both are singletons, so the window, the tray menu and any later resolution share one
        // instance.
        collection.AddSingleton<ChatViewModel>();

        Services = collection.BuildServiceProvider();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // The fallback builds a view model outside the container and is used only when Services is
        // null.
        MainViewModel = Services?.GetRequiredService<MainWindowViewModel>() 
                        ?? new MainWindowViewModel();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow
            {
                DataContext = MainViewModel
            };
            MainViewModel.AppWindow = window;

            // Calling Show before setting Normal and Activate brings back a window that was hidden
            // or minimized.
            MainViewModel.ShowMainWindowAction = () =>
            {
                window.Show();
                window.WindowState = WindowState.Normal;
                window.Activate();
            };

            // Exit closes the window through CloseForReal and then shuts the desktop lifetime
            // down.
            MainViewModel.ExitApplicationAction = () =>
            {
                window.CloseForReal();
                desktop.Shutdown();
            };

            desktop.MainWindow = window;
            // The tray icon is created only under a classic desktop lifetime.
            SetupTrayIcon(window);
        }

        // Applies the configured preset and QoL settings whenever the game starts.
        Services?.GetRequiredService<GameMonitorService>().StartMonitoring();

        base.OnFrameworkInitializationCompleted();
    }

    private void SetupTrayIcon(MainWindow mainWindow)
    {
        // If any step of building the tray fails, it is logged as a warning and the app keeps
        // running without a tray icon.
        try
        {
            var menu = new NativeMenu();

            var showItem = new NativeMenuItem("Show Dashboard");
            showItem.Click += (s, e) => MainViewModel?.ShowDashboardCommand.Execute(null);

            var optimizeItem = new NativeMenuItem("Run Quick Optimize");
            optimizeItem.Click += (s, e) => MainViewModel?.RunQuickOptimizeCommand.Execute(null);

            var updateItem = new NativeMenuItem("Check Updates");
            updateItem.Click += (s, e) => MainViewModel?.CheckUpdatesCommand.Execute(null);

            var exitItem = new NativeMenuItem("Exit");
            exitItem.Click += (s, e) => MainViewModel?.ExitAppCommand.Execute(null);

            menu.Add(showItem);
            menu.Add(optimizeItem);
            menu.Add(updateItem);
            menu.Add(exitItem);

            _trayIcon = new TrayIcon
            {
                ToolTipText = "Fallout 76 World Suite",
                Menu = menu,
                IsVisible = true
            };

            // Clicking the icon itself does the same thing as the Show Dashboard menu item.
            _trayIcon.Clicked += (s, e) => MainViewModel?.ShowDashboardCommand.Execute(null);

            var icons = new TrayIcons();
            icons.Add(_trayIcon);
            TrayIcon.SetIcons(this, icons);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log($"TrayIcon setup: {ex.Message}", "WARN");
        }
    }

    private void SetupUnhandledExceptionHandling()
    {
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            if (e.ExceptionObject is Exception ex)
            {
                MainViewModel?.HandleException(ex, "Global Unhandled Application Error");
            }
        };

        TaskScheduler.UnobservedTaskException += (s, e) =>
        {
            MainViewModel?.HandleException(e.Exception, "Unobserved Background Task Exception");
            // Marking the exception observed stops the runtime from escalating it after it has
            // been reported.
            e.SetObserved();
        };
    }
}
