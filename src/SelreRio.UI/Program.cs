/*
 * Runs a generic host with LocalBridgeHostedService in the background for as long as the Avalonia
 * desktop UI is open. The host is started synchronously before the UI, and the UI call blocks
 * until the desktop lifetime ends. The host is then stopped. Any exception during start, run or
 * stop is written to standard error, and Main then returns.
 */
using System;
using Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SelreRio.Core.Services;

namespace SelreRio.UI;

internal class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        try
        {
            // Setup Hosting Host to run Core Services in background
            var host = Host.CreateDefaultBuilder()
                .ConfigureServices((context, services) =>
                {
                    // Start Core LocalBridgeHostedService in background hosting
                    services.AddHostedService<LocalBridgeHostedService>();
                })
                .Build();

            // Starting the host blocking ensures the hosted service is running before any UI code
            // runs.
            host.StartAsync().GetAwaiter().GetResult();

            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);

            // This is reached only after the desktop lifetime returns, so an exception thrown
            // earlier skips stopping the host.
            host.StopAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Fatal Error in SelreRio UI: {ex.Message}");
            Console.Error.WriteLine(ex.StackTrace);
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
