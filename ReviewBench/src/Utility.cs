namespace ReviewBench;

/// <summary>The settings keys of <see cref="AppSettings.Benchmarks"/>; each <see cref="Benchmark.Id"/> is one of them.</summary>
public static class Utility
{
    public const string Cpdt = "cpdt";
    public const string PowerDraw = "powerdraw";
    public const string Cinebench2024 = "cinebench2024";
    public const string Cinebench2026 = "cinebench2026";
    public const string Geekbench6 = "geekbench6";
    public const string Geekbench7 = "geekbench7";
    public const string SevenZip = "7zip";
}
