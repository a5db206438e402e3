using System.Collections.Generic;
using JalteTia.Licensing;

namespace JalteTia.App.Services
{
    internal static partial class LicenseTexts
    {
        /// <summary>The About dialog's licence line: contract name, plan and the day the licence is valid until.</summary>
        public static string About(LicenseInfo license) =>
            LicenseLine(license) + " · Válida até " + license.ValidaAte.ToLocalTime().ToString("d", Culture);

        /// <summary>A day (plan end, licence validity) in local time, short pt-BR date.</summary>
        public static string FormatDate(DateTimeOffset day) => day.ToLocalTime().ToString("d", Culture);
    }
}

namespace JalteTia.App.Controls
{
    /// <summary>Resource keys of the theme's text brushes (App.axaml).</summary>
    internal static class ThemeTokens
    {
        public const string TextSecondaryKey = "SecondaryTextBrush";
        public const string TextMutedKey = "UmbrellaTextMutedBrush";
        public const string FontBodySizeKey = "Uc.FontSize";
    }

    /// <summary>Theme brush keys (Styles/Tokens.axaml) of a framed preview box.</summary>
    internal static class TkTokens
    {
        public const string StrokeDefault = "Uc.BorderBrush";
        public const string SurfaceHigh = "Uc.FieldBrush";
    }

    /// <summary>Style classes App.axaml defines for the dialogs.</summary>
    internal static class ClassNames
    {
        /// <summary>The dialog's main button (Button.accent).</summary>
        public const string Primary = "accent";
    }
}
