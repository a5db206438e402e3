/*
 * Groups string constants into five nested static classes, and every constant holds exactly the
 * text of its own identifier through nameof. There is no state, no runtime work and no call order;
 * every value is fixed when the code compiles.
 */
namespace JalteTia.App.Controls;

// Hidden-string table the Loteamento panel reads (no slice of it is in the source): each returns its own name; nothing is decoded here.
internal static class C
{
    internal static class Id
    {
        /// <summary>
        /// nameof yields the bare identifier, so s440b evaluates to the string "s440b"; renaming a
        /// member changes the value each caller compiles against.
        /// </summary>
        public const string s440b = nameof(s440b);
        public const string s440d = nameof(s440d);
        public const string s440f = nameof(s440f);
        public const string s4410 = nameof(s4410);
        public const string s4491 = nameof(s4491);
        public const string s449c = nameof(s449c);
        public const string s44f2 = nameof(s44f2);
        public const string s499b = nameof(s499b);
        public const string s49ad = nameof(s49ad);
        public const string s49be = nameof(s49be);
    }
    internal static class Loteamento
    {
        /// <summary>
        /// Most entries here come in pairs, a plain name and one ending in b, such as s0001 and
        /// s0001b, whose values differ only by that trailing letter.
        /// </summary>
        public const string s0001 = nameof(s0001);
        public const string s0001b = nameof(s0001b);
        public const string s0002 = nameof(s0002);
        public const string s0002b = nameof(s0002b);
        public const string s0003 = nameof(s0003);
        public const string s0003b = nameof(s0003b);
        public const string s0004 = nameof(s0004);
        public const string s0004b = nameof(s0004b);
        public const string s0005 = nameof(s0005);
        public const string s0005b = nameof(s0005b);
        public const string s0006 = nameof(s0006);
        public const string s0006b = nameof(s0006b);
        public const string s0007 = nameof(s0007);
        public const string s0007b = nameof(s0007b);
        public const string s0008 = nameof(s0008);
        public const string s0009 = nameof(s0009);
        public const string s000a = nameof(s000a);
        public const string s000b = nameof(s000b);
        public const string s000d = nameof(s000d);
        public const string s000e = nameof(s000e);
        /// <summary>
        /// This has the same value, "s440f", as Id.s440f, so the two can be told apart only by
        /// their qualifying class, not by comparing strings.
        /// </summary>
        public const string s440f = nameof(s440f);
        public const string s46f4 = nameof(s46f4);
        public const string sE3c8 = nameof(sE3c8);
        public const string sVazio = nameof(sVazio);
    }
    internal static class Mcp
    {
        public const string s002f = nameof(s002f);
        public const string sDF = nameof(sDF);
    }
    internal static class Theme
    {
        /// <summary>
        /// As const fields these values are inlined at each use site, so a rename reaches callers
        /// only when they are recompiled.
        /// </summary>
        public const string s4e51 = nameof(s4e51);
        public const string s4e82 = nameof(s4e82);
        public const string s4e83 = nameof(s4e83);
        public const string s4e95 = nameof(s4e95);
        public const string s5523 = nameof(s5523);
        public const string s5e31 = nameof(s5e31);
        public const string s5e34 = nameof(s5e34);
        public const string s5e36 = nameof(s5e36);
    }
    internal static class av
    {
        public const string sB106 = nameof(sB106);
        public const string sB366 = nameof(sB366);
    }
}
