/*
 * Defines the benchmarks the app can run and the shared context each run receives. A caller checks
 * a benchmark with Locate and CannotRunReason, calls PrepareAsync, then calls RunOnceAsync once
 * per run number, passing a RunContext that supplies settings, the log folder, status and note
 * sinks, and the operator prompt. Each run launches the external tool, writes its output to a
 * per-run log, parses the scores, and falls back to asking the operator when parsing fails. A
 * skipped manual entry yields an empty metric list rather than an exception, while a missing tool
 * throws FileNotFoundException.
 */
using System.Net.Http;
using System.Text.Json;
using ReviewBench.Core;

namespace ReviewBench;

/// <summary>One number that goes in the report.</summary>
public record Metric(string Name, double Value, string Unit, int Decimals);

public sealed class RunContext
{
    public required AppSettings Settings { get; init; }
    public required string LogsDir { get; init; }
    public required HttpClient Http { get; init; }
    /// <summary>
    /// Called by ManualAsync with the tool name, the metric names, the log path and an optional
    /// link; a null result means the operator skipped the run.
    /// </summary>
    public required ManualEntry AskManual { get; init; }
    /// <summary>Finds the score on a result page.</summary>
    public required ResultPageRead ReadResultPage { get; init; }
    /// <summary>
    /// Receives progress text for the current run, including the lines Geekbench prints while it
    /// runs.
    /// </summary>
    public required Action<string> Status { get; init; }
    /// <summary>
    /// Collects remarks for the report, such as the result URL of each Geekbench run that was
    /// uploaded.
    /// </summary>
    public List<string> Notes { get; } = new();
    /// <summary>Time the operator spent entering scores a tool did not save (manual capture).</summary>
    public TimeSpan OperatorWait { get; set; }
    /// <summary>Waits the configured pause between tests.</summary>
    public required Func<CancellationToken, Task> SettleAsync { get; init; }
}

public abstract class Benchmark
{
    public abstract string Id { get; }
    public abstract string DisplayName { get; }
    public virtual string PackageId => Id;
    public virtual string Description => "";
    /// <summary>
    /// Upper bound handed to the process runner for one run; subclasses raise or lower it to fit
    /// their tool.
    /// </summary>
    public virtual TimeSpan Timeout => TimeSpan.FromMinutes(60);
    /// <summary>
    /// Expected length of one run, as opposed to Timeout, which is the hard limit.
    /// </summary>
    public virtual TimeSpan TypicalRun => TimeSpan.FromMinutes(5);

    /// <summary>Path to the installed tool, or null.</summary>
    public abstract string? Locate();
    /// <summary>
    /// Returns a message explaining why the test cannot run with these settings, or null when it
    /// can.
    /// </summary>
    public virtual string? CannotRunReason(AppSettings s) => null;
    /// <summary>
    /// Runs before the runs start; the default does nothing.
    /// </summary>
    public virtual Task PrepareAsync(RunContext ctx, CancellationToken ct) => Task.CompletedTask;
    public abstract Task<IReadOnlyList<Metric>> RunOnceAsync(RunContext ctx, int run, CancellationToken ct);

    /// <summary>
    /// Builds the log file name from Id, suffix and run number, so Id "cinebench2024", suffix
    /// "_single" and run 2 give "cinebench2024_single_run2.txt".
    /// </summary>
    protected string LogPath(RunContext ctx, int run, string suffix = "") =>
        Path.Combine(ctx.LogsDir, $"{Id}{suffix}_run{run}.txt");

    /// <summary>
    /// Checks Program Files first and then Program Files (x86), returning the first existing path.
    /// </summary>
    protected static string? FindUnderProgramFiles(string folder, string exe)
    {
        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
        {
            // GetFolderPath returns an empty string when a special folder is not available, so
            // that root is skipped.
            if (string.IsNullOrEmpty(root))
                continue;
            var p = Path.Combine(root, folder, exe);
            if (File.Exists(p))
                return p;
        }
        return null;
    }

    /// <summary>Asks the operator to read the scores off the tool's screen.</summary>
    protected async Task<double[]?> ManualAsync(RunContext ctx, string[] metrics, string log, string? link = null)
    {
        Log.Warn($"{DisplayName}: could not read the score automatically. Raw output: {log}");
        // Measures how long the prompt stays open and adds it to OperatorWait, so time spent
        // typing scores can be told apart from benchmark time.
        var started = DateTime.UtcNow;
        var result = await ctx.AskManual(DisplayName, metrics, log, link);
        ctx.OperatorWait += DateTime.UtcNow - started;
        if (result is null)
            Log.Warn($"{DisplayName}: run skipped");
        return result;
    }

