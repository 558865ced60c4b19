/*
 * Records single benchmark measurements and summarises a set of values; MetricStats.From sorts
 * once, then reads median, min and max by position.
 */
namespace ReviewBench.Core;

/// One measured value.
public sealed record RunResult(
    string Benchmark,
    string Metric,
    int Run,
    double Value,
    string Unit,
    int Decimals,
    DateTimeOffset Timestamp,
    string? Source = null);

public sealed record MetricStats(int Count, double Median, double Mean, double Min, double Max, double StdDev)
{
    public double CoefficientOfVariation => Mean != 0 ? StdDev / Mean : 0;

    public static MetricStats From(IReadOnlyCollection<double> values)
    {
        if (values.Count == 0) throw new ArgumentException("No values", nameof(values));
        var sorted = values.Order().ToArray();
        var n = sorted.Length;
        // An even count averages the middle pair: {1,3,5,7} gives (3+5)/2 = 4.
        var median = n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) / 2;
        var mean = sorted.Average();
        // Sample deviation divides by n-1; a single value gives 0.
        var stddev = n > 1 ? Math.Sqrt(sorted.Sum(v => (v - mean) * (v - mean)) / (n - 1)) : 0;
        return new(n, median, mean, sorted[0], sorted[^1], stddev);
    }
}
