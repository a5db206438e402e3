using System.Globalization;

namespace JalteTia.Editor.Commands;

/// <summary>How TIME shows a moment and a span.</summary>
internal static class TimeFormat
{
    /// <summary>"Sunday, 13 December 2026 at 12:46:40:123".</summary>
    public static string Format(DateTime time) =>
        time.ToString("dddd, d MMMM yyyy 'at' HH:mm:ss:fff", CultureInfo.InvariantCulture);

    /// <summary>"0 days 00:05:12.345".</summary>
    public static string Format(TimeSpan span) =>
        string.Create(CultureInfo.InvariantCulture, $"{(int)span.TotalDays} days {span.Hours:00}:{span.Minutes:00}:{span.Seconds:00}.{span.Milliseconds:000}");
}