    // ---- the registry of tests the app knows about ----

    public static IReadOnlyList<Benchmark> All { get; } = new Benchmark[]
    {
        new GeekbenchBenchmark(6),
        new GeekbenchBenchmark(7),
        new CinebenchBenchmark(2024),
        new CinebenchBenchmark(2026),
        new SevenZipBenchmark(),
    };
}

/// <summary>
/// Geekbench's CLI prints only start/progress to stdout; with a Pro key the
/// scores go into the JSON written by --export-json. Without a Pro key the
/// free CLI uploads every result to the public Geekbench Browser, so the app
/// runs it only when public uploads are allowed.
/// </summary>
public sealed class GeekbenchBenchmark(int major) : Benchmark
{
    /// <summary>
    /// _unlocked makes PrepareAsync try the unlock at most once per instance; _dropCpuFlag
    /// remembers that this tool rejected --cpu, so later runs omit it.
    /// </summary>
    private readonly int _major = major;
    private bool _unlocked;
    private bool _dropCpuFlag;

    public override string Id => $"geekbench{_major}";
    public override string DisplayName => $"Geekbench {_major} CPU";
    public override string Description => _major == 7 ? "Primary CPU result" : "Compatibility CPU result. Never compare with Geekbench 7.";
    public override TimeSpan TypicalRun => TimeSpan.FromMinutes(_major == 7 ? 7 : 5);

    public override string? Locate() => FindUnderProgramFiles($"Geekbench {_major}", $"geekbench{_major}.exe");

    /// <summary>
    /// Version 6 uses the Geekbench 6 email and key, and every other version uses the Geekbench 7
    /// pair.
    /// </summary>
    private (string? Email, string? Key) License(AppSettings s) => _major != 6
        ? (s.Geekbench7Email, AppSettings.Unprotect(s.Geekbench7KeyProtected))
        : (s.Geekbench6Email, AppSettings.Unprotect(s.Geekbench6KeyProtected));

    /// <summary>
    /// Counts as Pro only when both the email and the key are non-null and non-empty.
    /// </summary>
    private bool IsPro(AppSettings s) => License(s) is ({ Length: > 0 }, { Length: > 0 });

    /// <summary>
    /// Removes double quotes so that a value placed inside a quoted argument cannot end the quotes
    /// early.
    /// </summary>
    private static string Arg(string? value) => (value ?? "").Replace("\"", "");

    private static Metric Score(string name, double v) => new(name, v, "points", 0);

    /// <summary>
    /// A Pro key or permission to upload is enough; without either, the test is refused before the
    /// tool ever runs.
    /// </summary>
    public override string? CannotRunReason(AppSettings s)
    {
        if (!IsPro(s) && !s.GeekbenchAllowUpload)
            return $"No Geekbench {_major} Pro key and public uploads are not allowed " +
                   "(the free CLI uploads every result to the Geekbench Browser). " +
                   "Add a key or tick \"Allow public upload\".";
        return null;
    }

    public override async Task PrepareAsync(RunContext ctx, CancellationToken ct)
    {
        if (_unlocked || !IsPro(ctx.Settings))
            return;
        var (email, key) = License(ctx.Settings);
        var tool = Locate() ?? throw new FileNotFoundException($"geekbench{_major}.exe not found");
        var r = await ProcessRunner.RunAsync(tool, $"--unlock \"{Arg(email)}\" \"{Arg(key)}\"", TimeSpan.FromMinutes(2), ct);
        Log.Info(r.ExitCode == 0 ? $"Geekbench {_major} Pro unlocked" : $"Geekbench {_major} unlock exited with {r.ExitCode}; continuing");
        // Set whatever the exit code was, so a failed unlock is logged once and runs continue,
        // possibly without Pro.
        _unlocked = true;
    }

