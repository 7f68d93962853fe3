/*
 * Polls for the game's process and acts only when its state changes. When the process appears, it
 * applies the configured preset and INI tweaks through the optimization service and then raises
 * GameLaunched. When the process disappears, it raises GameExited. CheckProcessList gives the raw
 * answer, either from an injected checker or from a process-name lookup. CheckGameProcessOnce
 * compares that answer with the remembered _isGameRunning flag. StartMonitoring repeats that check
 * on a background task until StopMonitoring cancels its token source.
 */
namespace SelreRio.Core.Services
{
    using System.Diagnostics;
using SelreRio.Core.Models;

public class GameDetectedEventArgs : EventArgs
{
    public string ProcessName { get; }
    public DateTime DetectedAt { get; }

    public GameDetectedEventArgs(string processName)
    {
        ProcessName = processName;
        // The timestamp is UTC and is taken when these args are built, which is when the launch is
        // noticed, not when the process started.
        DetectedAt = DateTime.UtcNow;
    }
}

public class GameMonitorService
{
    private readonly OptimizationService _optimizationService;
    private readonly ConfigManager _configManager;
    /// <summary>
    /// When set, this replaces the process lookup entirely, so detection can run without a real
    /// process list.
    /// </summary>
    private readonly Func<bool>? _customProcessChecker;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Holds the last observed state; each fresh check is compared with it to decide which event,
    /// if any, fires.
    /// </summary>
    private bool _isGameRunning;

    public bool IsGameRunning => _isGameRunning;
    /// <summary>
    /// StopMonitoring nulls the source, so this turns false at once rather than after the loop
    /// winds down.
    /// </summary>
    public bool IsMonitoring => _cts is not null && !_cts.IsCancellationRequested;

    public event EventHandler<GameDetectedEventArgs>? GameLaunched;
    public event EventHandler? GameExited;

    public GameMonitorService(
        OptimizationService optimizationService,
        ConfigManager configManager,
        Func<bool>? customProcessChecker = null)
    {
        _optimizationService = optimizationService;
        _configManager = configManager;
        _customProcessChecker = customProcessChecker;
    }

    public bool CheckProcessList()
    {
        if (_customProcessChecker is not null)
        {
            return _customProcessChecker();
        }

        try
        {
            return Process.GetProcessesByName("Fallout76").Length > 0;
        }
        catch (Exception ex)
        {
            // A failed lookup counts as not running, so if the flag was true the next check raises
            // GameExited.
            DiagnosticLogger.Log($"Error checking Fallout76 process status: {ex.Message}", "WARN");
            return false;
        }
    }

    public bool CheckGameProcessOnce()
    {
        bool running = CheckProcessList();
        // Only transitions act, so repeated running results do nothing and optimizations are
        // applied once per launch; they are applied before GameLaunched fires, so handlers see the
        // new settings.
        if (running && !_isGameRunning)
        {
            _isGameRunning = true;
            DiagnosticLogger.Log("Fallout 76 process launch detected! Applying on-demand performance presets and INI optimizations.", "INFO");
            ApplyOnDemandOptimizations();
            GameLaunched?.Invoke(this, new GameDetectedEventArgs("Fallout76"));
        }
        else if (!running && _isGameRunning)
        {
            _isGameRunning = false;
            DiagnosticLogger.Log("Fallout 76 process exit detected.", "INFO");
            GameExited?.Invoke(this, EventArgs.Empty);
        }

        return _isGameRunning;
    }

    public void ApplyOnDemandOptimizations()
    {
        try
        {
            var config = _configManager.CurrentConfig;
            _optimizationService.ApplyPreset(config.SelectedPreset);

            // A non-positive FOV means no override; for example 0 leaves the field of view alone,
            // while 90 is passed on as 90f.
            if (config.TargetFov > 0)
            {
                _optimizationService.SetFov((float)config.TargetFov);
            }

            _optimizationService.SetSkipIntro(config.SkipIntro);
            _optimizationService.SetDisableMouseAccel(config.DisableMouseAccel);
            // The config stores "disable" but the setter takes "enabled", hence the negation.
            _optimizationService.SetMotionBlur(!config.DisableMotionBlur);

            DiagnosticLogger.Log($"Applied performance preset '{config.SelectedPreset}' and custom QoL INI settings on Fallout 76 launch.", "INFO");
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so GameLaunched is still raised even when settings
            // could not be applied.
            DiagnosticLogger.Log($"Failed to apply on-demand optimizations for Fallout 76: {ex.Message}", "ERROR");
        }
    }

    public void StartMonitoring(int pollIntervalMs = 3000)
    {
        // Guards against starting a second polling loop while one is active.
        if (IsMonitoring) return;

        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        // The task is not kept; the loop's own catch keeps polling after unexpected errors.
        _ = Task.Run(async () =>
        {
            DiagnosticLogger.Log("Started background Fallout 76 process monitor.", "INFO");
            while (!token.IsCancellationRequested)
            {
                try
                {
                    CheckGameProcessOnce();
                    // Cancelling the token interrupts this delay with TaskCanceledException, which
                    // ends the loop at once instead of waiting out the interval.
                    await Task.Delay(pollIntervalMs, token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    DiagnosticLogger.Log($"Error in GameMonitorService polling loop: {ex.Message}", "WARN");
                }
            }
            DiagnosticLogger.Log("Stopped background Fallout 76 process monitor.", "INFO");
        }, token);
    }

    public void StopMonitoring()
    {
        _cts?.Cancel();
        // Clearing the source lets a later StartMonitoring create a fresh one.
        _cts = null;
    }
}
}
