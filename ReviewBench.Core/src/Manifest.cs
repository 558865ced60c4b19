using System.Text.Json;

namespace ReviewBench.Core;

/// <summary>The benchmark packages Review Bench knows how to fetch and install (manifest.json beside the exe).</summary>
public sealed class Manifest
{
    /// <summary>The one set of JSON options: the update feed, manifest.json, settings.json, system.json and the battery settings.</summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    public List<Package> Packages { get; set; } = [];

    /// <summary>Reads manifest.json from the given folder; no file means no packages.</summary>
    public static Manifest Load(string dir)
    {
        var path = Path.Combine(dir, "manifest.json");
        return File.Exists(path)
            ? JsonSerializer.Deserialize<Manifest>(File.ReadAllText(path), JsonOptions) ?? new Manifest()
            : new Manifest();
    }
}

/// <summary>One downloadable benchmark for one architecture.</summary>
public sealed class Package
{
    /// <summary>Matches <c>Benchmark.PackageId</c>.</summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>"x64" or "arm64".</summary>
    public string Arch { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Url { get; set; } = "";
    /// <summary>The vendor's published SHA-256, or empty when none is published.</summary>
    public string Sha256 { get; set; } = "";
    /// <summary>"installer" runs the file silently with <see cref="Args"/>; "zip" extracts it into <see cref="Folder"/> under the tools folder.</summary>
    public string Install { get; set; } = "installer";
    public string Args { get; set; } = "";
    public string Folder { get; set; } = "";
}
