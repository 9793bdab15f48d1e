/*
 * Checks the Utils logging functions, which write into the folder named by LOG_DIRECTORY_NAME.
 * LogMsg hands lines to a queue thread, so tests poll the file until the expected text appears.
 * WriteMessageToLog is called directly and read at once. Every test writes to a GUID-named file so
 * parallel runs never share a log.
 */
using System.Text.RegularExpressions;
using AlteRel;
using Xunit;

namespace Tests.AlteRel;

public class LoggingTests
{
    /// <summary>
    /// A stamped line starts with a space, then a date, a time with milliseconds, a UTC offset and
    /// an upper-case level word followed by a space.
    /// </summary>
    private static readonly Regex StampedLine =
        new(@"^ \d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} [+-]\d\d:\d\d [A-Z]+ ");

    private static string LogPath(string file) => Path.Combine(Utils.LOG_DIRECTORY_NAME, file);

    /// <summary>
    /// Polls because the queue thread writes later than the call returns. The assertion message
    /// names the file that stayed empty.
    /// </summary>
    private static string[] WaitForLine(string file, string text)
    {
        string path = LogPath(file);
        Assert.True(TestSupport.WaitUntil(() => File.Exists(path) && File.ReadAllText(path).Contains(text)), "no log line in " + path);
        return File.ReadAllLines(path);
    }

    [Fact]
    public void LogMsg_writes_a_timestamped_line_through_the_queue_thread()
    {
        string file = "test-logmsg-" + Guid.NewGuid().ToString("N") + ".log";
        Utils.LogMsg("hello queue", file);

        // Exactly one line shows the message was written once, not also echoed into the file.
        string line = Assert.Single(WaitForLine(file, "hello queue"));
        Assert.Matches(StampedLine, line);
        Assert.EndsWith("hello queue", line);
    }

    [Fact]
    public void LogAndPrintMsg_prints_and_logs_the_exception_with_the_version_tag()
    {
        string file = "test-print-" + Guid.NewGuid().ToString("N") + ".log";
        var console = new StringWriter();
        TextWriter old = Console.Out;
        Console.SetOut(console);
        try
        {
            Utils.LogAndPrintMsg("printed [1.2.3]", file, new InvalidOperationException("boom"), "1.2.3");
        }
        finally
        {
            Console.SetOut(old);
        }

        Assert.Contains("printed [1.2.3]", console.ToString());
        Assert.Contains("boom", console.ToString());
        string[] lines = WaitForLine(file, "Exception -> boom");
        // The version tag at the end of the message moves to the front of the log line. So
        // "printed [1.2.3]" is logged as "[1.2.3] … printed", with the exception text on its own
        // line.
        Assert.StartsWith("[1.2.3] ", lines[0]);
        Assert.EndsWith(" printed", lines[0]);
    }

    [Fact]
    public void WriteMessageToLog_rotates_a_file_past_its_size_limit()
    {
        string file = "test-rotate-" + Guid.NewGuid().ToString("N") + ".log";
        for (int i = 1; i <= 7; i++)
            Utils.WriteMessageToLog("w" + i, file, MaxFileSizeInMB: 0);

        // keeps five backups: the log holds w7, .bak1 to .bak5 hold w6 to w2
        string current = File.ReadAllText(LogPath(file));
        Assert.Contains("w7", current);
        Assert.DoesNotContain("w6", current);
        for (int n = 1; n <= 5; n++)
            Assert.Contains("w" + (7 - n), File.ReadAllText(LogPath(file) + ".bak" + n));
        Assert.False(File.Exists(LogPath(file) + ".bak6"));
    }

    [Fact]
    public void WriteMessageToLog_without_timestamp_or_newline_writes_the_bare_text()
    {
        string file = "test-bare-" + Guid.NewGuid().ToString("N") + ".log";
        // Traced: the leading newline becomes the platform newline, a space precedes the text, and
        // the single trailing newline comes from spacesbelow because autoNewLine is off.
        Utils.WriteMessageToLog("\nbare", file, spacesbelow: 1, useTimeStamp: false, autoNewLine: false);
        Assert.Equal(Environment.NewLine + " bare" + Environment.NewLine, File.ReadAllText(LogPath(file)));
    }

    [Fact]
    public void A_pump_message_goes_to_the_file_with_the_pump_number()
    {
        string name = "c1-" + Guid.NewGuid().ToString("N");
        Utils.LogMsg("sale done pump=07", name + ".log");

        // The pump number 07 is written without its leading zero, as a "-7" suffix on the file
        // name. Nothing goes to the name given to the call.
        WaitForLine(name + "-7.log", "sale done pump=07");
        Assert.False(File.Exists(LogPath(name + ".log")));
    }
}
