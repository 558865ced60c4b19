/*
 * Tests saving and loading settings, protecting keys, start-up of the main window, ProcessRunner,
 * SystemInfo and Uninstaller.SplitCommand. The settings tests read and write the user copy at
 * AppSettings.DataDir/settings.json and delete it afterwards. StartTests builds MainForm through
 * TestSupport.RunWindow, closes it once it is shown, and checks that start-up summarized a battery
 * log left by a test that ended in a shutdown. The ProcessRunner tests call /bin/sh and
 * /bin/sleep, so they need a Unix-like host. SystemInfo reads a JSON file at
 * TestSupport.MachinePath whose keys are WMI class names.
 */
using System.Windows.Forms;
using ReviewBench.Core;
using Xunit;

namespace ReviewBench.Tests;

public class SettingsTests
{
    private static string UserCopy => Path.Combine(AppSettings.DataDir, "settings.json");

    [Fact]
    public void Saved_settings_come_back_from_the_user_copy()
    {
        // Loading first starts from the full defaults; one field and one benchmark entry are
        // changed before saving.
        var settings = AppSettings.Load();
        settings.DeviceName = "Review unit 7";
        settings.Benchmarks[Utility.SevenZip].Runs = 5;
        settings.Save();

        var loaded = AppSettings.Load();
        Assert.Equal("Review unit 7", loaded.DeviceName);
        // Looking up "7zip" reads back the same entry that was written through Utility.SevenZip.
        Assert.Equal(5, loaded.Benchmarks["7zip"].Runs);
        File.Delete(UserCopy);
    }

    [Fact]
    public void Load_normalizes_keys_results_folder_and_retired_feed()
    {
        Directory.CreateDirectory(AppSettings.DataDir);
        // The file holds one benchmark, a blank results folder and a feed URL that is not the
        // default, so Load must fill or replace each of them.
        File.WriteAllText(UserCopy, """
            { "benchmarks": { "geekbench6": { "enabled": false, "runs": 2 } }, "resultsRoot": " ",
              "updateFeedUrl": "https://legacy-feed.example/releases/latest.json" }
            """);
        var loaded = AppSettings.Load();
        // The file is deleted straight after Load so a failing assert does not leave it for other
        // tests.
        File.Delete(UserCopy);

        Assert.False(loaded.Benchmarks["geekbench6"].Enabled);
        // Every benchmark ID gets an entry even though the file listed only one.
        foreach (var benchmark in Benchmark.All) Assert.True(loaded.Benchmarks.ContainsKey(benchmark.Id));
        Assert.Equal(1, loaded.Benchmarks[Utility.PowerDraw].Runs);   // a missing key gets its built-in default
        // A blank results root is replaced by a "Review Bench" folder in Documents.
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Review Bench"), loaded.ResultsRoot);
        // The stored feed URL is replaced by Updater.DefaultFeedUrl.
        Assert.Equal(Updater.DefaultFeedUrl, loaded.UpdateFeedUrl);
    }

    [Fact]
    public void Keys_are_protected_and_anything_else_unprotects_to_empty()
    {
        // Protect must return text that differs from its input, and Unprotect must bring the input
        // back.
        var cipher = AppSettings.Protect("GB6-PRO-KEY");
        Assert.NotEqual("GB6-PRO-KEY", cipher);
        Assert.Equal("GB6-PRO-KEY", AppSettings.Unprotect(cipher));
        // Text that is not base64, and base64 of bytes Protect never made, both unprotect to ""
        // rather than throwing.
        Assert.Equal("", AppSettings.Unprotect("not base64!"));
        Assert.Equal("", AppSettings.Unprotect(Convert.ToBase64String([1, 2, 3, 4])));
    }
}

public class StartTests
{
    [Fact]
    public void The_main_window_opens_and_summarizes_a_battery_test_the_machine_died_in()
    {
        var root = TestSupport.NewDir();
        var died = Directory.CreateDirectory(Path.Combine(root, "battery")).FullName;
        // WriteLog writes a battery log with samples at 0 and 600 s into a folder under the
        // results root and returns the path of the summary checked below.
        var summary = BatteryTests.WriteLog(died, BatteryTests.Sample(0, 100, 56), BatteryTests.Sample(600, 90, 50.4));
        // Turning update checks off keeps start-up off the network; the saved file is deleted
        // after the window closes.
        new AppSettings { ResultsRoot = root, CheckForUpdates = false }.Save();
        var lines = new List<string>();
        void Add(string line) { lock (lines) lines.Add(line); }
        Log.Line += Add;
        Exception? error = null;
        var shown = false;
        // Exceptions on the UI thread go to Application.ThreadException; capturing the first one
        // lets the test assert there was none.
        ThreadExceptionEventHandler failed = (_, e) => error = e.Exception;
        Application.ThreadException += failed;
        // Built and run as Program.Main does; the window closes once its start-up has run.
        var ended = TestSupport.RunWindow(() =>
        {
            var form = new MainForm();
            // Closing on Shown ends the window once its start-up has run.
            form.Shown += (_, _) => { shown = true; form.Close(); };
            return form;
        });
        // The handlers are removed and the settings file deleted before any assert, so a failure
        // leaks neither.
        Application.ThreadException -= failed;
        Log.Line -= Add;
        File.Delete(Path.Combine(AppSettings.DataDir, "settings.json"));

        Assert.True(ended);
        Assert.Null(error);
        Assert.True(shown);
        Assert.Contains("- Ended: battery ran out", File.ReadAllText(summary));
        Assert.Contains(lines, l => l.Contains("Summarized a battery test that ended in a shutdown: " + died));
        Assert.Contains(lines, l => l.Contains("Ready. Review Bench"));
    }
}

