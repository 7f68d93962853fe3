using System.Diagnostics;
using SelreRio.Core.Exceptions;

namespace SelreRio.Core.Services;

public class UpdateCheckResult
{
    public bool HasUpdate { get; set; }
    public string LatestVersion { get; set; } = string.Empty;
}

public interface IUpdateService
{
    Task<UpdateCheckResult> CheckForUpdatesAsync();
    Task DownloadAndInstallUpdateAsync(IProgress<double> progress);
    string GetCurrentVersion();
}

/// <summary>
/// The view model's update jobs over AutoUpdaterService. Progress runs 0-40 while downloading,
/// 40-80 while the update script is written and 80-100 while it is launched.
/// </summary>
public class UpdateService : IUpdateService
{
    private readonly AutoUpdaterService _updater;
    private UpdateReleaseInfo? _pendingRelease;

    public UpdateService(AutoUpdaterService updater)
    {
        _updater = updater;
    }

    public string GetCurrentVersion() => _updater.CurrentVersion.ToString();

    /// <summary>
    /// An endpoint that cannot be reached or answers badly means "no update".
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdatesAsync()
    {
        try
        {
            var (available, info) = await _updater.CheckForUpdatesAsync();
            _pendingRelease = available ? info : null;
            return new UpdateCheckResult { HasUpdate = available, LatestVersion = info?.Version ?? string.Empty };
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log($"Update check failed, treated as no update: {ex.Message}", "WARN");
            _pendingRelease = null;
            return new UpdateCheckResult();
        }
    }

    public async Task DownloadAndInstallUpdateAsync(IProgress<double> progress)
    {
        var release = _pendingRelease ?? throw new UpdateFailedException("No update is available to install.");
        var folder = Directory.CreateTempSubdirectory("selrerio-update-").FullName;
        var package = Path.Combine(folder, $"SelreRio-{release.Version}.zip");

        // Off the caller's thread, and always resumed through the caller's context, so the
        // caller's progress gets every report before the download's result or failure.
        await Task.Run(() => _updater.DownloadUpdateAsync(release.DownloadUrl, package, new ScaledProgress(progress, 0.39), release.Sha256))
            .ConfigureAwait(ConfigureAwaitOptions.ContinueOnCapturedContext | ConfigureAwaitOptions.ForceYielding);
        progress.Report(40);

        var script = WriteUpdateScript(folder, package);
        progress.Report(80);

        var startInfo = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("cmd.exe", $"/c \"{script}\"")
            : new ProcessStartInfo("/bin/sh", $"\"{script}\"");
        startInfo.UseShellExecute = false;
        Process.Start(startInfo);
        progress.Report(100);
    }

    /// <summary>
    /// Passes each report on to the caller's progress at once, scaled.
    /// </summary>
    private sealed class ScaledProgress(IProgress<double> target, double factor) : IProgress<double>
    {
        public void Report(double value) => target.Report(value * factor);
    }

    /// <summary>
    /// The script waits for this process to end, unpacks the package over the app folder and
    /// starts the app again.
    /// </summary>
    private static string WriteUpdateScript(string folder, string package)
    {
        var appDir = AppContext.BaseDirectory;
        var exe = Environment.ProcessPath ?? Path.Combine(appDir, "SelreRio.UI");
        var pid = Environment.ProcessId;
        if (OperatingSystem.IsWindows())
        {
            var cmd = Path.Combine(folder, "update.cmd");
            File.WriteAllText(cmd, string.Join("\r\n",
                "@echo off",
                ":wait",
                $"tasklist /FI \"PID eq {pid}\" | find \"{pid}\" >nul && (timeout /t 1 >nul & goto wait)",
                $"powershell -NoProfile -Command \"Expand-Archive -Force '{package}' '{appDir}'\"",
                $"start \"\" \"{exe}\""));
            return cmd;
        }

        var sh = Path.Combine(folder, "update.sh");
        File.WriteAllText(sh, string.Join("\n",
            "#!/bin/sh",
            $"while kill -0 {pid} 2>/dev/null; do sleep 1; done",
            $"unzip -o \"{package}\" -d \"{appDir}\" && exec \"{exe}\"") + "\n");
        return sh;
    }
}
