/*
 * Runs BenchSession end to end with settings cut down by Quick: no cooldown, no idle settle, and
 * only the named benchmarks on, each run once. Session builds the session over a package manager
 * and gives it callbacks that return nothing useful. Logged captures Log.Line output and writes an
 * empty Cinebench.exe so Cinebench 2024 is found as installed; afterwards it deletes the package
 * root even if the job threw. The tests check which benchmarks are skipped or fail, which result
 * files appear, and that session.log takes no more lines once a run ends. The last test calls
 * CannotRunReason directly.
 */
using System.Net.Http;
using ReviewBench.Core;
using Xunit;

namespace ReviewBench.Tests;

public class BenchSessionTests
{
    /// <summary>
    /// Logged writes an empty Cinebench.exe into this folder so the benchmark is located without an
    /// install step.
    /// </summary>
    private static readonly string Cinebench2024Dir = Path.Combine(PackageManager.ToolsDir, "Cinebench2024");

    private static AppSettings Quick(params string[] enabled)
    {
        // A fresh results folder per call keeps tests from reading each other's files; zero
        // cooldown and idle settle keep runs short, and the 10-second idle timeout caps any wait
        // for idle.
        var s = new AppSettings { ResultsRoot = TestSupport.NewDir(), CooldownSeconds = 0, IdleSettleSeconds = 0, IdleTimeoutSeconds = 10 };
        // Each benchmark in the settings is switched off unless its key is in enabled, so Quick()
        // with no arguments enables none; every benchmark is set to one run.
        foreach (var b in s.Benchmarks) { b.Value.Enabled = enabled.Contains(b.Key); b.Value.Runs = 1; }
        return s;
    }

    private static BenchSession Session(AppSettings s, Manifest? manifest = null)
    {
        var http = new HttpClient();
        // One HttpClient serves both the session and its package manager; the three callbacks
        // ignore their arguments and return a null array, a null SingleMulti and true.
        return new BenchSession(s, new PackageManager(manifest ?? new Manifest(), s, http), http,
            (_, _, _, _) => Task.FromResult<double[]>(null!), (_, _) => Task.FromResult<SingleMulti?>(null), _ => Task.FromResult(true));
    }

    private static async Task<List<string>> Logged(Func<Task> job)
    {
        var lines = new List<string>();
        // Log lines may arrive from other threads, so additions to the list are locked.
        void Add(string line) { lock (lines) lines.Add(line); }
        Log.Line += Add;
        // Running the empty file fails, which the tests rely on to reach the failure path while
        // still counting Cinebench 2024 as installed.
        Directory.CreateDirectory(Cinebench2024Dir);
        File.WriteAllText(Path.Combine(Cinebench2024Dir, "Cinebench.exe"), "");
        // Removing the handler and the package root in the finally step means a failing job leaves
        // no Cinebench install and no subscribed handler for later tests.
        try { await job(); }
        finally { Log.Line -= Add; Directory.Delete(PackageManager.RootDir, recursive: true); }
        return lines;
    }

    [Fact]
    public async Task A_run_skips_what_cannot_run_and_writes_its_files_when_the_tool_fails()
    {
        var session = Session(Quick(Utility.Geekbench6, Utility.Cinebench2024));
        var lines = await Logged(() => session.RunAsync(CancellationToken.None));

        // Quick sets no Geekbench key, so Geekbench 6 is skipped with a warning instead of being
        // run.
        Assert.Contains(lines, l => l.Contains("WARNING: Geekbench 6 CPU skipped: No Geekbench 6 Pro key"));
        Assert.Contains(lines, l => l.Contains("ERROR: Cinebench 2024 run 1 failed"));   // no pseudo console under Mono
        // Even with one benchmark skipped and the other failed, the session still writes all four
        // files into its results folder.
        var dir = session.ResultsDir!;
        Assert.Contains("\"Architecture\"", File.ReadAllText(Path.Combine(dir, "system.json")));
        Assert.StartsWith("benchmark,metric,run", File.ReadAllText(Path.Combine(dir, "runs.csv")));
        Assert.Contains("## System", File.ReadAllText(Path.Combine(dir, "summary.md")));
        Assert.Contains("Cinebench 2024 run 1 failed", File.ReadAllText(Path.Combine(dir, "session.log")));
    }