public class ProcessRunnerTests
{
    [Fact]
    public async Task Output_and_error_lines_reach_the_caller_as_they_arrive()
    {
        var lines = new List<string>();
        // The shell writes one line to stdout and one to stderr and exits with 3; both lines reach
        // the callback, and stderr also appears in Output.
        var r = await ProcessRunner.RunAsync("/bin/sh", "-c \"echo Running Single-Core; echo warn >&2; exit 3\"",
            TimeSpan.FromSeconds(30), CancellationToken.None, lines.Add);
        Assert.Equal(3, r.ExitCode);
        Assert.False(r.TimedOut);
        Assert.Contains("Running Single-Core", lines);
        Assert.Contains("warn", lines);
        Assert.Contains("warn", r.Output);
    }

    [Fact]
    public async Task A_timeout_kills_the_tool_and_a_cancellation_is_rethrown()
    {
        var started = DateTime.UtcNow;
        // The 300 ms limit ends sleep 30: the result has TimedOut set and ExitCode -1 rather than
        // an exception, and finishing within 20 s shows the process was killed.
        var r = await ProcessRunner.RunAsync("/bin/sleep", "30", TimeSpan.FromMilliseconds(300), CancellationToken.None);
        Assert.True(r.TimedOut);
        Assert.Equal(-1, r.ExitCode);
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(20));

        // A cancelled token throws instead of returning a timed-out result.
        using var cts = new CancellationTokenSource(300);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            ProcessRunner.RunAsync("/bin/sleep", "30", TimeSpan.FromMinutes(1), cts.Token));
    }
}

public class SystemInfoTests
{
    [Fact]
    public void Collect_describes_the_machine_file()
    {
        // 34359738368 bytes is 32 × 1024³, shown as "32.0 GB"; the CPU name is trimmed; 30000 of
        // 60000 capacity gives "50%"; PowerOnline false gives "Battery"; both GPUs are joined with
        // "; ".
        File.WriteAllText(TestSupport.MachinePath, """
            { "Win32_ComputerSystem": [ { "Manufacturer": "Acme", "Model": "Book 14", "TotalPhysicalMemory": 34359738368 } ],
              "Win32_Processor": [ { "Name": "  Acme A1 Pro  ", "NumberOfCores": 10, "NumberOfLogicalProcessors": 12 } ],
              "Win32_VideoController": [ { "Name": "Acme iGPU", "DriverVersion": "1.2" }, { "Name": "Acme dGPU", "DriverVersion": "3.4" } ],
              "Win32_BIOS": [ { "SMBIOSBIOSVersion": "A.10" } ],
              "Win32_OperatingSystem": [ { "Caption": "Microsoft Windows 11 Home", "BuildNumber": "26100" } ],
              "BatteryStatus": [ { "RemainingCapacity": 30000, "DischargeRate": 7000, "PowerOnline": false } ],
              "BatteryFullChargedCapacity": [ { "FullChargedCapacity": 60000 } ] }
            """);
        try
        {
            var info = SystemInfo.Collect();
            Assert.Equal("32.0 GB", info["Memory"]);
            Assert.Equal("Acme A1 Pro", info["CPU"]);
            Assert.Equal("10 / 12", info["Cores / threads"]);
            Assert.Equal("Acme iGPU (driver 1.2); Acme dGPU (driver 3.4)", info["GPU"]);
            Assert.Equal("Battery", info["Power source"]);
            Assert.Equal("50%", info["Battery charge"]);
            Assert.Equal(PackageManager.Arch, info["Architecture"]);
            Assert.Equal("Acme Book 14", SystemInfo.FriendlyModel(info));
        }
        finally { TestSupport.ResetMachine(); }
    }

    [Fact]
    public void FriendlyModel_does_not_repeat_the_maker_and_falls_back_to_PC()
    {
        // The maker is not added again when the model already starts with it, regardless of case.
        Assert.Equal("ACME Book 14", SystemInfo.FriendlyModel(new() { ["Manufacturer"] = "Acme", ["Model"] = "ACME Book 14" }));
        // With neither maker nor model present, the result is "PC".
        Assert.Equal("PC", SystemInfo.FriendlyModel(new()));
    }
}

public class UninstallerTests
{
    /// <summary>
    /// The cases cover a quoted path, an unquoted path with spaces cut after ".exe", a bare exe
    /// name with no space before its argument, and a quoted path with no arguments, which gives "".
    /// </summary>
    [Theory]
    [InlineData("\"C:\\Program Files\\7-Zip\\Uninstall.exe\" /S", "C:\\Program Files\\7-Zip\\Uninstall.exe", "/S")]
    [InlineData("C:\\Program Files\\Geekbench 6\\uninstall.exe /S /x", "C:\\Program Files\\Geekbench 6\\uninstall.exe", "/S /x")]
    [InlineData("MsiExec.exe /X{1234}", "MsiExec.exe", "/X{1234}")]
    [InlineData("\"C:\\Tools\\remove.exe\"", "C:\\Tools\\remove.exe", "")]
    public void SplitCommand_separates_the_uninstaller_from_its_arguments(string command, string exe, string args) =>
        Assert.Equal((exe, args), Uninstaller.SplitCommand(command));
}
