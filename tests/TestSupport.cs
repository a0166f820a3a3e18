/*
 * Provides helpers shared by all test classes: unique temp folders, a free loopback port, polling
 * until a condition holds, and the path to the shared jump-list files. The assembly attribute runs
 * test classes one at a time, which the socket tests' process-wide server and caches need.
 */
using System.Net;
using System.Net.Sockets;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugins.Tests;

static class TestSupport
{
    public static string NewFolder()
    {
        // A GUID per folder keeps concurrent or repeated runs apart. Folders are not deleted
        // afterwards.
        var path = Path.Combine(Path.GetTempPath(), "plugins-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick a free port. The listener is stopped before returning so the
        // caller can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Polls until the condition holds or ten seconds have passed.</summary>
    public static T WaitFor<T>(Func<T> read, Func<T, bool> done)
    {
        var value = read();
        // 200 tries of 50 ms give the ten seconds. The last value is returned even when not done,
        // so the caller's assert reports it.
        for (var i = 0; i < 200 && !done(value); i++)
        {
            Thread.Sleep(50);
            value = read();
        }
        return value;
    }
}

static class SharedFiles
{
    /// <summary>shared/ beside the repository: real jump-list files to read.</summary>
    public static string JumpLists
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the build output until the folder holding the solution file is found.
            while (!File.Exists(Path.Combine(dir.FullName, "Plugins.slnx")))
                dir = dir.Parent!;
            // The shared folder sits beside the repository folder, one level above the solution.
            return Path.Combine(dir.Parent!.FullName, "shared", "jumplists");
        }
    }
}
