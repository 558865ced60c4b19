using System.Text.RegularExpressions;

namespace ReviewBench.Core;

public static partial class CinebenchParser
{
    private static readonly Regex ScoreLineRegex = new(@"(?:^|\s)CB\s+(?<score>\d+(?:[.,]\d+)?)", RegexOptions.Multiline);
    private static Regex ScoreLine() => ScoreLineRegex;

    /// <summary>Takes the last CB score in the output. Returns null if absent.</summary>
    public static double? Parse(string output)
    {
        var matches = ScoreLine().Matches(output);
        return matches.Count == 0 ? null : Number.Parse(matches[^1].Groups["score"].Value);
    }
}