    public override async Task<IReadOnlyList<Metric>> RunOnceAsync(RunContext ctx, int run, CancellationToken ct)
    {
        var tool = Locate() ?? throw new FileNotFoundException($"geekbench{_major}.exe not found");
        var pro = IsPro(ctx.Settings);
        var log = LogPath(ctx, run);
        // The JSON export sits next to the log, so "geekbench7_run1.txt" gives
        // "geekbench7_run1.json".
        var json = Path.ChangeExtension(log, ".json");

        // Pro with --cpu still allowed gives "--cpu --no-upload --export-json "<json>""; a free
        // run gives "--cpu " trimmed to "--cpu", or an empty string once the flag has been
        // dropped.
        var args = (_dropCpuFlag ? "" : "--cpu ") + (pro ? $"--no-upload --export-json \"{json}\"" : "");
        ctx.Status($"{DisplayName} run {run}: running (about 5–10 minutes)…");
        var r = await ProcessRunner.RunAsync(tool, args.Trim(), Timeout, ct, onOutputLine: l =>
        {
            // Only lines that start with "Running " or end in "-Core" are passed on as status,
            // which keeps the rest of the output out of the status line.
            var line = l.Trim();
            if (line.StartsWith("Running ", StringComparison.OrdinalIgnoreCase) ||
                line.EndsWith("-Core", StringComparison.OrdinalIgnoreCase))
                ctx.Status($"{DisplayName} run {run}: {line}");
        });

        // Some builds refuse an unknown flag; retry once without --cpu (CPU-only app anyway).
        if (r.ExitCode != 0 && !_dropCpuFlag && r.Output.Contains("--cpu", StringComparison.OrdinalIgnoreCase))
        {
            // Setting the flag before recursing means the inner call cannot take this branch
            // again, so there is at most one retry per call.
            _dropCpuFlag = true;
            Log.Info($"{DisplayName}: retrying without --cpu");
            return await RunOnceAsync(ctx, run, ct);
        }

        await File.WriteAllTextAsync(log, r.Output, ct);

        // Sources are tried in order: the exported JSON when Pro, then stdout, then the uploaded
        // result page, and last the operator.
        SingleMulti? scores = null;
        if (pro && File.Exists(json))
            scores = GeekbenchParser.ParseJson(await File.ReadAllTextAsync(json, ct));
        scores ??= GeekbenchParser.ParseStdout(r.Output);

        var url = GeekbenchParser.FindResultUrl(r.Output);
        if (url is not null)
        {
            ctx.Notes.Add($"{DisplayName} run {run} was uploaded: {url}");
            if (scores is null)
            {
                // Free CLI uploads to the Geekbench Browser; the score is on that page.
                ctx.Status($"{DisplayName} run {run}: reading scores from {url}…");
                scores = await ctx.ReadResultPage(url, ct);
                if (scores is not null)
                    Log.Info($"{DisplayName}: read scores from {url}");
            }
        }

        if (scores is { } s)
            return new[] { Score("Single-core score", s.SingleCore), Score("Multi-core score", s.MultiCore) };

        // The URL is passed as the link so the operator can open the uploaded result page; the
        // values are read in the order of the metric names.
        var manual = await ManualAsync(ctx, new[] { "Single-core score", "Multi-core score" }, log, url);
        return manual is null
            ? Array.Empty<Metric>()
            : new[] { Score("Single-core score", manual[0]), Score("Multi-core score", manual[1]) };
    }
}

public sealed class CinebenchBenchmark(int year) : Benchmark
{
    private readonly int _year = year;
    public override string Id => $"cinebench{_year}";
    public override string DisplayName => $"Cinebench {_year}";
    public override string Description => "Single-core and multi-core CPU render. Never compare 2024 with 2026 scores.";
    public override TimeSpan Timeout => TimeSpan.FromMinutes(90);
    public override TimeSpan TypicalRun => TimeSpan.FromMinutes(12);

