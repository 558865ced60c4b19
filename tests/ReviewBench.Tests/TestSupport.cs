using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReviewBench.Tests;

/// <summary>
/// Points the per-user folders (settings, DataDir, the tools root, Documents) and the stand-in machine
/// file at a fresh folder before any test touches them, so no test reads or changes the user's own.
/// </summary>
internal static class TestSupport
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "ReviewBench.Tests." + Guid.NewGuid().ToString("N"));
    public static string MachinePath => Path.Combine(Home, "machine.json");

    [ModuleInitializer]
    internal static void Isolate()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        Environment.SetEnvironmentVariable("REVIEWBENCH_MACHINE", MachinePath);
        ResetMachine();
    }

    /// <summary>The stand-in laptop shipped beside the program: a battery at 93% on AC.</summary>
    public static void ResetMachine() =>
        File.Copy(Path.Combine(AppContext.BaseDirectory, "machine.json"), MachinePath, overwrite: true);

    /// <summary>An http://127.0.0.1:port/ address on a port that is free now, for a test's HttpListener.</summary>
    public static string LoopbackRoot()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    public static string NewDir()
    {
        var dir = Path.Combine(Home, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
