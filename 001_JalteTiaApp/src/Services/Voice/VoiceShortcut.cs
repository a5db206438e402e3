/*
 * Turns shortcut text into Avalonia KeyGesture objects and back. Parse yields null for blank,
 * unparseable or modifier-only text, Normalize replaces that null with Default, and Matches tests
 * a key event against a gesture.
 */
using System;
using Avalonia.Input;

namespace JalteTia.App.Services.Voice;

/// <summary>
/// Atalho de teclado da captura de voz: lê-se com <c>KeyGesture.Parse</c> (o mesmo
/// formato do texto exibido, por exemplo "Ctrl+Shift+Space").
/// </summary>
public static class VoiceShortcut
{
    public const string Default = "Ctrl+Shift+Space";

    public static string Normalize(string? text)
    {
        var gesture = Parse(text);
        return gesture is null ? Default : gesture.ToString();
    }

    public static KeyGesture? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        try
        {
            var gesture = KeyGesture.Parse(text.Trim());
            // Modifier-only text parses with Key.None, so it is treated the same as invalid text.
            return gesture.Key == Key.None ? null : gesture;
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Meta is stripped only from the pressed modifiers, so Ctrl+Meta+Space matches a Ctrl+Space
    /// gesture.
    /// </summary>
    public static bool Matches(KeyGesture gesture, Key key, KeyModifiers modifiers)
        => gesture.Key == key && gesture.KeyModifiers == (modifiers & ~KeyModifiers.Meta);

    public static string Describe(KeyGesture gesture)
        => gesture.ToString().Replace("+", " + ", StringComparison.Ordinal);
}
