/*
 * Checks, creates, removes and runs an elevated scheduled task, each call reporting success.
 */
namespace SelreRio.Core.Services;

public interface ITaskSchedulerManager
{
    bool IsTaskScheduled();
    bool CreateElevatedTask(string? exePath = null);
    bool RemoveElevatedTask();
    bool RunElevatedTask();
}
