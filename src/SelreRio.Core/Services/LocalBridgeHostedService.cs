using Microsoft.Extensions.Hosting;

namespace SelreRio.Core.Services;

/// <summary>
/// Runs the local mod hub (SelreRioModServer) for as long as the host runs.
/// </summary>
public class LocalBridgeHostedService : IHostedService
{
    private readonly SelreRioModServer _server = new();

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _server.Start();
        DiagnosticLogger.Log($"Local mod hub listening on {_server.BaseUrl}.", "INFO");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _server.Stop();
        return Task.CompletedTask;
    }
}
