/*
 * Tests PackageManager, BenchSession.InstallAsync and Uninstaller against the real package root;
 * each test first asserts the root is absent and deletes it in a finally step. CinebenchZip builds
 * a zip with Cinebench.exe one folder down, Cinebench describes a zip package for it with an
 * optional URL and hash, and ShaOf hashes bytes through a temporary file. The install test serves
 * the zip once from a loopback HttpListener and follows it through download, hash check, unpacking
 * and the installed.json record. The uninstall test installs from a copy already in Downloads and
 * then removes it. The acquire test checks the cases in which a file is refused.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using ReviewBench.Core;
using Xunit;

namespace ReviewBench.Tests;

public class PackageManagerTests
{
    /// <summary>
    /// The 20-second timeout makes a request that never gets an answer fail the test instead of
    /// hanging it.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>A zip holding Cinebench.exe one folder down, as the vendor's zip does.</summary>
    private static byte[] CinebenchZip()
    {
        using var ms = new MemoryStream();
        // The archive has to be disposed before ToArray so its central directory is written to the
        // stream, hence the inner using block.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("Cinebench 2024/Cinebench.exe").Open()))
            w.Write("MZ stand-in");
        return ms.ToArray();
    }

    /// <summary>
    /// URL and hash default to empty; Folder names the directory under ToolsDir that the zip is
    /// unpacked into.
    /// </summary>
    private static Package Cinebench(string url = "", string sha256 = "") => new()
    {
        Id = "cinebench2024", Name = "Cinebench 2024", Arch = PackageManager.Arch, FileName = "Cinebench2024_win.zip",
        Url = url, Sha256 = sha256, Install = "zip", Folder = "Cinebench2024",
    };

    private static PackageManager Manager(AppSettings settings, params Package[] packages) =>
        new(new Manifest { Packages = [.. packages] }, settings, Http);

    private static async Task<string> ShaOf(byte[] bytes)
    {
        var path = Path.Combine(TestSupport.NewDir(), "f");
        File.WriteAllBytes(path, bytes);
        return await Hashing.Sha256FileAsync(path, CancellationToken.None);
    }

    [Fact]
    public async Task Install_only_downloads_verifies_unpacks_and_records_Cinebench()
    {
        Assert.False(Directory.Exists(PackageManager.RootDir));
        var zip = CinebenchZip();
        var root = TestSupport.LoopbackRoot();
        using var listener = new HttpListener();
        listener.Prefixes.Add(root);
        listener.Start();
        // The server answers exactly one request and then ends; the later Wait checks that it did.
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.ContentLength64 = zip.Length;
            await context.Response.OutputStream.WriteAsync(zip, 0, zip.Length);
            context.Response.Close();
        });

        try
        {
            var settings = new AppSettings { InstallMissing = true, AllowDownloads = true, StrictHashes = true };
            // StrictHashes is on and the hash is given in upper case, so the install succeeding
            // shows the hash comparison ignores case.
            var packages = Manager(settings, Cinebench(root + "cb.zip", (await ShaOf(zip)).ToUpperInvariant()));
            // Null goes in for the two run callbacks; installing completes without them.
            var session = new BenchSession(settings, packages, Http, null!, null!, _ => Task.FromResult(true));
            var statuses = new List<string>();
            session.Status += s => { lock (statuses) statuses.Add(s); };
            var benchmark = new CinebenchBenchmark(2024);

            var ready = await session.InstallAsync([benchmark], CancellationToken.None);
            Assert.True(serve.Wait(TimeSpan.FromSeconds(10)));

            Assert.Same(benchmark, Assert.Single(ready));
            // Progress reports arrive asynchronously, so the status list is polled for up to 5 s
            // for the 100% download line.
            Assert.True(SpinWait.SpinUntil(() => { lock (statuses) return statuses.Any(s => s.StartsWith("Downloading Cinebench 2024: 100")); }, 5000));
            Assert.True(File.Exists(Path.Combine(PackageManager.DownloadsDir, "Cinebench2024_win.zip")));
            // Locate finds the exe inside the "Cinebench 2024" folder kept from the zip, below the
            // package folder.
            Assert.Equal(Path.Combine(PackageManager.ToolsDir, "Cinebench2024", "Cinebench 2024", "Cinebench.exe"), benchmark.Locate());
            Assert.Contains("cinebench2024", File.ReadAllText(Path.Combine(PackageManager.RootDir, "installed.json")));
            Assert.StartsWith("downloaded: ", packages.Describe(packages.PackageFor("cinebench2024")!));

            // The manifest shipped beside the program has a package for every benchmark on this architecture.
            var shipped = new PackageManager(Manifest.Load(AppContext.BaseDirectory), settings, Http);
            // The manifest loaded from the program's base directory must have a package for every
            // benchmark's PackageId on this architecture.
            Assert.All(Benchmark.All, b => Assert.NotNull(shipped.PackageFor(b.PackageId)));
        }
        finally
        {
            listener.Stop();
            if (Directory.Exists(PackageManager.RootDir)) Directory.Delete(PackageManager.RootDir, recursive: true);
        }
    }

    [Fact]
    public async Task Uninstall_removes_the_tool_and_downloads_then_tidies_the_root()
    {
        Assert.False(Directory.Exists(PackageManager.RootDir));
        try
        {
            // A copy already in Downloads is installed without downloads allowed.
            Directory.CreateDirectory(PackageManager.DownloadsDir);
            // With default settings, downloads are off, so acquiring the package depends on this
            // file.
            File.WriteAllBytes(Path.Combine(PackageManager.DownloadsDir, "Cinebench2024_win.zip"), CinebenchZip());
            var packages = Manager(new AppSettings(), Cinebench());
            var package = packages.PackageFor("cinebench2024")!;
            // The path AcquireAsync returns is handed straight to InstallAsync.
            await packages.InstallAsync(package, await packages.AcquireAsync(package, new Progress<double>(), CancellationToken.None), CancellationToken.None);

            // Only what this test made: the machine may hold its own Geekbench or 7-Zip uninstall entries.
            static bool Ours(RemovableItem i) => i.Id is "cinebench2024" or "downloads";
            var found = Uninstaller.Discover().Where(Ours).ToList();
            // Exactly these two items are found, in this order, and both are marked as installed
            // by the program.
            Assert.Equal(new[] { "cinebench2024", "downloads" }, found.Select(i => i.Id));
            Assert.All(found, i => Assert.True(i.InstalledByReviewBench));
            foreach (var item in found) await item.RemoveAsync(CancellationToken.None);
            // After the items are removed, CleanUpRoot leaves no package root behind.
            Uninstaller.CleanUpRoot();

            Assert.False(Directory.Exists(PackageManager.RootDir));
            Assert.Null(new CinebenchBenchmark(2024).Locate());
            Assert.DoesNotContain(Uninstaller.Discover(), Ours);
        }
        finally
        {
            if (Directory.Exists(PackageManager.RootDir)) Directory.Delete(PackageManager.RootDir, recursive: true);
        }
    }

    [Fact]
    public async Task Acquire_refuses_unverifiable_missing_and_mismatched_files()
    {
        Assert.False(Directory.Exists(PackageManager.RootDir));
        var local = Path.Combine(PackageManager.DownloadsDir, "Cinebench2024_win.zip");
        try
        {
            // Strict checks refuse a package that publishes no hash, even before looking for the file.
            var strict = Manager(new AppSettings { StrictHashes = true, AllowDownloads = true });
            // The refusal comes before any request, so the port-9 URL is never contacted.
            await Assert.ThrowsAsync<InvalidDataException>(() => strict.AcquireAsync(Cinebench("http://127.0.0.1:9/x.zip"), new Progress<double>(), CancellationToken.None));

            // Downloads off and no local copy: told where to put it, and nothing is created.
            var offline = Manager(new AppSettings());
            // The message names DownloadsDir so the user knows where to place the file; Describe
            // reports that downloads are off.
            var missing = await Assert.ThrowsAsync<FileNotFoundException>(() => offline.AcquireAsync(Cinebench(), new Progress<double>(), CancellationToken.None));
            Assert.Contains(PackageManager.DownloadsDir, missing.Message);
            Assert.StartsWith("downloads are off", offline.Describe(Cinebench()));
            // The failed attempt must not create the package root.
            Assert.False(Directory.Exists(PackageManager.RootDir));

            // A local copy whose hash differs from the published one is deleted.
            Directory.CreateDirectory(PackageManager.DownloadsDir);
            File.WriteAllBytes(local, CinebenchZip());
            // The hash of unrelated bytes cannot match the zip, so the local copy fails the check.
            var wrong = await ShaOf([1, 2, 3]);
            await Assert.ThrowsAsync<InvalidDataException>(() => offline.AcquireAsync(Cinebench(sha256: wrong), new Progress<double>(), CancellationToken.None));
            // The mismatched copy is deleted, not left for a later attempt.
            Assert.False(File.Exists(local));
        }
        finally
        {
            if (Directory.Exists(PackageManager.RootDir)) Directory.Delete(PackageManager.RootDir, recursive: true);
        }
    }
}
