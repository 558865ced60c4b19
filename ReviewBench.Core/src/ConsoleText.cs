using System.Text;
using System.Text.RegularExpressions;

namespace ReviewBench.Core;

/// <summary>Turns what a pseudo console captured back into the plain lines the tool wrote.</summary>
public static class ConsoleText
{
    // A cursor placement (CSI row;col H or f) starts a new line; every other escape sequence
    // (CSI, OSC, and two-character escapes) carries no text and is dropped.
    private static readonly Regex CursorPlacement = new(@"\x1b\[[0-9;]*[Hf]");
    private static readonly Regex Escape = new(@"\x1b(?:\[[0-?]*[ -/]*[@-~]|\][^\x07\x1b]*(?:\x07|\x1b\\)|[@-Z\\-_])");

    public static string Clean(string raw)
    {
        var text = Escape.Replace(CursorPlacement.Replace(raw, "\n"), "");
        var lines = new List<string>();
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            // A carriage return puts the cursor back at the start of the line: what follows
            // overwrites what was there.
            var chars = new StringBuilder();
            var column = 0;
            foreach (var c in line)
            {
                if (c == '\r') { column = 0; continue; }
                if (char.IsControl(c) && c != '\t') continue;
                if (column < chars.Length) chars[column] = c; else chars.Append(c);
                column++;
            }
            lines.Add(chars.ToString().TrimEnd());
        }
        return string.Join("\n", lines).Trim('\n');
    }
}
