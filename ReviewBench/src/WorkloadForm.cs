/*
 * Shows the page the battery test plays in a borderless, maximized, topmost window hosting
 * WebView2. StartAsync copies the embedded "battery/" resources to a data folder, serves them from
 * bench.local, and opens the idle, video or web page chosen in settings. The caller polls
 * WaitForStopAsync between readings and can push text to the page with ShowStatus. Escape or a
 * "stop" message from the page asks for confirmation, while closing the window stops without
 * asking; both set StopRequested and complete the shared stop task.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ReviewBench;

/// <summary>
/// Full-screen page the battery test plays.
/// </summary>
public sealed class WorkloadForm : Form
{
    private readonly AppSettings _settings;
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting the stop from running inline inside
    /// TrySetResult on the UI thread.
    /// </summary>
    private readonly TaskCompletionSource _stop = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public bool StopRequested { get; private set; }

    public WorkloadForm(AppSettings settings)
    {
        _settings = settings;
        Text = "Review Bench battery workload";
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        TopMost = true;
        KeyPreview = true;
        BackColor = Color.Black;
        Controls.Add(_web);
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) AskStop(); };
        // Closing the window counts as a stop without a confirmation prompt.
        FormClosing += (_, _) => { StopRequested = true; _stop.TrySetResult(); };
    }

    public async Task StartAsync()
    {
        var assets = ExtractAssets();
        var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppSettings.DataDir, "WebView2"));
        await _web.EnsureCoreWebView2Async(env);
        var core = _web.CoreWebView2;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;

        core.SetVirtualHostNameToFolderMapping("bench.local", assets, CoreWebView2HostResourceAccessKind.Allow);
        core.WebMessageReceived += (_, e) => { if (e.TryGetWebMessageAsString() == "stop") AskStop(); };

        // Any value other than "video" or "idle", including null, opens the web page with the
        // configured seconds, for example "web.html?seconds=30".
        var url = _settings.BatteryWorkload switch
        {
            "video" => VideoUrl(core),
            "idle" => "https://bench.local/idle.html",
            _ => $"https://bench.local/web.html?seconds={_settings.BatteryPageSeconds}",
        };
        core.Navigate(url);
    }

    private string VideoUrl(CoreWebView2 core)
    {
        var dir = Path.GetDirectoryName(_settings.BatteryVideoPath)!;
        core.SetVirtualHostNameToFolderMapping("media.local", dir, CoreWebView2HostResourceAccessKind.Allow);
        var src = "https://media.local/" + Uri.EscapeDataString(Path.GetFileName(_settings.BatteryVideoPath));
        return "https://bench.local/video.html?src=" + Uri.EscapeDataString(src);
    }

    public void ShowStatus(string text)
    {
        // Does nothing before StartAsync has created the WebView2 core or after the form is
        // disposed.
        if (IsDisposed || _web.CoreWebView2 is null)
            return;
        // Serializing the text makes quotes and newlines a valid JavaScript string; the call does
        // nothing if the page defines no benchStatus, and the result is not awaited.
        _ = _web.CoreWebView2.ExecuteScriptAsync("window.benchStatus && window.benchStatus(" + JsonSerializer.Serialize(text) + ")");
    }

    public async Task WaitForStopAsync(TimeSpan interval, CancellationToken ct)
    {
        // Returns after the interval or as soon as a stop is requested; WhenAny does not rethrow a
        // cancelled delay, so cancellation is raised by the next line.
        await Task.WhenAny(Task.Delay(interval, ct), _stop.Task);
        ct.ThrowIfCancellationRequested();
    }

    private void AskStop()
    {
        var r = MessageBox.Show(this, "Stop the battery test now? The log so far is kept.", "Review Bench",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (r == DialogResult.Yes)
        {
            StopRequested = true;
            _stop.TrySetResult();
        }
    }

    private static string ExtractAssets()
    {
        var dir = Path.Combine(AppSettings.DataDir, "battery-assets");
        Directory.CreateDirectory(dir);
        var asm = typeof(WorkloadForm).Assembly;
        foreach (var resource in asm.GetManifestResourceNames().Where(n => n.StartsWith("battery/", StringComparison.Ordinal)))
        {
            using var src = asm.GetManifestResourceStream(resource)!;
            // The "battery/" prefix is cut off so each resource lands directly in the assets
            // folder, and File.Create overwrites copies left by earlier starts.
            using var dst = File.Create(Path.Combine(dir, resource["battery/".Length..]));
            src.CopyTo(dst);
        }
        return dir;
    }
}
