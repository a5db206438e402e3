/*
 * Every constant is set with nameof, so its value is exactly its own identifier: ReurbNoticesSave,
 * for example, holds the text "ReurbNoticesSave".
 */
namespace JalteTia.App.Dialogs;

// TestPelrimex: keys the dialogs read that no table holds; each is its own name (nothing is decoded here).
internal static class TestPelrimex
{
    /// <summary>
    /// Because each value comes from nameof, renaming a constant also changes the string it yields,
    /// so anything that looks up the old text no longer matches.
    /// </summary>
    public const string ReurbNoticesBookBorder = nameof(ReurbNoticesBookBorder);
    public const string ReurbNoticesCancel = nameof(ReurbNoticesCancel);
    public const string ReurbNoticesDate = nameof(ReurbNoticesDate);
    public const string ReurbNoticesDetail = nameof(ReurbNoticesDetail);
    public const string ReurbNoticesExtra = nameof(ReurbNoticesExtra);
    public const string ReurbNoticesForm = nameof(ReurbNoticesForm);
    public const string ReurbNoticesHint = nameof(ReurbNoticesHint);
    public const string ReurbNoticesList = nameof(ReurbNoticesList);
    public const string ReurbNoticesNote = nameof(ReurbNoticesNote);
    public const string ReurbNoticesPick = nameof(ReurbNoticesPick);
    public const string ReurbNoticesProof = nameof(ReurbNoticesProof);
    public const string ReurbNoticesReport = nameof(ReurbNoticesReport);
    public const string ReurbNoticesSave = nameof(ReurbNoticesSave);
    public const string ReurbNoticesStatus = nameof(ReurbNoticesStatus);
    public const string ReurbNoticesSubtitle = nameof(ReurbNoticesSubtitle);
    public const string ReurbNoticesSummary = nameof(ReurbNoticesSummary);
    public const string ReurbNoticesTitle = nameof(ReurbNoticesTitle);
}
