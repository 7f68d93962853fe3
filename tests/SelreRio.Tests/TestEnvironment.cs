using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace SelreRio.Tests;

public static class TestEnvironment
{
    /// <summary>
    /// Every test runs with a HOME of its own, so config, identity and logs stay out of the user's.
    /// </summary>
    [ModuleInitializer]
    public static void IsolateHome()
    {
        var home = Directory.CreateTempSubdirectory("selrerio-home-").FullName;
        Directory.CreateDirectory(Path.Combine(home, ".config"));
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("PATH", StubsFolder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>
    /// The repository's stubs/ folder, whose stand-ins (schtasks, xdg-open) the tests put first on PATH.
    /// </summary>
    public static string StubsFolder
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return Path.Combine(dir!.FullName, "stubs");
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static async Task WaitUntil(Func<bool> condition, int timeoutMs = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition() && DateTime.UtcNow < deadline) await Task.Delay(25);
        Assert.True(condition(), "condition not met in time");
    }
}
