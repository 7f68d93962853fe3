using Microsoft.Extensions.Hosting;

namespace SelreRio.Core.Services;

/// <summary>
/// Runs the local mod hub (SelreRioModServer) for as long as the host runs.
/// </summary>
public class LocalBridgeHostedService : IHostedService
{
    private readonly SelreRioModServer _server;

    public LocalBridgeHostedService() : this(new SelreRioModServer())
    {
    }

    public LocalBridgeHostedService(SelreRioModServer server)
    {
        _server = server;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            _server.Start();
            DiagnosticLogger.Log($"Local mod hub listening on {_server.BaseUrl}.", "INFO");
        }
        catch (Exception ex)
        {
            // Another instance may already serve the port; the app then reads that hub.
            DiagnosticLogger.Log($"Local mod hub could not start on {_server.BaseUrl}: {ex.Message}", "WARN");
        }
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _server.Stop();
        return Task.CompletedTask;
    }
}
