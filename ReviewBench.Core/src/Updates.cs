/*
 * Reads an update feed from JSON and decides whether it offers a newer build for a given
 * architecture, comparing release versions after stripping prefixes and suffixes.
 */
using System.Text.Json;

namespace ReviewBench.Core;

/// <summary>Version-only update feed — no timings or hardware data attached.</summary>
public sealed class UpdateFeed
{
    public DateTimeOffset Published { get; set; }
    public string Version { get; set; } = "";
    public string? Notes { get; set; }
    public Dictionary<string, UpdateFile> Files { get; set; } = new();

    public static UpdateFeed Parse(string json) =>
        JsonSerializer.Deserialize<UpdateFeed>(json, Manifest.JsonOptions) ?? throw new InvalidDataException("Empty update feed");

    public UpdateFile? NewerFor(string current, string arch)
    {
        // Returns null if either version fails to parse, the feed is not strictly newer, the
        // architecture has no entry, or its URL is not https.
        if (!TryParseVersion(Version, out var remote) || !TryParseVersion(current, out var local)) return null;
        if (remote <= local) return null;
        if (!Files.TryGetValue(arch, out var file) || !file.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null;
        return file;
    }

    /// <summary>Parse "v1.2.3", "1.2.3-beta", "1.2.3+meta" etc. into a comparable Version.</summary>
    public static bool TryParseVersion(string s, out Version version)
    {
        // " v1.2.3-beta" trims to "1.2.3-beta" and is cut at '-' to "1.2.3"; System.Version needs
        // two to four numeric parts, so "1" fails.
        s = s.Trim().TrimStart('v', 'V');
        int cut = s.IndexOfAny(new[] { '+', '-' });
        if (cut >= 0) s = s[..cut];
        return System.Version.TryParse(s, out version!);
    }
}

public sealed class UpdateFile
{
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}
