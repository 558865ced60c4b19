/*
 * Declares two async callback signatures: manual metric entry, and cancellable result-page reading
 * that may return null.
 */
namespace ReviewBench;

public delegate Task<double[]> ManualEntry(string benchmark, string[] metricNames, string logPath, string link);

public delegate Task<Core.SingleMulti?> ResultPageRead(string url, CancellationToken ct);
