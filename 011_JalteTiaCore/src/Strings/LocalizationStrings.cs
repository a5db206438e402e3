// Getters the callers use and no table holds; each returns its own name.
namespace JalteTia.Core.Localization;

/// <summary>
/// Each value is the constant's own name, except NewLine. Renaming a constant changes the text
/// callers get.
/// </summary>
internal static class Strings
{
    public const string Entity_MTEXT = nameof(Entity_MTEXT);
    public const string Entity_MTextDisplay = nameof(Entity_MTextDisplay);
    /// <summary>
    /// A single line feed on every platform, never a carriage return plus line feed.
    /// </summary>
    public const string NewLine = "\n";
    public const string Property_Text = nameof(Property_Text);
    public const string Property_Style = nameof(Property_Style);
    public const string Property_Height = nameof(Property_Height);
    public const string Property_RectangleWidth = nameof(Property_RectangleWidth);
    public const string Property_Attachment = nameof(Property_Attachment);
    public const string Property_Background = nameof(Property_Background);
    public const string Property_Geometry = nameof(Property_Geometry);
    public const string Property_InsertPoint = nameof(Property_InsertPoint);
    public const string Property_Contents = nameof(Property_Contents);
    public const string NotAvailable = nameof(NotAvailable);
    public const string Background_WindowColor = nameof(Background_WindowColor);
    public const string Background_Color = nameof(Background_Color);
    public const string Property_No = nameof(Property_No);
    public const string Entity_VIEWPORT = nameof(Entity_VIEWPORT);
    public const string Entity_ViewportDisplay = nameof(Entity_ViewportDisplay);
    public const string Property_Miscellaneous = nameof(Property_Miscellaneous);
    public const string Property_Center = nameof(Property_Center);
    public const string Property_Width = nameof(Property_Width);
    public const string Property_On = nameof(Property_On);
    public const string Property_Yes = nameof(Property_Yes);
    public const string Property_DisplayLocked = nameof(Property_DisplayLocked);
    public const string Property_ScalePreset = nameof(Property_ScalePreset);
    public const string Property_CustomScale = nameof(Property_CustomScale);
}
