/*
 * Record for one crash: time, source, fatality, exception, details and recovery files, plus a
 * derived code and summary.
 */
using Avalonia.Threading;
using JalteTia.Licensing;

namespace JalteTia.App.Services;

public sealed record CrashReport(DateTime Time, string Source, bool Fatal, Exception Exception, string? Details, string? DetailsFile, IReadOnlyList<RecoveryFile> RecoveryFiles)
{
    public string? SummaryText { get; init; }

    public string Code => CrashGuard.CodeFor(Exception);

    /// <summary>
    /// A set SummaryText wins; otherwise PrivacyMask.Text of the message, then the code in
    /// parentheses.
    /// </summary>
    public string Summary => SummaryText ?? $"{PrivacyMask.Text(Exception.Message)} ({Code})";
}
