namespace JalteTia.App;

// Strings the Controls, Commands and Services files read that no table holds: each returns its own name; no text is decoded here.
internal static partial class Strings
{
    public static string AllCommands => nameof(AllCommands);
    public static string ApiConventionsTopic => nameof(ApiConventionsTopic);
    public static string LocalizedClose => nameof(LocalizedClose);
    public static string LocalizedOpen => nameof(LocalizedOpen);
    public static string ManualResource => nameof(ManualResource);
    public static string Tick => nameof(Tick);
    public static string TopicHeadingPrefix => nameof(TopicHeadingPrefix);
    public static string TopicSectionPrefix => nameof(TopicSectionPrefix);
    public static string TopicSubheadingPrefix => nameof(TopicSubheadingPrefix);
    public static string VoiceChunkSeparator => nameof(VoiceChunkSeparator);
    public static string VoiceModelFailed => nameof(VoiceModelFailed);
    public static string VoiceNoSentence => nameof(VoiceNoSentence);
    public static string VoiceNotUnderstood => nameof(VoiceNotUnderstood);
    public static string VoiceTranscriptionFailed => nameof(VoiceTranscriptionFailed);
}
