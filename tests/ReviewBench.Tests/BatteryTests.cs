/*
 * Exercises the battery run-down test end to end against the machine file, plus the log summary
 * and recovery helpers it relies on. Sample and WriteLog build battery logs by hand so the summary
 * tests can control every reading. Tests that rewrite the machine file restore it with
 * TestSupport.ResetMachine, since other tests read the same file.
 */
using System.Windows.Forms;
using ReviewBench.Core;
using Xunit;

namespace ReviewBench.Tests;

public class BatteryTests
{
    /// <summary>
    /// Elapsed is in seconds and wh is the remaining energy; each call stamps the current time.
    /// </summary>
    internal static string Sample(double elapsed, double percent, double wh, bool onAc = false) =>
        BatteryLog.FormatSample(new BatterySample(DateTimeOffset.Now, elapsed, percent, wh, 56, null, onAc));

    /// <summary>
    /// Writes the header and a workload comment line ahead of the given lines, and returns the
    /// summary path without creating that file.
    /// </summary>
    internal static string WriteLog(string dir, params string[] lines)
    {
        File.WriteAllLines(Path.Combine(dir, BatteryTest.LogFileName),
            [BatteryLog.Header, "# workload: web, brightness: 50%, power mode: Balanced", .. lines]);
        return Path.Combine(dir, "battery-summary.md");
    }

    [Fact]
    public void A_run_on_battery_logs_samples_until_the_stop_point_and_summarizes()
    {
        // On battery at 92.9%: the "Start anyway?" question is asked, and the first sample is under the stop point.
        File.WriteAllText(TestSupport.MachinePath, File.ReadAllText(TestSupport.MachinePath).Replace("\"PowerOnline\": true", "\"PowerOnline\": false"));
        // The machine file reads 92.86%, already below the 93% stop point, so the run ends after
        // its first sample.
        var settings = new AppSettings { ResultsRoot = TestSupport.NewDir(), BatteryStopPercent = 93, BatteryIntervalSeconds = 1 };
        var asked = new List<string>();
        var test = new BatteryTest(settings, q => { asked.Add(q); return Task.FromResult(true); });
        // Started from a window's event on its UI thread, as MainForm does.
        Exception? error = null;
        // RunAsync is awaited from the Shown handler and the window is closed afterwards, so ended
        // tells whether the run finished; errors are captured rather than lost in the async void
        // handler.
        var ended = TestSupport.RunWindow(() =>
        {
            var host = new Form();
            host.Shown += async (_, _) =>
            {
                try { await test.RunAsync(CancellationToken.None); } catch (Exception e) { error = e; }
                host.Close();
            };
            return host;
        });
        // Restored before any assertion can fail, so the on-battery edit never leaks into later
        // tests.
        TestSupport.ResetMachine();
        Assert.True(ended);
        Assert.Null(error);

        Assert.Contains("Start anyway?", Assert.Single(asked));
        foreach (var file in new[] { "system.json", "settings.json", "session.log", "battery.csv" })
            Assert.True(File.Exists(Path.Combine(test.ResultsDir!, file)), file);
        var (samples, marker) = BatteryLog.Read(Path.Combine(test.ResultsDir!, BatteryTest.LogFileName));
        Assert.Equal(92.86, Assert.Single(samples).Percent, 2);
        Assert.Equal("Reached 93% stop point", marker);
        Assert.Contains("- Ended: Reached 93% stop point", File.ReadAllText(Path.Combine(test.ResultsDir!, "battery-summary.md")));
        Assert.True(File.Exists(Path.Combine(AppSettings.DataDir, "battery-assets", "web.html")));
    }

