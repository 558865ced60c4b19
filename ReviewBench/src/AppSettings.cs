/*
 * Holds every user-adjustable option with its built-in default and stores them as JSON. Load tries
 * the per-user copy under the local application data folder, then a settings.json beside the
 * executable, and otherwise uses built-in defaults. Whichever wins passes through Normalize before
 * use. Save always writes the per-user copy, so that copy shadows the one beside the executable on
 * later loads. Protect and Unprotect wrap key strings with DPAPI for the current Windows user as
 * Base64 text, so those values can sit in the same JSON file.
 */
using System.Text.Json;
using ReviewBench.Core;

namespace ReviewBench;

public sealed class BenchmarkSetting
{
    public bool Enabled { get; set; } = true;

    /// <summary>How many measured scores to record for this test.</summary>
    public int Runs { get; set; } = 3;
}

public sealed class AppSettings
{
    /// <summary>
    /// Built-in per-benchmark defaults keyed by the Utility names. Normalize reads a fresh instance
    /// of this table as the list of keys every loaded settings object must contain.
    /// </summary>
    public Dictionary<string, BenchmarkSetting> Benchmarks { get; set; } = new()
    {
        [Utility.Cpdt] = new() { Runs = 3 },
        [Utility.PowerDraw] = new() { Runs = 1 },
        [Utility.Cinebench2024] = new() { Runs = 3 },
        [Utility.Cinebench2026] = new() { Runs = 3 },
        [Utility.Geekbench6] = new() { Runs = 3 },
        [Utility.Geekbench7] = new() { Runs = 3 },
        [Utility.SevenZip] = new() { Runs = 3 },
    };

    public string DeviceName { get; set; } = "";

    public string ResultsRoot { get; set; } = "";                         // empty = Documents\Review Bench

    public bool CheckForUpdates { get; set; } = true;
    public string UpdateFeedUrl { get; set; } = Updater.DefaultFeedUrl;

    public bool InstallMissing { get; set; }
    public bool AllowDownloads { get; set; }
    public bool StrictHashes { get; set; }

    // System environment preparation
    public bool StopBackgroundServices { get; set; }
    public List<string> ServicesToStop { get; set; } = ["SysMain", "MapsBroker", "WSearch"];
    public bool CloseBackgroundApps { get; set; }
    public List<string> AppsToClose { get; set; } = ["OneDrive", "Teams", "msedgewebview2"];
    public string BenchPowerMode { get; set; } = "BestPerformance";
    public bool RequireAcPower { get; set; }
    public int CooldownSeconds { get; set; } = 30;        // idle gap between benchmarks
    public int IdleThresholdPercent { get; set; } = 6;    // CPU below this counts as idle
    public int IdleSettleSeconds { get; set; } = 20;
    public int IdleTimeoutSeconds { get; set; } = 240;

    // Geekbench
    public bool GeekbenchAllowUpload { get; set; }
    public string Geekbench6Email { get; set; } = "";
    public string Geekbench6KeyProtected { get; set; } = "";
    public string Geekbench7Email { get; set; } = "";
    public string Geekbench7KeyProtected { get; set; } = "";

    // Cinebench
    public bool CinebenchSingleCore { get; set; } = true;
    public bool CinebenchMultiCore { get; set; } = true;
    public int CinebenchMinDurationSeconds { get; set; } = 600;

    // 7-Zip
    public string SevenZipArgs { get; set; } = "b -md24";

    // Battery test
    public string BatteryWorkload { get; set; } = "web";         // "web", "video" or "idle"
    public int BatteryPageSeconds { get; set; } = 20;
    public string? BatteryVideoPath { get; set; }
    public bool BatterySetBrightness { get; set; }               // false = leave the brightness alone
    public int BatteryBrightnessPercent { get; set; } = 50;
    public string BatteryPowerMode { get; set; } = "Balanced";   // power mode during battery runs
    public int BatteryStopPercent { get; set; }                   // 0 = no stop point
    public int BatteryIntervalSeconds { get; set; } = 30;        // sample interval
    public bool BatteryDisableBatterySaver { get; set; } = true;
    public bool BatteryQuietSystem { get; set; } = true;          // quiet apps that would otherwise inject drain

    public Dictionary<string, double> LastRunSeconds { get; set; } = [];

    static string UserPath => Path.Combine(DataDir, "settings.json");
    /// <summary>
    /// A per-user local folder that holds the saved settings; Save creates it when it is missing.
    /// </summary>
    public static string DataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ReviewBench");

    public static AppSettings Load()
    {
        // Order matters here: the user copy is tried first, so a saved file always beats the one
        // beside the executable.
        foreach (var path in new[] { UserPath, Path.Combine(AppContext.BaseDirectory, "settings.json") })
        {
            try
            {
                if (!File.Exists(path)) continue;
                // Any read or parse failure is logged and the next candidate is tried. A file
                // holding only the JSON null literal deserializes to null and is skipped the same
                // way.
                var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Manifest.JsonOptions);
                if (loaded is not null) return loaded.Normalize();
            }
            catch (Exception e) { Log.Warn($"Ignoring unreadable settings at {path}: {e.Message}"); }
        }
        return new AppSettings().Normalize();
    }

    public void Save()
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(UserPath, JsonSerializer.Serialize(this, Manifest.JsonOptions));
    }

    AppSettings Normalize()
    {
        // Adds each benchmark key missing from the loaded dictionary with its built-in default.
        // For example, a file lacking the power draw entry gets Runs 1. Existing entries are
        // never overwritten.
        foreach (var entry in new AppSettings().Benchmarks)
            Benchmarks.TryAdd(entry.Key, entry.Value);
        // A blank feed address, or one particular other feed value, is replaced by the current
        // default. Any other custom address is kept.
        if (string.IsNullOrWhiteSpace(UpdateFeedUrl) ||
            UpdateFeedUrl == "https://legacy-feed.example/releases/latest.json")
            UpdateFeedUrl = Updater.DefaultFeedUrl;
        // A blank results folder means the default one under Documents.
        if (string.IsNullOrWhiteSpace(ResultsRoot))
            ResultsRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Review Bench");
        return this;
    }

    // Secrets never reach disk in the clear; DPAPI binds them to this user account.
    public static string Protect(string plain) => string.IsNullOrEmpty(plain) ? ""
        : Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(plain), null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser));

    public static string Unprotect(string cipher)
    {
        // Empty input gives empty output without calling DPAPI, the same as Protect, so an unset
        // key round-trips as empty text.
        if (string.IsNullOrEmpty(cipher)) return "";
        // Text that is not valid Base64, or that cannot be decrypted for this user, yields empty
        // text instead of an exception. Callers cannot tell this apart from an unset key.
        try
        {
            return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                Convert.FromBase64String(cipher), null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
        catch (System.Security.Cryptography.CryptographicException) { return ""; }
        catch (FormatException) { return ""; }
    }
}
