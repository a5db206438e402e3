using System.Collections.Generic;

namespace JalteTia.App.Services;

/// <summary>The user's terms of use, shipped as the embedded markdown page <see cref="Resource"/>.</summary>
internal static class TermsOfUse
{
    public const string Resource = "JalteTia.Termos.md";

    /// <summary>The terms page; empty when the page is not embedded.</summary>
    public static string Load()
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource);
        if (stream is null) return string.Empty;
        using var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>The page cut into topics the way the manual is.</summary>
    public static IReadOnlyList<ManualTopic> ToTopics(string markdown) => TitleSearch.ParseManual(markdown);
}
