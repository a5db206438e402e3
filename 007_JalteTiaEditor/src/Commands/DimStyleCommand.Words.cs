/*
 * Holds DimStyleCommand's prompt and option words as private constants, each set by nameof to its
 * own identifier, so E10 holds "E10" and E53 holds "E53".
 */
namespace JalteTia.Editor.Commands;

public sealed partial class DimStyleCommand
{
    // The command's prompts and words; no table holds them, so each is its own name.
    private const string E10 = nameof(E10);
    /// <summary>
    /// As const strings built with nameof, these are compile-time constants that can serve as
    /// switch case labels or default parameter values, and renaming one changes both its name and
    /// the text it carries.
    /// </summary>
    private const string E11 = nameof(E11);
    private const string E12 = nameof(E12);
    private const string E13 = nameof(E13);
    private const string E14 = nameof(E14);
    private const string E15 = nameof(E15);
    private const string E16 = nameof(E16);
    private const string E17 = nameof(E17);
    private const string E18 = nameof(E18);
    private const string E19 = nameof(E19);
    private const string E20 = nameof(E20);
    private const string E21 = nameof(E21);
    private const string E22 = nameof(E22);
    private const string E23 = nameof(E23);
    private const string E24 = nameof(E24);
    private const string E26 = nameof(E26);
    private const string E27 = nameof(E27);
    private const string E29 = nameof(E29);
    private const string E30 = nameof(E30);
    private const string E31 = nameof(E31);
    private const string E32 = nameof(E32);
    private const string E33 = nameof(E33);
    private const string E34 = nameof(E34);
    private const string E36 = nameof(E36);
    private const string E37 = nameof(E37);
    private const string E38 = nameof(E38);
    private const string E39 = nameof(E39);
    private const string E40 = nameof(E40);
    private const string E44 = nameof(E44);
    private const string E45 = nameof(E45);
    private const string E46 = nameof(E46);
    private const string E48 = nameof(E48);
    private const string E49 = nameof(E49);
    private const string E50 = nameof(E50);
    private const string E51 = nameof(E51);
    private const string E52 = nameof(E52);
    private const string E53 = nameof(E53);
}
