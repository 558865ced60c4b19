/*
 * Tests the text parsers, the result writer and the update feed on fixed in-memory strings, with
 * no files or network. The parser tests give ConsoleText, CinebenchParser, GeekbenchParser and
 * SevenZipParser tool-style output and check both the score that is read and the null returned for
 * failed output. The ResultWriter tests share four RunResult rows with one timestamp to check CSV
 * quoting and the median-based Markdown and notes list. The UpdateFeed tests parse one feed
 * listing x64 and arm64 files and check which file is offered.
 */
using ReviewBench.Core;
using Xunit;

namespace ReviewBench.Tests;

public class ParserTests
{
    [Fact]
    public void Cinebench_takes_the_last_score_from_pseudo_console_text()
    {
        // What a pseudo console hands back: colour codes, cursor placement, a progress line overwritten in place.
        var raw = "\x1b[?25l\x1b[2J\x1b[HRunning Single CPU Render Test...\r\n"
                + "Rendering: 10%\rRendering: 100%\r\n"
                + "\x1b[32mCB 118.52 (0.00)\x1b[0m\r\n\x1b[5;1HCB 121,07 (0.00)\r\n\x1b[?25h";
        // Clean removes the escape sequences and lets the carriage return overwrite "Rendering:
        // 10%", leaving "Rendering: 100%" as a line of its own.
        var clean = ConsoleText.Clean(raw);
        Assert.DoesNotContain("\x1b", clean);
        Assert.Contains("Rendering: 100%", clean.Split('\n'));
        // There are two CB lines and the last one wins; its comma decimal 121,07 reads as 121.07.
        Assert.Equal(121.07, CinebenchParser.Parse(clean));
        // Output with no CB line gives null.
        Assert.Null(CinebenchParser.Parse("Running Single CPU Render Test...\nRendering failed"));
    }

    [Fact]
    public void Geekbench_reads_stdout_json_and_result_pages()
    {
        var stdout = "Geekbench 6.4.0 : https://www.geekbench.com/\n\nSystem Information\n  Operating System  Microsoft Windows 11 Pro\n\n"
                   + "Single-Core Score       2876\nMulti-Core Score        14210\n\n"
                   + "Upload succeeded. Visit the following link and view your results online:\n\n  https://browser.geekbench.com/v6/cpu/21212278\n";
        // The scores come from the "Single-Core Score" and "Multi-Core Score" lines; the system
        // details above them are ignored.
        Assert.Equal(new SingleMulti(2876, 14210), GeekbenchParser.ParseStdout(stdout));
        Assert.Equal("https://browser.geekbench.com/v6/cpu/21212278", GeekbenchParser.FindResultUrl(stdout));
        // multicore_score is accepted as a quoted string as well as a number.
        Assert.Equal(new SingleMulti(3849, 19681), GeekbenchParser.ParseJson("{\"score\":3849,\"multicore_score\":\"19681\"}"));
        // In the result page each score div comes before the note that labels it.
        Assert.Equal(new SingleMulti(2801, 13990), GeekbenchParser.ParseBrowserHtml(
            "<div class='score'>2801</div>\n<div class='note'>Single-Core Score</div><div class=\"score\">13990</div><div class=\"note\">Multi-Core Score</div>"));
        Assert.Equal(new SingleMulti(2801, 13990), GeekbenchParser.ParseBrowserScriptResult("{\"single\":2801,\"multi\":13990}"));
    }

    [Fact]
    public void Geekbench_without_scores_or_with_malformed_json_gives_null()
    {
        // A single-core score on its own is not enough; both are needed.
        Assert.Null(GeekbenchParser.ParseStdout("Single-Core Score 2876\nUpload failed"));
        Assert.Null(GeekbenchParser.FindResultUrl("no link here"));
        // Truncated JSON and JSON without multicore_score both give null rather than throwing.
        Assert.Null(GeekbenchParser.ParseJson("{\"score\":3849,"));
        Assert.Null(GeekbenchParser.ParseJson("{\"score\":3849}"));
        Assert.Null(GeekbenchParser.ParseBrowserScriptResult("null"));
    }

    [Fact]
    public void SevenZip_takes_the_ratings_of_the_last_Avr_line()
    {
        var output = "7-Zip 24.09 (x64) : Copyright (c) 1999-2024 Igor Pavlov : 2024-11-29\n\n"
                   + "                       Compressing  |                  Decompressing\n"
                   + "Dict     Speed Usage    R/U Rating  |      Speed Usage    R/U Rating\n"
                   + "22:      51230   795   6264  49837  |     611843   792   6587  52171\n"
                   + "Avr:             801   6313  50540  |              797   6610  52666\r\n"
                   + "Tot:             799   6462  51603\n";
        var result = SevenZipParser.Parse(output);
        // The ratings come from the Rating columns of the Avr line: 50540 and 52666 divided by
        // 1000 give 50.540 and 52.666 GIPS. The Tot line and the trailing \r are ignored.
        Assert.Equal(50.540, result!.Value.CompressionGips, 3);
        Assert.Equal(52.666, result.Value.DecompressionGips, 3);
        // Output with no Avr line gives null.
        Assert.Null(SevenZipParser.Parse("7-Zip 24.09\nERROR: Can't allocate required memory!\n"));
    }
}

