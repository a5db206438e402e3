namespace JalteTia.App;

// Strings the main window reads that no table holds: each returns its own name; no text is decoded here.
internal static partial class Strings
{
    internal static class Current
    {
        /// <summary>
        /// These are properties; each read returns the property's own name.
        /// </summary>
        public static string LogSaveDialogs => nameof(LogSaveDialogs);
        public static string LogSaveOptions => nameof(LogSaveOptions);
        public static string LogSettingsNoSave => nameof(LogSettingsNoSave);
        public static string SettingsReason => nameof(SettingsReason);
    }

    internal static class Text
    {
        /// <summary>
        /// These are methods, so callers need parentheses; each call returns the method's own name.
        /// </summary>
        public static string AssignSystemQuestionEnd() => nameof(AssignSystemQuestionEnd);
        public static string AssignSystemQuestionStart() => nameof(AssignSystemQuestionStart);
        public static string DefaultAssignAnswer() => nameof(DefaultAssignAnswer);
        public static string FileNotFoundPrefix() => nameof(FileNotFoundPrefix);
        public static string MessageSeparator() => nameof(MessageSeparator);
        /// <summary>
        /// MultilineLineEnding and SingleLineJoin return their names, not line breaks, so lines
        /// joined with them run together with the name between.
        /// </summary>
        public static string MultilineLineEnding() => nameof(MultilineLineEnding);
        public static string NoActiveDocument() => nameof(NoActiveDocument);
        public static string OpenTextFileTitle() => nameof(OpenTextFileTitle);
        public static string OrthoFilterName() => nameof(OrthoFilterName);
        public static string OrthoInsertTag() => nameof(OrthoInsertTag);
        /// <summary>
        /// OrthoPattern1 to OrthoPattern7 differ only in their final digit, and each returns
        /// exactly its own name.
        /// </summary>
        public static string OrthoPattern1() => nameof(OrthoPattern1);
        public static string OrthoPattern2() => nameof(OrthoPattern2);
        public static string OrthoPattern3() => nameof(OrthoPattern3);
        public static string OrthoPattern4() => nameof(OrthoPattern4);
        public static string OrthoPattern5() => nameof(OrthoPattern5);
        public static string OrthoPattern6() => nameof(OrthoPattern6);
        public static string OrthoPattern7() => nameof(OrthoPattern7);
        public static string OrthoPickerTitle() => nameof(OrthoPickerTitle);
        public static string ReadFileFailedPrefix() => nameof(ReadFileFailedPrefix);
        public static string ReprojectingEnd() => nameof(ReprojectingEnd);
        public static string ReprojectingHeading() => nameof(ReprojectingHeading);
        public static string ReprojectingMiddle() => nameof(ReprojectingMiddle);
        public static string ReprojectingStart() => nameof(ReprojectingStart);
        public static string SingleLineJoin() => nameof(SingleLineJoin);
        public static string SystemAssignedEnd() => nameof(SystemAssignedEnd);
        public static string SystemAssignedStart() => nameof(SystemAssignedStart);
        public static string TextFilesFilterName() => nameof(TextFilesFilterName);
        public static string TextFilesPattern() => nameof(TextFilesPattern);
        public static string UnsavedDocumentCopyNote() => nameof(UnsavedDocumentCopyNote);
    }
}
