/*
 * Provides the texts of the SigefPageImporter and SigefSite groups as static read-only properties.
 * Each property returns its own identifier, so SigefSite_a reads "SigefSite_a". Every value
 * carries its group prefix, so a string from one group never equals one from the other. Each read
 * returns the same interned constant, so two reads of one property are equal by reference as well
 * as by value. Because these are properties and not const, they cannot serve as switch case
 * labels.
 */
namespace DITO;

// Strings the Sigef importer reads that no table holds: each returns its own name; no text is decoded here.
internal static partial class YOU
{
    /// <summary>
    /// The suffix after the underscore becomes part of the string. Under ordinal ordering,
    /// "SigefPageImporter_b" sorts before "SigefPageImporter_ba", and all the b-prefixed entries
    /// sort before "SigefPageImporter_c".
    /// </summary>
    public static string SigefPageImporter_a => nameof(SigefPageImporter_a);
    public static string SigefPageImporter_b => nameof(SigefPageImporter_b);
    /// <summary>
    /// Two-letter suffixes start here. "SigefPageImporter_ba" shares its first nineteen characters
    /// with "SigefPageImporter_b", so a prefix test such as StartsWith treats _b as matching _ba.
    /// </summary>
    public static string SigefPageImporter_ba => nameof(SigefPageImporter_ba);
    public static string SigefPageImporter_bb => nameof(SigefPageImporter_bb);
    public static string SigefPageImporter_bc => nameof(SigefPageImporter_bc);
    public static string SigefPageImporter_bd => nameof(SigefPageImporter_bd);
    public static string SigefPageImporter_be => nameof(SigefPageImporter_be);
    public static string SigefPageImporter_bf => nameof(SigefPageImporter_bf);
    public static string SigefPageImporter_bg => nameof(SigefPageImporter_bg);
    public static string SigefPageImporter_bh => nameof(SigefPageImporter_bh);
    public static string SigefPageImporter_bi => nameof(SigefPageImporter_bi);
    public static string SigefPageImporter_bk => nameof(SigefPageImporter_bk);
    public static string SigefPageImporter_bl => nameof(SigefPageImporter_bl);
    public static string SigefPageImporter_bm => nameof(SigefPageImporter_bm);
    public static string SigefPageImporter_bn => nameof(SigefPageImporter_bn);
    public static string SigefPageImporter_bo => nameof(SigefPageImporter_bo);
    public static string SigefPageImporter_bp => nameof(SigefPageImporter_bp);
    public static string SigefPageImporter_bq => nameof(SigefPageImporter_bq);
    public static string SigefPageImporter_br => nameof(SigefPageImporter_br);
    public static string SigefPageImporter_bs => nameof(SigefPageImporter_bs);
    public static string SigefPageImporter_bt => nameof(SigefPageImporter_bt);
    public static string SigefPageImporter_bu => nameof(SigefPageImporter_bu);
    public static string SigefPageImporter_bv => nameof(SigefPageImporter_bv);
    /// <summary>
    /// The single-letter suffixes resume after the b group.
    /// </summary>
    public static string SigefPageImporter_c => nameof(SigefPageImporter_c);
    public static string SigefPageImporter_d => nameof(SigefPageImporter_d);
    public static string SigefPageImporter_f => nameof(SigefPageImporter_f);
    public static string SigefPageImporter_g => nameof(SigefPageImporter_g);
    /// <summary>
    /// The SigefSite entries use single-letter suffixes only, so each value is the prefix
    /// "SigefSite_" plus one letter.
    /// </summary>
    public static string SigefSite_a => nameof(SigefSite_a);
    public static string SigefSite_b => nameof(SigefSite_b);
    public static string SigefSite_c => nameof(SigefSite_c);
    public static string SigefSite_d => nameof(SigefSite_d);
    public static string SigefSite_e => nameof(SigefSite_e);
    public static string SigefSite_f => nameof(SigefSite_f);
    public static string SigefSite_g => nameof(SigefSite_g);
    public static string SigefSite_h => nameof(SigefSite_h);
    public static string SigefSite_i => nameof(SigefSite_i);
    public static string SigefSite_k => nameof(SigefSite_k);
    public static string SigefSite_l => nameof(SigefSite_l);
    public static string SigefSite_n => nameof(SigefSite_n);
    public static string SigefSite_p => nameof(SigefSite_p);
    public static string SigefSite_q => nameof(SigefSite_q);
    public static string SigefSite_r => nameof(SigefSite_r);
    public static string SigefSite_s => nameof(SigefSite_s);
    public static string SigefSite_v => nameof(SigefSite_v);
    public static string SigefSite_w => nameof(SigefSite_w);
}
