/*
 * Fetches and installs the benchmark packages that manifest.json lists for this machine's
 * architecture. Everything it fetches or unpacks lives under RootDir, Review Bench's own folder:
 * installers in Downloads, unpacked tools in Tools. A download is checked against the SHA-256 the
 * manifest publishes before anything runs it.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using ReviewBench.Core;

namespace ReviewBench;

public sealed class PackageManager(Manifest manifest, AppSettings settings, HttpClient http)
{
    /// <summary>"x64" or "arm64", from the operating system's architecture.</summary>
    public static string Arch { get; } = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";

    /// <summary>Review Bench's folder for what it installs; removed by Uninstaller.CleanUpRoot once only a record naming nothing is left.</summary>
    public static string RootDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ReviewBench Tools");
    public static string ToolsDir => Path.Combine(RootDir, "Tools");
    public static string DownloadsDir => Path.Combine(RootDir, "Downloads");

    /// <summary>The manifest's package with this id for this architecture, or null.</summary>
    public Package? PackageFor(string packageId) =>
        manifest.Packages.FirstOrDefault(p => p.Id == packageId && p.Arch == Arch);

    private static string LocalPath(Package package) => Path.Combine(DownloadsDir, package.FileName);

    /// <summary>Where the package's file will come from, for the Install tab.</summary>
    public string Describe(Package package) =>
        File.Exists(LocalPath(package)) ? "downloaded: " + LocalPath(package)
        : settings.AllowDownloads ? "will download from " + package.Url
        : $"downloads are off: place {package.FileName} in {DownloadsDir}";

    /// <summary>The package's installer or zip: the copy in DownloadsDir, else downloaded when downloads are allowed.</summary>
    public async Task<string> AcquireAsync(Package package, IProgress<double> progress, CancellationToken ct)
    {
        if (settings.StrictHashes && string.IsNullOrWhiteSpace(package.Sha256))
            throw new InvalidDataException($"{package.Name} publishes no SHA-256, and strict SHA-256 checks are on.");

        var path = LocalPath(package);
        if (!File.Exists(path))
        {
            if (!settings.AllowDownloads)
                throw new FileNotFoundException($"{package.FileName} is not in {DownloadsDir} and downloads are off. " +
                    "Place the file there, or tick \"Allow downloads\" on the Install tab.");
            Log.Info($"Downloading {package.Name} from {package.Url}");
            Directory.CreateDirectory(DownloadsDir);
            try
            {
                using var response = await http.GetAsync(package.Url, HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength ?? 0;
                using var src = await response.Content.ReadAsStreamAsync(ct);
                using var dst = File.Create(path);
                var buffer = new byte[1 << 20];
                long done = 0;
                int read;
                while ((read = await src.ReadAsync(buffer, ct)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    if (total > 0) progress.Report((double)done / total);
                }
            }
            catch
            {
                File.Delete(path);   // a partial file must not pass for a download next time
                throw;
            }
        }

        if (string.IsNullOrWhiteSpace(package.Sha256))
        {
            Log.Warn($"{package.Name}: the manifest publishes no SHA-256, so {package.FileName} is not verified");
            return path;
        }
        var hash = await Hashing.Sha256FileAsync(path, ct);
        if (!Hashing.Matches(hash, package.Sha256))
        {
            File.Delete(path);
            throw new InvalidDataException($"{package.FileName} was deleted: its SHA-256 {hash} does not match the published {package.Sha256}.");
        }
        return path;
    }

    /// <summary>Runs the silent installer, or unpacks the zip into its folder under ToolsDir, then records the install.</summary>
    public async Task InstallAsync(Package package, string file, CancellationToken ct)
    {
        if (package.Install == "zip")
        {
            var dir = Path.Combine(ToolsDir, package.Folder);
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            await Task.Run(() => ZipFile.ExtractToDirectory(file, dir), ct);
        }
        else
            await ProcessRunner.RunInstallerAsync(file, package.Args, ct);
        Uninstaller.RecordInstall(package.Id);
        Log.Info($"Installed {package.Name}");
    }
}
