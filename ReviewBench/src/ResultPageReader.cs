/*
 * Loads a result page in an off-screen WebView2 window and polls it once a second until a script
 * finds both headline scores, returning them as a SingleMulti. After 25 seconds without scores,
 * the window moves on screen and comes to the front so the reviewer can deal with the page. After
 * three minutes, if the window is closed, or if WebView2 fails, the read logs a warning and
 * returns null. Only caller cancellation propagates, and the window is always closed on the way
 * out.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using ReviewBench.Core;

namespace ReviewBench;

/// <summary>Reads a finished Geekbench result page through its WebView2 renderer.</summary>
public sealed class ResultPageReader : Form
{
    // We only reveal the page if it is holding up, so the window can't steal focus
    // from whatever the reviewer is doing while a run completes.
    private static readonly TimeSpan RevealAfter = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan GiveUpAfter = TimeSpan.FromMinutes(3);

    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };

    /// <summary>
    /// Placed at -32000, -32000 and kept off the taskbar, so the page loads and renders without
    /// being seen.
    /// </summary>
    private ResultPageReader()
    {
        Text = "Review Bench: reading Geekbench result";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        Location = new Point(-32000, -32000);
        Size = new Size(1280, 900);
        Controls.Add(_web);
    }

    public static async Task<SingleMulti?> ReadGeekbenchAsync(string url, CancellationToken ct)
    {
        using var form = new ResultPageReader();
        form.Show();

        try
        {
            // The browser profile lives in a WebView2 folder under AppSettings.DataDir.
            var environment = await CoreWebView2Environment.CreateAsync(
                null, Path.Combine(AppSettings.DataDir, "WebView2"));
            await form._web.EnsureCoreWebView2Async(environment);
            form._web.CoreWebView2.Navigate(url);

            var started = DateTime.UtcNow;
            var revealed = false;
            while (DateTime.UtcNow - started < GiveUpAfter && !form.IsDisposed)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), ct);
                if (form.IsDisposed) break;

                // The script pairs each .score element with the label in its next sibling and
                // keeps the first single-core and multi-core values. It returns null until both
                // are non-zero numbers. ExecuteScriptAsync returns JSON text, which the parser
                // turns into scores or null.
                var raw = await form._web.CoreWebView2.ExecuteScriptAsync(GeekbenchParser.BrowserScript);

                var scores = GeekbenchParser.ParseBrowserScriptResult(raw);
                if (scores is not null)
                    return scores;

                if (!revealed && DateTime.UtcNow - started > RevealAfter)
                {
                    revealed = true;
                    Log.Warn("Geekbench result page has not loaded its scores yet; showing it in case it needs attention");
                    form.Text = "Review Bench: complete any check on this page, then wait (it closes by itself)";
                    form.StartPosition = FormStartPosition.CenterScreen;
                    // Centres on the primary working area: for a 1920×1040 area and this 1280×900
                    // window, the location is (320, 70).
                    form.Location = new Point(
                        (Screen.PrimaryScreen!.WorkingArea.Width - form.Width) / 2,
                        (Screen.PrimaryScreen.WorkingArea.Height - form.Height) / 2);
                    form.TopMost = true;
                    form.Activate();
                }
            }

            Log.Warn($"Gave up reading {url}");
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warn($"Could not read {url} in WebView2: {ex.Message}");
            return null;
        }
        finally
        {
            // Closing here covers the success, give-up, error and cancellation paths alike; the
            // using statement then disposes the form.
            if (!form.IsDisposed) form.Close();
        }
    }
}
