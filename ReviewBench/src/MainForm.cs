/*
 * Builds the main window: it edits a shared AppSettings object through bound controls, starts the
 * long benchmark, install, battery, update and uninstall jobs, and shows per-metric results next
 * to a live log. Each settings control writes back to _s through a setter lambda as the user
 * changes it. Collect and _s.Save run before every job and on a normal close. Every job goes
 * through RunGuardedAsync, which owns the one CancellationTokenSource and the _running task,
 * switches buttons with SetBusy and refreshes package state when the job ends. Callbacks from
 * worker threads reach controls only through Ui or Invoke, and the startup steps wait until the
 * window is shown.
 */
using System.Diagnostics;
using ReviewBench.Core;

namespace ReviewBench;

/// <summary>The main window: settings, the long run, and the results table.</summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Shared settings object: every setter lambda built by the tab methods mutates it in place, so
    /// it must be loaded before any tab is built.
    /// </summary>
    readonly AppSettings _s;
    readonly Manifest _manifest;
    readonly HttpClient _http;
    readonly PackageManager _packages;

    readonly TextBox _log = new()
    {
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Vertical,
        Dock = DockStyle.Fill,
        Font = new Font("Consolas", 9f),
        BackColor = SystemColors.Window,
    };
    readonly Label _status = new() { AutoSize = true, Text = "Ready." };
    /// <summary>
    /// The scale is 0..1000 so a fractional progress p from 0 to 1 is shown as p * 1000; for
    /// example 0.374 becomes 374.
    /// </summary>
    readonly ProgressBar _progress = new() { Width = 260, Maximum = 1000 };
    /// <summary>
    /// A single &amp; in WinForms button text marks a mnemonic key, so it is doubled to display one
    /// ampersand.
    /// </summary>
    readonly Button _start = new() { Text = "Install && run benchmarks", AutoSize = true, Padding = new Padding(8, 2, 8, 2) };
    readonly Button _battery = new() { Text = "Start battery test", AutoSize = true, Padding = new Padding(8, 2, 8, 2) };
    readonly Button _installOnly = new() { Text = "Install only", AutoSize = true };
    readonly Button _stop = new() { Text = "Stop", AutoSize = true, Enabled = false };
    readonly Button _openResults = new() { Text = "Open results", AutoSize = true };
    readonly Button _uninstall = new() { Text = "Uninstall…", AutoSize = true };
    readonly Button _copyNotes = new() { Text = "Copy for notes", AutoSize = true, Enabled = false };
    readonly Label _resultsCaption = new()
    {
        Text = "Results appear here as each run finishes.",
        AutoSize = true,
        Dock = DockStyle.Bottom,
        Padding = new Padding(2, 2, 2, 6),
    };
    readonly ListView _results = new()
    {
        View = View.Details,
        Dock = DockStyle.Fill,
        FullRowSelect = true,
        GridLines = true,
    };
    /// <summary>
    /// Last list passed to ShowResults; "Copy for notes" reads it, and it starts empty so that
    /// button does nothing before any run.
    /// </summary>
    IReadOnlyList<RunResult> _currentResults = Array.Empty<RunResult>();
    readonly Panel _updateBanner = new() { Dock = DockStyle.Bottom, AutoSize = true, Visible = false, BackColor = Color.FromArgb(255, 244, 206), Padding = new Padding(8, 4, 8, 4) };
    readonly Label _updateText = new() { AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 12, 3) };
    readonly Button _updateNow = new() { Text = "Update now", AutoSize = true };
    readonly Button _updateLater = new() { Text = "Later", AutoSize = true };
    readonly Button _checkUpdates = new() { Text = "Check for updates", AutoSize = true };
    (UpdateFeed Feed, UpdateFile File)? _pendingUpdate;
    readonly ListView _packageList = new() { View = View.Details, Dock = DockStyle.Fill, FullRowSelect = true };
    /// <summary>
    /// Keyed by benchmark Id; Collect copies these controls' values back into _s before a job
    /// starts.
    /// </summary>
    readonly Dictionary<string, (CheckBox Enable, NumericUpDown Runs)> _benchControls = new();
    readonly Dictionary<string, Label> _installedLabels = new();
    /// <summary>
    /// Non-null only while RunGuardedAsync is running a job; the Stop button and FormClosing cancel
    /// through it.
    /// </summary>
    CancellationTokenSource? _cts;
    /// <summary>
    /// The job currently in flight; while it is set, closing is blocked and ApplyUpdateAsync
    /// returns without doing anything.
    /// </summary>
    Task? _running;
    /// <summary>
    /// Folder of the latest run or summarized battery test; "Open results" falls back to
    /// ResultsRoot while it is null.
    /// </summary>
    string? _lastResults;

    public MainForm()
    {
        _s = AppSettings.Load();
        _manifest = Manifest.Load(AppContext.BaseDirectory);
        // The timeout applies to each request made through this one shared client, so a single
        // download may run up to two hours before it is cancelled.
        _http = new HttpClient { Timeout = TimeSpan.FromHours(2) };
        // Settings, manifest and client must exist first because the package manager is built from
        // all three.
        _packages = new PackageManager(_manifest, _s, _http);
        // The header is set on the shared client instance, so requests made later by the package
        // manager carry it too.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ReviewBench/0.1");

        // Splitting on '+' drops build metadata from the version; "1.2.0+abc" would be shown as
        // "1.2.0".
        Text = $"Review Bench {Application.ProductVersion.Split('+')[0]} ({PackageManager.Arch})";
        Size = new Size(1000, 820);
        MinimumSize = new Size(820, 640);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.5f);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(BenchmarksTab());
        tabs.TabPages.Add(PrepTab());
        tabs.TabPages.Add(ToolsTab());
        tabs.TabPages.Add(BatteryTab());
        tabs.TabPages.Add(InstallTab());

        // The top pane holds the settings tabs; the bottom pane holds the results table and the
        // log side by side.
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 430 };
        split.Panel1.Controls.Add(tabs);
        var logGroup = new GroupBox { Text = "Log", Dock = DockStyle.Fill };
        logGroup.Controls.Add(_log);
        // Mono lays a docked multiline TextBox in a GroupBox out one line high until the group lays out again.
        Shown += (_, _) => logGroup.PerformLayout();

        var resultsGroup = new GroupBox { Text = "Results", Dock = DockStyle.Fill };
        _results.Columns.Add("Benchmark", 150);
        _results.Columns.Add("Metric", 200);
        _results.Columns.Add("Result", 90, HorizontalAlignment.Right);
        _results.Columns.Add("Runs", 70, HorizontalAlignment.Right);
        _results.Columns.Add("Each run", 220);
        var resultButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        resultButtons.Controls.Add(_copyNotes);
        // The Fill list is added first and the bottom-docked controls after it, so the list takes
        // only the space the caption and button row leave free.
        resultsGroup.Controls.Add(_results);
        resultsGroup.Controls.Add(resultButtons);
        resultsGroup.Controls.Add(_resultsCaption);

        var runAndLog = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterDistance = 560 };
        runAndLog.Panel1.Controls.Add(resultsGroup);
        runAndLog.Panel2.Controls.Add(logGroup);
        split.Panel2.Controls.Add(runAndLog);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8), WrapContents = true };
        // The progress bar and status label sit in the same wrapping row as the buttons.
        actions.Controls.AddRange([_start, _battery, _installOnly, _stop, _openResults, _uninstall, _progress, _status]);

        // The filled split is added first so it gets the space left after the bottom action row,
        // the update banner and the top header.
        Controls.Add(split);
        Controls.Add(actions);
        var updates = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false };
        updates.Controls.AddRange([_updateText, _updateNow, _updateLater]);
        _updateBanner.Controls.Add(updates);
        Controls.Add(_updateBanner);
        Controls.Add(Header());

        _updateNow.Click += async (_, _) => await ApplyUpdateAsync();
        _updateLater.Click += (_, _) => _updateBanner.Visible = false;
        _checkUpdates.Click += async (_, _) => await CheckForUpdatesAsync(userAsked: true);
        // The log arrives from worker threads; marshal onto the UI thread.
        Log.Line += AppendLog;
        _start.Click += async (_, _) => await RunBenchmarksAsync();
        _battery.Click += async (_, _) => await RunBatteryAsync();
        _installOnly.Click += async (_, _) => await InstallOnlyAsync();
        // Stop only requests cancellation; RunGuardedAsync logs "Stopped." once the job lets
        // OperationCanceledException surface.
        _stop.Click += (_, _) => { _cts?.Cancel(); _status.Text = "Stopping…"; };
        _openResults.Click += (_, _) => OpenFolder(_lastResults ?? _s.ResultsRoot);
        _uninstall.Click += async (_, _) => await UninstallAsync();
        _copyNotes.Click += (_, _) =>
        {
            if (_currentResults.Count == 0) return;
            Clipboard.SetText(ResultWriter.ToNotesList(_currentResults));
            _status.Text = "Results copied in the notes format.";
        };
        FormClosing += async (_, e) =>
        {
            // While a job runs, the close is cancelled and, after the user agrees, the job is
            // cancelled and awaited before Close is called again. Errors are swallowed here
            // because RunGuardedAsync already reports how the job ended.
            if (_running != null)
            {
                e.Cancel = true;
                if (MessageBox.Show(this, "A test is running. Stop it and exit?", Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                _cts?.Cancel();
                _status.Text = "Stopping and restoring system settings…";
                try { await _running; } catch { }
                Close();
                return;
            }
            // Settings are only collected and saved on a close that is not blocked by a running
            // job.
            Collect();
            _s.Save();
        };
        // Startup work waits for Shown so the window is on screen and the log handler is attached
        // before anything is logged.
        Shown += (_, _) => OnStartup();
    }

    void OnStartup()
    {
        SystemPrep.RestoreLeftovers();
        // A battery test the machine died in has no closing entries; complete its summary from what it logged.
        foreach (var dir in BatteryTest.FinalizeInterrupted(_s.ResultsRoot))
        {
            Log.Info("Summarized a battery test that ended in a shutdown: " + dir);
            // Each summarized folder overwrites the previous one, so "Open results" points at the
            // last folder yielded.
            _lastResults = dir;
        }
        RefreshPackages();
        Log.Info($"Ready. Review Bench {Updater.CurrentVersion}, architecture {PackageManager.Arch}. Results go to {_s.ResultsRoot}");
        // Not awaited; the check handles its expected failures itself and only logs them because
        // userAsked is false.
        if (_s.CheckForUpdates) _ = CheckForUpdatesAsync(userAsked: false);
    }

    Control Header()
    {
        // System details are read once, when the header is built, and are not refreshed later.
        var sys = SystemInfo.Collect();
        var model = SystemInfo.FriendlyModel(sys);
        var summary = $"{model}  ·  {sys.GetValueOrDefault("CPU")}  ·  {sys.GetValueOrDefault("Memory")}  ·  {sys.GetValueOrDefault("OS")}";
        var row = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3, Padding = new Padding(8, 8, 8, 0) };
        // Only the first column stretches, which pushes the device label and text box to the right
        // edge.
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        row.Controls.Add(new Label { Text = summary, AutoSize = true, Anchor = AnchorStyles.Left, Font = new Font(Font, FontStyle.Bold) }, 0, 0);
        row.Controls.Add(new Label { Text = "Device name for results:", AutoSize = true, Anchor = AnchorStyles.Right }, 1, 0);
        // The model appears only as placeholder text; an empty box leaves _s.DeviceName empty.
        var device = new TextBox { Width = 220, Text = _s.DeviceName, PlaceholderText = model };
        device.TextChanged += (_, _) => _s.DeviceName = device.Text.Trim();
        row.Controls.Add(device, 2, 0);
        return row;
    }

    // ---- Tabs ---------------------------------------------------------------------------------

    TabPage BenchmarksTab()
    {
        var page = new TabPage("Benchmarks");
        var grid = Grid(page, columns: 4);
        grid.Controls.Add(Bold("Run"), 0, 0);
        grid.Controls.Add(Bold("Runs"), 1, 0);
        grid.Controls.Add(Bold("Installed"), 2, 0);
        grid.Controls.Add(Bold("Notes"), 3, 0);
        int row = 1;
        foreach (var b in Benchmark.All)
        {
            // Requires the settings to hold an entry for every benchmark Id; a missing one throws
            // from the indexer.
            var cfg = _s.Benchmarks[b.Id];
            var check = new CheckBox { Text = b.DisplayName, Checked = cfg.Enabled, AutoSize = true };
            // NumericUpDown rejects a Value outside Minimum..Maximum, so the stored count is
            // clamped; a saved 0 shows as 1 and 50 as 20, and Collect later writes the clamped
            // number back.
            var runs = new NumericUpDown { Minimum = 1, Maximum = 20, Value = Math.Clamp(cfg.Runs, 1, 20), Width = 60 };
            check.CheckedChanged += (_, _) => cfg.Enabled = check.Checked;
            runs.ValueChanged += (_, _) => cfg.Runs = (int)runs.Value;
            _benchControls[b.Id] = (check, runs);
            grid.Controls.Add(check, 0, row);
            grid.Controls.Add(runs, 1, row);
            // A null from Locate means the tool was not found; RefreshPackages recomputes this
            // text after every job.
            var installed = new Label { Text = b.Locate() == null ? "no" : "yes", AutoSize = true, Anchor = AnchorStyles.Left };
            _installedLabels[b.Id] = installed;
            grid.Controls.Add(installed, 2, row);
            grid.Controls.Add(new Label { Text = b.Description, AutoSize = true, Anchor = AnchorStyles.Left, MaximumSize = new Size(520, 0) }, 3, row);
            row++;
        }
        grid.Controls.Add(Hint("Runs happen in this order, each one after the system goes idle, with a cooldown between runs. The summary uses the median of all runs."), 0, row);
        // The hint was just placed at (0, row); fetching it back lets it span all four columns.
        grid.SetColumnSpan(grid.GetControlFromPosition(0, row)!, 4);
        return page;
    }

    TabPage PrepTab()
    {
        var page = new TabPage("System prep");
        var grid = Grid(page, columns: 2);
        int row = 0;
        // An unknown saved mode shows as the first choice, but _s keeps the saved text until the
        // user picks another item.
        Row(grid, ref row, "Power mode while benchmarking", Combo(new[] { "BestPerformance", "Balanced", "BestEfficiency", "Unchanged" }, _s.BenchPowerMode, v => _s.BenchPowerMode = v));
        Row(grid, ref row, "", Check("Require AC power (prompt if on battery)", _s.RequireAcPower, v => _s.RequireAcPower = v));
        Row(grid, ref row, "Cooldown between runs (s)", Number(0, 1800, _s.CooldownSeconds, v => _s.CooldownSeconds = v));
        Row(grid, ref row, "Idle threshold (% CPU)", Number(1, 100, _s.IdleThresholdPercent, v => _s.IdleThresholdPercent = v));
        Row(grid, ref row, "Must stay idle for (s)", Number(0, 600, _s.IdleSettleSeconds, v => _s.IdleSettleSeconds = v));
        Row(grid, ref row, "Give up waiting after (s)", Number(10, 3600, _s.IdleTimeoutSeconds, v => _s.IdleTimeoutSeconds = v));
        Row(grid, ref row, "", Check("Stop background services (restarted afterwards)", _s.StopBackgroundServices, v => _s.StopBackgroundServices = v));
        Row(grid, ref row, "Services", ListField(_s.ServicesToStop, v => _s.ServicesToStop = v));
        Row(grid, ref row, "", Check("Close background apps (not reopened afterwards)", _s.CloseBackgroundApps, v => _s.CloseBackgroundApps = v));
        Row(grid, ref row, "App process names", ListField(_s.AppsToClose, v => _s.AppsToClose = v));
        return page;
    }

    TabPage ToolsTab()
    {
        var page = new TabPage("Geekbench / Cinebench / 7-Zip");
        var grid = Grid(page, columns: 2);
        int row = 0;
        Row(grid, ref row, "", Hint("The free Geekbench command-line tool uploads every result to the public Geekbench Browser. For embargoed laptops add a Pro key (results stay local) or leave uploads off and Geekbench is skipped."));
        Row(grid, ref row, "", Check("Allow public Geekbench upload when no Pro key is set", _s.GeekbenchAllowUpload, v => _s.GeekbenchAllowUpload = v));
        Row(grid, ref row, "Geekbench 6 Pro email", TextField(_s.Geekbench6Email, v => _s.Geekbench6Email = v));
        // Only the protected form of the key reaches this method and the box; the key itself is
        // never put back into the text box.
        Row(grid, ref row, "Geekbench 6 Pro key", Secret(_s.Geekbench6KeyProtected, v => _s.Geekbench6KeyProtected = v));
        Row(grid, ref row, "Geekbench 7 Pro email", TextField(_s.Geekbench7Email, v => _s.Geekbench7Email = v));
        Row(grid, ref row, "Geekbench 7 Pro key", Secret(_s.Geekbench7KeyProtected, v => _s.Geekbench7KeyProtected = v));
        Row(grid, ref row, "", Check("Cinebench single-core test", _s.CinebenchSingleCore, v => _s.CinebenchSingleCore = v));
        Row(grid, ref row, "", Check("Cinebench multi-core test", _s.CinebenchMultiCore, v => _s.CinebenchMultiCore = v));
        Row(grid, ref row, "Cinebench minimum duration (s, 0 = default)", Number(0, 3600, _s.CinebenchMinDurationSeconds, v => _s.CinebenchMinDurationSeconds = v));
        Row(grid, ref row, "7-Zip arguments", TextField(_s.SevenZipArgs, v => _s.SevenZipArgs = v));
        Row(grid, ref row, "Results folder", TextField(_s.ResultsRoot, v => _s.ResultsRoot = v));
        return page;
    }

    TabPage BatteryTab()
    {
        var page = new TabPage("Battery test");
        var grid = Grid(page, columns: 2);
        int row = 0;
        Row(grid, ref row, "", Hint("Charge to 100%, unplug, and start. A full-screen workload runs while the battery level is logged every interval. The log is saved to disk after every reading, so if the laptop dies, the next launch summarizes it. Press Esc to stop."));
        Row(grid, ref row, "Workload", Combo(new[] { "web", "video", "idle" }, _s.BatteryWorkload, v => _s.BatteryWorkload = v));
        Row(grid, ref row, "Web: seconds per page", Number(10, 600, _s.BatteryPageSeconds, v => _s.BatteryPageSeconds = v));
        var video = TextField(_s.BatteryVideoPath, v => _s.BatteryVideoPath = v);
        var browse = new Button { Text = "Browse…", AutoSize = true };
        browse.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog { Filter = "Video|*.mp4;*.webm;*.mkv;*.mov|All files|*.*" };
            // Setting the box text fires its TextChanged handler, which stores the trimmed path in
            // _s.
            if (dialog.ShowDialog(this) == DialogResult.OK) video.Text = dialog.FileName;
        };
        var videoRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        videoRow.Controls.AddRange([video, browse]);
        Row(grid, ref row, "Video: file to loop", videoRow);
        Row(grid, ref row, "", Check("Set screen brightness", _s.BatterySetBrightness, v => _s.BatterySetBrightness = v));
        Row(grid, ref row, "Brightness (%)", Number(0, 100, _s.BatteryBrightnessPercent, v => _s.BatteryBrightnessPercent = v));
        Row(grid, ref row, "Power mode", Combo(new[] { "Balanced", "BestEfficiency", "BestPerformance", "Unchanged" }, _s.BatteryPowerMode, v => _s.BatteryPowerMode = v));
        Row(grid, ref row, "Stop at battery % (0 = run until shutdown)", Number(0, 50, _s.BatteryStopPercent, v => _s.BatteryStopPercent = v));
        Row(grid, ref row, "Log every (s)", Number(10, 600, _s.BatteryIntervalSeconds, v => _s.BatteryIntervalSeconds = v));
        Row(grid, ref row, "", Check("Turn off automatic Battery Saver during the test", _s.BatteryDisableBatterySaver, v => _s.BatteryDisableBatterySaver = v));
        Row(grid, ref row, "", Check("Apply system prep (stop services, close apps)", _s.BatteryQuietSystem, v => _s.BatteryQuietSystem = v));
        return page;
    }

    TabPage InstallTab()
    {
        var page = new TabPage("Install");
        var top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(8) };
        var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
        actions.Controls.Add(Check("Install missing benchmarks", _s.InstallMissing, v => _s.InstallMissing = v));
        // Besides storing the flag, this rebuilds the package list at once so its Source column is
        // recomputed for the new setting.
        actions.Controls.Add(Check("Allow downloads (web installer)", _s.AllowDownloads, v => { _s.AllowDownloads = v; RefreshPackages(); }));
        actions.Controls.Add(Check("Strict SHA-256 checks", _s.StrictHashes, v => _s.StrictHashes = v));
        actions.Controls.Add(Check("Check for app updates at launch", _s.CheckForUpdates, v => _s.CheckForUpdates = v));
        actions.Controls.Add(_checkUpdates);
        _packageList.Columns.Add("Package", 220);
        _packageList.Columns.Add("File", 280);
        _packageList.Columns.Add("Source", 360);
        top.Controls.Add(actions);
        top.Controls.Add(_packageList);
        // The checkbox row takes its natural height and the package list fills the rest of the
        // page.
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        top.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        page.Controls.Add(top);
        return page;
    }

    // ---- Actions ------------------------------------------------------------------------------

    void RefreshPackages()
    {
        // Only labels created by BenchmarksTab are updated; a benchmark without one is skipped.
        foreach (var b in Benchmark.All)
            if (_installedLabels.TryGetValue(b.Id, out var label))
                label.Text = b.Locate() == null ? "no" : "yes";
        _packageList.Items.Clear();
        foreach (var b in Benchmark.All)
        {
            var pkg = _packages.PackageFor(b.PackageId);
            // Precedence: a located tool shows "installed", otherwise a missing package for this
            // architecture is reported, and only then is the package described.
            var state = b.Locate() != null ? "installed" : pkg == null ? "no package for this architecture" : _packages.Describe(pkg);
            _packageList.Items.Add(new ListViewItem(new[] { pkg?.Name ?? b.DisplayName, pkg?.FileName ?? "", state }));
        }
    }

    async Task RunBenchmarksAsync()
    {
        // Syncing and saving first means the session sees the current controls and the settings
        // are on disk even if the run fails.
        Collect();
        _s.Save();
        var session = new BenchSession(_s, _packages, _http,
            AskManualAsync,
            ReadResultPageAsync,
            ConfirmAsync);
        session.Status += s => Ui(() => _status.Text = s);
        // Both handlers go through Ui because the session may raise them from worker threads.
        session.Progress += p => Ui(() => _progress.Value = (int)(p * 1000));
        // Show what has been measured so far even if a later run is cut short.
        session.ResultsChanged += results => Ui(() => ShowResults(results));
        // Clears the table and the notes button before a new run starts.
        ShowResults(Array.Empty<RunResult>());
        await RunGuardedAsync(async ct =>
        {
            await session.RunAsync(ct);
            // Read only after RunAsync completes; if it throws or is cancelled, _lastResults keeps
            // its previous value.
            _lastResults = session.ResultsDir;
            // Open the folder only when the run got far enough to produce a summary.
            if (_lastResults != null && File.Exists(Path.Combine(_lastResults, "summary.md"))) OpenFolder(_lastResults);
        });
    }

    async Task InstallOnlyAsync()
    {
        Collect();
        _s.Save();
        var session = new BenchSession(_s, _packages, _http, AskManualAsync, ReadResultPageAsync, ConfirmAsync);
        session.Status += s => Ui(() => _status.Text = s);
        await RunGuardedAsync(async ct =>
        {
            // Installs only the benchmarks whose checkbox is ticked, which Collect has just copied
            // into _s.
            var installed = await session.InstallAsync(Benchmark.All.Where(b => _s.Benchmarks[b.Id].Enabled), ct);
            Log.Info($"{installed.Count} benchmark(s) ready.");
        });
    }

    async Task RunBatteryAsync()
    {
        Collect();
        _s.Save();
        var test = new BatteryTest(_s, msg => ConfirmAsync(msg));
        test.Status += s => Ui(() => _status.Text = s);
        await RunGuardedAsync(async ct =>
        {
            await test.RunAsync(ct);
            _lastResults = test.ResultsDir;
            if (_lastResults != null && File.Exists(Path.Combine(_lastResults, "battery-summary.md"))) OpenFolder(_lastResults);
        });
    }

    async Task CheckForUpdatesAsync(bool userAsked)
    {
        try
        {
            // The check has its own 20-second limit and is not wired to Stop, because it does not
            // run through RunGuardedAsync.
            using var probe = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            _pendingUpdate = await Updater.CheckAsync(_http, _s.UpdateFeedUrl, probe.Token);
            if (_pendingUpdate is { } u)
            {
                _updateText.Text = $"Review Bench {u.Feed.Version} is available (you have {Updater.CurrentVersion})."
                    + (string.IsNullOrWhiteSpace(u.Feed.Notes) ? "" : "  " + u.Feed.Notes);
                _updateBanner.Visible = true;
                Log.Info("Update available: " + u.Feed.Version);
            }
            else if (userAsked)
            {
                MessageBox.Show(this, "You have the latest version (" + Updater.CurrentVersion + ").", Text);
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidDataException or System.Text.Json.JsonException)
        {
            if (userAsked) MessageBox.Show(this, "Could not check for updates: " + e.Message, Text);
            else Log.Info("Update check skipped: " + e.Message);
        }
    }

    async Task ApplyUpdateAsync()
    {
        // Nothing happens when no update is pending or while another job runs.
        if (_pendingUpdate is not { } u || _running != null) return;
        // Both banner buttons are disabled during the download; SetBusy(false) in RunGuardedAsync
        // re-enables "Update now".
        _updateNow.Enabled = _updateLater.Enabled = false;
        bool restarted = false;
        await RunGuardedAsync(async ct =>
        {
            // Progress<T> created here posts its callback to the UI thread; for example p = 0.42
            // shows as a 42 percent label and a bar value of 420.
            var progress = new Progress<double>(p =>
            {
                _status.Text = $"Downloading update: {p:P0}";
                _progress.Value = (int)(p * 1000);
            });
            await Updater.ApplyAsync(_http, u.Feed, u.File, progress, ct);
            // Set only if ApplyAsync returns without throwing; cancellation or an error leaves it
            // false and the banner buttons are enabled again.
            restarted = true;
        });
        // By this point RunGuardedAsync has cleared _running, so Close takes the normal save path.
        if (restarted) Close();
        else _updateNow.Enabled = _updateLater.Enabled = true;
    }

    async Task UninstallAsync()
    {
        var installed = Uninstaller.Discover();
        if (installed.Count == 0)
        {
            MessageBox.Show(this, "No benchmark tools from Review Bench were found on this PC.", Text);
            return;
        }
        using var dialog = new UninstallForm(installed);
        // A cancelled dialog or an empty selection ends the uninstall before any job starts.
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Selected.Count == 0) return;
        var selected = dialog.Selected;
        await RunGuardedAsync(async ct =>
        {
            foreach (var item in selected)
            {
                _status.Text = "Removing " + item.Name + "…";
                // A failure on one item is logged and the loop moves on. Cancellation is rethrown
                // so the loop stops, and CleanUpRoot is then skipped.
                try { await item.RemoveAsync(ct); }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { Log.Error(item.Name + ": " + e.Message); }
            }
            Uninstaller.CleanUpRoot();
            Log.Info("Uninstall finished.");
        });
    }

    /// <summary>Runs a task with Stop wired up and reports how it ended.</summary>
    async Task RunGuardedAsync(Func<CancellationToken, Task> work)
    {
        // There is a single token source, and SetBusy disables the buttons that start guarded
        // jobs, so only one guarded job holds it at a time.
        _cts = new CancellationTokenSource();
        SetBusy(true);
        // The work delegate is started before _running is set; an exception inside the async
        // delegate is carried by the task and caught at the await.
        var task = work(_cts.Token);
        _running = task;
        try
        {
            await task;
        }
        catch (OperationCanceledException)
        {
            Log.Warn("Stopped.");
        }
        catch (Exception e)
        {
            Log.Error(e.Message);
            MessageBox.Show(this, e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Cleanup order: the token source is disposed and cleared, the job is forgotten, the
            // buttons and status are reset, and installed state is refreshed.
            _cts.Dispose();
            _cts = null;
            _running = null;
            SetBusy(false);
            _status.Text = "Ready.";
            RefreshPackages();
        }
    }

    void ShowResults(IReadOnlyList<RunResult> results)
    {
        _currentResults = results;
        _copyNotes.Enabled = results.Count > 0;
        _results.BeginUpdate();
        _results.Items.Clear();
        // Results are grouped into metrics by ResultWriter; each grouped metric becomes one row.
        var summaries = ResultWriter.Summarize(results);
        foreach (var metric in summaries)
        {
            // The "(median)" suffix is added only when a metric has more than one run.
            var value = metric.Stats.Count == 1 ? metric.Display : metric.Display + " (median)";
            // Every individual run is formatted with the metric's own number of decimals and
            // listed in the "Each run" column.
            var each = string.Join(", ", metric.Values.Select(v => ResultWriter.Format(v, metric.Decimals)));
            _results.Items.Add(new ListViewItem(new[] { metric.Benchmark, metric.Metric, value, metric.Stats.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), each }));
        }
        _results.EndUpdate();
        _resultsCaption.Text = results.Count == 0
            ? "Results appear here as each run finishes."
            : summaries.Any(m => m.Stats.Count > 1)
                ? "With several runs, Result is the median (for two runs that equals the average). Full detail is in summary.md."
                : "Single-run results. Full detail is in summary.md.";
    }

    void SetBusy(bool busy)
    {
        // One chained assignment enables or disables all job-starting buttons together; Stop is
        // the opposite.
        _start.Enabled = _battery.Enabled = _installOnly.Enabled = _uninstall.Enabled = _checkUpdates.Enabled = _updateNow.Enabled = !busy;
        _stop.Enabled = busy;
        // The progress bar is reset only when work ends, not when it starts.
        if (!busy) _progress.Value = 0;
    }

    /// <summary>
    /// Invoke runs the dialog on the UI thread and blocks the calling thread until it closes; the
    /// answer is returned as an already completed task.
    /// </summary>
    Task<bool> ConfirmAsync(string message) => Task.FromResult(
        (bool)Invoke(() => MessageBox.Show(this, message, Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK));

    /// <summary>
    /// Same pattern as ConfirmAsync: the entry form runs on the UI thread and its result is cast to
    /// double[].
    /// </summary>
    Task<double[]> AskManualAsync(string benchmark, string[] metrics, string logPath, string? link) =>
        Task.FromResult<double[]>((double[])Invoke(() => ManualEntryForm.Ask(this, benchmark, metrics, logPath, link)));

    /// <summary>
    /// Invoke only starts the page read on the UI thread and hands back its task, which the caller
    /// then awaits.
    /// </summary>
    Task<SingleMulti?> ReadResultPageAsync(string url, CancellationToken ct) =>
        (Task<SingleMulti?>)Invoke(() => ResultPageReader.ReadGeekbenchAsync(url, ct));

    /// <summary>
    /// Copies every benchmark checkbox and run count into _s, so the settings match the controls
    /// even if a change handler never fired.
    /// </summary>
    void Collect()
    {
        foreach (var (id, (check, runs)) in _benchControls)
        {
            _s.Benchmarks[id].Enabled = check.Checked;
            _s.Benchmarks[id].Runs = (int)runs.Value;
        }
    }

    void AppendLog(string line) => Ui(() =>
    {
        _log.AppendText(line + Environment.NewLine);
        // Once the log passes 400,000 characters, only the last 200,000 are kept; at 400,050
        // characters the first 200,050 are dropped.
        if (_log.TextLength > 400_000) _log.Text = _log.Text[^200_000..];
    });

    void Ui(Action action)
    {
        // Late callbacks from workers after the form is disposed are ignored; calls from other
        // threads are posted with BeginInvoke and do not wait.
        if (IsDisposed) return;
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }

    static void OpenFolder(string path)
    {
        // The folder is created first so Explorer always has something to open; the quotes keep
        // paths with spaces as one argument.
        Directory.CreateDirectory(path);
        Process.Start(new ProcessStartInfo("explorer.exe", '"' + path + '"') { UseShellExecute = true });
    }

    // ---- Small layout helpers -------------------------------------------------------------------

    static TableLayoutPanel Grid(TabPage page, int columns)
    {
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = columns, AutoScroll = true, Padding = new Padding(10) };
        // Every column sizes to its content, and AutoScroll lets long forms scroll within the tab.
        for (int i = 0; i < columns; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        page.Controls.Add(grid);
        return grid;
    }

    static void Row(TableLayoutPanel grid, ref int row, string label, Control control)
    {
        // An empty label leaves column 0 blank, so checkboxes and hints line up with the input
        // column; the control always goes in column 1.
        if (label.Length > 0) grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 7, 12, 3) }, 0, row);
        grid.Controls.Add(control, 1, row);
        row++;
    }

    static Label Bold(string text) => new() { Text = text, AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };

    static Label Hint(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(760, 0),
        ForeColor = SystemColors.GrayText,
        Margin = new Padding(3, 6, 3, 8),
    };

    static CheckBox Check(string text, bool value, Action<bool> set)
    {
        var c = new CheckBox { Text = text, Checked = value, AutoSize = true };
        c.CheckedChanged += (_, _) => set(c.Checked);
        return c;
    }

    static NumericUpDown Number(int min, int max, int value, Action<int> set)
    {
        // Stored values are clamped into the allowed range because NumericUpDown rejects
        // out-of-range values; only later changes call the setter.
        var n = new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Clamp(value, min, max), Width = 90 };
        n.ValueChanged += (_, _) => set((int)n.Value);
        return n;
    }

    static ComboBox Combo(string[] items, string value, Action<string> set)
    {
        var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        c.Items.AddRange(items);
        // The handler is attached after the initial selection, so the fallback to items[0] does
        // not write to the settings.
        c.SelectedItem = items.Contains(value) ? value : items[0];
        c.SelectedIndexChanged += (_, _) => set((string)c.SelectedItem!);
        return c;
    }

    static TextBox TextField(string value, Action<string> set)
    {
        var t = new TextBox { Text = value, Width = 420 };
        t.TextChanged += (_, _) => set(t.Text.Trim());
        return t;
    }

    static TextBox Secret(string protectedValue, Action<string> setProtected)
    {
        // The box starts empty even when a key is saved; any edit re-protects the whole trimmed
        // text, and clearing it stores the protected empty string.
        var t = new TextBox { Width = 420, UseSystemPasswordChar = true, PlaceholderText = protectedValue.Length > 0 ? "(saved; type to replace, clear to remove)" : "" };
        t.TextChanged += (_, _) => setProtected(AppSettings.Protect(t.Text.Trim()));
        return t;
    }

    static TextBox ListField(List<string> values, Action<List<string>> set)
    {
        var t = new TextBox { Multiline = true, Width = 420, Height = 70, ScrollBars = ScrollBars.Vertical, Text = string.Join(", ", values) };
        // Entries are split on commas and line breaks, trimmed, and empty entries are dropped; for
        // example "a, b" followed by a new line and "c,," gives a, b, c.
        t.TextChanged += (_, _) => set(t.Text.Split(new[] { ',', '\n', '\r' }, StringSplitOptions.None).Select(s => s.Trim()).Where(s => s.Length > 0).ToList());
        return t;
    }
}
