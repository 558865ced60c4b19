/*
 * Extracts Geekbench single- and multi-core scores from four kinds of input: CLI console text,
 * result-page HTML, the JSON that BrowserScript yields when run in that page, and a JSON score
 * file. It also finds the shareable result URL. Every score parser returns null unless it finds
 * both scores. The JSON parsers turn malformed input into null instead of throwing. The parsers
 * share only static regexes and can be called in any order.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ReviewBench.Core;

public static partial class GeekbenchParser
{
    /// JS snippet for the result page: both scores, or null until they exist.
    public const string BrowserScript =
        "(() => {\n"
      + "  const out = {};\n"
      + "  for (const e of document.querySelectorAll('.score')) {\n"
      + "    const label = (e.nextElementSibling?.textContent || '').trim().toLowerCase();\n"
      + "    const v = parseInt(e.textContent.trim(), 10);\n"
      + "    if (label === 'single-core score' && !out.single) out.single = v;\n"
      + "    if (label === 'multi-core score' && !out.multi) out.multi = v;\n"
      + "  }\n"
      + "  return out.single && out.multi ? out : null;\n"
      + "})()";

    /// CLI stdout: "Single-Core Score   3849"
    private static readonly Regex StdoutSingleRegex = new(@"Single-Core\s+Score\s*[:\t ]\s*(?<v>\d+)", RegexOptions.IgnoreCase);
    private static Regex StdoutSingle() => StdoutSingleRegex;

    /// <summary>
    /// Needs a colon, tab or space after "Score", so "Multi-Core Score: 19681" and "Multi-Core
    /// Score   19681" both match; only digits are captured.
    /// </summary>
    private static readonly Regex StdoutMultiRegex = new(@"Multi-Core\s+Score\s*[:\t ]\s*(?<v>\d+)", RegexOptions.IgnoreCase);
    private static Regex StdoutMulti() => StdoutMultiRegex;

    /// CLI stdout: "https://browser.geekbench.com/v6/cpu/21212278"
    private static readonly Regex ResultUrlRegex = new(@"https://browser\.geekbench\.com/v\d+/cpu/\d+");
    private static Regex ResultUrl() => ResultUrlRegex;

    /// Last shareable-result URL in the output, or null.
    public static string? FindResultUrl(string output)
    {
        // When the output holds several result URLs, the last one is returned.
        var matches = ResultUrl().Matches(output);
        return matches.Count == 0 ? null : matches[^1].Value;
    }

    /// Result page HTML: <div class='score'>3849</div>\n<div class='note'>Single-Core Score</div>
    private static readonly Regex HtmlScoreRegex = new(@"<div\s+class\s*=\s*['""]score['""]\s*>\s*(?<v>\d+)\s*</div>\s*<div\s+class\s*=\s*['""]note['""]\s*>\s*(?<kind>Single|Multi)-Core\s+Score", RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches only when the score div is followed directly, apart from whitespace, by its note
    /// div; the kind is Single or Multi in any case.
    /// </summary>
    private static Regex HtmlScore() => HtmlScoreRegex;

    public static SingleMulti? ParseStdout(string output)
    {
        // Each score takes its own last match, so with two runs in one log the later values win; a
        // score missing on either side gives null.
        var single = StdoutSingle().Matches(output);
        var multi = StdoutMulti().Matches(output);
        return single.Count == 0 || multi.Count == 0
            ? null
            : new(double.Parse(single[^1].Groups["v"].Value, CultureInfo.InvariantCulture),
                  double.Parse(multi[^1].Groups["v"].Value, CultureInfo.InvariantCulture));
    }

    public static SingleMulti? ParseBrowserHtml(string html)
    {
        double? single = null, multi = null;
        // Unlike ParseStdout, the first match of each kind wins, because ??= leaves an already set
        // score alone.
        foreach (Match m in HtmlScore().Matches(html))
        {
            var v = double.Parse(m.Groups["v"].Value, CultureInfo.InvariantCulture);
            // Anything that is not Single counts as Multi, since the regex captures only those two
            // kinds.
            if (m.Groups["kind"].Value.Equals("Single", StringComparison.OrdinalIgnoreCase))
                single ??= v;
            else
                multi ??= v;
        }
        return single is { } s && multi is { } mu ? new SingleMulti(s, mu) : null;
    }

    /// Result of BrowserScript, or null if the page had no scores.
    public static SingleMulti? ParseBrowserScriptResult(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // BrowserScript yields JS null until both scores exist, and that arrives as JSON null;
            // its root is not an Object, so the method returns null.
            if (doc.RootElement is { ValueKind: JsonValueKind.Object } r
                && r.TryGetProperty("single", out var s) && s.ValueKind == JsonValueKind.Number
                && r.TryGetProperty("multi", out var m) && m.ValueKind == JsonValueKind.Number)
                return new SingleMulti(s.GetDouble(), m.GetDouble());
        }
        catch (JsonException) { }
        return null;
    }

    /// 2026 CLI sidecar: {"score":3849,"multicore_score":19681}
    public static SingleMulti? ParseJson(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            // Keys match case-insensitively, and numeric strings such as "3849" count as well.
            if (TryNumber(r, "score", out var single) && TryNumber(r, "multicore_score", out var multi))
                return new SingleMulti(single, multi);
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>
    /// Scans properties in order and stops at the first case-insensitive name match holding a
    /// number or a parseable numeric string; a match holding any other value is skipped and the
    /// scan continues.
    /// </summary>
    private static bool TryNumber(JsonElement obj, string name, out double value)
    {
        value = 0;
        // Arrays, nulls and other non-object roots yield false, so ParseJson returns null.
        if (obj.ValueKind != JsonValueKind.Object) return false;
        foreach (var p in obj.EnumerateObject())
        {
            if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                if (p.Value.ValueKind == JsonValueKind.Number) { value = p.Value.GetDouble(); return true; }
                if (p.Value.ValueKind == JsonValueKind.String && double.TryParse(p.Value.GetString(), CultureInfo.InvariantCulture, out value)) return true;
            }
        }
        return false;
    }
}