    [Fact]
    public void WriteSummary_reports_the_end_marker_or_a_run_that_died()
    {
        var finished = TestSupport.NewDir();
        // Runtime 7500 s gives 2:05, and energy used is the first Wh minus the last, 56 − 33.6 =
        // 22.4.
        var summary = WriteLog(finished, Sample(0, 100, 56), Sample(5400, 75, 42), Sample(7500, 60, 33.6, onAc: true), "# end: Charger reconnected");
        Assert.True(BatteryTest.WriteSummary(finished));
        var text = File.ReadAllText(summary);
        Assert.Contains("- Runtime: 2:05", text);
        Assert.Contains("- Charge: 100% to 60%", text);
        Assert.Contains("- Energy used: 22.4 Wh", text);
        Assert.Contains("- Ended: Charger reconnected", text);
        Assert.Contains("- " + Path.GetFileName(finished), text);
        Assert.Contains("- workload: web, brightness: 50%, power mode: Balanced", text);

        // The machine died: no end marker, and the last line was cut short.
        var died = TestSupport.NewDir();
        // The truncated last line is not counted: runtime comes from the 3600 s sample, giving
        // 1:00, and two samples.
        summary = WriteLog(died, Sample(0, 98, 55), Sample(3600, 40, 22.4), "2026-01-01T10:00:00.0000000+00:00,36");
        Assert.True(BatteryTest.WriteSummary(died));
        text = File.ReadAllText(summary);
        Assert.Contains("- Runtime: 1:00", text);
        Assert.Contains("- Samples: 2", text);
        Assert.Contains("- Ended: battery ran out", text);
    }

    [Fact]
    public void FinalizeInterrupted_summarizes_only_folders_without_a_summary()
    {
        var root = TestSupport.NewDir();
        var died = Directory.CreateDirectory(Path.Combine(root, "died")).FullName;
        // Has samples but no end marker and no summary, so it is the only folder to be finalized.
        var diedSummary = WriteLog(died, Sample(0, 100, 56), Sample(600, 90, 50.4));
        var done = Directory.CreateDirectory(Path.Combine(root, "done")).FullName;
        var doneSummary = WriteLog(done, Sample(0, 100, 56), "# end: Stopped by operator");
        // An existing summary marks the folder as done, and its content must stay untouched.
        File.WriteAllText(doneSummary, "kept");
        var noSamples = Directory.CreateDirectory(Path.Combine(root, "no-samples")).FullName;
        // A log with only the header lines produces no summary.
        WriteLog(noSamples);
        // A folder with no battery log is skipped.
        Directory.CreateDirectory(Path.Combine(root, "benchmarks"));

        Assert.Equal([died], BatteryTest.FinalizeInterrupted(root).ToList());
        Assert.Contains("- Ended: battery ran out", File.ReadAllText(diedSummary));
        Assert.Equal("kept", File.ReadAllText(doneSummary));
        Assert.False(File.Exists(Path.Combine(noSamples, "battery-summary.md")));
        // A second pass finds nothing, because the died folder now has a summary.
        Assert.Empty(BatteryTest.FinalizeInterrupted(root));
        // A results root that does not exist yields an empty result instead of throwing.
        Assert.Empty(BatteryTest.FinalizeInterrupted(Path.Combine(root, "missing")));
    }

    [Fact]
    public async Task RunAsync_refuses_without_a_battery_or_a_video_file_and_creates_nothing()
    {
        var root = Path.Combine(TestSupport.NewDir(), "results");
        var asked = false;
        // A machine with no BatteryStatus class counts as having no battery.
        File.WriteAllText(TestSupport.MachinePath, """{ "Win32_ComputerSystem": [ { "Manufacturer": "Acme", "Model": "Desk" } ] }""");
        try
        {
            var noBattery = new BatteryTest(new AppSettings { ResultsRoot = root }, _ => Task.FromResult(asked = true));
            Assert.Equal("No battery detected.",
                (await Assert.ThrowsAsync<InvalidOperationException>(() => noBattery.RunAsync(CancellationToken.None))).Message);
        }
        finally { TestSupport.ResetMachine(); }

        // The video path points at a file that was never created, under a root that does not
        // exist.
        var noVideo = new BatteryTest(new AppSettings { ResultsRoot = root, BatteryWorkload = "video", BatteryVideoPath = Path.Combine(root, "clip.mp4") },
            _ => Task.FromResult(asked = true));
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => noVideo.RunAsync(CancellationToken.None));
        Assert.Contains("needs a video file", e.Message);
        // Both refusals happen before the confirmation prompt and before any results folder is
        // created.
        Assert.False(asked);
        Assert.False(Directory.Exists(root));
        Assert.Null(noVideo.ResultsDir);
    }
}
