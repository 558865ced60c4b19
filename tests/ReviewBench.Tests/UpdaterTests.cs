/*
 * Tests the update checker and installer against a loopback HttpListener that serves canned feed
 * pages and a download. Feeds maps request paths to a status and body, BackupOnLoopback records
 * every address the HttpClient asks for and reroutes any other host to the /backup page, and
 * Inline turns progress reports into direct calls. The first test checks which feeds yield an
 * offer and when the legacy feed is tried. The second checks that a failed hash or signature check
 * leaves no download, no .old file and the running executable unchanged.
 */
using System.Net;
using System.Net.Http;
using ReviewBench.Core;
using Xunit;

namespace ReviewBench.Tests;

public class UpdaterTests
{
    /// <summary>Serves path -> (status, body) on a loopback port until disposed.</summary>
    private sealed class Feeds : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Test code fills or replaces pages while the listener runs; a path with no entry is
        /// answered 404 with an empty body.
        /// </summary>
        public readonly Dictionary<string, (int Status, byte[] Body)> Pages = new();
        public readonly string Root;

        public Feeds()
        {
            Root = TestSupport.LoopbackRoot();
            // Root ends in a slash, which HttpListener requires of every prefix.
            _listener.Prefixes.Add(Root);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext c;
                    // Once Dispose closes the listener, the pending wait throws, which ends the
                    // serving loop.
                    try { c = await _listener.GetContextAsync(); } catch { return; }
                    var (status, body) = Pages.TryGetValue(c.Request.Url.AbsolutePath, out var page) ? page : (404, Array.Empty<byte>());
                    c.Response.StatusCode = status;
                    c.Response.ContentLength64 = body.Length;
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            });
        }

        /// <summary>
        /// Builds a feed whose only file entry is keyed by arch, so a feed built for another
        /// architecture offers nothing to this machine.
        /// </summary>
        public void Feed(string path, string version, string arch = "x64", int status = 200) =>
            Pages[path] = (status, System.Text.Encoding.UTF8.GetBytes($$"""
                { "version": "{{version}}", "notes": "Faster idle wait.",
                  "files": { "{{arch}}": { "url": "https://bench.example/rb.exe", "sha256": "ab12", "size": 1 } } }
                """));

        public void Dispose() => _listener.Close();
    }

    /// <summary>Loopback goes out as asked; the backup feed's host is answered from the loopback /backup page, so no test needs DNS.</summary>
    private sealed class BackupOnLoopback(string root, List<string> asked) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            asked.Add(request.RequestUri!.ToString());
            // The address is recorded before the rewrite, so asked holds the legacy feed URL even
            // though the loopback /backup page answers it.
            if (request.RequestUri.Host != "127.0.0.1") request.RequestUri = new Uri(root + "backup");
            return base.SendAsync(request, ct);
        }
    }

    /// <summary>
    /// Calls report directly on the reporting thread, so the flag it sets is already current when
    /// ApplyAsync returns.
    /// </summary>
    private sealed class Inline(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }

    /// <summary>
    /// Each read makes a new token that cancels after 20 seconds, bounding a single call.
    /// </summary>
    private static CancellationToken Bounded => new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token;

    [Fact]
    public async Task CheckAsync_offers_only_a_newer_build_for_this_architecture_and_falls_back_only_on_a_network_error()
    {
        using var feeds = new Feeds();
        var asked = new List<string>();
        using var http = new HttpClient(new BackupOnLoopback(feeds.Root, asked));
        var arch = PackageManager.Arch;
        feeds.Feed("/newer", "999.0.0", arch);
        feeds.Feed("/same", Updater.CurrentVersion, arch);
        feeds.Feed("/other-arch", "999.0.0", arch == "x64" ? "arm64" : "x64");
        feeds.Feed("/broken", "999.0.0", arch, status: 500);
        feeds.Feed("/backup", "999.1.0", arch);

        var update = await Updater.CheckAsync(http, feeds.Root + "newer", Bounded);
        Assert.Equal("999.0.0", update!.Value.Feed.Version);
        Assert.Equal("Faster idle wait.", update.Value.Feed.Notes);
        Assert.Equal("https://bench.example/rb.exe", update.Value.File.Url);
        // A feed carrying the current version is not newer, so no update is offered.
        Assert.Null(await Updater.CheckAsync(http, feeds.Root + "same", Bounded));
        Assert.Null(await Updater.CheckAsync(http, feeds.Root + "other-arch", Bounded));
        Assert.DoesNotContain(Updater.LegacyFeedUrl, asked);   // a feed that loaded is the answer

        // A server error is an HttpRequestException, so the backup feed answers instead...
        Assert.Equal("999.1.0", (await Updater.CheckAsync(http, feeds.Root + "broken", Bounded))!.Value.Feed.Version);
        Assert.Equal(Updater.LegacyFeedUrl, asked.Last());
        // ...and when the backup fails as well, the error reaches the caller (the window says so, or logs it at start).
        feeds.Feed("/backup", "999.1.0", arch, status: 500);
        await Assert.ThrowsAsync<HttpRequestException>(() => Updater.CheckAsync(http, feeds.Root + "broken", Bounded));
    }

    [Fact]
    public async Task ApplyAsync_refuses_a_wrong_hash_or_an_unsigned_file_and_deletes_the_download()
    {
        using var feeds = new Feeds();
        using var http = new HttpClient();
        // 3 << 20 is 3,145,728 bytes, and the fixed seed 7 makes the body the same on every run.
        var body = new byte[3 << 20];
        new Random(7).NextBytes(body);
        feeds.Pages["/rb.exe"] = (200, body);
        var exe = System.Windows.Forms.Application.ExecutablePath;
        var exeBytes = File.ReadAllBytes(exe);
        var download = exe + ".download";
        var feed = new UpdateFeed { Version = "999.0.0" };
        var sawDownload = false;
        // Becomes true only if progress reaches 1 while the .download file exists beside the
        // executable path.
        var progress = new Inline(p => sawDownload |= p >= 1 && File.Exists(download));

        var wrongHash = new UpdateFile { Url = feeds.Root + "rb.exe", Sha256 = new string('0', 64), Size = body.Length };
        var e = await Assert.ThrowsAsync<InvalidDataException>(() => Updater.ApplyAsync(http, feed, wrongHash, progress, Bounded));
        Assert.Contains("SHA-256", e.Message);
        Assert.True(sawDownload);   // written beside the running program, not beside the runtime that hosts it
        Assert.False(File.Exists(download));

        // The right hash still needs a signature Windows trusts (here there is no wintrust at all).
        var unsigned = new UpdateFile { Url = wrongHash.Url, Sha256 = string.Concat(System.Security.Cryptography.SHA256.Create().ComputeHash(body).Select(b => b.ToString("x2"))), Size = body.Length };
        // ThrowsAny is used because the type of the signature failure is not pinned down.
        await Assert.ThrowsAnyAsync<Exception>(() => Updater.ApplyAsync(http, feed, unsigned, progress, Bounded));
        Assert.False(File.Exists(download));
        // A refused update must not have moved the running program aside to .old.
        Assert.False(File.Exists(exe + ".old"));
        Assert.Equal(exeBytes, File.ReadAllBytes(exe));
    }
}
