/*
 * One activity log record: a kind, its text and when it occurred.
 */
namespace BraleDex.Services;

public sealed class ActivityEntry
{
    public string Type { get; set; } = "";
    public string Message { get; set; } = "";
    public DateTimeOffset Timestamp { get; set; }
}
