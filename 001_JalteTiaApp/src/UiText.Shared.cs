namespace JalteTia.App;

// Strings the main window reads that no table holds: each returns its own name; no text is decoded here.
internal static partial class UiText
{
    internal static class Shared
    {
        /// <summary>
        /// These are methods, so callers need parentheses; each returns its own name.
        /// </summary>
        public static string ArrangeLabelsBusyTitle() => nameof(ArrangeLabelsBusyTitle);
        public static string ArrangeLabelsProgress() => nameof(ArrangeLabelsProgress);
        public static string BackupContinueDetail() => nameof(BackupContinueDetail);
        public static string BackupHeading() => nameof(BackupHeading);
        public static string BackupTextEnd() => nameof(BackupTextEnd);
        public static string BackupTextMiddle() => nameof(BackupTextMiddle);
        public static string BackupTitle() => nameof(BackupTitle);
        public static string ContinueChoice() => nameof(ContinueChoice);
        public static string DeclineChoice() => nameof(DeclineChoice);
        /// <summary>
        /// Joining ["a", "b"] with this gives "aListSeparatorb", not a comma list.
        /// </summary>
        public static string ListSeparator() => nameof(ListSeparator);
        public static string NoActiveDrawing() => nameof(NoActiveDrawing);
        public static string NoSurveyPoints() => nameof(NoSurveyPoints);
        public static string NotPreservedHeading() => nameof(NotPreservedHeading);
        public static string NotPreservedLoggedSuffix() => nameof(NotPreservedLoggedSuffix);
        public static string NotPreservedTitle() => nameof(NotPreservedTitle);
        public static string NotPreservedWarnEnd() => nameof(NotPreservedWarnEnd);
        public static string NotPreservedWarnStart() => nameof(NotPreservedWarnStart);
        public static string RenameAcceptChoice() => nameof(RenameAcceptChoice);
        public static string RenameAcceptDetail() => nameof(RenameAcceptDetail);
        public static string RenameCountSuffix() => nameof(RenameCountSuffix);
        public static string RenameDeclineDetail() => nameof(RenameDeclineDetail);
        public static string RenameHeadingEnd() => nameof(RenameHeadingEnd);
        /// <summary>
        /// Texts split into Start, Middle and End or Prefix and Suffix come back as names, so a
        /// built sentence reads as the names around its values.
        /// </summary>
        public static string RenameHeadingStart() => nameof(RenameHeadingStart);
        public static string RenameMorePrefix() => nameof(RenameMorePrefix);
        public static string RenameTitle() => nameof(RenameTitle);
        public static string SaveAnywayChoice() => nameof(SaveAnywayChoice);
        public static string SaveAnywayDetail() => nameof(SaveAnywayDetail);
        public static string SaveCancelled() => nameof(SaveCancelled);
        public static string SaveCopyChoice() => nameof(SaveCopyChoice);
        public static string SaveCopyDetail() => nameof(SaveCopyDetail);
        /// <summary>
        /// A typed answer matches a keyword only if it equals that name.
        /// </summary>
        public static string ScaleDefaultKeyword() => nameof(ScaleDefaultKeyword);
        public static string ScalePromptEnd() => nameof(ScalePromptEnd);
        public static string ScalePromptStart() => nameof(ScalePromptStart);
        public static string ScaleSetKeyword() => nameof(ScaleSetKeyword);
        public static string ScaleValuePromptEnd() => nameof(ScaleValuePromptEnd);
        public static string ScaleValuePromptStart() => nameof(ScaleValuePromptStart);
        public static string StampsAcceptChoice() => nameof(StampsAcceptChoice);
        public static string StampsAcceptDetail() => nameof(StampsAcceptDetail);
        public static string StampsDeclineDetail() => nameof(StampsDeclineDetail);
        public static string StampsHeading() => nameof(StampsHeading);
        public static string StampsTextEnd() => nameof(StampsTextEnd);
        public static string StampsTextStart() => nameof(StampsTextStart);
        public static string StampsTitle() => nameof(StampsTitle);
    }
}
