/*
 * One log line with its creation time, level, source and message; ToString renders them as a
 * single time-prefixed line.
 */
namespace JalmeRo.Models;

public sealed class LogEntry
{
    public DateTime Time { get; set; } = DateTime.Now;
    public string Level { get; set; } = "Info";
    public string Source { get; set; } = "";
    public string Message { get; set; } = "";

    public override string ToString() => $"{Time:HH:mm:ss}  [{Level}] {Source}: {Message}";
}
