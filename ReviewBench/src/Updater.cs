using ReviewBench.Core;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ReviewBench;

/// <summary>Checks for and installs a newer Review Bench from the hosted update feed.</summary>
/// <remarks>
/// Replaces the running exe in place and restarts it. Windows lets a process rename itself while it's running, so the new file
/// takes the old one's name and the next launch uses it. The feed is HTTPS; the downloaded exe is then
/// checked against the SHA-256 the feed publishes before it replaces anything.
/// </remarks>
public static class Updater
{
    /// <summary>Where releases are published.</summary>
    /// <remarks>
    /// The first is the live feed. The second stays as a backup for when the first can't be reached.
    /// </remarks>
    public const string DefaultFeedUrl = "https://bench.example/latest.json";
    public const string LegacyFeedUrl = "https://releases.example/releases/latest.json";

    /// <summary>The running version, from the file's own version resource.</summary>
    public static string CurrentVersion => Application.ProductVersion.Split('+')[0];

    /// <summary>The path of the exe that's running right now.</summary>
    private static string ExePath => Application.ExecutablePath;

    /// <summary>Delete a previous update's renamed-out executable, once it's no longer in use.</summary>
    public static void CleanUpAfterUpdate()
    {
        var old = ExePath + ".old";
        for (var i = 0; i < 10 && File.Exists(old); i++)
            try { File.Delete(old); }
            catch (IOException) { Thread.Sleep(500); }
            catch (UnauthorizedAccessException) { Thread.Sleep(500); }
    }

    /// <summary>Fetch the feed and report whether it publishes something newer for this machine's architecture.</summary>
    public static async Task<(UpdateFeed Feed, UpdateFile File)?> CheckAsync(HttpClient http, string feedUrl, CancellationToken ct)
    {
        try
        {
            return await CheckFeedAsync(http, feedUrl, ct);
        }
        // Retry on a network error, and only then, on the backup feed: a feed that loaded but doesn't publish this machine's
        // build is authoritative rather than something a mirror would answer differently.
        catch (HttpRequestException) when (feedUrl != LegacyFeedUrl)
        {
            Log.Info("Update feed unreachable; trying the backup feed");
            return await CheckFeedAsync(http, LegacyFeedUrl, ct);
        }
    }

    private static async Task<(UpdateFeed Feed, UpdateFile File)?> CheckFeedAsync(HttpClient http, string feedUrl, CancellationToken ct)
    {
        // Bust any cache on the way: a stale "no updates" answer would quietly defeat the point of checking.
        using var request = new HttpRequestMessage(HttpMethod.Get, feedUrl);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var response = await http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();

        var feed = UpdateFeed.Parse(await response.Content.ReadAsStringAsync(ct));
        var file = feed.NewerFor(CurrentVersion, PackageManager.Arch);
        return file is null ? null : (feed, file);
    }

    /// <summary>Download the update, check its hash and swap it in, then restart.</summary>
    public static async Task ApplyAsync(HttpClient http, UpdateFeed feed, UpdateFile file, IProgress<double> progress, CancellationToken ct)
    {
        var current = ExePath;
        var download = current + ".download";

        Log.Info($"Downloading Review Bench {feed.Version}…");
        using (var response = await http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            using var src = await response.Content.ReadAsStreamAsync(ct);
            using var dst = File.Create(download);

            var buffer = new byte[1 << 20];
            long done = 0;
            int read;
            while ((read = await src.ReadAsync(buffer, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                if (file.Size > 0) progress.Report((double)done / file.Size);
            }
        }

        try
        {
            // Two independent checks before anything replaces the running exe: the content hash from the feed, and the
            // Authenticode signature, so a feed that publishes a bad hash alongside a bad binary is still refused.
            var hash = await Hashing.Sha256FileAsync(download, ct);
            if (!Hashing.Matches(hash, file.Sha256))
                throw new InvalidDataException($"Update rejected: SHA-256 {hash} does not match the published {file.Sha256}.");
            VerifyPublisher(download, current);
        }
        catch
        {
            File.Delete(download);
            throw;
        }

        // Running exes can be renamed out of the way but not overwritten, so: move the old one aside, drop the new one in.
        File.Move(current, current + ".old", overwrite: true);
        try
        {
            File.Move(download, current);
        }
        catch
        {
            File.Move(current + ".old", current);
            throw;
        }

        Log.Info($"Updated to {feed.Version}; restarting.");
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(current)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(current)!,
        });
    }

    /// <summary>Refuse an update unless it is signed, and signed by the same company as the build that is running.</summary>
    private static void VerifyPublisher(string candidate, string running)
    {
        var trust = WinVerifyTrust(candidate);
        if (trust != 0) throw new InvalidDataException($"Update rejected: Windows could not verify its signature (0x{trust:X8}).");

        // A development build carries no signature of its own to compare against, so updating it through anything that checks
        // publishers fails on every machine forever. Saying so is better than the generic "does not match".
        var current = Signer(running) ?? throw new InvalidOperationException(
            "This copy of Review Bench is unsigned (a development build), so it can't verify updates. Download the latest release instead.");

        var incoming = Signer(candidate);
        if (!string.Equals(current, incoming, StringComparison.Ordinal))
            throw new InvalidDataException($"Update rejected: signed by \"{incoming}\", expected \"{current}\".");
        Log.Info($"Update signature verified: {incoming}");
    }

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;

    /// <summary>Ask Windows whether the file's signature chains to a trusted authority and hasn't been altered.</summary>
    private static uint WinVerifyTrust(string path)
    {
        var action = GenericVerifyV2;
        var info = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = path };
        var infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(info));
        Marshal.StructureToPtr(info, infoPtr, false);

        var data = new WINTRUST_DATA
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
            dwUIChoice = WTD_UI_NONE,
            fdwRevocationChecks = WTD_REVOKE_NONE, // no online revocation check, so a firewalled PC isn't refused updates
            dwUnionChoice = WTD_CHOICE_FILE,
            pFile = infoPtr,
            dwStateAction = WTD_STATEACTION_VERIFY,
        };
        try
        {
            var result = WinVerifyTrustNative(IntPtr.Zero, ref action, ref data);

            // Closing the state is a separate call; without it the verification state leaks.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrustNative(IntPtr.Zero, ref action, ref data);
            return result;
        }
        finally
        {
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(infoPtr);
            Marshal.FreeHGlobal(infoPtr);
        }
    }

    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode)]
    private static extern uint WinVerifyTrustNative(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);

    /// <summary>The generic-verify provider, the one Authenticode runs on.</summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>The File member of <see cref="WINTRUST_DATA" />'s union, for verifying a file rather than a catalog.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
#pragma warning disable CS0649 // Fields left at zero are read by the native call
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
#pragma warning restore CS0649

    /// <summary>Who signed a file, or null if it isn't signed at all.</summary>
    /// <remarks>
    /// The whole subject rather than a substring of it: a bare "Contains" against a fixed name would also accept a differently
    /// registered company that happens to appear inside a longer one, or inside somebody else's certificate entirely.
    /// </remarks>
    internal static string? Signer(string path)
    {
        try { return X509Certificate.CreateFromSignedFile(path).Subject; }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
    }
}
