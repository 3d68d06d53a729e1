/*
 * Helpers for the tests: finding the repository root, making unique temporary folders, moving the
 * drop data root, picking free ports and running child processes while collecting their output.
 * Test parallelization is switched off for the assembly. The helpers set process-wide environment
 * variables, XDG_DATA_HOME and MILENEX_TELEGRAM_API, which concurrent tests would overwrite for
 * one another.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MileNex.Tests;

internal static class TestSupport
{
    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output folder until a folder containing MileNex.slnx is
            // found.
            while (!File.Exists(Path.Combine(dir.FullName, "MileNex.slnx")))
                dir = dir.Parent!;
            return dir.FullName;
        }
    }

    public static string NewFolder()
    {
        // A GUID without dashes names each folder, so tests never share one. The folders are not
        // removed afterwards.
        var path = Path.Combine(Path.GetTempPath(), "milenex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Points DropPaths (LocalApplicationData) at an empty folder of this test's own.</summary>
    public static string UseFreshDataRoot()
    {
        var root = NewFolder();
        // DropPaths recomputes its root on every access, so code in this process sees the new
        // folder from the next call on.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        return root;
    }

    public static int FreePort()
    {
        // Port 0 lets the system choose a port. The listener is stopped before returning so the
        // caller can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

public sealed class RunningProcess : IDisposable
{
    private readonly Process _process;
    private readonly ConcurrentQueue<string> _lines = new();

    public RunningProcess(string fileName, IEnumerable<string> args, IDictionary<string, string>? env = null)
    {
        var psi = new ProcessStartInfo(fileName, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        // A null env leaves the child with the inherited environment, and given keys override
        // inherited ones.
        foreach (var (key, value) in env ?? new Dictionary<string, string>())
            psi.Environment[key] = value;
        _process = Process.Start(psi)!;
        // Standard output and standard error go into one queue in arrival order. A null Data value
        // marks the end of a stream and is skipped.
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Enqueue(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) _lines.Enqueue(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>
    /// Returns a snapshot copy, so a condition checks a list that does not change while it runs.
    /// </summary>
    public IReadOnlyList<string> Lines => _lines.ToList();

    /// <summary>
    /// Polls the condition every 50 ms. If it still fails after the time limit (20 seconds by
    /// default), it throws with all collected output in the message.
    /// </summary>
    public void WaitFor(Func<IReadOnlyList<string>, bool> condition, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition(Lines))
        {
            if (DateTime.UtcNow > until)
                throw new TimeoutException("Не дочекались виводу:\n" + string.Join("\n", Lines));
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        // Kills the whole process tree and ignores errors, for example when the process has
        // already exited.
        try { _process.Kill(entireProcessTree: true); } catch { }
        _process.Dispose();
    }
}
