/*
 * Tests SystemPrep against machine state that TestSupport provides and resets. The first test
 * disposes a prep without calling Restore, which leaves prep-state.json in DataDir; it then adds a
 * power mode recorded on AC and checks that RestoreLeftovers still puts brightness back and
 * deletes the file, and that a normal Restore does the same. The second test checks that Apply
 * closes a running process by name. The third checks that WaitForIdleAsync returns once the system
 * is idle and gives up when its timeout runs out.
 */
using System.Diagnostics;
using Xunit;

namespace ReviewBench.Tests;

public class SystemPrepTests
{
    private static string StatePath => Path.Combine(AppSettings.DataDir, "prep-state.json");

    [Fact]
    public void The_state_file_outlives_a_run_that_died_and_is_put_back_at_the_next_start()
    {
        try
        {
            // 80 is the starting brightness that every restore must return to.
            Assert.Equal(80, Display.GetBrightness());
            var died = new SystemPrep();
            died.Apply(false, [], false, [], "BestPerformance", true);   // no powrprof here: a warning, and on
            died.RememberBrightness(Display.GetBrightness());
            Display.SetBrightness(20);
            // Disposing without Restore leaves the state file behind, as a run that died would.
            died.Dispose();
            Assert.True(File.Exists(StatePath));

            // Also a power mode recorded on AC, which this machine cannot put back.
            File.WriteAllText(StatePath, File.ReadAllText(StatePath)
                .Replace("\"PreviousOverlay\": null", "\"PreviousOverlay\": \"ded574b5-45a0-4f42-8737-46345c09c238\"")
                .Replace("\"OverlayWasOnAc\": null", "\"OverlayWasOnAc\": true"));
            SystemPrep.RestoreLeftovers();
            Assert.Equal(80, Display.GetBrightness());
            Assert.False(File.Exists(StatePath));

            using var prep = new SystemPrep();
            prep.RememberBrightness(Display.GetBrightness());
            Display.SetBrightness(35);
            prep.Restore();
            Assert.Equal(80, Display.GetBrightness());
            Assert.False(File.Exists(StatePath));
        }
        finally { TestSupport.ResetMachine(); }
    }

    [Fact]
    public void Closing_an_app_closes_a_process_of_that_name()
    {
        // A random name ensures no other process matches it.
        var name = "rb" + Guid.NewGuid().ToString("N")[..8];
        var exe = Path.Combine(TestSupport.NewDir(), name);
        File.Copy("/bin/sleep", exe);
        using var app = Process.Start(exe, "60");
        // The pause lets the copy start before Apply looks for it.
        Thread.Sleep(500);

        using var prep = new SystemPrep();
        // The third argument and the name list make Apply close processes with that name; the
        // power mode is left "Unchanged".
        prep.Apply(false, [], true, [name], "Unchanged", false);
        Assert.True(app.WaitForExit(1000));
        prep.Restore();
    }

    [Fact]
    public async Task Waiting_for_idle_returns_when_idle_and_gives_up_at_its_timeout()
    {
        var status = new List<string>();
        // The arguments are the load threshold in percent, the settle time and the timeout in
        // seconds; a load cannot exceed 101%, so idle is reached at once.
        await SystemPrep.WaitForIdleAsync(101, 1, 30, status.Add, CancellationToken.None);
        Assert.Equal("System is idle.", status.Last());

        var lines = new List<string>();
        Log.Line += lines.Add;
        var clock = Stopwatch.StartNew();
        // With threshold 0, a 5 s settle and a 2 s timeout, the wait gives up at 2 s, logs a
        // warning and carries on.
        try { await SystemPrep.WaitForIdleAsync(0, 5, 2, status.Add, CancellationToken.None); }
        finally { Log.Line -= lines.Add; }
        // Finishing between 2 and 5 s shows the timeout ended the wait before the settle time
        // could.
        Assert.InRange(clock.Elapsed.TotalSeconds, 2, 5);
        Assert.Contains(lines, l => l.Contains("WARNING: CPU load did not stay below 0% for 5 s within 2 s; going on"));
    }
}
