/*
 * Parses decimals with comma or point separators: "12,5" becomes 12.5.
 */
using System.Globalization;

namespace ReviewBench.Core;

internal static class Number
{
    public static double Parse(string s) => double.Parse(s.Replace(',', '.'), CultureInfo.InvariantCulture);
}
