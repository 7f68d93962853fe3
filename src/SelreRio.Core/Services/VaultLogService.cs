namespace SelreRio.Core.Services;

/// <summary>
/// Watches the game's Documents folder (where the INI files live) and logs every file change
/// there to the diagnostic log.
/// </summary>
public class VaultLogService : IDisposable
{
    private readonly IniManager _iniManager;
    private FileSystemWatcher? _watcher;

    public VaultLogService(IniManager iniManager)
    {
        _iniManager = iniManager;
    }

    /// <summary>
    /// (Re)starts watching the folder the INI files are in now; false when it does not exist.
    /// </summary>
    public bool StartMonitoring()
    {
        _watcher?.Dispose();
        _watcher = null;
        var folder = Path.GetDirectoryName(_iniManager.CustomIniPath);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return false;

        _watcher = new FileSystemWatcher(folder);
        _watcher.Changed += (s, e) => DiagnosticLogger.Log($"Game file changed: {e.Name}", "INFO");
        _watcher.Created += (s, e) => DiagnosticLogger.Log($"Game file created: {e.Name}", "INFO");
        _watcher.EnableRaisingEvents = true;
        return true;
    }

    public void Dispose() => _watcher?.Dispose();
}

/// <summary>
/// Forwards each new diagnostic log line while started; Wired tells that the game folder watch
/// feeds it.
/// </summary>
public class LogWatchdog : IDisposable
{
    private bool _running;

    public bool Wired { get; set; }

    public event Action<string>? LineLogged;

    public void Start()
    {
        if (_running) return;
        DiagnosticLogger.OnLogAdded += Forward;
        _running = true;
    }

    public void Stop()
    {
        DiagnosticLogger.OnLogAdded -= Forward;
        _running = false;
    }

    private void Forward(string line) => LineLogged?.Invoke(line);

    public void Dispose() => Stop();
}