    [Fact]
    public async Task Stop_while_cooling_down_between_runs_ends_cancelled_with_the_summary_written_and_the_log_closed()
    {
        var settings = Quick(Utility.Cinebench2024);
        // Two runs with a 60-second cooldown give a pause between run 1 and run 2 in which the
        // stop can land.
        settings.Benchmarks[Utility.Cinebench2024].Runs = 2;
        settings.CooldownSeconds = 60;
        var session = Session(settings);
        using var stop = new CancellationTokenSource();
        session.Status += s =>
        {
            if (!s.StartsWith("Cooling down")) return;
            // Deleting run 1's summary.md makes the later check prove that the cancelled session
            // wrote summary.md again.
            File.Delete(Path.Combine(session.ResultsDir!, "summary.md"));   // run 1's copy; the stop must write its own
            stop.Cancel();   // what the Stop button does
        };
        // The assertion runs inside Logged so the planted Cinebench.exe exists for the session.
        await Logged(() => Assert.ThrowsAnyAsync<OperationCanceledException>(() => session.RunAsync(stop.Token)));
        // A line logged after the session has ended must not reach session.log, which shows the
        // session detached its log.
        Log.Info("a later job");

        var log = File.ReadAllText(Path.Combine(session.ResultsDir!, "session.log"));
        Assert.Contains("Cinebench 2024 run 1 failed", log);
        Assert.DoesNotContain("run 2 of 2", log);
        Assert.DoesNotContain("a later job", log);
        Assert.Contains("## System", File.ReadAllText(Path.Combine(session.ResultsDir!, "summary.md")));
    }

    [Fact]
    public async Task A_run_with_nothing_installable_closes_its_session_log()
    {
        // With no Logged call and an empty manifest, 7-Zip has neither a tool on disk nor a
        // package, so nothing can be installed.
        var session = Session(Quick(Utility.SevenZip));
        await session.RunAsync(CancellationToken.None);
        Log.Info("a later job");

        var log = File.ReadAllText(Path.Combine(session.ResultsDir!, "session.log"));
        Assert.Contains("No benchmarks could be installed.", log);
        Assert.DoesNotContain("a later job", log);
        // When nothing could be installed, no summary is written.
        Assert.False(File.Exists(Path.Combine(session.ResultsDir!, "summary.md")));
    }

    [Fact]
    public async Task Install_keeps_what_is_there_and_skips_what_it_may_not_or_cannot_fetch()
    {
        // Choosing the architecture this machine is not gives 7-Zip a package that cannot match.
        var other = PackageManager.Arch == "x64" ? "arm64" : "x64";
        var manifest = new Manifest { Packages = [new Package { Id = Utility.SevenZip, Arch = other, Name = "7-Zip" }] };
        var s = Quick();
        var session = Session(s, manifest);
        // The three cases: Cinebench 2024 is present through Logged, Cinebench 2026 is absent, and
        // 7-Zip has only a package for the wrong architecture.
        var all = Benchmark.All.Where(b => b.Id is Utility.Cinebench2024 or Utility.Cinebench2026 or Utility.SevenZip).ToList();
        List<Benchmark> off = [], on = [];
        var lines = await Logged(async () =>
        {
            // The first call runs with InstallMissing off and the second with it on; both return
            // only Cinebench 2024, because Cinebench 2026 has no package in this manifest either
            // way.
            off = await session.InstallAsync(all, CancellationToken.None);
            s.InstallMissing = true;
            on = await session.InstallAsync(all, CancellationToken.None);
        });

        Assert.Equal(new[] { Utility.Cinebench2024 }, off.Select(b => b.Id));
        Assert.Equal(new[] { Utility.Cinebench2024 }, on.Select(b => b.Id));
        Assert.Contains(lines, l => l.Contains("Cinebench 2024: already installed"));
        Assert.Contains(lines, l => l.Contains("WARNING: Cinebench 2026: not installed and installs are off; skipping"));
        Assert.Contains(lines, l => l.Contains($"WARNING: 7-Zip benchmark: no {PackageManager.Arch} package in the manifest; skipping"));
    }

    [Fact]
    public void Geekbench_needs_a_key_or_uploads_and_Cinebench_one_of_its_tests()
    {
        var gb6 = Benchmark.All.Single(b => b.Id == Utility.Geekbench6);
        var gb7 = Benchmark.All.Single(b => b.Id == Utility.Geekbench7);
        var cinebench = Benchmark.All.Single(b => b.Id == Utility.Cinebench2026);
        // Only a Geekbench 6 key is stored, encrypted with AppSettings.Protect, next to an email.
        var s = new AppSettings { Geekbench6Email = "r@example.com", Geekbench6KeyProtected = AppSettings.Protect("KEY") };

        Assert.Null(gb6.CannotRunReason(s));
        Assert.Contains("No Geekbench 7 Pro key", gb7.CannotRunReason(s));   // each version has its own key
        s.GeekbenchAllowUpload = true;
        // Allowing uploads lifts the need for a Geekbench 7 key.
        Assert.Null(gb7.CannotRunReason(s));

        // Cinebench can run while at least one of its single-core and multi-core tests is on; only
        // when both are off does it give a reason.
        Assert.Null(cinebench.CannotRunReason(s));
        s.CinebenchSingleCore = false;
        Assert.Null(cinebench.CannotRunReason(s));
        s.CinebenchMultiCore = false;
        Assert.Equal("Both Cinebench tests are turned off.", cinebench.CannotRunReason(s));
        Assert.Null(Benchmark.All.Single(b => b.Id == Utility.SevenZip).CannotRunReason(s));
    }
}
