using System.Globalization;
using System.Text.RegularExpressions;

namespace ReviewBench.Core;

public static partial class SevenZipParser
{
    // Avr line looks like: "Avr:     218 |   189 ... |..." — MIPS pairs, e.g. "12181|14897".

    private static readonly Regex AvrLineRegex = new(@"^\s*Avr:(?<c>[^|\r\n]*)\|(?<d>[^\r\n]*)\r?$", RegexOptions.Multiline);
    private static Regex AvrLine() => AvrLineRegex;

    private static readonly Regex IntegerRegex = new(@"\d+");
    private static Regex Integer() => IntegerRegex;

    /// Takes the last Avr line in the output. Throughputs converted from MIPS to GIPS.
    public static CompressDecompress? Parse(string output)
    {
        var lines = AvrLine().Matches(output);
        if (lines.Count == 0) return null;
        var avr = lines[^1];
        var c = Integer().Matches(avr.Groups["c"].Value);
        var d = Integer().Matches(avr.Groups["d"].Value);
        return c.Count == 0 || d.Count == 0
            ? null
            : new(double.Parse(c[^1].Value, CultureInfo.InvariantCulture) / 1000,
                  double.Parse(d[^1].Value, CultureInfo.InvariantCulture) / 1000);
    }
}