public class ResultWriterTests
{
    /// <summary>
    /// A single fixed timestamp makes the CSV timestamp field predictable.
    /// </summary>
    private static readonly DateTimeOffset At = new(2026, 12, 18, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The Cinebench runs 1010, 990 and 1000 have a median of 1000; the third run carries a source
    /// containing a comma and quotes. The sixth argument matches the decimals printed: 0 for the
    /// whole-number scores and 3 for 50.5404, which is written as 50.540.
    /// </summary>
    private static List<RunResult> ThreeRuns() =>
    [
        new("Cinebench 2024", "Multi-core score", 1, 1010, "pts", 0, At),
        new("Cinebench 2024", "Multi-core score", 2, 990, "pts", 0, At),
        new("Cinebench 2024", "Multi-core score", 3, 1000, "pts", 0, At, "manual, \"typed\""),
        new("7-Zip benchmark", "Compression (Resulting rating)", 1, 50.5404, "GIPS", 3, At),
    ];

    [Fact]
    public void Csv_has_one_line_per_run_with_quoted_fields()
    {
        // Trimming the final newline before splitting leaves the header plus four rows, five lines
        // in all.
        var lines = ResultWriter.ToCsv(ThreeRuns()).TrimEnd('\n').Split('\n');
        Assert.Equal("benchmark,metric,run,value,unit,timestamp,source", lines[0]);
        Assert.Equal(5, lines.Length);
        // The timestamp uses round-trip format; the source field is wrapped in quotes with its
        // inner quotes doubled.
        Assert.Equal("Cinebench 2024,Multi-core score,3,1000,pts,2026-12-18T10:00:00.0000000+00:00,\"manual, \"\"typed\"\"\"", lines[3]);
        Assert.StartsWith("7-Zip benchmark,Compression (Resulting rating),1,50.540,GIPS,", lines[4]);
    }

    [Fact]
    public void Markdown_and_notes_list_show_the_median_of_several_runs()
    {
        var notes = ResultWriter.ToNotesList(ThreeRuns());
        // Each benchmark heads a group of metrics, and the value shown is the median, so the three
        // Cinebench runs show 1000.
        Assert.Equal("- Cinebench 2024\n  - Multi-core score: 1000\n- 7-Zip benchmark\n  - Compression (Resulting rating): 50.540\n", notes);

        var md = ResultWriter.ToMarkdown(ThreeRuns(), "Stand-in Laptop", ["Recorded with Review Bench."], ["Never compare."]);
        Assert.StartsWith("# Stand-in Laptop\n\nRecorded with Review Bench.\n\n- Cinebench 2024", md);
        Assert.Contains("Scores above are the median of all runs.", md);
        // The row lists 3 runs, median 1000, minimum 990, maximum 1010, then 10.0, which equals
        // the sample standard deviation (100+100+0 over 2 is 100, root 10), and 1.0%, which is
        // 10.0 over the median. Values follow in run order.
        Assert.Contains("| Cinebench 2024 | Multi-core score | 3 | 1000 | 990 | 1010 | 10.0 | 1.0% | 1010, 990, 1000 |", md);
        Assert.EndsWith("## Notes\n\n- Never compare.\n", md);
        // An empty run list still yields a document, one that says nothing was recorded.
        Assert.Contains("No results were recorded.", ResultWriter.ToMarkdown([], "Empty"));
    }
}

public class UpdateFeedTests
{
    /// <summary>
    /// The x64 file is served over https and the arm64 file over plain http.
    /// </summary>
    private const string Feed = """
        {
          "version": "v0.2.0-beta",
          "published": "2026-12-01T00:00:00Z",
          "notes": "Faster idle wait.",
          "files": {
            "x64": { "url": "https://bench.example/ReviewBench-0.2.0-x64.exe", "sha256": "ab12", "size": 1234 },
            "arm64": { "url": "http://bench.example/ReviewBench-0.2.0-arm64.exe", "sha256": "cd34", "size": 1234 }
          }
        }
        """;

    [Fact]
    public void Newer_version_for_this_architecture_is_offered()
    {
        var feed = UpdateFeed.Parse(Feed);
        Assert.Equal("Faster idle wait.", feed.Notes);
        // The feed version v0.2.0-beta, with its leading v and suffix, compares as newer than
        // 0.1.0.
        var file = feed.NewerFor("0.1.0", "x64");
        Assert.Equal("https://bench.example/ReviewBench-0.2.0-x64.exe", file!.Url);
        Assert.Equal(1234, file.Size);
    }

    [Fact]
    public void Same_version_missing_architecture_and_plain_http_are_not_offered()
    {
        var feed = UpdateFeed.Parse(Feed);
        // No file is offered for an equal version, for an architecture the feed lacks, or for an
        // http URL.
        Assert.Null(feed.NewerFor("0.2.0", "x64"));
        Assert.Null(feed.NewerFor("0.1.0", "riscv64"));
        Assert.Null(feed.NewerFor("0.1.0", "arm64"));
        // Malformed JSON throws rather than returning null.
        Assert.Throws<System.Text.Json.JsonException>(() => UpdateFeed.Parse("{\"version\": "));
    }
}
