using System.Globalization;
using System.Text;

namespace ReviewBench.Core;

/// <summary>One battery reading: Wh from the pack's capacity counters, W from its discharge rate.</summary>
public sealed record BatterySample(
    DateTimeOffset Time,
    double ElapsedSeconds,
    double Percent,
    double? RemainingWh,
    double? FullChargeWh,
    double? DischargeWatts,
    bool OnAc);

/// <summary>What a battery run came to.</summary>
public sealed record BatterySummary(
    TimeSpan Runtime,
    double StartPercent,
    double EndPercent,
    double? EnergyUsedWh,
    double? AverageDrainWatts,
    int Samples,
    string EndReason);

/// <summary>The battery test's sample log (battery.csv): a header, one CSV line per sample, and '#' note lines.</summary>
public static class BatteryLog
{
    public const string Header = "time,elapsed_s,percent,remaining_wh,full_charge_wh,discharge_w,on_ac";
    private const string EndMarker = "# end: ";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string FormatSample(BatterySample s) => string.Join(",",
        s.Time.ToString("o", Inv),
        s.ElapsedSeconds.ToString("F0", Inv),
        s.Percent.ToString("F2", Inv),
        Optional(s.RemainingWh),
        Optional(s.FullChargeWh),
        Optional(s.DischargeWatts),
        s.OnAc ? "1" : "0");

    private static string Optional(double? v) => v is { } x ? x.ToString("F3", Inv) : "";

    /// <summary>The samples, and the reason on the '# end:' line, or null when the run never wrote one.</summary>
    public static (List<BatterySample> Samples, string? EndMarker) Read(string path)
    {
        var samples = new List<BatterySample>();
        string? marker = null;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (line.StartsWith(EndMarker, StringComparison.Ordinal)) { marker = line[EndMarker.Length..].Trim(); continue; }
            if (line.StartsWith("#", StringComparison.Ordinal) || line == Header) continue;
            // A line cut short when the machine died does not parse and is left out.
            var f = line.Split(',');
            if (f.Length == 7
                && DateTimeOffset.TryParse(f[0], Inv, DateTimeStyles.RoundtripKind, out var time)
                && double.TryParse(f[1], NumberStyles.Float, Inv, out var elapsed)
                && double.TryParse(f[2], NumberStyles.Float, Inv, out var percent))
                samples.Add(new BatterySample(time, elapsed, percent, OptionalNumber(f[3]), OptionalNumber(f[4]), OptionalNumber(f[5]), f[6] == "1"));
        }
        return (samples, marker);
    }

    private static double? OptionalNumber(string s) =>
        double.TryParse(s, NumberStyles.Float, Inv, out var v) ? v : null;

    /// <summary>Null without samples. Energy and drain only when the log holds Wh or W.</summary>
    public static BatterySummary? Summarize(IReadOnlyList<BatterySample> samples, string? endMarker)
    {
        if (samples.Count == 0) return null;
        var first = samples[0];
        var last = samples[^1];
        var runtime = TimeSpan.FromSeconds(last.ElapsedSeconds);
        double? energy = first.RemainingWh is { } a && last.RemainingWh is { } b ? a - b : null;
        var watts = samples.Where(s => s.DischargeWatts is not null).Select(s => s.DischargeWatts!.Value).ToList();
        double? drain = watts.Count > 0 ? watts.Average()
            : energy is { } e && runtime.TotalHours > 0 ? e / runtime.TotalHours : null;
        return new BatterySummary(runtime, first.Percent, last.Percent, energy, drain, samples.Count,
            endMarker ?? "battery ran out");
    }

    public static string ToMarkdown(BatterySummary summary, IEnumerable<string> notes)
    {
        var sb = new StringBuilder("# Battery test\n\n");
        sb.Append("- Runtime: ").Append(Hm(summary.Runtime)).Append('\n');
        sb.Append("- Charge: ").Append(summary.StartPercent.ToString("F0", Inv)).Append("% to ")
          .Append(summary.EndPercent.ToString("F0", Inv)).Append("%\n");
        if (summary.EnergyUsedWh is { } wh) sb.Append("- Energy used: ").Append(wh.ToString("F1", Inv)).Append(" Wh\n");
        if (summary.AverageDrainWatts is { } w) sb.Append("- Average drain: ").Append(w.ToString("F1", Inv)).Append(" W\n");
        sb.Append("- Samples: ").Append(summary.Samples.ToString(Inv)).Append('\n');
        sb.Append("- Ended: ").Append(summary.EndReason).Append('\n');
        var list = notes.ToList();
        if (list.Count > 0)
        {
            sb.Append("\n## Notes\n\n");
            foreach (var n in list) sb.Append("- ").Append(n).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>Hours and minutes, e.g. 3:07.</summary>
    public static string Hm(TimeSpan t) => $"{(int)t.TotalHours}:{t.Minutes:D2}";
}
