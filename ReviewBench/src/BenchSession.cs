namespace ReviewBench;

using System.Text.Json;
using System.Windows.Forms;
using ReviewBench.Core;

/// <summary>UI-free run engine: install → run → settle → measure, with progress and logs. The UI binds to the events below.</summary>
public sealed class BenchSession(
    AppSettings settings,
    PackageManager packages,
    HttpClient http,
    ManualEntry askManual,
    ResultPageRead readResultPage,
    Func<string, Task<bool>> confirm)
{
    private AppSettings Settings = settings;
    private PackageManager Packages = packages;
    private HttpClient Http = http;
    private ManualEntry AskManual = askManual;
    private ResultPageRead ReadResultPage = readResultPage;
    private Func<string, Task<bool>> Confirm = confirm;
    private string _status = "";
    public event Action<string>? Status;
    public event Action<double>? Progress;
    public event Action<IReadOnlyList<RunResult>>? ResultsChanged;

    public string? ResultsDir { get; private set; }

    public static string NewResultsDir(AppSettings settings, string device)
    {
        var device_slug = new string([.. device.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)]).Trim();
        return Path.Combine(settings.ResultsRoot,
            $"{DateTime.Now:yyyy-MM-dd_HHmm}_{device_slug}");
    }

    /// <summary>Download and install packages named in the manifest (by PackageId) that aren't already present. Returns the benchmarks ready to run.</summary>
    public async Task<List<Benchmark>> InstallAsync(IEnumerable<Benchmark> benchmarks, CancellationToken ct)
    {
        var ready = new List<Benchmark>();
        foreach (var benchmark in benchmarks)
        {
            ct.ThrowIfCancellationRequested();
            if (benchmark.Locate() is not null) { Log.Info($"{benchmark.DisplayName}: already installed"); ready.Add(benchmark); continue; }
            if (!Settings.InstallMissing) { Log.Warn($"{benchmark.DisplayName}: not installed and installs are off; skipping"); continue; }
            var package = Packages.PackageFor(benchmark.PackageId);
            if (package is null) { Log.Warn($"{benchmark.DisplayName}: no {PackageManager.Arch} package in the manifest; skipping"); continue; }
            try
            {
                Status?.Invoke($"Getting {package.Name}…");
                var progress = new Progress<double>(p => Status?.Invoke($"Downloading {package.Name}: {p:P0}"));
                var file = await Packages.AcquireAsync(package, progress, ct);
                Status?.Invoke($"Installing {package.Name}…");
                await Packages.InstallAsync(package, file, ct);
                if (benchmark.Locate() is null) throw new InvalidOperationException("installed, but the benchmark executable was not found afterwards");
                ready.Add(benchmark);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { Log.Error($"{benchmark.DisplayName}: {ex.Message}"); }
        }
        return ready;
    }

    /// <summary>Run all enabled benchmarks the configured number of times. The session settles the system, checks for AC power,
    /// launches, measures, writes results as it goes, then restores everything.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        var info = SystemInfo.Collect();
        var device = string.IsNullOrWhiteSpace(Settings.DeviceName) ? SystemInfo.FriendlyModel(info) : Settings.DeviceName;
        ResultsDir = NewResultsDir(Settings, device);
        var logsDir = Path.Combine(ResultsDir, "logs");
        Directory.CreateDirectory(logsDir);
        Log.OpenFile(Path.Combine(ResultsDir, "session.log"));
        Log.Info($"Results folder: {ResultsDir}");

        try
        {
            await File.WriteAllTextAsync(Path.Combine(ResultsDir, "system.json"),
                JsonSerializer.Serialize(info, Manifest.JsonOptions), ct);
        }
        catch { Log.CloseFile(); throw; }   // the session log must not collect what follows

        var enabled = Benchmark.All.Where(b => Settings.Benchmarks[b.Id].Enabled).ToList();
        foreach (var benchmark in enabled.ToList())
        {
            var reason = benchmark.CannotRunReason(Settings);
            if (reason is not null) { Log.Warn($"{benchmark.DisplayName} skipped: {reason}"); enabled.Remove(benchmark); }
        }
        if (enabled.Count == 0) { Log.Warn("Nothing to run."); Log.CloseFile(); return; }

        List<Benchmark> ready;
        try { ready = await InstallAsync(enabled, ct); }
        catch (OperationCanceledException) { Log.CloseFile(); throw; }   // the session log must not collect what follows
        if (ready.Count == 0) { Log.Error("No benchmarks could be installed."); Log.CloseFile(); return; }

        var results = new List<RunResult>();
        using var prep = new SystemPrep();

        var ctx = new RunContext
        {
            Settings = Settings,
            LogsDir = logsDir,
            Http = Http,
            AskManual = AskManual,
            ReadResultPage = ReadResultPage,
            Status = SetStatus,
            // Every place the session waits for the machine to quiet down
            // calls this: cool down, re-apply the preparation, then wait
            // for background activity to drop below the idle threshold.
            SettleAsync = async token =>
            {
                await CooldownAsync(token);
                await Task.Run(prep.Reassert, token);
                await SystemPrep.WaitForIdleAsync(Settings.IdleThresholdPercent, Settings.IdleSettleSeconds, Settings.IdleTimeoutSeconds, SetStatus, token);
            }
        };

        try
        {
            await EnsureAcAsync(ct);

            SetStatus("Preparing system…");
            await Task.Run(() => prep.Apply(Settings.StopBackgroundServices, Settings.ServicesToStop,
                Settings.CloseBackgroundApps, Settings.AppsToClose, Settings.BenchPowerMode, true));
            Log.Info($"Power mode for benchmarks: {Settings.BenchPowerMode}");

            var totalRuns = ready.Sum(b => Settings.Benchmarks[b.Id].Runs);
            var done = 0;
            var first = true;  // the first run skips the cooldown; every later run settles fully first
            foreach (var benchmark in ready)
            {
                await benchmark.PrepareAsync(ctx, ct);

                var runs = Settings.Benchmarks[benchmark.Id].Runs;
                for (var run = 1; run <= runs; run++)
                {
                    ct.ThrowIfCancellationRequested();
                    if (first)
                    {
                        await Task.Run(prep.Reassert, ct);
                        await SystemPrep.WaitForIdleAsync(Settings.IdleThresholdPercent, Settings.IdleSettleSeconds,
                            Settings.IdleTimeoutSeconds, SetStatus, ct);
                        first = false;
                    }
                    else await ctx.SettleAsync(ct);
                    Log.Info($"{benchmark.DisplayName}: run {run} of {runs}");
                    if (Settings.RequireAcPower && SystemInformation.PowerStatus.PowerLineStatus != PowerLineStatus.Online)
                        Log.Warn("Running on battery power; this run may score lower");

                    var expected = Settings.LastRunSeconds.TryGetValue(benchmark.Id, out var last) && last > 5
                        ? TimeSpan.FromSeconds(last) : benchmark.TypicalRun;
                    ctx.OperatorWait = TimeSpan.Zero;   // only this run's own waiting is subtracted below
                    var started = DateTime.UtcNow;
                    using var tickerCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    var ticker = TickAsync(done, totalRuns, started, expected, ctx, tickerCts.Token);
                    try
                    {
                        var metrics = await benchmark.RunOnceAsync(ctx, run, ct);
                        if (metrics.Count > 0)
                        {
                            // Waiting on the operator (a moved window, a sign-in, the remote) is not part of
                            // how long the machine takes, so it is left out of the stored run time.
                            Settings.LastRunSeconds[benchmark.Id] = (DateTime.UtcNow - started - ctx.OperatorWait).TotalSeconds;
                            Settings.Save();
                        }
                        foreach (var m in metrics)
                        {
                            results.Add(new RunResult(benchmark.DisplayName, m.Name, run, m.Value, m.Unit, m.Decimals, DateTimeOffset.Now, null));
                            Log.Info($"  {m.Name}: {ResultWriter.Format(m.Value, m.Decimals)} {m.Unit}");
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        Log.Error($"{benchmark.DisplayName} run {run} failed: {ex.Message}");
                    }
                    finally
                    {
                        await tickerCts.CancelAsync();
                        try { await ticker; } catch (OperationCanceledException) { }   // cancelled; already stopped
                    }
                    ResultsChanged?.Invoke([.. results]);
                    await WriteResultsAsync(results, info, device, ctx.Notes);

                    Progress?.Invoke(++done / (double)totalRuns);
                }
            }

            SetStatus("Finished.");
            Log.Info("All benchmarks finished.");
        }
        finally
        {
            await Task.Run(prep.Restore);   // back to what the machine had before, even if a run threw
            await WriteResultsAsync(results, info, device, ctx.Notes);
            Log.Info($"Summary: {Path.Combine(ResultsDir!, "summary.md")}");
            Log.CloseFile();
        }
    }

    // A step installs, launches and waits for a human, so there is no honest figure for how long any of it takes; the ticker says how
    // long it has been instead, and estimates what a run usually costs once a real one has been timed. The estimate is
    // measured run time only (operator waiting is subtracted).
    private void SetStatus(string status)
    {
        _status = status;
        Status?.Invoke(status);
    }

    private async Task TickAsync(int done, int total, DateTime started, TimeSpan expected, RunContext ctx, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(1000, ct);
            // Waiting on the operator (a moved window, a sign-in, the remote) is not part of how
            // long this run takes, and the estimate shown next to the bar has to ignore it.
            var elapsed = DateTime.UtcNow - started - ctx.OperatorWait;
            Progress?.Invoke((done + Math.Clamp(elapsed.TotalSeconds / expected.TotalSeconds, 0, 0.95)) / total);
            var left = expected - elapsed;
            var estimate = left > TimeSpan.FromSeconds(30) ? $", about {Math.Ceiling(left.TotalMinutes):0} min left"
                : left > TimeSpan.Zero ? ", almost done" : ", taking longer than last time";
            Status?.Invoke($"{_status}  ({(int)elapsed.TotalMinutes}:{elapsed.Seconds:D2} elapsed{estimate})");
        }
    }

    private async Task CooldownAsync(CancellationToken ct)
    {
        var seconds = Settings.CooldownSeconds;
        while (seconds > 0)
        {
            SetStatus($"Cooling down: {seconds}s");
            await Task.Delay(1000, ct);
            seconds--;
        }
    }

    private async Task EnsureAcAsync(CancellationToken ct)
    {
        if (!Settings.RequireAcPower) return;
        if (SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Online) return;
        if (SystemInformation.PowerStatus.BatteryChargeStatus == BatteryChargeStatus.NoSystemBattery) return;
        Log.Warn("The laptop is on battery. Plug in the charger for consistent results.");
        var proceed = await Confirm("This laptop is running on battery.\n\nPlug in the charger and click OK, or Cancel to stop.");
        if (!proceed) throw new OperationCanceledException();
    }

    private async Task WriteResultsAsync(List<RunResult> results, Dictionary<string, string> info,
        string device, List<string> notes)
    {
        if (ResultsDir is null) return;
        // The method line records the power mode, since scores taken in different modes aren't comparable.
        var method = new[] { $"Recorded {DateTime.Now:yyyy-MM-dd HH:mm} with Review Bench, power mode {Settings.BenchPowerMode}." };
        var notesWithMethod = new List<string>(notes) { "Never compare Geekbench 6 with Geekbench 7, or Cinebench 2024 with Cinebench 2026, scores." };
        var summary = ResultWriter.ToMarkdown(results, device, method, notesWithMethod);
        summary += "\n## System\n\n" + string.Concat(info.Select(kv => $"- {kv.Key}: {kv.Value}\n"));

        await File.WriteAllTextAsync(Path.Combine(ResultsDir, "runs.csv"), ResultWriter.ToCsv(results));
        await File.WriteAllTextAsync(Path.Combine(ResultsDir, "summary.md"), summary);
    }
}
