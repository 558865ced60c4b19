/*
 * Runs an unplugged battery-life test and turns its sample log into a Markdown summary. RunAsync
 * checks preconditions and snapshots the system and the battery options into a new results
 * directory. It waits for the charger to be pulled and quiets the system through SystemPrep, then
 * logs one flushed CSV sample per interval while the workload window runs. Its finally block
 * closes the window, restores the system and tries a summary. A run that loses power never reaches
 * that block, so FinalizeInterrupted summarizes such directories later.
 */
using System.Text.Json;
using ReviewBench.Core;

namespace ReviewBench;

/// <summary>
/// Battery-life estimation: the laptop runs its one real job (a video loop or a rotation of pages)
/// until the battery runs out, while the charge is sampled at a set interval.
///
/// Benchmark numbers are taken on charger, so they say nothing about how long portable use lasts.
/// Runtime at working brightness, on the workload a reviewer would actually watch or browse, is
/// exactly that figure.
///
/// Collaborators:
///   - <see cref="BatteryReader"/> for the charge state.
///   - <see cref="SystemPrep"/> to quiet the system and lock the power mode for the duration.
///   - <see cref="WorkloadForm"/> for the on-screen workload and status.
/// </summary>
public sealed class BatteryTest(AppSettings settings, Func<string, Task<bool>> confirm)
{
    /// <summary>Sample log, one CSV line per interval. Re-parsed by <see cref="Core.BatteryLog"/> afterwards.</summary>
    public const string LogFileName = "battery.csv";

    public event Action<string>? Status;
    public string? ResultsDir { get; private set; }

    /// <summary>
    /// Runs until the battery is exhausted.
    /// <list type="bullet">
    /// <item><description>Confirms the charger is out (waits if it is plugged in).</description></item>
    /// <item><description>Applies the battery power mode and (optionally) a brightness level.</description></item>
    /// <item><description>Starts the workload and samples the charge every interval.</description></item>
    /// <item><description>Ends on exhaustion, charger reconnection, an optional stop percentage, or operator intervention.</description></item>
    /// </list>
    /// </summary>
    /// <param name="ct">Cancellation; while sampling it ends the test as stopped by the operator.</param>
    /// <returns>A task that completes when the test ends.</returns>
    /// <exception cref="InvalidOperationException">No battery, or the video workload's file is missing.</exception>
    public async Task RunAsync(CancellationToken ct)
    {
        // Both checks run before any directory or file is created, so a failed precondition leaves
        // nothing on disk. A null video path counts as missing because File.Exists returns false
        // for it.
        if (!BatteryReader.HasBattery)
            throw new InvalidOperationException("No battery detected.");
        if (settings.BatteryWorkload == "video" && !File.Exists(settings.BatteryVideoPath))
            throw new InvalidOperationException("The video workload needs a video file. Choose one on the Battery test tab.");

        var info = SystemInfo.Collect();
        var model = string.IsNullOrWhiteSpace(settings.DeviceName) ? SystemInfo.FriendlyModel(info) : settings.DeviceName;
        ResultsDir = BenchSession.NewResultsDir(settings, model + "_battery");
        Directory.CreateDirectory(ResultsDir);
        Log.OpenFile(Path.Combine(ResultsDir, "session.log"));
        try
        {
            await File.WriteAllTextAsync(Path.Combine(ResultsDir, "system.json"),
                JsonSerializer.Serialize(info, Core.Manifest.JsonOptions), ct);

            await File.WriteAllTextAsync(Path.Combine(ResultsDir, "settings.json"), JsonSerializer.Serialize(
                new { settings.BatteryWorkload, settings.BatteryPageSeconds, settings.BatteryVideoPath,
                    settings.BatterySetBrightness, settings.BatteryBrightnessPercent, settings.BatteryPowerMode,
                    settings.BatteryStopPercent, settings.BatteryIntervalSeconds,
                    settings.BatteryDisableBatterySaver, settings.BatteryQuietSystem }, Core.Manifest.JsonOptions), ct);
        }
        catch { Log.CloseFile(); throw; }   // the session log must not collect what follows

        using var prep = new SystemPrep();
        WorkloadForm? form = null;
        try
        {
            // Re-reads the AC state after every confirmation, so the loop exits only once the
            // charger is actually out. Declining returns early, and the finally block then finds
            // no sample log and writes no summary.
            while (BatteryReader.Read().OnAc)
            {
                if (!await confirm("Unplug the charger, wait a few seconds, then click OK.")) return;
                await Task.Delay(3000, ct);
            }

            // Runs on the thread pool so the window stays responsive. Services and apps are
            // touched only when both the battery quiet switch and the matching general switch are
            // on.
            await Task.Run(() => prep.Apply(
                settings.BatteryQuietSystem && settings.StopBackgroundServices, settings.ServicesToStop,
                settings.BatteryQuietSystem && settings.CloseBackgroundApps, settings.AppsToClose,
                settings.BatteryPowerMode, suspendOtherSleepTimeouts: true));
            if (settings.BatteryDisableBatterySaver) prep.DisableBatterySaverThreshold();
            if (settings.BatterySetBrightness)
            {
                // The current level is handed to prep before it is changed. A failed set only logs
                // a note, and the test goes on.
                prep.RememberBrightness(Display.GetBrightness());
                Log.Info(Display.SetBrightness(settings.BatteryBrightnessPercent)
                    ? $"Brightness set to {settings.BatteryBrightnessPercent}%"
                    : "Brightness could not be set; record the panel brightness manually");
            }

            var start = BatteryReader.Read();
            // Below 95 percent, for example at 87 percent, the operator must agree before the test
            // goes on. Declining ends the run before any window or log exists.
            if (start.Percent < 95 && !await confirm(
                $"Battery is at {start.Percent:F0}%. Runtime is most comparable from a full charge.\n\nStart anyway?")) return;

            form = new WorkloadForm(settings);
            form.Show();
            // The workload is started before the log opens and t0 is taken, so startup time is not
            // counted as runtime.
            await form.StartAsync();
            Log.Info($"Battery test started at {start.Percent:F1}% with the {settings.BatteryWorkload} workload");

            var logPath = Path.Combine(ResultsDir, LogFileName);
            using var log = new FileStream(logPath, FileMode.Create, FileAccess.Write,
                FileShare.Read, 4096, FileOptions.WriteThrough);
            void Write(string line)
            {
                // Every sample is flushed to disk so the log survives the machine dying.
                var bytes = System.Text.Encoding.UTF8.GetBytes(line + "\n");
                log.Write(bytes);
                log.Flush(flushToDisk: true);
            }
            // The header comes first, then a note line beginning with '# workload', which
            // WriteSummary later copies into the summary's notes.
            Write(BatteryLog.Header);
            Write($"# workload: {settings.BatteryWorkload}, brightness: " +
                  $"{(settings.BatterySetBrightness ? settings.BatteryBrightnessPercent + "%" : "unchanged")}, " +
                  $"power mode: {settings.BatteryPowerMode}");

            var t0 = DateTimeOffset.Now;
            string endReason;
            while (true)
            {
                // Each pass logs its sample before checking the end conditions, so the reading
                // that ends the run, such as one with OnAc true, is always in the log.
                var r = BatteryReader.Read();
                var elapsed = DateTimeOffset.Now - t0;
                Write(BatteryLog.FormatSample(new BatterySample(DateTimeOffset.Now, elapsed.TotalSeconds,
                    r.Percent, r.RemainingWh, r.FullChargeWh, r.DischargeWatts, r.OnAc)));
                var status = $"Battery test: {BatteryLog.Hm(elapsed)} elapsed, {r.Percent:F1}%" +
                             (r.DischargeWatts is { } w ? $", {w:F1} W" : "");
                Status?.Invoke(status);
                form.ShowStatus(status);

                // Checked in this order: charger, stop point, operator. With a stop point of 10, a
                // reading of 9.6 percent ends the run; a stop point of 0 never does. Running the
                // battery flat has no branch here, because the machine powers off inside the loop.
                if (r.OnAc) { endReason = "Charger reconnected"; break; }
                if (settings.BatteryStopPercent > 0 && r.Percent <= settings.BatteryStopPercent)
                { endReason = $"Reached {settings.BatteryStopPercent}% stop point"; break; }
                if (form.IsDisposed || form.StopRequested) { endReason = "Stopped by operator"; break; }

                // Cancelling the token while waiting counts as an operator stop, not an error, so
                // the end marker is still written.
                try { await form.WaitForStopAsync(TimeSpan.FromSeconds(settings.BatteryIntervalSeconds), ct); }
                catch (OperationCanceledException) { endReason = "Stopped by operator"; break; }
            }
            Write("# end: " + endReason);
            Log.Info("Battery test ended: " + endReason);
        }
        finally
        {
            if (form is not null && !form.IsDisposed) form.Close();
            // Restore runs whether the run ended, was declined or threw. The sample log stream was
            // disposed when the try block exited, so WriteSummary reads a closed file.
            await Task.Run(prep.Restore);
            if (ResultsDir is not null) WriteSummary(ResultsDir);
            Log.CloseFile();
        }
    }

