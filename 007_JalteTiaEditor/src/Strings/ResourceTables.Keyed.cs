/*
 * Several string sources for commands, each of which hands back its own key or name: one shared
 * LocalizationManager whose properties give their names, a shared LocalizationService whose Get
 * echoes its key, a StringId enum that ResourceService turns into member names, and
 * OptionKeywordResources, which returns fallbacks and builds keyword lists from method names. The
 * only shared state is the two static instances, and no call order is needed.
 */
namespace JalteTia.Editor
{
    /// <summary>The loaded string set of the inquiry commands.</summary>
    internal sealed class LocalizationManager
    {
        /// <summary>
        /// Created when the type is first used; every Load returns this same instance.
        /// </summary>
        private static readonly LocalizationManager s_loaded = new();

        public static LocalizationManager Load() => s_loaded;

        /// <summary>
        /// nameof is resolved at compile time, so each property returns a fixed string such as
        /// "Angle", whatever the instance.
        /// </summary>
        public string Angle => nameof(Angle);
        public string DistCommand => nameof(DistCommand);
        public string DistCommandAlias => nameof(DistCommandAlias);
        public string DistFirstPointMessage => nameof(DistFirstPointMessage);
        public string DistMultiContinueKeywordsAlt => nameof(DistMultiContinueKeywordsAlt);
        public string DistMultiContinueKeywordsInput => nameof(DistMultiContinueKeywordsInput);
        public string DistMultiKeywords => nameof(DistMultiKeywords);
        public string DistMultiKeywordsInput => nameof(DistMultiKeywordsInput);
        public string DistMultiPointMessagePrefix => nameof(DistMultiPointMessagePrefix);
        public string DistMultiPointMessageSuffix => nameof(DistMultiPointMessageSuffix);
        public string DistSecondPointBase => nameof(DistSecondPointBase);
        public string DistanceEquals => nameof(DistanceEquals);
        public string IdPointMessage => nameof(IdPointMessage);
        public string TimeDateTimeCulture => nameof(TimeDateTimeCulture);
        public string TimeDateTimeFormat => nameof(TimeDateTimeFormat);
        public string Undo => nameof(Undo);
    }

    /// <summary>Keyed strings of the current language.</summary>
    internal sealed class LocalizationService
    {
        /// <summary>
        /// A get-only property initialised once, so Current is the same object on every read.
        /// </summary>
        public static LocalizationService Current { get; } = new();

        public string Get(string key) => key;
    }

    /// <summary>Ids of the dimension commands' strings.</summary>
    internal enum StringId
    {
        /// <summary>
        /// The members count up from 0 in declaration order: AskDefaultSuffix is 0 and
        /// RuntimeDimensionAutoSourceMissing is 33.
        /// </summary>
        AskDefaultSuffix,
        AskDimL2,
        AskDimLocation,
        AskDimOrigin,
        AskDimPlacement,
        AskDimRotation,
        AskDimTextAngle,
        AskDimTextLiteral,
        AskUseGenericDefault,
        CmdDimAligned,
        CmdDimAligned_alias,
        CmdDimAligned_alias_loc,
        CmdDimAligned_desc,
        CmdDimAligned_loc,
        CmdDimLinear,
        CmdDimLinear_alias,
        CmdDimLinear_alias_loc,
        CmdDimLinear_desc,
        CmdDimLinear_loc,
        KwDimAlignedList,
        KwDimAlignedListLocal,
        KwDimHorizontal,
        KwDimMText,
        KwDimMTextLocal,
        KwDimRotated,
        KwDimRotatedList,
        KwDimRotatedListLocal,
        KwDimTextAngle,
        KwDimVertical,
        MsgDimCreated,
        MsgDimNoDimension,
        MsgDimSelectObject,
        RuntimeAlignedInvalid,
        RuntimeDimensionAutoSourceMissing,
    }

    internal static class ResourceService
    {
        /// <summary>
        /// Enum.ToString gives the member name, so StringId.CmdDimLinear yields "CmdDimLinear"; a
        /// value with no member, such as (StringId)99, gives "99".
        /// </summary>
        public static string String(StringId id) => id.ToString();
    }
}

namespace JalteTia.Editor
{
    using JalteTia.Editor.Input;

    /// <summary>Option words of the image commands.</summary>
    internal static class OptionKeywordResources
    {
        /// <summary>
        /// The key is ignored: Resolve("k", "Back") returns "Back".
        /// </summary>
        public static string Resolve(string key, string fallback) => fallback;

        /// <summary>The step-back option of a polygon prompt.</summary>
        public static KeywordList Back() => KeywordList.Parse(nameof(Back), nameof(Back));

        /// <summary>The step-back and close options of a polygon prompt.</summary>
        public static KeywordList ControlBack() => KeywordList.Parse(nameof(ControlBack), nameof(ControlBack));
    }
}
