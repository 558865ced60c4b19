/*
 * Turns benchmark run results into CSV, a bulleted median list and a Markdown report. Summarize
 * groups results by benchmark and metric and passes each group's values to MetricStats;
 * ToNotesList prints medians from those summaries, and ToMarkdown embeds that list before building
 * its own table from the raw results. All numbers use the invariant culture, so decimal points are
 * always '.'.
 */
using System.Globalization;
using System.Text;

namespace ReviewBench.Core;

public static class ResultWriter
{
    /// <summary>
    /// "F" plus the decimal count selects fixed-point rounding, so Format(3.14159, 2) gives "3.14".
    /// </summary>
    public static string Format(double value, int decimals) => value.ToString("F" + decimals, Inv);

    public static string ToCsv(IEnumerable<RunResult> results)
    {
        var sb = new StringBuilder("benchmark,metric,run,value,unit,timestamp,source\n");
        foreach (var r in results)
        {
            // Text fields go through Csv for quoting, the timestamp uses the round-trip "o"
            // format, and a null Source becomes an empty field.
            sb.Append(Csv(r.Benchmark)).Append(',')
              .Append(Csv(r.Metric)).Append(',')
              .Append(r.Run.ToString(Inv)).Append(',')
              .Append(Format(r.Value, r.Decimals)).Append(',')
              .Append(Csv(r.Unit)).Append(',')
              .Append(r.Timestamp.ToString("o", Inv)).Append(',')
              .Append(Csv(r.Source ?? "")).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>Aggregate results by benchmark and metric (median across runs).</summary>
    public static List<MetricSummary> Summarize(IEnumerable<RunResult> results) =>
        results.GroupBy(r => (r.Benchmark, r.Metric)).Select(g =>
        {
            // Sorting by Run puts Values in run order and makes Unit and Decimals come from the
            // lowest-numbered run; GroupBy never yields an empty group, so items[0] exists.
            var items = g.OrderBy(r => r.Run).ToList();
            var values = items.Select(r => r.Value).ToList();
            var stats = MetricStats.From(values);
            return new MetricSummary(g.Key.Benchmark, g.Key.Metric, items[0].Unit, items[0].Decimals, stats, values);
        }).ToList();

    public static string ToNotesList(IEnumerable<RunResult> results)
    {
        var sb = new StringBuilder();
        // Benchmarks appear in the order they first occur in the results, each followed by its
        // metrics' medians.
        foreach (var bench in Summarize(results).GroupBy(s => s.Benchmark))
        {
            sb.Append("- ").Append(bench.Key).Append('\n');
            foreach (var m in bench) sb.Append("  - ").Append(m.Metric).Append(": ").Append(m.Display).Append('\n');
        }
        return sb.ToString();
    }

    public sealed record MetricSummary(string Benchmark, string Metric, string Unit, int Decimals,
        MetricStats Stats, IReadOnlyList<double> Values)
    {
        public string Display => Format(Stats.Median, Decimals);
    }

    public static string ToMarkdown(IReadOnlyList<RunResult> results, string title,
        IEnumerable<string>? headerLines = null, IEnumerable<string>? notes = null)
    {
        var sb = new StringBuilder();
        sb.Append("# ").Append(title).Append("\n\n");
        if (headerLines != null)
        {
            foreach (var line in headerLines) sb.Append(line).Append('\n');
            sb.Append('\n');
        }
        // An empty list still gets this line plus the table header with no rows.
        if (results.Count == 0) sb.Append("No results were recorded.\n");

        sb.Append(ToNotesList(results));
        // The median note is added only when some benchmark/metric pair has more than one run.
        if (results.Any(r => results.Count(x => x.Benchmark == r.Benchmark && x.Metric == r.Metric) > 1))
            sb.Append("\nScores above are the median of all runs.\n");

        sb.Append("\n## Per-run detail\n\n");
        sb.Append("| Benchmark | Metric | Runs | Median | Min | Max | Std dev | CV | Values |\n");
        sb.Append("|---|---|---|---|---|---|---|---|---|\n");
        foreach (var bench in results.GroupBy(r => (r.Benchmark, r.Metric)))
        {
            var items = bench.ToList();
            // Unlike Summarize, decimals here come from the first result in input order, not the
            // lowest run.
            var decimals = items.First().Decimals;
            var stats = MetricStats.From(items.Select(r => r.Value).ToList());
            // Std dev gets one extra decimal, and CV is shown as a percentage with one decimal, so
            // 0.0234 prints as "2.3%".
            sb.Append("| ").Append(bench.Key.Benchmark).Append(" | ").Append(bench.Key.Metric).Append(" | ")
              .Append(stats.Count).Append(" | ").Append(Format(stats.Median, decimals)).Append(" | ")
              .Append(Format(stats.Min, decimals)).Append(" | ").Append(Format(stats.Max, decimals)).Append(" | ")
              .Append(Format(stats.StdDev, decimals + 1)).Append(" | ")
              .Append((stats.CoefficientOfVariation * 100).ToString("F1", Inv)).Append("%").Append(" | ")
              .Append(string.Join(", ", items.OrderBy(r => r.Run).Select(r => Format(r.Value, decimals))))
              .Append(" |\n");
        }
        if (notes != null)
        {
            var list = notes.ToList();
            if (list.Count > 0)
            {
                sb.Append("\n## Notes\n\n");
                foreach (var n in list) sb.Append("- ").Append(n).Append('\n');
            }
        }
        return sb.ToString();
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Fields containing a comma, quote or newline are wrapped in quotes with inner quotes doubled,
    /// so a"b becomes "a""b".
    /// </summary>
    private static string Csv(string s) => s.IndexOfAny(new[] { ',', '"', '\n' }) < 0
        ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
}
