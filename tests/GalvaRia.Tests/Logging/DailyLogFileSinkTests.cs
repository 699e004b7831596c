/*
 * Checks DailyLogFileSink in fresh temp folders. It writes rendered messages to a file named from
 * the prefix plus today's yyyyMMdd date, and prunes older files with the same prefix down to the
 * retained count while leaving other files alone. When a message would pass the capacity, it
 * restarts the file from the beginning.
 */
using System.Globalization;
using GalvaRia.Logging;
using Serilog.Events;
using Serilog.Parsing;
using Xunit;

namespace GalvaRia.Tests.Logging;

public class DailyLogFileSinkTests
{
    /// <summary>
    /// Builds an Information event from a template with no properties, so {Message} renders the
    /// text exactly as given.
    /// </summary>
    private static LogEvent Event(string text) =>
        new(DateTimeOffset.Now, LogEventLevel.Information, null, new MessageTemplateParser().Parse(text), []);

    [Fact]
    public void WritesTheDayFileAndPrunesOnlyOlderMatchingFiles()
    {
        var dir = Directory.CreateTempSubdirectory("galvaria-log").FullName;
        foreach (var day in new[] { "20200101", "20200102", "20200103" })
            File.WriteAllText(Path.Combine(dir, "GalvaRia_" + day + ".log"), "old");
        File.WriteAllText(Path.Combine(dir, "other.log"), "keep");

        // 1 << 20 is 1,048,576 bytes, far above this message. Disposing the sink before reading
        // lets the file be read back complete.
        using (var sink = new DailyLogFileSink(dir, "GalvaRia_", "{Message}\n", 1 << 20, retainedFileCount: 2))
        {
            sink.Emit(Event("hello"));
        }

        // Today's name is the prefix, the local date as yyyyMMdd in invariant digits, then .log.
        var today = Path.Combine(dir, "GalvaRia_" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
        Assert.Equal("hello\n", File.ReadAllText(today));
        // Two retained: today's file and the newest older one; unrelated files stay.
        Assert.True(File.Exists(Path.Combine(dir, "GalvaRia_20200103.log")));
        Assert.False(File.Exists(Path.Combine(dir, "GalvaRia_20200102.log")));
        Assert.False(File.Exists(Path.Combine(dir, "GalvaRia_20200101.log")));
        Assert.True(File.Exists(Path.Combine(dir, "other.log")));
    }

    [Fact]
    public void MessageThatWouldPassCapacityRewritesTheFileFromTheStart()
    {
        var dir = Directory.CreateTempSubdirectory("galvaria-log").FullName;
        // With capacity 8, "12345" takes 5 bytes, and adding "6789" would make 9, past 8. The file
        // therefore restarts and ends up holding only "6789".
        using (var sink = new DailyLogFileSink(dir, "p_", "{Message}", capacity: 8, retainedFileCount: 1))
        {
            sink.Emit(Event("12345"));
            sink.Emit(Event("6789"));
        }

        Assert.Equal("6789", File.ReadAllText(Directory.GetFiles(dir).Single()));
    }
}
