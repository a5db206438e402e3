/*
 * Serves numbered text entries from one shared UTF-8 byte block, converting each entry only when
 * it is first requested. Each GetStringN getter looks in slot N of DecodedStrings. If the slot is
 * empty, it calls DecodeString with its own index, byte offset and byte count. DecodeString
 * converts that slice, stores the result in the slot and returns it, so later calls return the
 * stored string without reading the bytes again. The byte block and the slot array are static and
 * shared by every caller. EncodedData must be assigned before an entry's first request for that
 * entry to come from the bytes.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Localization
{
    [StructLayout(LayoutKind.Auto, CharSet=CharSet.Auto)]
    internal partial class StringTable
    {
        /// <summary>
        /// Holds the UTF-8 bytes of every entry, laid end to end with no separators or length
        /// prefixes. Each getter carries its own offset and byte count, so this block and the
        /// getters' numbers must change together. The last entry (363) reads bytes 6525 to 6531, so
        /// the array must hold at least 6532 bytes. It is not in the source and nothing assigns it:
        /// while it is null, a getter answers with its own name (nothing is decoded).
        /// </summary>
        internal static byte[] EncodedData;
        /// <summary>
        /// Per-entry store, indexed by the same number as the getter's suffix. A null slot means
        /// "not decoded yet". The array needs at least 364 slots, since indexes run 0 to 363.
        /// </summary>
        internal static string[] DecodedStrings = new string[364];

        /// <summary>
        /// Decodes one entry and records it. index picks the DecodedStrings slot, while offset and
        /// count pick the byte range in EncodedData. When no fourth argument is passed, the
        /// compiler fills getter with the calling member's name, so a call from GetString5 receives
        /// "GetString5". The getters pass only three arguments, which is why the fallback text
        /// always matches the caller. The method does not look at the slot first; the getters' ??
        /// test decides whether it runs at all.
        /// </summary>
        static string DecodeString(int index, int offset, int count, [System.Runtime.CompilerServices.CallerMemberName] string getter = "")
        {
            // count is a byte count, not a character count: a 4-byte slice holding one three-byte
            // character and one ASCII letter yields a two-character string. Encoding.UTF8 turns
            // malformed sequences into U+FFFD instead of throwing. If offset + count runs past the
            // end of the array, it throws ArgumentOutOfRangeException, which nothing here catches.
            // The slot then stays null, and the next call tries again.
            string value = EncodedData == null ? getter : Encoding.UTF8.GetString(EncodedData, offset, count);
            // The slot is written whichever branch produced value, so the fallback name is stored
            // as well. A getter first called while EncodedData is null keeps returning its name
            // even after EncodedData is set. A count of 0 would store an empty string, which is
            // non-null and so would count as decoded.
            DecodedStrings[index] = value;
            // Returns the same reference it just stored. The first call and every later call for
            // this index therefore hand back one string object.
            return value;
        }

        /// <summary>
        /// Entry 0 opens the block at byte 0 and spans 22 bytes (bytes 0 to 21), so entry 1 has to
        /// begin at 22. The ?? returns the slot when it is non-null and calls DecodeString only on
        /// a miss. That call fills the slot, so the second call takes the short path.
        /// </summary>
        public static string GetString0()
        {
            return DecodedStrings[0] ?? DecodeString(0, 0, 22);
        }

        /// <summary>
        /// Starts where entry 0 ends (0 + 22 = 22) and reads 77 bytes, covering 22 to 98, so entry
        /// 2 must begin at 99.
        /// </summary>
        public static string GetString1()
        {
            return DecodedStrings[1] ?? DecodeString(1, 22, 77);
        }

        /// <summary>
        /// Index, offset and count are separate literals. Lengthening one entry means shifting the
        /// offset of each entry after it by the same amount: growing this one from 39 to 40 bytes
        /// would move entry 3 from 138 to 139.
        /// </summary>
        public static string GetString2()
        {
            return DecodedStrings[2] ?? DecodeString(2, 99, 39);
        }

        public static string GetString3()
        {
            return DecodedStrings[3] ?? DecodeString(3, 138, 21);
        }

        public static string GetString4()
        {
            return DecodedStrings[4] ?? DecodeString(4, 159, 12);
        }

        public static string GetString5()
        {
            return DecodedStrings[5] ?? DecodeString(5, 171, 33);
        }

        /// <summary>
        /// A count of 1 reads a single byte. That yields one character when the byte is ASCII, and
        /// U+FFFD if it is a lone part of a multi-byte sequence. Entry 5 ends here: 171 + 33 = 204.
        /// </summary>
        public static string GetString6()
        {
            return DecodedStrings[6] ?? DecodeString(6, 204, 1);
        }

        /// <summary>
        /// Follows entry 6 directly (204 + 1 = 205). The index passed must equal the number in the
        /// method name; a mismatched index would read and overwrite another entry's slot.
        /// </summary>
        public static string GetString7()
        {
            return DecodedStrings[7] ?? DecodeString(7, 205, 1);
        }

        public static string GetString8()
        {
            return DecodedStrings[8] ?? DecodeString(8, 206, 15);
        }

        public static string GetString9()
        {
            return DecodedStrings[9] ?? DecodeString(9, 221, 55);
        }

        public static string GetString10()
        {
            return DecodedStrings[10] ?? DecodeString(10, 276, 23);
        }

        public static string GetString11()
        {
            return DecodedStrings[11] ?? DecodeString(11, 299, 40);
        }

        public static string GetString12()
        {
            return DecodedStrings[12] ?? DecodeString(12, 339, 20);
        }

        public static string GetString13()
        {
            return DecodedStrings[13] ?? DecodeString(13, 359, 18);
        }

        /// <summary>
        /// Entry 13 ends at 359 + 18 = 377, where this one starts. Its 19 bytes end at 396, the
        /// offset of entry 15.
        /// </summary>
        public static string GetString14()
        {
            return DecodedStrings[14] ?? DecodeString(14, 377, 19);
        }

        public static string GetString15()
        {
            return DecodedStrings[15] ?? DecodeString(15, 396, 67);
        }

        public static string GetString16()
        {
            return DecodedStrings[16] ?? DecodeString(16, 463, 23);
        }

        public static string GetString17()
        {
            return DecodedStrings[17] ?? DecodeString(17, 486, 25);
        }

        public static string GetString18()
        {
            return DecodedStrings[18] ?? DecodeString(18, 511, 35);
        }

        public static string GetString19()
        {
            return DecodedStrings[19] ?? DecodeString(19, 546, 34);
        }

        /// <summary>
        /// At 93 bytes, this slice runs from 580 to 672. It begins where entry 19 ends (546 + 34 =
        /// 580), and entry 21 starts at 673.
        /// </summary>
        public static string GetString20()
        {
            return DecodedStrings[20] ?? DecodeString(20, 580, 93);
        }

        /// <summary>
        /// A one-byte entry sitting between a 93-byte and a 19-byte one: 673 + 1 = 674, the offset
        /// of entry 22.
        /// </summary>
        public static string GetString21()
        {
            return DecodedStrings[21] ?? DecodeString(21, 673, 1);
        }

        public static string GetString22()
        {
            return DecodedStrings[22] ?? DecodeString(22, 674, 19);
        }

        public static string GetString23()
        {
            return DecodedStrings[23] ?? DecodeString(23, 693, 18);
        }

        public static string GetString24()
        {
            return DecodedStrings[24] ?? DecodeString(24, 711, 60);
        }

        public static string GetString25()
        {
            return DecodedStrings[25] ?? DecodeString(25, 771, 27);
        }

        public static string GetString26()
        {
            return DecodedStrings[26] ?? DecodeString(26, 798, 69);
        }

        public static string GetString27()
        {
            return DecodedStrings[27] ?? DecodeString(27, 867, 29);
        }

        public static string GetString28()
        {
            return DecodedStrings[28] ?? DecodeString(28, 896, 16);
        }

        /// <summary>
        /// Begins at 896 + 16 = 912 and reads 81 bytes, so entry 30 must start at 993.
        /// </summary>
        public static string GetString29()
        {
            return DecodedStrings[29] ?? DecodeString(29, 912, 81);
        }

        /// <summary>
        /// Three bytes from 993, ending at 996, the offset of entry 31. If EncodedData is null,
        /// this getter stores and returns the text "GetString30".
        /// </summary>
        public static string GetString30()
        {
            return DecodedStrings[30] ?? DecodeString(30, 993, 3);
        }

        public static string GetString31()
        {
            return DecodedStrings[31] ?? DecodeString(31, 996, 18);
        }

        public static string GetString32()
        {
            return DecodedStrings[32] ?? DecodeString(32, 1014, 31);
        }

        public static string GetString33()
        {
            return DecodedStrings[33] ?? DecodeString(33, 1045, 70);
        }

        public static string GetString34()
        {
            return DecodedStrings[34] ?? DecodeString(34, 1115, 75);
        }

        public static string GetString35()
        {
            return DecodedStrings[35] ?? DecodeString(35, 1190, 20);
        }

        public static string GetString36()
        {
            return DecodedStrings[36] ?? DecodeString(36, 1210, 37);
        }

        public static string GetString37()
        {
            return DecodedStrings[37] ?? DecodeString(37, 1247, 34);
        }

        public static string GetString38()
        {
            return DecodedStrings[38] ?? DecodeString(38, 1281, 76);
        }

        /// <summary>
        /// Entry 38 ends at 1281 + 76 = 1357, where these 9 bytes begin. They end at 1366, where
        /// entry 40's 6 bytes begin, and those in turn end at 1372.
        /// </summary>
        public static string GetString39()
        {
            return DecodedStrings[39] ?? DecodeString(39, 1357, 9);
        }

        public static string GetString40()
        {
            return DecodedStrings[40] ?? DecodeString(40, 1366, 6);
        }

        public static string GetString41()
        {
            return DecodedStrings[41] ?? DecodeString(41, 1372, 55);
        }

        public static string GetString42()
        {
            return DecodedStrings[42] ?? DecodeString(42, 1427, 24);
        }

        public static string GetString43()
        {
            return DecodedStrings[43] ?? DecodeString(43, 1451, 6);
        }

        public static string GetString44()
        {
            return DecodedStrings[44] ?? DecodeString(44, 1457, 11);
        }

        public static string GetString45()
        {
            return DecodedStrings[45] ?? DecodeString(45, 1468, 27);
        }

        /// <summary>
        /// A 118-byte slice starting at 1468 + 27 = 1495. It ends at 1613, which entry 47 uses as
        /// its offset.
        /// </summary>
        public static string GetString46()
        {
            return DecodedStrings[46] ?? DecodeString(46, 1495, 118);
        }

        /// <summary>
        /// 122 bytes from 1613 to 1734, followed by entry 48 at 1735. Renaming a getter changes the
        /// fallback text it returns while EncodedData is null, because that text comes from the
        /// caller's name.
        /// </summary>
        public static string GetString47()
        {
            return DecodedStrings[47] ?? DecodeString(47, 1613, 122);
        }

        public static string GetString48()
        {
            return DecodedStrings[48] ?? DecodeString(48, 1735, 52);
        }

        /// <summary>
        /// Four bytes from 1735 + 52 = 1787 to 1790. Entry 50 then takes another 4 bytes from 1791.
        /// </summary>
        public static string GetString49()
        {
            return DecodedStrings[49] ?? DecodeString(49, 1787, 4);
        }

        public static string GetString50()
        {
            return DecodedStrings[50] ?? DecodeString(50, 1791, 4);
        }

        public static string GetString51()
        {
            return DecodedStrings[51] ?? DecodeString(51, 1795, 6);
        }

        public static string GetString52()
        {
            return DecodedStrings[52] ?? DecodeString(52, 1801, 64);
        }

        public static string GetString53()
        {
            return DecodedStrings[53] ?? DecodeString(53, 1865, 117);
        }

        public static string GetString54()
        {
            return DecodedStrings[54] ?? DecodeString(54, 1982, 64);
        }

        /// <summary>
        /// Begins at 1982 + 64 = 2046 and reads 6 bytes, ending where entry 56 starts at 2052.
        /// </summary>
        public static string GetString55()
        {
            return DecodedStrings[55] ?? DecodeString(55, 2046, 6);
        }

        public static string GetString56()
        {
            return DecodedStrings[56] ?? DecodeString(56, 2052, 3);
        }

        public static string GetString57()
        {
            return DecodedStrings[57] ?? DecodeString(57, 2055, 22);
        }

        public static string GetString58()
        {
            return DecodedStrings[58] ?? DecodeString(58, 2077, 7);
        }

        public static string GetString59()
        {
            return DecodedStrings[59] ?? DecodeString(59, 2084, 9);
        }

        /// <summary>
        /// Starts a run of four one-byte entries, at 2093, 2094, 2095 and 2096. Each begins one
        /// byte after the previous, following entry 59's end at 2084 + 9 = 2093.
        /// </summary>
        public static string GetString60()
        {
            return DecodedStrings[60] ?? DecodeString(60, 2093, 1);
        }

        public static string GetString61()
        {
            return DecodedStrings[61] ?? DecodeString(61, 2094, 1);
        }

        public static string GetString62()
        {
            return DecodedStrings[62] ?? DecodeString(62, 2095, 1);
        }

        public static string GetString63()
        {
            return DecodedStrings[63] ?? DecodeString(63, 2096, 1);
        }

        /// <summary>
        /// Two bytes right after the one-byte run (2096 + 1 = 2097), so entry 65 begins at 2099.
        /// </summary>
        public static string GetString64()
        {
            return DecodedStrings[64] ?? DecodeString(64, 2097, 2);
        }

        public static string GetString65()
        {
            return DecodedStrings[65] ?? DecodeString(65, 2099, 8);
        }

        public static string GetString66()
        {
            return DecodedStrings[66] ?? DecodeString(66, 2107, 2);
        }

        public static string GetString67()
        {
            return DecodedStrings[67] ?? DecodeString(67, 2109, 2);
        }

        public static string GetString68()
        {
            return DecodedStrings[68] ?? DecodeString(68, 2111, 1);
        }

        public static string GetString69()
        {
            return DecodedStrings[69] ?? DecodeString(69, 2112, 5);
        }

        public static string GetString70()
        {
            return DecodedStrings[70] ?? DecodeString(70, 2117, 2);
        }

        public static string GetString71()
        {
            return DecodedStrings[71] ?? DecodeString(71, 2119, 1);
        }

        public static string GetString72()
        {
            return DecodedStrings[72] ?? DecodeString(72, 2120, 1);
        }

        public static string GetString73()
        {
            return DecodedStrings[73] ?? DecodeString(73, 2121, 4);
        }

        public static string GetString74()
        {
            return DecodedStrings[74] ?? DecodeString(74, 2125, 1);
        }

        public static string GetString75()
        {
            return DecodedStrings[75] ?? DecodeString(75, 2126, 3);
        }

        public static string GetString76()
        {
            return DecodedStrings[76] ?? DecodeString(76, 2129, 1);
        }

        public static string GetString77()
        {
            return DecodedStrings[77] ?? DecodeString(77, 2130, 1);
        }

        /// <summary>
        /// Starts at 2130 + 1 = 2131 and spans 62 bytes, ending just before entry 79 at 2193.
        /// </summary>
        public static string GetString78()
        {
            return DecodedStrings[78] ?? DecodeString(78, 2131, 62);
        }

        public static string GetString79()
        {
            return DecodedStrings[79] ?? DecodeString(79, 2193, 33);
        }

        public static string GetString80()
        {
            return DecodedStrings[80] ?? DecodeString(80, 2226, 53);
        }

        public static string GetString81()
        {
            return DecodedStrings[81] ?? DecodeString(81, 2279, 31);
        }

        /// <summary>
        /// Ten bytes from 2279 + 31 = 2310. Entry 83 continues at 2320 with another 10 bytes.
        /// </summary>
        public static string GetString82()
        {
            return DecodedStrings[82] ?? DecodeString(82, 2310, 10);
        }

        public static string GetString83()
        {
            return DecodedStrings[83] ?? DecodeString(83, 2320, 10);
        }

        public static string GetString84()
        {
            return DecodedStrings[84] ?? DecodeString(84, 2330, 3);
        }

        public static string GetString85()
        {
            return DecodedStrings[85] ?? DecodeString(85, 2333, 7);
        }

        public static string GetString86()
        {
            return DecodedStrings[86] ?? DecodeString(86, 2340, 10);
        }

        public static string GetString87()
        {
            return DecodedStrings[87] ?? DecodeString(87, 2350, 10);
        }

        public static string GetString88()
        {
            return DecodedStrings[88] ?? DecodeString(88, 2360, 10);
        }

        public static string GetString89()
        {
            return DecodedStrings[89] ?? DecodeString(89, 2370, 9);
        }

        public static string GetString90()
        {
            return DecodedStrings[90] ?? DecodeString(90, 2379, 9);
        }

        public static string GetString91()
        {
            return DecodedStrings[91] ?? DecodeString(91, 2388, 8);
        }

        public static string GetString92()
        {
            return DecodedStrings[92] ?? DecodeString(92, 2396, 13);
        }

        public static string GetString93()
        {
            return DecodedStrings[93] ?? DecodeString(93, 2409, 13);
        }

        public static string GetString94()
        {
            return DecodedStrings[94] ?? DecodeString(94, 2422, 15);
        }

        public static string GetString95()
        {
            return DecodedStrings[95] ?? DecodeString(95, 2437, 11);
        }

        public static string GetString96()
        {
            return DecodedStrings[96] ?? DecodeString(96, 2448, 12);
        }

        public static string GetString97()
        {
            return DecodedStrings[97] ?? DecodeString(97, 2460, 37);
        }

        public static string GetString98()
        {
            return DecodedStrings[98] ?? DecodeString(98, 2497, 79);
        }

        public static string GetString99()
        {
            return DecodedStrings[99] ?? DecodeString(99, 2576, 1);
        }

        /// <summary>
        /// One byte after entry 99 (2576 + 1 = 2577). Its 11 bytes stop at 2588, where entry 101
        /// begins.
        /// </summary>
        public static string GetString100()
        {
            return DecodedStrings[100] ?? DecodeString(100, 2577, 11);
        }

        public static string GetString101()
        {
            return DecodedStrings[101] ?? DecodeString(101, 2588, 10);
        }

        public static string GetString102()
        {
            return DecodedStrings[102] ?? DecodeString(102, 2598, 17);
        }

        public static string GetString103()
        {
            return DecodedStrings[103] ?? DecodeString(103, 2615, 16);
        }

        public static string GetString104()
        {
            return DecodedStrings[104] ?? DecodeString(104, 2631, 21);
        }

        public static string GetString105()
        {
            return DecodedStrings[105] ?? DecodeString(105, 2652, 13);
        }

        public static string GetString106()
        {
            return DecodedStrings[106] ?? DecodeString(106, 2665, 18);
        }

        /// <summary>
        /// Entry 106 covers 2665 to 2682 (18 bytes), so this entry starts at 2683 and its 7 bytes
        /// end at 2690.
        /// </summary>
        public static string GetString107()
        {
            return DecodedStrings[107] ?? DecodeString(107, 2683, 7);
        }

        public static string GetString108()
        {
            return DecodedStrings[108] ?? DecodeString(108, 2690, 12);
        }

        public static string GetString109()
        {
            return DecodedStrings[109] ?? DecodeString(109, 2702, 12);
        }

        public static string GetString110()
        {
            return DecodedStrings[110] ?? DecodeString(110, 2714, 14);
        }

        public static string GetString111()
        {
            return DecodedStrings[111] ?? DecodeString(111, 2728, 8);
        }

        public static string GetString112()
        {
            return DecodedStrings[112] ?? DecodeString(112, 2736, 11);
        }

        public static string GetString113()
        {
            return DecodedStrings[113] ?? DecodeString(113, 2747, 13);
        }

        public static string GetString114()
        {
            return DecodedStrings[114] ?? DecodeString(114, 2760, 16);
        }

        public static string GetString115()
        {
            return DecodedStrings[115] ?? DecodeString(115, 2776, 15);
        }

        /// <summary>
        /// Two threads making the first request at the same moment can both see a null slot and
        /// both decode. Each writes a string built from the same bytes, and the later write stays
        /// in the slot. Offsets: 2776 + 15 = 2791, and the end 2799 is entry 117's offset.
        /// </summary>
        public static string GetString116()
        {
            return DecodedStrings[116] ?? DecodeString(116, 2791, 8);
        }

        public static string GetString117()
        {
            return DecodedStrings[117] ?? DecodeString(117, 2799, 11);
        }

        public static string GetString118()
        {
            return DecodedStrings[118] ?? DecodeString(118, 2810, 9);
        }

        public static string GetString119()
        {
            return DecodedStrings[119] ?? DecodeString(119, 2819, 16);
        }

        public static string GetString120()
        {
            return DecodedStrings[120] ?? DecodeString(120, 2835, 13);
        }

        public static string GetString121()
        {
            return DecodedStrings[121] ?? DecodeString(121, 2848, 10);
        }

        public static string GetString122()
        {
            return DecodedStrings[122] ?? DecodeString(122, 2858, 13);
        }

        public static string GetString123()
        {
            return DecodedStrings[123] ?? DecodeString(123, 2871, 14);
        }

        public static string GetString124()
        {
            return DecodedStrings[124] ?? DecodeString(124, 2885, 7);
        }

        public static string GetString125()
        {
            return DecodedStrings[125] ?? DecodeString(125, 2892, 5);
        }

        public static string GetString126()
        {
            return DecodedStrings[126] ?? DecodeString(126, 2897, 7);
        }

        public static string GetString127()
        {
            return DecodedStrings[127] ?? DecodeString(127, 2904, 17);
        }

        public static string GetString128()
        {
            return DecodedStrings[128] ?? DecodeString(128, 2921, 8);
        }

        /// <summary>
        /// Its 201 bytes are far more than its neighbours', covering 2929 to 3129. It begins at
        /// 2921 + 8 = 2929, and entry 130 takes the single byte at 3130.
        /// </summary>
        public static string GetString129()
        {
            return DecodedStrings[129] ?? DecodeString(129, 2929, 201);
        }

        /// <summary>
        /// One byte at 3130. The following entry starts at 3131 and reads 26 bytes.
        /// </summary>
        public static string GetString130()
        {
            return DecodedStrings[130] ?? DecodeString(130, 3130, 1);
        }

        public static string GetString131()
        {
            return DecodedStrings[131] ?? DecodeString(131, 3131, 26);
        }

        public static string GetString132()
        {
            return DecodedStrings[132] ?? DecodeString(132, 3157, 17);
        }

        public static string GetString133()
        {
            return DecodedStrings[133] ?? DecodeString(133, 3174, 35);
        }

        public static string GetString134()
        {
            return DecodedStrings[134] ?? DecodeString(134, 3209, 5);
        }

        /// <summary>
        /// Two bytes from 3209 + 5 = 3214, ending at 3216 where entry 136 starts.
        /// </summary>
        public static string GetString135()
        {
            return DecodedStrings[135] ?? DecodeString(135, 3214, 2);
        }

        public static string GetString136()
        {
            return DecodedStrings[136] ?? DecodeString(136, 3216, 7);
        }

        public static string GetString137()
        {
            return DecodedStrings[137] ?? DecodeString(137, 3223, 7);
        }

        public static string GetString138()
        {
            return DecodedStrings[138] ?? DecodeString(138, 3230, 6);
        }

        public static string GetString139()
        {
            return DecodedStrings[139] ?? DecodeString(139, 3236, 6);
        }

        public static string GetString140()
        {
            return DecodedStrings[140] ?? DecodeString(140, 3242, 6);
        }

        public static string GetString141()
        {
            return DecodedStrings[141] ?? DecodeString(141, 3248, 10);
        }

        public static string GetString142()
        {
            return DecodedStrings[142] ?? DecodeString(142, 3258, 12);
        }

        /// <summary>
        /// Starts at 3258 + 12 = 3270 and reads 39 bytes, so entry 144 must begin at 3309.
        /// </summary>
        public static string GetString143()
        {
            return DecodedStrings[143] ?? DecodeString(143, 3270, 39);
        }

        public static string GetString144()
        {
            return DecodedStrings[144] ?? DecodeString(144, 3309, 7);
        }

        public static string GetString145()
        {
            return DecodedStrings[145] ?? DecodeString(145, 3316, 7);
        }

        public static string GetString146()
        {
            return DecodedStrings[146] ?? DecodeString(146, 3323, 9);
        }

        public static string GetString147()
        {
            return DecodedStrings[147] ?? DecodeString(147, 3332, 14);
        }

        public static string GetString148()
        {
            return DecodedStrings[148] ?? DecodeString(148, 3346, 11);
        }

        public static string GetString149()
        {
            return DecodedStrings[149] ?? DecodeString(149, 3357, 12);
        }

        /// <summary>
        /// Ten bytes from 3357 + 12 = 3369. Entry 151 picks up at 3379.
        /// </summary>
        public static string GetString150()
        {
            return DecodedStrings[150] ?? DecodeString(150, 3369, 10);
        }

        public static string GetString151()
        {
            return DecodedStrings[151] ?? DecodeString(151, 3379, 8);
        }

        public static string GetString152()
        {
            return DecodedStrings[152] ?? DecodeString(152, 3387, 9);
        }

        public static string GetString153()
        {
            return DecodedStrings[153] ?? DecodeString(153, 3396, 15);
        }

        public static string GetString154()
        {
            return DecodedStrings[154] ?? DecodeString(154, 3411, 16);
        }

        public static string GetString155()
        {
            return DecodedStrings[155] ?? DecodeString(155, 3427, 12);
        }

        public static string GetString156()
        {
            return DecodedStrings[156] ?? DecodeString(156, 3439, 12);
        }

        public static string GetString157()
        {
            return DecodedStrings[157] ?? DecodeString(157, 3451, 12);
        }

        public static string GetString158()
        {
            return DecodedStrings[158] ?? DecodeString(158, 3463, 5);
        }

        public static string GetString159()
        {
            return DecodedStrings[159] ?? DecodeString(159, 3468, 4);
        }

        public static string GetString160()
        {
            return DecodedStrings[160] ?? DecodeString(160, 3472, 11);
        }

        /// <summary>
        /// Entries 161 and 163 are both 44 bytes long: 3483 to 3526 and 3538 to 3581. Entry 162's
        /// 11 bytes sit between them, from 3527.
        /// </summary>
        public static string GetString161()
        {
            return DecodedStrings[161] ?? DecodeString(161, 3483, 44);
        }

        public static string GetString162()
        {
            return DecodedStrings[162] ?? DecodeString(162, 3527, 11);
        }

        public static string GetString163()
        {
            return DecodedStrings[163] ?? DecodeString(163, 3538, 44);
        }

        public static string GetString164()
        {
            return DecodedStrings[164] ?? DecodeString(164, 3582, 58);
        }

        public static string GetString165()
        {
            return DecodedStrings[165] ?? DecodeString(165, 3640, 8);
        }

        /// <summary>
        /// A single byte at 3640 + 8 = 3648, followed by entry 167 at 3649.
        /// </summary>
        public static string GetString166()
        {
            return DecodedStrings[166] ?? DecodeString(166, 3648, 1);
        }

        public static string GetString167()
        {
            return DecodedStrings[167] ?? DecodeString(167, 3649, 4);
        }

        public static string GetString168()
        {
            return DecodedStrings[168] ?? DecodeString(168, 3653, 1);
        }

        public static string GetString169()
        {
            return DecodedStrings[169] ?? DecodeString(169, 3654, 2);
        }

        /// <summary>
        /// Begins at 3654 + 2 = 3656 and spans 16 bytes to 3671; entry 171 opens at 3672.
        /// </summary>
        public static string GetString170()
        {
            return DecodedStrings[170] ?? DecodeString(170, 3656, 16);
        }

        public static string GetString171()
        {
            return DecodedStrings[171] ?? DecodeString(171, 3672, 5);
        }

        public static string GetString172()
        {
            return DecodedStrings[172] ?? DecodeString(172, 3677, 6);
        }

        public static string GetString173()
        {
            return DecodedStrings[173] ?? DecodeString(173, 3683, 10);
        }

        public static string GetString174()
        {
            return DecodedStrings[174] ?? DecodeString(174, 3693, 17);
        }

        public static string GetString175()
        {
            return DecodedStrings[175] ?? DecodeString(175, 3710, 7);
        }

        public static string GetString176()
        {
            return DecodedStrings[176] ?? DecodeString(176, 3717, 3);
        }

        /// <summary>
        /// Starts a run of longer entries: 48 bytes from 3717 + 3 = 3720, ending where entry 178
        /// begins at 3768.
        /// </summary>
        public static string GetString177()
        {
            return DecodedStrings[177] ?? DecodeString(177, 3720, 48);
        }

        public static string GetString178()
        {
            return DecodedStrings[178] ?? DecodeString(178, 3768, 47);
        }

        public static string GetString179()
        {
            return DecodedStrings[179] ?? DecodeString(179, 3815, 46);
        }

        public static string GetString180()
        {
            return DecodedStrings[180] ?? DecodeString(180, 3861, 46);
        }

        public static string GetString181()
        {
            return DecodedStrings[181] ?? DecodeString(181, 3907, 49);
        }

        /// <summary>
        /// Sixty-eight bytes from 3907 + 49 = 3956, ending at 4024, the offset of entry 183.
        /// </summary>
        public static string GetString182()
        {
            return DecodedStrings[182] ?? DecodeString(182, 3956, 68);
        }

        public static string GetString183()
        {
            return DecodedStrings[183] ?? DecodeString(183, 4024, 47);
        }

        public static string GetString184()
        {
            return DecodedStrings[184] ?? DecodeString(184, 4071, 59);
        }

        /// <summary>
        /// Entry 184 spans 4071 to 4129, so this 5-byte entry runs from 4130 to 4134.
        /// </summary>
        public static string GetString185()
        {
            return DecodedStrings[185] ?? DecodeString(185, 4130, 5);
        }

        public static string GetString186()
        {
            return DecodedStrings[186] ?? DecodeString(186, 4135, 6);
        }

        public static string GetString187()
        {
            return DecodedStrings[187] ?? DecodeString(187, 4141, 16);
        }

        public static string GetString188()
        {
            return DecodedStrings[188] ?? DecodeString(188, 4157, 4);
        }

        public static string GetString189()
        {
            return DecodedStrings[189] ?? DecodeString(189, 4161, 13);
        }

        public static string GetString190()
        {
            return DecodedStrings[190] ?? DecodeString(190, 4174, 10);
        }

        public static string GetString191()
        {
            return DecodedStrings[191] ?? DecodeString(191, 4184, 8);
        }

        public static string GetString192()
        {
            return DecodedStrings[192] ?? DecodeString(192, 4192, 12);
        }

        public static string GetString193()
        {
            return DecodedStrings[193] ?? DecodeString(193, 4204, 20);
        }

        public static string GetString194()
        {
            return DecodedStrings[194] ?? DecodeString(194, 4224, 23);
        }

        public static string GetString195()
        {
            return DecodedStrings[195] ?? DecodeString(195, 4247, 10);
        }

        public static string GetString196()
        {
            return DecodedStrings[196] ?? DecodeString(196, 4257, 15);
        }

        /// <summary>
        /// Entries 197 and 198 are both 5 bytes long, at 4272 and 4277. The first starts at 4257 +
        /// 15 = 4272, and entry 199 starts at 4277 + 5 = 4282.
        /// </summary>
        public static string GetString197()
        {
            return DecodedStrings[197] ?? DecodeString(197, 4272, 5);
        }

        public static string GetString198()
        {
            return DecodedStrings[198] ?? DecodeString(198, 4277, 5);
        }

        public static string GetString199()
        {
            return DecodedStrings[199] ?? DecodeString(199, 4282, 10);
        }

        public static string GetString200()
        {
            return DecodedStrings[200] ?? DecodeString(200, 4292, 10);
        }

        public static string GetString201()
        {
            return DecodedStrings[201] ?? DecodeString(201, 4302, 13);
        }

        public static string GetString202()
        {
            return DecodedStrings[202] ?? DecodeString(202, 4315, 8);
        }

        public static string GetString203()
        {
            return DecodedStrings[203] ?? DecodeString(203, 4323, 10);
        }

        public static string GetString204()
        {
            return DecodedStrings[204] ?? DecodeString(204, 4333, 7);
        }

        /// <summary>
        /// A one-byte entry at 4333 + 7 = 4340, with entry 206 starting at 4341.
        /// </summary>
        public static string GetString205()
        {
            return DecodedStrings[205] ?? DecodeString(205, 4340, 1);
        }

        public static string GetString206()
        {
            return DecodedStrings[206] ?? DecodeString(206, 4341, 6);
        }

        public static string GetString207()
        {
            return DecodedStrings[207] ?? DecodeString(207, 4347, 7);
        }

        /// <summary>
        /// Two bytes at 4354 and 4355, after entry 207 (4347 + 7). Entry 209 takes the single byte
        /// at 4356.
        /// </summary>
        public static string GetString208()
        {
            return DecodedStrings[208] ?? DecodeString(208, 4354, 2);
        }

        public static string GetString209()
        {
            return DecodedStrings[209] ?? DecodeString(209, 4356, 1);
        }

        public static string GetString210()
        {
            return DecodedStrings[210] ?? DecodeString(210, 4357, 3);
        }

        public static string GetString211()
        {
            return DecodedStrings[211] ?? DecodeString(211, 4360, 1);
        }

        public static string GetString212()
        {
            return DecodedStrings[212] ?? DecodeString(212, 4361, 5);
        }

        /// <summary>
        /// Follows entry 212 (4361 + 5 = 4366) and reads 10 bytes, so entry 214 starts at 4376.
        /// </summary>
        public static string GetString213()
        {
            return DecodedStrings[213] ?? DecodeString(213, 4366, 10);
        }

        public static string GetString214()
        {
            return DecodedStrings[214] ?? DecodeString(214, 4376, 7);
        }

        public static string GetString215()
        {
            return DecodedStrings[215] ?? DecodeString(215, 4383, 10);
        }

        public static string GetString216()
        {
            return DecodedStrings[216] ?? DecodeString(216, 4393, 10);
        }

        public static string GetString217()
        {
            return DecodedStrings[217] ?? DecodeString(217, 4403, 11);
        }

        public static string GetString218()
        {
            return DecodedStrings[218] ?? DecodeString(218, 4414, 17);
        }

        public static string GetString219()
        {
            return DecodedStrings[219] ?? DecodeString(219, 4431, 5);
        }

        public static string GetString220()
        {
            return DecodedStrings[220] ?? DecodeString(220, 4436, 6);
        }

        public static string GetString221()
        {
            return DecodedStrings[221] ?? DecodeString(221, 4442, 18);
        }

        public static string GetString222()
        {
            return DecodedStrings[222] ?? DecodeString(222, 4460, 13);
        }

        public static string GetString223()
        {
            return DecodedStrings[223] ?? DecodeString(223, 4473, 6);
        }

        public static string GetString224()
        {
            return DecodedStrings[224] ?? DecodeString(224, 4479, 6);
        }

        /// <summary>
        /// One byte at 4479 + 6 = 4485, so entry 226 begins at 4486.
        /// </summary>
        public static string GetString225()
        {
            return DecodedStrings[225] ?? DecodeString(225, 4485, 1);
        }

        public static string GetString226()
        {
            return DecodedStrings[226] ?? DecodeString(226, 4486, 7);
        }

        public static string GetString227()
        {
            return DecodedStrings[227] ?? DecodeString(227, 4493, 7);
        }

        public static string GetString228()
        {
            return DecodedStrings[228] ?? DecodeString(228, 4500, 7);
        }

        public static string GetString229()
        {
            return DecodedStrings[229] ?? DecodeString(229, 4507, 21);
        }

        public static string GetString230()
        {
            return DecodedStrings[230] ?? DecodeString(230, 4528, 12);
        }

        public static string GetString231()
        {
            return DecodedStrings[231] ?? DecodeString(231, 4540, 4);
        }

        public static string GetString232()
        {
            return DecodedStrings[232] ?? DecodeString(232, 4544, 6);
        }

        /// <summary>
        /// Entries 233 and 234 are one byte each, at 4550 and 4551. Entry 235 then reads 70 bytes
        /// from 4552.
        /// </summary>
        public static string GetString233()
        {
            return DecodedStrings[233] ?? DecodeString(233, 4550, 1);
        }

        public static string GetString234()
        {
            return DecodedStrings[234] ?? DecodeString(234, 4551, 1);
        }

        public static string GetString235()
        {
            return DecodedStrings[235] ?? DecodeString(235, 4552, 70);
        }

        public static string GetString236()
        {
            return DecodedStrings[236] ?? DecodeString(236, 4622, 8);
        }

        public static string GetString237()
        {
            return DecodedStrings[237] ?? DecodeString(237, 4630, 40);
        }

        public static string GetString238()
        {
            return DecodedStrings[238] ?? DecodeString(238, 4670, 67);
        }

        public static string GetString239()
        {
            return DecodedStrings[239] ?? DecodeString(239, 4737, 62);
        }

        public static string GetString240()
        {
            return DecodedStrings[240] ?? DecodeString(240, 4799, 57);
        }

        /// <summary>
        /// Sixty-six bytes from 4799 + 57 = 4856, ending where entry 242 begins at 4922.
        /// </summary>
        public static string GetString241()
        {
            return DecodedStrings[241] ?? DecodeString(241, 4856, 66);
        }

        public static string GetString242()
        {
            return DecodedStrings[242] ?? DecodeString(242, 4922, 40);
        }

        public static string GetString243()
        {
            return DecodedStrings[243] ?? DecodeString(243, 4962, 10);
        }

        public static string GetString244()
        {
            return DecodedStrings[244] ?? DecodeString(244, 4972, 50);
        }

        public static string GetString245()
        {
            return DecodedStrings[245] ?? DecodeString(245, 5022, 7);
        }

        public static string GetString246()
        {
            return DecodedStrings[246] ?? DecodeString(246, 5029, 3);
        }

        public static string GetString247()
        {
            return DecodedStrings[247] ?? DecodeString(247, 5032, 19);
        }

        public static string GetString248()
        {
            return DecodedStrings[248] ?? DecodeString(248, 5051, 16);
        }

        public static string GetString249()
        {
            return DecodedStrings[249] ?? DecodeString(249, 5067, 10);
        }

        /// <summary>
        /// Ten bytes from 5067 + 10 = 5077. The end, 5087, is the offset of entry 251.
        /// </summary>
        public static string GetString250()
        {
            return DecodedStrings[250] ?? DecodeString(250, 5077, 10);
        }

        public static string GetString251()
        {
            return DecodedStrings[251] ?? DecodeString(251, 5087, 4);
        }

        public static string GetString252()
        {
            return DecodedStrings[252] ?? DecodeString(252, 5091, 7);
        }

        public static string GetString253()
        {
            return DecodedStrings[253] ?? DecodeString(253, 5098, 11);
        }

        public static string GetString254()
        {
            return DecodedStrings[254] ?? DecodeString(254, 5109, 17);
        }

        /// <summary>
        /// Starts at 5109 + 17 = 5126 and reads 66 bytes; entry 256 follows at 5192 with 62 bytes.
        /// </summary>
        public static string GetString255()
        {
            return DecodedStrings[255] ?? DecodeString(255, 5126, 66);
        }

        public static string GetString256()
        {
            return DecodedStrings[256] ?? DecodeString(256, 5192, 62);
        }

        public static string GetString257()
        {
            return DecodedStrings[257] ?? DecodeString(257, 5254, 5);
        }

        /// <summary>
        /// Opens a run of three one-byte entries, at 5259, 5260 and 5261, after entry 257's 5 bytes
        /// from 5254.
        /// </summary>
        public static string GetString258()
        {
            return DecodedStrings[258] ?? DecodeString(258, 5259, 1);
        }

        public static string GetString259()
        {
            return DecodedStrings[259] ?? DecodeString(259, 5260, 1);
        }

        public static string GetString260()
        {
            return DecodedStrings[260] ?? DecodeString(260, 5261, 1);
        }

        /// <summary>
        /// Starts right after that run at 5262 and reads 17 bytes, so entry 262 begins at 5279.
        /// </summary>
        public static string GetString261()
        {
            return DecodedStrings[261] ?? DecodeString(261, 5262, 17);
        }

        public static string GetString262()
        {
            return DecodedStrings[262] ?? DecodeString(262, 5279, 8);
        }

        public static string GetString263()
        {
            return DecodedStrings[263] ?? DecodeString(263, 5287, 8);
        }

        public static string GetString264()
        {
            return DecodedStrings[264] ?? DecodeString(264, 5295, 8);
        }

        public static string GetString265()
        {
            return DecodedStrings[265] ?? DecodeString(265, 5303, 13);
        }

        public static string GetString266()
        {
            return DecodedStrings[266] ?? DecodeString(266, 5316, 13);
        }

        public static string GetString267()
        {
            return DecodedStrings[267] ?? DecodeString(267, 5329, 13);
        }

        /// <summary>
        /// Entry 267 ends at 5329 + 13 = 5342, where these 11 bytes begin. They end at 5353, entry
        /// 269's offset.
        /// </summary>
        public static string GetString268()
        {
            return DecodedStrings[268] ?? DecodeString(268, 5342, 11);
        }

        public static string GetString269()
        {
            return DecodedStrings[269] ?? DecodeString(269, 5353, 10);
        }

        public static string GetString270()
        {
            return DecodedStrings[270] ?? DecodeString(270, 5363, 17);
        }

        public static string GetString271()
        {
            return DecodedStrings[271] ?? DecodeString(271, 5380, 8);
        }

        public static string GetString272()
        {
            return DecodedStrings[272] ?? DecodeString(272, 5388, 14);
        }

        public static string GetString273()
        {
            return DecodedStrings[273] ?? DecodeString(273, 5402, 9);
        }

        public static string GetString274()
        {
            return DecodedStrings[274] ?? DecodeString(274, 5411, 12);
        }

        public static string GetString275()
        {
            return DecodedStrings[275] ?? DecodeString(275, 5423, 13);
        }

        public static string GetString276()
        {
            return DecodedStrings[276] ?? DecodeString(276, 5436, 19);
        }

        /// <summary>
        /// Begins at 5436 + 19 = 5455 and covers 8 bytes, up to entry 278 at 5463.
        /// </summary>
        public static string GetString277()
        {
            return DecodedStrings[277] ?? DecodeString(277, 5455, 8);
        }

        public static string GetString278()
        {
            return DecodedStrings[278] ?? DecodeString(278, 5463, 11);
        }

        public static string GetString279()
        {
            return DecodedStrings[279] ?? DecodeString(279, 5474, 16);
        }

        public static string GetString280()
        {
            return DecodedStrings[280] ?? DecodeString(280, 5490, 11);
        }

        public static string GetString281()
        {
            return DecodedStrings[281] ?? DecodeString(281, 5501, 9);
        }

        public static string GetString282()
        {
            return DecodedStrings[282] ?? DecodeString(282, 5510, 14);
        }

        public static string GetString283()
        {
            return DecodedStrings[283] ?? DecodeString(283, 5524, 13);
        }

        public static string GetString284()
        {
            return DecodedStrings[284] ?? DecodeString(284, 5537, 14);
        }

        public static string GetString285()
        {
            return DecodedStrings[285] ?? DecodeString(285, 5551, 19);
        }

        public static string GetString286()
        {
            return DecodedStrings[286] ?? DecodeString(286, 5570, 13);
        }

        public static string GetString287()
        {
            return DecodedStrings[287] ?? DecodeString(287, 5583, 21);
        }

        public static string GetString288()
        {
            return DecodedStrings[288] ?? DecodeString(288, 5604, 13);
        }

        /// <summary>
        /// Twenty-three bytes from 5604 + 13 = 5617, ending at 5640 where entry 290 starts.
        /// </summary>
        public static string GetString289()
        {
            return DecodedStrings[289] ?? DecodeString(289, 5617, 23);
        }

        public static string GetString290()
        {
            return DecodedStrings[290] ?? DecodeString(290, 5640, 13);
        }

        public static string GetString291()
        {
            return DecodedStrings[291] ?? DecodeString(291, 5653, 10);
        }

        public static string GetString292()
        {
            return DecodedStrings[292] ?? DecodeString(292, 5663, 10);
        }

        public static string GetString293()
        {
            return DecodedStrings[293] ?? DecodeString(293, 5673, 16);
        }

        public static string GetString294()
        {
            return DecodedStrings[294] ?? DecodeString(294, 5689, 13);
        }

        public static string GetString295()
        {
            return DecodedStrings[295] ?? DecodeString(295, 5702, 8);
        }

        public static string GetString296()
        {
            return DecodedStrings[296] ?? DecodeString(296, 5710, 19);
        }

        public static string GetString297()
        {
            return DecodedStrings[297] ?? DecodeString(297, 5729, 11);
        }

        public static string GetString298()
        {
            return DecodedStrings[298] ?? DecodeString(298, 5740, 10);
        }

        public static string GetString299()
        {
            return DecodedStrings[299] ?? DecodeString(299, 5750, 12);
        }

        /// <summary>
        /// Starts at 5750 + 12 = 5762 and reads 24 bytes; entry 301 follows at 5786.
        /// </summary>
        public static string GetString300()
        {
            return DecodedStrings[300] ?? DecodeString(300, 5762, 24);
        }

        public static string GetString301()
        {
            return DecodedStrings[301] ?? DecodeString(301, 5786, 13);
        }

        public static string GetString302()
        {
            return DecodedStrings[302] ?? DecodeString(302, 5799, 9);
        }

        public static string GetString303()
        {
            return DecodedStrings[303] ?? DecodeString(303, 5808, 9);
        }

        public static string GetString304()
        {
            return DecodedStrings[304] ?? DecodeString(304, 5817, 7);
        }

        public static string GetString305()
        {
            return DecodedStrings[305] ?? DecodeString(305, 5824, 11);
        }

        public static string GetString306()
        {
            return DecodedStrings[306] ?? DecodeString(306, 5835, 13);
        }

        public static string GetString307()
        {
            return DecodedStrings[307] ?? DecodeString(307, 5848, 10);
        }

        public static string GetString308()
        {
            return DecodedStrings[308] ?? DecodeString(308, 5858, 9);
        }

        public static string GetString309()
        {
            return DecodedStrings[309] ?? DecodeString(309, 5867, 13);
        }

        public static string GetString310()
        {
            return DecodedStrings[310] ?? DecodeString(310, 5880, 13);
        }

        public static string GetString311()
        {
            return DecodedStrings[311] ?? DecodeString(311, 5893, 11);
        }

        /// <summary>
        /// Eleven bytes from 5893 + 11 = 5904, the same length as entry 311 just before it. Entry
        /// 313 begins at 5915.
        /// </summary>
        public static string GetString312()
        {
            return DecodedStrings[312] ?? DecodeString(312, 5904, 11);
        }

        public static string GetString313()
        {
            return DecodedStrings[313] ?? DecodeString(313, 5915, 15);
        }

        public static string GetString314()
        {
            return DecodedStrings[314] ?? DecodeString(314, 5930, 11);
        }

        public static string GetString315()
        {
            return DecodedStrings[315] ?? DecodeString(315, 5941, 9);
        }

        public static string GetString316()
        {
            return DecodedStrings[316] ?? DecodeString(316, 5950, 11);
        }

        public static string GetString317()
        {
            return DecodedStrings[317] ?? DecodeString(317, 5961, 12);
        }

        public static string GetString318()
        {
            return DecodedStrings[318] ?? DecodeString(318, 5973, 12);
        }

        public static string GetString319()
        {
            return DecodedStrings[319] ?? DecodeString(319, 5985, 11);
        }

        public static string GetString320()
        {
            return DecodedStrings[320] ?? DecodeString(320, 5996, 11);
        }

        public static string GetString321()
        {
            return DecodedStrings[321] ?? DecodeString(321, 6007, 13);
        }

        public static string GetString322()
        {
            return DecodedStrings[322] ?? DecodeString(322, 6020, 15);
        }

        /// <summary>
        /// Four bytes from 6020 + 15 = 6035, ending at 6039 where entry 324's 3 bytes start.
        /// </summary>
        public static string GetString323()
        {
            return DecodedStrings[323] ?? DecodeString(323, 6035, 4);
        }

        public static string GetString324()
        {
            return DecodedStrings[324] ?? DecodeString(324, 6039, 3);
        }

        public static string GetString325()
        {
            return DecodedStrings[325] ?? DecodeString(325, 6042, 3);
        }

        public static string GetString326()
        {
            return DecodedStrings[326] ?? DecodeString(326, 6045, 8);
        }

        /// <summary>
        /// One byte at 6045 + 8 = 6053. Entry 328 holds 6054 alone, and entry 329 starts at 6055.
        /// </summary>
        public static string GetString327()
        {
            return DecodedStrings[327] ?? DecodeString(327, 6053, 1);
        }

        public static string GetString328()
        {
            return DecodedStrings[328] ?? DecodeString(328, 6054, 1);
        }

        public static string GetString329()
        {
            return DecodedStrings[329] ?? DecodeString(329, 6055, 2);
        }

        public static string GetString330()
        {
            return DecodedStrings[330] ?? DecodeString(330, 6057, 14);
        }

        /// <summary>
        /// An 82-byte slice from 6057 + 14 = 6071 to 6152. Entry 332 starts at 6153.
        /// </summary>
        public static string GetString331()
        {
            return DecodedStrings[331] ?? DecodeString(331, 6071, 82);
        }

        public static string GetString332()
        {
            return DecodedStrings[332] ?? DecodeString(332, 6153, 64);
        }

        public static string GetString333()
        {
            return DecodedStrings[333] ?? DecodeString(333, 6217, 18);
        }

        /// <summary>
        /// Seventy-nine bytes from 6217 + 18 = 6235, ending where entry 335 begins at 6314.
        /// </summary>
        public static string GetString334()
        {
            return DecodedStrings[334] ?? DecodeString(334, 6235, 79);
        }

        public static string GetString335()
        {
            return DecodedStrings[335] ?? DecodeString(335, 6314, 49);
        }

        public static string GetString336()
        {
            return DecodedStrings[336] ?? DecodeString(336, 6363, 9);
        }

        public static string GetString337()
        {
            return DecodedStrings[337] ?? DecodeString(337, 6372, 42);
        }

        public static string GetString338()
        {
            return DecodedStrings[338] ?? DecodeString(338, 6414, 5);
        }

        public static string GetString339()
        {
            return DecodedStrings[339] ?? DecodeString(339, 6419, 6);
        }

        public static string GetString340()
        {
            return DecodedStrings[340] ?? DecodeString(340, 6425, 8);
        }

        /// <summary>
        /// Two bytes from 6425 + 8 = 6433. Entry 342 follows at 6435.
        /// </summary>
        public static string GetString341()
        {
            return DecodedStrings[341] ?? DecodeString(341, 6433, 2);
        }

        public static string GetString342()
        {
            return DecodedStrings[342] ?? DecodeString(342, 6435, 3);
        }

        public static string GetString343()
        {
            return DecodedStrings[343] ?? DecodeString(343, 6438, 4);
        }

        public static string GetString344()
        {
            return DecodedStrings[344] ?? DecodeString(344, 6442, 9);
        }

        /// <summary>
        /// One byte at 6442 + 9 = 6451. Entry 346 takes 6452 and entry 347 starts at 6453.
        /// </summary>
        public static string GetString345()
        {
            return DecodedStrings[345] ?? DecodeString(345, 6451, 1);
        }

        public static string GetString346()
        {
            return DecodedStrings[346] ?? DecodeString(346, 6452, 1);
        }

        public static string GetString347()
        {
            return DecodedStrings[347] ?? DecodeString(347, 6453, 4);
        }

        public static string GetString348()
        {
            return DecodedStrings[348] ?? DecodeString(348, 6457, 5);
        }

        public static string GetString349()
        {
            return DecodedStrings[349] ?? DecodeString(349, 6462, 3);
        }

        public static string GetString350()
        {
            return DecodedStrings[350] ?? DecodeString(350, 6465, 8);
        }

        /// <summary>
        /// Single bytes at 6473 and 6474 for entries 351 and 352, after entry 350's 8 bytes from
        /// 6465.
        /// </summary>
        public static string GetString351()
        {
            return DecodedStrings[351] ?? DecodeString(351, 6473, 1);
        }

        public static string GetString352()
        {
            return DecodedStrings[352] ?? DecodeString(352, 6474, 1);
        }

        public static string GetString353()
        {
            return DecodedStrings[353] ?? DecodeString(353, 6475, 5);
        }

        public static string GetString354()
        {
            return DecodedStrings[354] ?? DecodeString(354, 6480, 3);
        }

        public static string GetString355()
        {
            return DecodedStrings[355] ?? DecodeString(355, 6483, 8);
        }

        /// <summary>
        /// One byte at 6483 + 8 = 6491, with entry 357 at 6492.
        /// </summary>
        public static string GetString356()
        {
            return DecodedStrings[356] ?? DecodeString(356, 6491, 1);
        }

        public static string GetString357()
        {
            return DecodedStrings[357] ?? DecodeString(357, 6492, 3);
        }

        public static string GetString358()
        {
            return DecodedStrings[358] ?? DecodeString(358, 6495, 4);
        }

        public static string GetString359()
        {
            return DecodedStrings[359] ?? DecodeString(359, 6499, 4);
        }

        /// <summary>
        /// Nine bytes from 6499 + 4 = 6503, ending where entry 361 starts at 6512.
        /// </summary>
        public static string GetString360()
        {
            return DecodedStrings[360] ?? DecodeString(360, 6503, 9);
        }

        public static string GetString361()
        {
            return DecodedStrings[361] ?? DecodeString(361, 6512, 6);
        }

        public static string GetString362()
        {
            return DecodedStrings[362] ?? DecodeString(362, 6518, 7);
        }

        /// <summary>
        /// Uses slot 363, the last of the 364 slots. A getter with a larger index would throw
        /// IndexOutOfRangeException at the DecodedStrings lookup before DecodeString ran. This
        /// entry starts where entry 362 ends, at 6518 + 7 = 6525.
        /// </summary>
        public static string GetString363()
        {
            return DecodedStrings[363] ?? DecodeString(363, 6525, 7);
        }
    }
}