    public override string? Locate()
    {
        // Searches the Cinebench folder under the tools directory recursively and takes the first
        // Cinebench.exe found.
        var dir = Path.Combine(PackageManager.ToolsDir, $"Cinebench{_year}");
        return Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir, "Cinebench.exe", SearchOption.AllDirectories).FirstOrDefault()
            : null;
    }

    /// <summary>
    /// Refuses the test only when both the single-core and the multi-core test are turned off.
    /// </summary>
    public override string? CannotRunReason(AppSettings s) =>
        !s.CinebenchSingleCore && !s.CinebenchMultiCore ? "Both Cinebench tests are turned off." : null;

    public override async Task<IReadOnlyList<Metric>> RunOnceAsync(RunContext ctx, int run, CancellationToken ct)
    {
        var results = new List<Metric>();
        if (ctx.Settings.CinebenchSingleCore)
            results.AddRange(await RunTestAsync(ctx, run, "g_CinebenchCpu1Test=true", "Single-core score", "_single", ct));
        if (ctx.Settings.CinebenchMultiCore)
        {
            // The settle pause is inserted only between two tests in the same run, not before a
            // lone multi-core test.
            if (ctx.Settings.CinebenchSingleCore)
                await ctx.SettleAsync(ct);
            results.AddRange(await RunTestAsync(ctx, run, "g_CinebenchCpuXTest=true", "Multi-core score", "_multi", ct));
        }
        return results;
    }

    private async Task<IReadOnlyList<Metric>> RunTestAsync(RunContext ctx, int run, string testFlag, string metric, string suffix, CancellationToken ct)
    {
        var tool = Locate() ?? throw new FileNotFoundException($"Cinebench {_year} not found under {PackageManager.ToolsDir}");
        var args = testFlag;
        // A positive minimum duration is added to the arguments, so 600 gives
        // "g_CinebenchCpu1Test=true g_CinebenchMinimumTestDuration=600"; zero or less leaves the
        // flag out.
        if (ctx.Settings.CinebenchMinDurationSeconds > 0)
            args += $" g_CinebenchMinimumTestDuration={ctx.Settings.CinebenchMinDurationSeconds}";

        // Launched through cmd's start with /b /wait inside a pseudo console, with the tool's
        // folder as working directory; "parentconsole" is the window title argument that start
        // expects before the quoted program path.
        var inner = "cmd.exe /c start \"parentconsole\" /b /wait \"" + tool + "\" " + args;
        ctx.Status($"{DisplayName} {metric.ToLowerInvariant()} run {run}: rendering…");
        var r = await PseudoConsole.RunAsync(inner, Path.GetDirectoryName(tool)!, Timeout, ct);

        var log = LogPath(ctx, run, suffix);
        // The log begins with the argument line and exit code so the parsed output can be matched
        // to the exact test.
        await File.WriteAllTextAsync(log, $"> Cinebench.exe {args}\nexit code {r.ExitCode}\n\n{r.Output}", ct);
        // The raw console capture, when present, is kept in a separate ".raw.txt" file beside the
        // log.
        if (r.Raw is not null)
            await File.WriteAllTextAsync(Path.ChangeExtension(log, ".raw.txt"), r.Raw, ct);

        if (CinebenchParser.Parse(r.Output) is { } score)
            return new[] { new Metric(metric, score, "pts", 0) };

        var manual = await ManualAsync(ctx, new[] { metric }, log);
        return manual is null ? Array.Empty<Metric>() : new[] { new Metric(metric, manual[0], "pts", 0) };
    }
}

public sealed class SevenZipBenchmark : Benchmark
{
    public override string Id => Utility.SevenZip;
    public override string DisplayName => "7-Zip benchmark";
    public override string Description => "Compression and decompression resulting ratings (GIPS).";
    public override TimeSpan Timeout => TimeSpan.FromMinutes(20);
    public override TimeSpan TypicalRun => TimeSpan.FromMinutes(1.5);

    public override string? Locate() => FindUnderProgramFiles("7-Zip", "7z.exe");

    public override async Task<IReadOnlyList<Metric>> RunOnceAsync(RunContext ctx, int run, CancellationToken ct)
    {
        var tool = Locate() ?? throw new FileNotFoundException("7z.exe not found");
        ctx.Status($"7-Zip run {run}: benchmarking…");
        // The command-line arguments come from settings unchanged and are echoed at the top of the
        // log.
        var r = await ProcessRunner.RunAsync(tool, ctx.Settings.SevenZipArgs, Timeout, ct);
        var log = LogPath(ctx, run);
        await File.WriteAllTextAsync(log, $"> 7z {ctx.Settings.SevenZipArgs}\n{r.Output}", ct);

        // Both the parsed and the manual path use these names, so metric names and their order
        // stay the same whichever source supplies the scores.
        var names = new[] { "Compression (Resulting rating)", "Decompression (Resulting rating)" };
        if (SevenZipParser.Parse(r.Output) is { } cd)
            return new[]
            {
                new Metric(names[0], cd.CompressionGips, "GIPS", 3),
                new Metric(names[1], cd.DecompressionGips, "GIPS", 3),
            };

        var manual = await ManualAsync(ctx, names, log);
        return manual is null
            ? Array.Empty<Metric>()
            : new[] { new Metric(names[0], manual[0], "GIPS", 3), new Metric(names[1], manual[1], "GIPS", 3) };
    }
}