    /// <summary>
    /// Parses a run directory's sample log and writes battery-summary.md.
    /// </summary>
    /// <param name="dir">Results directory containing <see cref="LogFileName"/>.</param>
    /// <returns><c>true</c> when a summary was written; <c>false</c> when there were no samples.</returns>
    public static bool WriteSummary(string dir)
    {
        var logPath = Path.Combine(dir, LogFileName);
        if (!File.Exists(logPath)) return false;
        var (samples, marker) = BatteryLog.Read(logPath);
        var summary = BatteryLog.Summarize(samples, marker);
        if (summary is null) return false;

        // Keeps the '# workload' note lines and strips their leading marker, so '# workload:
        // video, ...' becomes 'workload: video, ...'. The directory name is then put first.
        var notes = File.ReadLines(logPath)
            .Where(l => l.StartsWith("# workload", StringComparison.Ordinal))
            .Select(l => l.TrimStart('#', ' ')).ToList();
        notes.Insert(0, Path.GetFileName(dir));

        File.WriteAllText(Path.Combine(dir, "battery-summary.md"), BatteryLog.ToMarkdown(summary, notes));
        Log.Info($"Battery summary: {BatteryLog.Hm(summary.Runtime)} from {summary.StartPercent:F0}% to {summary.EndPercent:F0}%");
        return true;
    }

    /// <summary>
    /// Recovers any battery run in <paramref name="resultsRoot"/> that never got its summary, which
    /// happens when the machine died mid-test.
    /// </summary>
    public static IEnumerable<string> FinalizeInterrupted(string? resultsRoot)
    {
        // A null or missing root yields nothing. As an iterator this does no work until it is
        // enumerated, and each directory is summarized only when enumeration reaches it.
        if (!Directory.Exists(resultsRoot)) yield break;
        // Only immediate subdirectories are scanned. A directory whose summary still cannot be
        // written is not yielded, and the next call tries it again because no summary file exists
        // yet.
        foreach (var dir in Directory.EnumerateDirectories(resultsRoot))
            if (File.Exists(Path.Combine(dir, LogFileName)) &&
                !File.Exists(Path.Combine(dir, "battery-summary.md")) && WriteSummary(dir))
                yield return dir;
    }
}
