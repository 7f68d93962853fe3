/*
 * Manages one Task Scheduler entry through the schtasks tool. Each public method maps to one
 * schtasks verb and reports exit code 0 as true; any other exit code, or a failure to start the
 * tool, gives false.
 */
using System.Diagnostics;

namespace SelreRio.Core.Services;

/// <summary>
/// The elevated start-at-logon task, driven through the schtasks command under AutostartManager.AppName.
/// </summary>
public class TaskSchedulerManager : ITaskSchedulerManager
{
    public bool IsTaskScheduled() => RunSchtasks("/Query", "/TN", AutostartManager.AppName);

    /// <summary>
    /// A null exePath falls back to the running process's path. The value is quoted so paths with
    /// spaces survive, and /F replaces an existing task.
    /// </summary>
    public bool CreateElevatedTask(string? exePath = null) => RunSchtasks("/Create", "/TN", AutostartManager.AppName,
        "/TR", $"\"{exePath ?? Environment.ProcessPath}\"", "/SC", "ONLOGON", "/RL", "HIGHEST", "/F");

    public bool RemoveElevatedTask() => RunSchtasks("/Delete", "/TN", AutostartManager.AppName, "/F");

    public bool RunElevatedTask() => RunSchtasks("/Run", "/TN", AutostartManager.AppName);

    private bool RunSchtasks(params string[] arguments)
    {
        try
        {
            var startInfo = new ProcessStartInfo("schtasks")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Each ArgumentList entry goes to schtasks as one argument, so the task name needs no
            // quoting.
            foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);

            using var process = Process.Start(startInfo)!;
            // Both streams are read to the end before waiting, and the output is kept for the log
            // line.
            var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            DiagnosticLogger.Log($"schtasks {arguments[0]} exited {process.ExitCode}: {output.Trim()}", "INFO");
            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log($"schtasks {arguments[0]} failed: {ex.Message}", "WARN");
            return false;
        }
    }
}
