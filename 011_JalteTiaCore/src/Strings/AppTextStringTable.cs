// Getters the callers use and no table holds; each returns its own name.
namespace App.Text;

/// <summary>
/// Each method returns its own method name through nameof, so StringSlot576() returns
/// "StringSlot576". No text is looked up or stored.
/// </summary>
internal static class StringTable
{
    /// <summary>
    /// These are methods, not constants. A call to one cannot stand where C# needs a constant
    /// expression, such as a case label, an attribute argument or another const.
    /// </summary>
    public static string StringSlot576() => nameof(StringSlot576);
    public static string StringSlot577() => nameof(StringSlot577);
    public static string StringSlot578() => nameof(StringSlot578);
    /// <summary>
    /// The numbers jump from 578 to 584, so no method exists for 579 through 583. A call to one of
    /// those numbers does not compile.
    /// </summary>
    public static string StringSlot584() => nameof(StringSlot584);
    public static string StringSlot585() => nameof(StringSlot585);
    public static string StringSlot586() => nameof(StringSlot586);
    public static string StringSlot587() => nameof(StringSlot587);
    public static string StringSlot588() => nameof(StringSlot588);
    public static string StringSlot589() => nameof(StringSlot589);
    public static string StringSlot590() => nameof(StringSlot590);
    public static string StringSlot591() => nameof(StringSlot591);
    public static string StringSlot592() => nameof(StringSlot592);
    public static string StringSlot593() => nameof(StringSlot593);
    public static string StringSlot594() => nameof(StringSlot594);
    public static string StringSlot595() => nameof(StringSlot595);
    public static string StringSlot596() => nameof(StringSlot596);
    public static string StringSlot597() => nameof(StringSlot597);
    public static string StringSlot598() => nameof(StringSlot598);
    public static string StringSlot599() => nameof(StringSlot599);
    public static string StringSlot600() => nameof(StringSlot600);
    public static string StringSlot601() => nameof(StringSlot601);
    public static string StringSlot602() => nameof(StringSlot602);
    public static string StringSlot603() => nameof(StringSlot603);
    public static string StringSlot604() => nameof(StringSlot604);
}
