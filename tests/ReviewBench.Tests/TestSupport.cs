using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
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

    private static readonly BlockingCollection<Action> UiWork = [];
    private static readonly Lazy<Thread> UiThread = new(() =>
    {
        var thread = new Thread(() => { foreach (var work in UiWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    });

    /// <summary>
    /// Runs a window's whole life (create it, then <see cref="Application.Run(Form)"/>) on the one UI thread the tests share,
    /// as the program has one: Mono's WinForms resumes every await made on a UI thread on the first thread that made a control.
    /// False when it has not ended within a minute; what the window's creation or run throws is rethrown here.
    /// </summary>
    public static bool RunWindow(Func<Form> create)
    {
        var ended = new ManualResetEventSlim();
        Exception? error = null;
        _ = UiThread.Value;
        UiWork.Add(() =>
        {
            try { using var form = create(); Application.Run(form); }
            catch (Exception e) { error = e; }
            finally { ended.Set(); }
        });
        var done = ended.Wait(TimeSpan.FromSeconds(60));
        if (error is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        return done;
    }

    public static string NewDir()
    {
        var dir = Path.Combine(Home, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
