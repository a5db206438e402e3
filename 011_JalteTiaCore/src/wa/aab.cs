/*
 * Serves a table of 376 strings, one parameterless static getter per entry, each backed by its own
 * slot in the shared adx cache. A getter returns its slot when it is filled. Otherwise it calls
 * ady with its slot index and a byte offset and length into the shared adw buffer, and ady stores
 * the result in that slot before returning it. When adw is null, ady stores the calling getter's
 * own name instead, and a filled slot is never recomputed, so adw must be in place before an
 * entry's first call for that entry to hold decoded text. The ranges are laid end to end from
 * offset 0, and the last getter, df, reads up to byte 5545.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace wa;

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal partial class aab
{
    /// <summary>
    /// Shared source bytes for every entry, read as UTF-8 only through ady. It must be long enough
    /// to cover offset plus length of any entry that is requested, or GetString throws and that
    /// slot stays empty, so the next call tries again. Assigning a new array after an entry has
    /// been read does not change that entry, because the string already cached in adx is returned
    /// first.
    /// </summary>
    internal static byte[] adw;
    /// <summary>
    /// Cache indexed by entry number; it must have at least 376 slots (0..375). A null slot means
    /// "not decoded yet". adw is not in the source and nothing assigns it: while it is null, an
    /// entry answers with the name of the getter that asked (nothing is decoded).
    /// </summary>
    internal static string[] adx = new string[376];

    private static string ady(int index, int offset, int length, [System.Runtime.CompilerServices.CallerMemberName] string getter = "")
    {
        // With adw null the result is the getter's name and no bytes are read. With adw set, bytes
        // offset through offset+length-1 are read as UTF-8. The length counts bytes, not
        // characters, so a 2-byte range may yield a single character. Encoding.UTF8 turns
        // malformed bytes into U+FFFD replacement characters instead of throwing, but an offset or
        // length outside adw throws ArgumentOutOfRangeException before anything is stored.
        var value = adw == null ? getter : Encoding.UTF8.GetString(adw, offset, length);
        // The assignment expression yields the stored value, so storing and returning happen in
        // one step. Two threads that find the same slot empty can both get here; each stores its
        // own string reference and the later write stays. While adw is unchanged, both strings are
        // equal.
        return adx[index] = value;
    }

    /// <summary>
    /// Entry 0 starts the layout at offset 0 and covers bytes 0 and 1; the next getter, a, starts
    /// at 2 = 0 + 2. A non-null adx[0] short-circuits the ?? operator, so ady runs only while the
    /// slot is empty.
    /// </summary>
    public static string A()
    {
        return adx[0] ?? ady(0, 0, 2);
    }

    /// <summary>
    /// Entry 1 reads bytes 2..5. Traced with adw null: adx[1] is null, ady(1, 2, 4) receives getter
    /// = "a", stores "a" in adx[1] and returns it, and later calls return "a" from the cache for as
    /// long as the slot is not cleared, even if adw is assigned afterwards.
    /// </summary>
    public static string a()
    {
        return adx[1] ?? ady(1, 2, 4);
    }

    public static string B()
    {
        return adx[2] ?? ady(2, 6, 4);
    }

    public static string b()
    {
        return adx[3] ?? ady(3, 10, 4);
    }

    /// <summary>
    /// Offset 14 follows b's range 10..13 (10 + 4 = 14). C's 6 bytes end at 19, and c picks up at
    /// 20.
    /// </summary>
    public static string C()
    {
        return adx[4] ?? ady(4, 14, 6);
    }

    public static string c()
    {
        return adx[5] ?? ady(5, 20, 6);
    }

    public static string D()
    {
        return adx[6] ?? ady(6, 26, 6);
    }

    public static string d()
    {
        return adx[7] ?? ady(7, 32, 7);
    }

    public static string E()
    {
        return adx[8] ?? ady(8, 39, 7);
    }

    public static string e()
    {
        return adx[9] ?? ady(9, 46, 3);
    }

    public static string F()
    {
        return adx[10] ?? ady(10, 49, 12);
    }

    /// <summary>
    /// 21 bytes at 61..81; the end, 61 + 21 = 82, is exactly where G's single byte begins.
    /// </summary>
    public static string f()
    {
        return adx[11] ?? ady(11, 61, 21);
    }

    /// <summary>
    /// A 1-byte range at byte 82. It yields a one-character string only if that byte is a complete
    /// UTF-8 character; a byte that would start a multi-byte sequence decodes on its own to the
    /// replacement character.
    /// </summary>
    public static string G()
    {
        return adx[12] ?? ady(12, 82, 1);
    }

    public static string g()
    {
        return adx[13] ?? ady(13, 83, 3);
    }

    public static string H()
    {
        return adx[14] ?? ady(14, 86, 1);
    }

    public static string h()
    {
        return adx[15] ?? ady(15, 87, 17);
    }

    public static string I()
    {
        return adx[16] ?? ady(16, 104, 3);
    }

    public static string i()
    {
        return adx[17] ?? ady(17, 107, 12);
    }

    public static string J()
    {
        return adx[18] ?? ady(18, 119, 12);
    }

    public static string j()
    {
        return adx[19] ?? ady(19, 131, 13);
    }

    public static string K()
    {
        return adx[20] ?? ady(20, 144, 13);
    }

    public static string k()
    {
        return adx[21] ?? ady(21, 157, 11);
    }

    public static string L()
    {
        return adx[22] ?? ady(22, 168, 11);
    }

    public static string l()
    {
        return adx[23] ?? ady(23, 179, 15);
    }

    public static string M()
    {
        return adx[24] ?? ady(24, 194, 14);
    }

    public static string m()
    {
        return adx[25] ?? ady(25, 208, 10);
    }

    public static string N()
    {
        return adx[26] ?? ady(26, 218, 10);
    }

    public static string n()
    {
        return adx[27] ?? ady(27, 228, 15);
    }

    public static string O()
    {
        return adx[28] ?? ady(28, 243, 13);
    }

    public static string o()
    {
        return adx[29] ?? ady(29, 256, 14);
    }

    public static string P()
    {
        return adx[30] ?? ady(30, 270, 17);
    }

    public static string p()
    {
        return adx[31] ?? ady(31, 287, 14);
    }

    public static string Q()
    {
        return adx[32] ?? ady(32, 301, 11);
    }

    public static string q()
    {
        return adx[33] ?? ady(33, 312, 16);
    }

    public static string R()
    {
        return adx[34] ?? ady(34, 328, 5);
    }

    public static string r()
    {
        return adx[35] ?? ady(35, 333, 7);
    }

    public static string S()
    {
        return adx[36] ?? ady(36, 340, 18);
    }

    public static string s()
    {
        return adx[37] ?? ady(37, 358, 1);
    }

    public static string T()
    {
        return adx[38] ?? ady(38, 359, 5);
    }

    /// <summary>
    /// Entry 39 spans 364..383, 20 bytes, and U's offset 384 is 364 + 20.
    /// </summary>
    public static string t()
    {
        return adx[39] ?? ady(39, 364, 20);
    }

    public static string U()
    {
        return adx[40] ?? ady(40, 384, 11);
    }

    public static string u()
    {
        return adx[41] ?? ady(41, 395, 15);
    }

    public static string V()
    {
        return adx[42] ?? ady(42, 410, 13);
    }

    public static string v()
    {
        return adx[43] ?? ady(43, 423, 7);
    }

    public static string W()
    {
        return adx[44] ?? ady(44, 430, 9);
    }

    public static string w()
    {
        return adx[45] ?? ady(45, 439, 9);
    }

    public static string X()
    {
        return adx[46] ?? ady(46, 448, 9);
    }

    public static string x()
    {
        return adx[47] ?? ady(47, 457, 15);
    }

    public static string Y()
    {
        return adx[48] ?? ady(48, 472, 8);
    }

    public static string y()
    {
        return adx[49] ?? ady(49, 480, 11);
    }

    public static string Z()
    {
        return adx[50] ?? ady(50, 491, 16);
    }

    public static string z()
    {
        return adx[51] ?? ady(51, 507, 17);
    }

    public static string aA()
    {
        return adx[52] ?? ady(52, 524, 13);
    }

    public static string aa()
    {
        return adx[53] ?? ady(53, 537, 10);
    }

    public static string aB()
    {
        return adx[54] ?? ady(54, 547, 14);
    }

    public static string ab()
    {
        return adx[55] ?? ady(55, 561, 13);
    }

    public static string aC()
    {
        return adx[56] ?? ady(56, 574, 18);
    }

    public static string ac()
    {
        return adx[57] ?? ady(57, 592, 22);
    }

    public static string aD()
    {
        return adx[58] ?? ady(58, 614, 10);
    }

    public static string ad()
    {
        return adx[59] ?? ady(59, 624, 9);
    }

    public static string aE()
    {
        return adx[60] ?? ady(60, 633, 4);
    }

    public static string ae()
    {
        return adx[61] ?? ady(61, 637, 3);
    }

    public static string aF()
    {
        return adx[62] ?? ady(62, 640, 3);
    }

    /// <summary>
    /// af, aG and ag are three 1-byte entries in a row at 643, 644 and 645, and aH continues at
    /// 646.
    /// </summary>
    public static string af()
    {
        return adx[63] ?? ady(63, 643, 1);
    }

    public static string aG()
    {
        return adx[64] ?? ady(64, 644, 1);
    }

    public static string ag()
    {
        return adx[65] ?? ady(65, 645, 1);
    }

    public static string aH()
    {
        return adx[66] ?? ady(66, 646, 14);
    }

    public static string ah()
    {
        return adx[67] ?? ady(67, 660, 7);
    }

    public static string aI()
    {
        return adx[68] ?? ady(68, 667, 6);
    }

    public static string ai()
    {
        return adx[69] ?? ady(69, 673, 6);
    }

    public static string aJ()
    {
        return adx[70] ?? ady(70, 679, 11);
    }

    public static string aj()
    {
        return adx[71] ?? ady(71, 690, 15);
    }

    public static string aK()
    {
        return adx[72] ?? ady(72, 705, 5);
    }

    public static string ak()
    {
        return adx[73] ?? ady(73, 710, 7);
    }

    public static string aL()
    {
        return adx[74] ?? ady(74, 717, 7);
    }

    public static string al()
    {
        return adx[75] ?? ady(75, 724, 7);
    }

    public static string aM()
    {
        return adx[76] ?? ady(76, 731, 9);
    }

    public static string am()
    {
        return adx[77] ?? ady(77, 740, 13);
    }

    public static string aN()
    {
        return adx[78] ?? ady(78, 753, 9);
    }

    public static string an()
    {
        return adx[79] ?? ady(79, 762, 10);
    }

    public static string aO()
    {
        return adx[80] ?? ady(80, 772, 2);
    }

    public static string ao()
    {
        return adx[81] ?? ady(81, 774, 7);
    }

    public static string aP()
    {
        return adx[82] ?? ady(82, 781, 17);
    }

    public static string ap()
    {
        return adx[83] ?? ady(83, 798, 10);
    }

    public static string aQ()
    {
        return adx[84] ?? ady(84, 808, 1);
    }

    /// <summary>
    /// Entries 84 to 86 (aQ, aq, aR) each take one byte, at 808, 809 and 810, and ar starts at 811.
    /// </summary>
    public static string aq()
    {
        return adx[85] ?? ady(85, 809, 1);
    }

    public static string aR()
    {
        return adx[86] ?? ady(86, 810, 1);
    }

    public static string ar()
    {
        return adx[87] ?? ady(87, 811, 3);
    }

    public static string aS()
    {
        return adx[88] ?? ady(88, 814, 5);
    }

    /// <summary>
    /// The @ lets the C# keyword as serve as a method name. CallerMemberName still passes "as" to
    /// ady, so with adw null this slot caches "as". The entry spans 52 bytes, 819..870, and aT
    /// resumes at 871.
    /// </summary>
    public static string @as()
    {
        return adx[89] ?? ady(89, 819, 52);
    }

    public static string aT()
    {
        return adx[90] ?? ady(90, 871, 6);
    }

    public static string at()
    {
        return adx[91] ?? ady(91, 877, 11);
    }

    public static string aU()
    {
        return adx[92] ?? ady(92, 888, 8);
    }

    public static string au()
    {
        return adx[93] ?? ady(93, 896, 10);
    }

    public static string aV()
    {
        return adx[94] ?? ady(94, 906, 11);
    }

    public static string av()
    {
        return adx[95] ?? ady(95, 917, 11);
    }

    public static string aW()
    {
        return adx[96] ?? ady(96, 928, 7);
    }

    public static string aw()
    {
        return adx[97] ?? ady(97, 935, 36);
    }

    /// <summary>
    /// One of the longer entries: 73 bytes at 971..1043, directly after aw's 36 bytes at 935..970,
    /// with ax starting at 1044.
    /// </summary>
    public static string aX()
    {
        return adx[98] ?? ady(98, 971, 73);
    }

    public static string ax()
    {
        return adx[99] ?? ady(99, 1044, 30);
    }

    /// <summary>
    /// A single byte at 1074; ay starts at 1075.
    /// </summary>
    public static string aY()
    {
        return adx[100] ?? ady(100, 1074, 1);
    }

    public static string ay()
    {
        return adx[101] ?? ady(101, 1075, 14);
    }

    public static string aZ()
    {
        return adx[102] ?? ady(102, 1089, 8);
    }

    public static string az()
    {
        return adx[103] ?? ady(103, 1097, 12);
    }

    public static string BA()
    {
        return adx[104] ?? ady(104, 1109, 10);
    }

    public static string Ba()
    {
        return adx[105] ?? ady(105, 1119, 10);
    }

    public static string BB()
    {
        return adx[106] ?? ady(106, 1129, 12);
    }

    public static string Bb()
    {
        return adx[107] ?? ady(107, 1141, 10);
    }

    public static string BC()
    {
        return adx[108] ?? ady(108, 1151, 11);
    }

    public static string Bc()
    {
        return adx[109] ?? ady(109, 1162, 11);
    }

    public static string BD()
    {
        return adx[110] ?? ady(110, 1173, 13);
    }

    public static string Bd()
    {
        return adx[111] ?? ady(111, 1186, 10);
    }

    public static string BE()
    {
        return adx[112] ?? ady(112, 1196, 16);
    }

    public static string Be()
    {
        return adx[113] ?? ady(113, 1212, 5);
    }

    public static string BF()
    {
        return adx[114] ?? ady(114, 1217, 17);
    }

    public static string Bf()
    {
        return adx[115] ?? ady(115, 1234, 16);
    }

    public static string BG()
    {
        return adx[116] ?? ady(116, 1250, 15);
    }

    public static string Bg()
    {
        return adx[117] ?? ady(117, 1265, 14);
    }

    public static string BH()
    {
        return adx[118] ?? ady(118, 1279, 16);
    }

    public static string Bh()
    {
        return adx[119] ?? ady(119, 1295, 15);
    }

    public static string BI()
    {
        return adx[120] ?? ady(120, 1310, 16);
    }

    public static string Bi()
    {
        return adx[121] ?? ady(121, 1326, 15);
    }

    public static string BJ()
    {
        return adx[122] ?? ady(122, 1341, 15);
    }

    public static string Bj()
    {
        return adx[123] ?? ady(123, 1356, 14);
    }

    /// <summary>
    /// BK holds one byte at 1370, so Bk's 5 bytes start at 1371.
    /// </summary>
    public static string BK()
    {
        return adx[124] ?? ady(124, 1370, 1);
    }

    public static string Bk()
    {
        return adx[125] ?? ady(125, 1371, 5);
    }

    public static string BL()
    {
        return adx[126] ?? ady(126, 1376, 25);
    }

    public static string Bl()
    {
        return adx[127] ?? ady(127, 1401, 29);
    }

    public static string BM()
    {
        return adx[128] ?? ady(128, 1430, 18);
    }

    public static string Bm()
    {
        return adx[129] ?? ady(129, 1448, 8);
    }

    public static string BN()
    {
        return adx[130] ?? ady(130, 1456, 13);
    }

    public static string Bn()
    {
        return adx[131] ?? ady(131, 1469, 14);
    }

    public static string BO()
    {
        return adx[132] ?? ady(132, 1483, 11);
    }

    public static string Bo()
    {
        return adx[133] ?? ady(133, 1494, 10);
    }

    public static string BP()
    {
        return adx[134] ?? ady(134, 1504, 9);
    }

    public static string Bp()
    {
        return adx[135] ?? ady(135, 1513, 14);
    }

    public static string BQ()
    {
        return adx[136] ?? ady(136, 1527, 13);
    }

    public static string Bq()
    {
        return adx[137] ?? ady(137, 1540, 14);
    }

    public static string BR()
    {
        return adx[138] ?? ady(138, 1554, 4);
    }

    public static string Br()
    {
        return adx[139] ?? ady(139, 1558, 11);
    }

    public static string BS()
    {
        return adx[140] ?? ady(140, 1569, 10);
    }

    public static string Bs()
    {
        return adx[141] ?? ady(141, 1579, 17);
    }

    public static string BT()
    {
        return adx[142] ?? ady(142, 1596, 9);
    }

    public static string Bt()
    {
        return adx[143] ?? ady(143, 1605, 12);
    }

    public static string BU()
    {
        return adx[144] ?? ady(144, 1617, 16);
    }

    public static string Bu()
    {
        return adx[145] ?? ady(145, 1633, 10);
    }

    public static string BV()
    {
        return adx[146] ?? ady(146, 1643, 10);
    }

    public static string Bv()
    {
        return adx[147] ?? ady(147, 1653, 10);
    }

    public static string BW()
    {
        return adx[148] ?? ady(148, 1663, 16);
    }

    public static string Bw()
    {
        return adx[149] ?? ady(149, 1679, 5);
    }

    public static string BX()
    {
        return adx[150] ?? ady(150, 1684, 6);
    }

    public static string Bx()
    {
        return adx[151] ?? ady(151, 1690, 8);
    }

    /// <summary>
    /// BY reads only byte 1698, and By starts at 1699 = 1698 + 1.
    /// </summary>
    public static string BY()
    {
        return adx[152] ?? ady(152, 1698, 1);
    }

    public static string By()
    {
        return adx[153] ?? ady(153, 1699, 11);
    }

    public static string BZ()
    {
        return adx[154] ?? ady(154, 1710, 20);
    }

    public static string Bz()
    {
        return adx[155] ?? ady(155, 1730, 7);
    }

    public static string bA()
    {
        return adx[156] ?? ady(156, 1737, 11);
    }

    public static string ba()
    {
        return adx[157] ?? ady(157, 1748, 9);
    }

    public static string bB()
    {
        return adx[158] ?? ady(158, 1757, 16);
    }

    public static string bb()
    {
        return adx[159] ?? ady(159, 1773, 15);
    }

    public static string bC()
    {
        return adx[160] ?? ady(160, 1788, 11);
    }

    public static string bc()
    {
        return adx[161] ?? ady(161, 1799, 9);
    }

    public static string bD()
    {
        return adx[162] ?? ady(162, 1808, 15);
    }

    public static string bd()
    {
        return adx[163] ?? ady(163, 1823, 19);
    }

    public static string bE()
    {
        return adx[164] ?? ady(164, 1842, 14);
    }

    public static string be()
    {
        return adx[165] ?? ady(165, 1856, 13);
    }

    public static string bF()
    {
        return adx[166] ?? ady(166, 1869, 15);
    }

    public static string bf()
    {
        return adx[167] ?? ady(167, 1884, 19);
    }

    public static string bG()
    {
        return adx[168] ?? ady(168, 1903, 15);
    }

    public static string bg()
    {
        return adx[169] ?? ady(169, 1918, 9);
    }

    public static string bH()
    {
        return adx[170] ?? ady(170, 1927, 12);
    }

    public static string bh()
    {
        return adx[171] ?? ady(171, 1939, 20);
    }

    public static string bI()
    {
        return adx[172] ?? ady(172, 1959, 13);
    }

    public static string bi()
    {
        return adx[173] ?? ady(173, 1972, 13);
    }

    /// <summary>
    /// A 1-byte entry at 1985, followed by bj at 1986.
    /// </summary>
    public static string bJ()
    {
        return adx[174] ?? ady(174, 1985, 1);
    }

    public static string bj()
    {
        return adx[175] ?? ady(175, 1986, 14);
    }

    public static string bK()
    {
        return adx[176] ?? ady(176, 2000, 4);
    }

    /// <summary>
    /// 95 bytes at 2004..2098, ending where bL begins at 2099.
    /// </summary>
    public static string bk()
    {
        return adx[177] ?? ady(177, 2004, 95);
    }

    /// <summary>
    /// The longest range in the table: 132 bytes at 2099..2230, so bl begins at 2231. Because the
    /// length is in bytes, the decoded string can have fewer than 132 characters when multi-byte
    /// sequences occur.
    /// </summary>
    public static string bL()
    {
        return adx[178] ?? ady(178, 2099, 132);
    }

    public static string bl()
    {
        return adx[179] ?? ady(179, 2231, 29);
    }

    public static string bM()
    {
        return adx[180] ?? ady(180, 2260, 6);
    }

    public static string bm()
    {
        return adx[181] ?? ady(181, 2266, 59);
    }

    public static string bN()
    {
        return adx[182] ?? ady(182, 2325, 69);
    }

    public static string bn()
    {
        return adx[183] ?? ady(183, 2394, 29);
    }

    public static string bO()
    {
        return adx[184] ?? ady(184, 2423, 21);
    }

    public static string bo()
    {
        return adx[185] ?? ady(185, 2444, 10);
    }

    public static string bP()
    {
        return adx[186] ?? ady(186, 2454, 29);
    }

    public static string bp()
    {
        return adx[187] ?? ady(187, 2483, 9);
    }

    public static string bQ()
    {
        return adx[188] ?? ady(188, 2492, 3);
    }

    public static string bq()
    {
        return adx[189] ?? ady(189, 2495, 29);
    }

    public static string bR()
    {
        return adx[190] ?? ady(190, 2524, 17);
    }

    public static string br()
    {
        return adx[191] ?? ady(191, 2541, 17);
    }

    public static string bS()
    {
        return adx[192] ?? ady(192, 2558, 28);
    }

    public static string bs()
    {
        return adx[193] ?? ady(193, 2586, 9);
    }

    public static string bT()
    {
        return adx[194] ?? ady(194, 2595, 15);
    }

    public static string bt()
    {
        return adx[195] ?? ady(195, 2610, 13);
    }

    public static string bU()
    {
        return adx[196] ?? ady(196, 2623, 21);
    }

    public static string bu()
    {
        return adx[197] ?? ady(197, 2644, 36);
    }

    public static string bV()
    {
        return adx[198] ?? ady(198, 2680, 35);
    }

    public static string bv()
    {
        return adx[199] ?? ady(199, 2715, 69);
    }

    public static string bW()
    {
        return adx[200] ?? ady(200, 2784, 5);
    }

    public static string bw()
    {
        return adx[201] ?? ady(201, 2789, 45);
    }

    public static string bX()
    {
        return adx[202] ?? ady(202, 2834, 9);
    }

    public static string bx()
    {
        return adx[203] ?? ady(203, 2843, 41);
    }

    public static string bY()
    {
        return adx[204] ?? ady(204, 2884, 22);
    }

    /// <summary>
    /// 76 bytes at 2906..2981, with bZ starting at 2982.
    /// </summary>
    public static string by()
    {
        return adx[205] ?? ady(205, 2906, 76);
    }

    public static string bZ()
    {
        return adx[206] ?? ady(206, 2982, 24);
    }

    public static string bz()
    {
        return adx[207] ?? ady(207, 3006, 35);
    }

    /// <summary>
    /// 119 bytes at 3041..3159; Ca follows at 3160 = 3041 + 119.
    /// </summary>
    public static string CA()
    {
        return adx[208] ?? ady(208, 3041, 119);
    }

    public static string Ca()
    {
        return adx[209] ?? ady(209, 3160, 14);
    }

    public static string CB()
    {
        return adx[210] ?? ady(210, 3174, 22);
    }

    public static string Cb()
    {
        return adx[211] ?? ady(211, 3196, 4);
    }

    public static string CC()
    {
        return adx[212] ?? ady(212, 3200, 7);
    }

    public static string Cc()
    {
        return adx[213] ?? ady(213, 3207, 13);
    }

    public static string CD()
    {
        return adx[214] ?? ady(214, 3220, 54);
    }

    public static string Cd()
    {
        return adx[215] ?? ady(215, 3274, 38);
    }

    /// <summary>
    /// CE and Ce are adjacent 3-byte entries at 3312..3314 and 3315..3317, and CF starts at 3318.
    /// </summary>
    public static string CE()
    {
        return adx[216] ?? ady(216, 3312, 3);
    }

    public static string Ce()
    {
        return adx[217] ?? ady(217, 3315, 3);
    }

    public static string CF()
    {
        return adx[218] ?? ady(218, 3318, 19);
    }

    public static string Cf()
    {
        return adx[219] ?? ady(219, 3337, 14);
    }

    public static string CG()
    {
        return adx[220] ?? ady(220, 3351, 18);
    }

    public static string Cg()
    {
        return adx[221] ?? ady(221, 3369, 37);
    }

    public static string CH()
    {
        return adx[222] ?? ady(222, 3406, 14);
    }

    public static string Ch()
    {
        return adx[223] ?? ady(223, 3420, 7);
    }

    public static string CI()
    {
        return adx[224] ?? ady(224, 3427, 12);
    }

    public static string Ci()
    {
        return adx[225] ?? ady(225, 3439, 11);
    }

    public static string CJ()
    {
        return adx[226] ?? ady(226, 3450, 13);
    }

    public static string Cj()
    {
        return adx[227] ?? ady(227, 3463, 13);
    }

    public static string CK()
    {
        return adx[228] ?? ady(228, 3476, 15);
    }

    public static string Ck()
    {
        return adx[229] ?? ady(229, 3491, 14);
    }

    public static string CL()
    {
        return adx[230] ?? ady(230, 3505, 14);
    }

    public static string Cl()
    {
        return adx[231] ?? ady(231, 3519, 9);
    }

    public static string CM()
    {
        return adx[232] ?? ady(232, 3528, 16);
    }

    public static string Cm()
    {
        return adx[233] ?? ady(233, 3544, 19);
    }

    public static string CN()
    {
        return adx[234] ?? ady(234, 3563, 11);
    }

    public static string Cn()
    {
        return adx[235] ?? ady(235, 3574, 9);
    }

    public static string CO()
    {
        return adx[236] ?? ady(236, 3583, 7);
    }

    public static string Co()
    {
        return adx[237] ?? ady(237, 3590, 7);
    }

    public static string CP()
    {
        return adx[238] ?? ady(238, 3597, 9);
    }

    public static string Cp()
    {
        return adx[239] ?? ady(239, 3606, 12);
    }

    public static string CQ()
    {
        return adx[240] ?? ady(240, 3618, 11);
    }

    public static string Cq()
    {
        return adx[241] ?? ady(241, 3629, 13);
    }

    public static string CR()
    {
        return adx[242] ?? ady(242, 3642, 9);
    }

    public static string Cr()
    {
        return adx[243] ?? ady(243, 3651, 12);
    }

    public static string CS()
    {
        return adx[244] ?? ady(244, 3663, 12);
    }

    public static string Cs()
    {
        return adx[245] ?? ady(245, 3675, 12);
    }

    public static string CT()
    {
        return adx[246] ?? ady(246, 3687, 11);
    }

    public static string Ct()
    {
        return adx[247] ?? ady(247, 3698, 19);
    }

    public static string CU()
    {
        return adx[248] ?? ady(248, 3717, 15);
    }

    public static string Cu()
    {
        return adx[249] ?? ady(249, 3732, 10);
    }

    public static string CV()
    {
        return adx[250] ?? ady(250, 3742, 14);
    }

    public static string Cv()
    {
        return adx[251] ?? ady(251, 3756, 10);
    }

    public static string CW()
    {
        return adx[252] ?? ady(252, 3766, 18);
    }

    public static string Cw()
    {
        return adx[253] ?? ady(253, 3784, 11);
    }

    public static string CX()
    {
        return adx[254] ?? ady(254, 3795, 18);
    }

    public static string Cx()
    {
        return adx[255] ?? ady(255, 3813, 17);
    }

    public static string CY()
    {
        return adx[256] ?? ady(256, 3830, 18);
    }

    /// <summary>
    /// 41 bytes at 3848..3888, so CZ's 40 bytes start at 3889.
    /// </summary>
    public static string Cy()
    {
        return adx[257] ?? ady(257, 3848, 41);
    }

    public static string CZ()
    {
        return adx[258] ?? ady(258, 3889, 40);
    }

    public static string Cz()
    {
        return adx[259] ?? ady(259, 3929, 38);
    }

    public static string cA()
    {
        return adx[260] ?? ady(260, 3967, 29);
    }

    /// <summary>
    /// 2 bytes at 3996..3997. Depending on the bytes, the result can be one or two characters; cB
    /// continues at 3998.
    /// </summary>
    public static string ca()
    {
        return adx[261] ?? ady(261, 3996, 2);
    }

    public static string cB()
    {
        return adx[262] ?? ady(262, 3998, 38);
    }

    public static string cb()
    {
        return adx[263] ?? ady(263, 4036, 4);
    }

    public static string cC()
    {
        return adx[264] ?? ady(264, 4040, 14);
    }

    public static string cc()
    {
        return adx[265] ?? ady(265, 4054, 18);
    }

    public static string cD()
    {
        return adx[266] ?? ady(266, 4072, 33);
    }

    public static string cd()
    {
        return adx[267] ?? ady(267, 4105, 18);
    }

    public static string cE()
    {
        return adx[268] ?? ady(268, 4123, 13);
    }

    public static string ce()
    {
        return adx[269] ?? ady(269, 4136, 50);
    }

    public static string cF()
    {
        return adx[270] ?? ady(270, 4186, 4);
    }

    /// <summary>
    /// A 2-byte range at 4190..4191, right before cG's 46 bytes at 4192.
    /// </summary>
    public static string cf()
    {
        return adx[271] ?? ady(271, 4190, 2);
    }

    public static string cG()
    {
        return adx[272] ?? ady(272, 4192, 46);
    }

    public static string cg()
    {
        return adx[273] ?? ady(273, 4238, 40);
    }

    public static string cH()
    {
        return adx[274] ?? ady(274, 4278, 17);
    }

    public static string ch()
    {
        return adx[275] ?? ady(275, 4295, 3);
    }

    public static string cI()
    {
        return adx[276] ?? ady(276, 4298, 3);
    }

    public static string ci()
    {
        return adx[277] ?? ady(277, 4301, 21);
    }

    public static string cJ()
    {
        return adx[278] ?? ady(278, 4322, 2);
    }

    public static string cj()
    {
        return adx[279] ?? ady(279, 4324, 19);
    }

    public static string cK()
    {
        return adx[280] ?? ady(280, 4343, 12);
    }

    public static string ck()
    {
        return adx[281] ?? ady(281, 4355, 26);
    }

    public static string cL()
    {
        return adx[282] ?? ady(282, 4381, 22);
    }

    public static string cl()
    {
        return adx[283] ?? ady(283, 4403, 28);
    }

    public static string cM()
    {
        return adx[284] ?? ady(284, 4431, 16);
    }

    public static string cm()
    {
        return adx[285] ?? ady(285, 4447, 23);
    }

    public static string cN()
    {
        return adx[286] ?? ady(286, 4470, 8);
    }

    public static string cn()
    {
        return adx[287] ?? ady(287, 4478, 10);
    }

    public static string cO()
    {
        return adx[288] ?? ady(288, 4488, 14);
    }

    public static string co()
    {
        return adx[289] ?? ady(289, 4502, 18);
    }

    public static string cP()
    {
        return adx[290] ?? ady(290, 4520, 9);
    }

    public static string cp()
    {
        return adx[291] ?? ady(291, 4529, 15);
    }

    public static string cQ()
    {
        return adx[292] ?? ady(292, 4544, 20);
    }

    public static string cq()
    {
        return adx[293] ?? ady(293, 4564, 10);
    }

    public static string cR()
    {
        return adx[294] ?? ady(294, 4574, 10);
    }

    public static string cr()
    {
        return adx[295] ?? ady(295, 4584, 16);
    }

    public static string cS()
    {
        return adx[296] ?? ady(296, 4600, 15);
    }

    public static string cs()
    {
        return adx[297] ?? ady(297, 4615, 14);
    }

    public static string cT()
    {
        return adx[298] ?? ady(298, 4629, 11);
    }

    public static string ct()
    {
        return adx[299] ?? ady(299, 4640, 11);
    }

    public static string cU()
    {
        return adx[300] ?? ady(300, 4651, 13);
    }

    public static string cu()
    {
        return adx[301] ?? ady(301, 4664, 15);
    }

    public static string cV()
    {
        return adx[302] ?? ady(302, 4679, 14);
    }

    public static string cv()
    {
        return adx[303] ?? ady(303, 4693, 17);
    }

    public static string cW()
    {
        return adx[304] ?? ady(304, 4710, 12);
    }

    public static string cw()
    {
        return adx[305] ?? ady(305, 4722, 11);
    }

    public static string cX()
    {
        return adx[306] ?? ady(306, 4733, 9);
    }

    public static string cx()
    {
        return adx[307] ?? ady(307, 4742, 11);
    }

    public static string cY()
    {
        return adx[308] ?? ady(308, 4753, 31);
    }

    public static string cy()
    {
        return adx[309] ?? ady(309, 4784, 23);
    }

    public static string cZ()
    {
        return adx[310] ?? ady(310, 4807, 17);
    }

    public static string cz()
    {
        return adx[311] ?? ady(311, 4824, 4);
    }

    /// <summary>
    /// 52 bytes at 4828..4879, so Da begins at 4880.
    /// </summary>
    public static string DA()
    {
        return adx[312] ?? ady(312, 4828, 52);
    }

    public static string Da()
    {
        return adx[313] ?? ady(313, 4880, 28);
    }

    public static string DB()
    {
        return adx[314] ?? ady(314, 4908, 16);
    }

    public static string Db()
    {
        return adx[315] ?? ady(315, 4924, 26);
    }

    public static string DC()
    {
        return adx[316] ?? ady(316, 4950, 11);
    }

    public static string Dc()
    {
        return adx[317] ?? ady(317, 4961, 39);
    }

    /// <summary>
    /// Entry 318 reads 5000..5020, 21 bytes, and Dd starts at 5021.
    /// </summary>
    public static string DD()
    {
        return adx[318] ?? ady(318, 5000, 21);
    }

    public static string Dd()
    {
        return adx[319] ?? ady(319, 5021, 23);
    }

    public static string DE()
    {
        return adx[320] ?? ady(320, 5044, 12);
    }

    public static string De()
    {
        return adx[321] ?? ady(321, 5056, 10);
    }

    public static string DF()
    {
        return adx[322] ?? ady(322, 5066, 14);
    }

    public static string Df()
    {
        return adx[323] ?? ady(323, 5080, 7);
    }

    public static string DG()
    {
        return adx[324] ?? ady(324, 5087, 16);
    }

    public static string Dg()
    {
        return adx[325] ?? ady(325, 5103, 10);
    }

    /// <summary>
    /// One byte at 5113; Dh starts at 5114.
    /// </summary>
    public static string DH()
    {
        return adx[326] ?? ady(326, 5113, 1);
    }

    public static string Dh()
    {
        return adx[327] ?? ady(327, 5114, 8);
    }

    public static string DI()
    {
        return adx[328] ?? ady(328, 5122, 7);
    }

    public static string Di()
    {
        return adx[329] ?? ady(329, 5129, 10);
    }

    public static string DJ()
    {
        return adx[330] ?? ady(330, 5139, 8);
    }

    public static string Dj()
    {
        return adx[331] ?? ady(331, 5147, 4);
    }

    public static string DK()
    {
        return adx[332] ?? ady(332, 5151, 12);
    }

    public static string Dk()
    {
        return adx[333] ?? ady(333, 5163, 4);
    }

    /// <summary>
    /// DL takes 5167..5168 and Dl takes the single byte 5169, so DM starts at 5170.
    /// </summary>
    public static string DL()
    {
        return adx[334] ?? ady(334, 5167, 2);
    }

    public static string Dl()
    {
        return adx[335] ?? ady(335, 5169, 1);
    }

    public static string DM()
    {
        return adx[336] ?? ady(336, 5170, 7);
    }

    public static string Dm()
    {
        return adx[337] ?? ady(337, 5177, 41);
    }

    public static string DN()
    {
        return adx[338] ?? ady(338, 5218, 7);
    }

    public static string Dn()
    {
        return adx[339] ?? ady(339, 5225, 3);
    }

    public static string DO()
    {
        return adx[340] ?? ady(340, 5228, 4);
    }

    public static string Do()
    {
        return adx[341] ?? ady(341, 5232, 10);
    }

    public static string DP()
    {
        return adx[342] ?? ady(342, 5242, 4);
    }

    public static string Dp()
    {
        return adx[343] ?? ady(343, 5246, 8);
    }

    public static string DQ()
    {
        return adx[344] ?? ady(344, 5254, 8);
    }

    public static string Dq()
    {
        return adx[345] ?? ady(345, 5262, 10);
    }

    public static string DR()
    {
        return adx[346] ?? ady(346, 5272, 8);
    }

    public static string Dr()
    {
        return adx[347] ?? ady(347, 5280, 5);
    }

    public static string DS()
    {
        return adx[348] ?? ady(348, 5285, 5);
    }

    public static string Ds()
    {
        return adx[349] ?? ady(349, 5290, 6);
    }

    public static string DT()
    {
        return adx[350] ?? ady(350, 5296, 8);
    }

    public static string Dt()
    {
        return adx[351] ?? ady(351, 5304, 11);
    }

    public static string DU()
    {
        return adx[352] ?? ady(352, 5315, 5);
    }

    public static string Du()
    {
        return adx[353] ?? ady(353, 5320, 10);
    }

    public static string DV()
    {
        return adx[354] ?? ady(354, 5330, 10);
    }

    public static string Dv()
    {
        return adx[355] ?? ady(355, 5340, 15);
    }

    public static string DW()
    {
        return adx[356] ?? ady(356, 5355, 7);
    }

    public static string Dw()
    {
        return adx[357] ?? ady(357, 5362, 12);
    }

    public static string DX()
    {
        return adx[358] ?? ady(358, 5374, 9);
    }

    public static string Dx()
    {
        return adx[359] ?? ady(359, 5383, 11);
    }

    public static string DY()
    {
        return adx[360] ?? ady(360, 5394, 15);
    }

    public static string Dy()
    {
        return adx[361] ?? ady(361, 5409, 13);
    }

    public static string DZ()
    {
        return adx[362] ?? ady(362, 5422, 11);
    }

    public static string Dz()
    {
        return adx[363] ?? ady(363, 5433, 12);
    }

    public static string dA()
    {
        return adx[364] ?? ady(364, 5445, 19);
    }

    public static string da()
    {
        return adx[365] ?? ady(365, 5464, 8);
    }

    public static string dB()
    {
        return adx[366] ?? ady(366, 5472, 10);
    }

    public static string db()
    {
        return adx[367] ?? ady(367, 5482, 8);
    }

    public static string dC()
    {
        return adx[368] ?? ady(368, 5490, 3);
    }

    public static string dc()
    {
        return adx[369] ?? ady(369, 5493, 10);
    }

    public static string dD()
    {
        return adx[370] ?? ady(370, 5503, 10);
    }

    public static string dd()
    {
        return adx[371] ?? ady(371, 5513, 7);
    }

    public static string dE()
    {
        return adx[372] ?? ady(372, 5520, 7);
    }

    public static string de()
    {
        return adx[373] ?? ady(373, 5527, 4);
    }

    /// <summary>
    /// 5 bytes at 5531..5535, ending just before the final entry at 5536.
    /// </summary>
    public static string dF()
    {
        return adx[374] ?? ady(374, 5531, 5);
    }

    /// <summary>
    /// The last slot, index 375, which is the highest index the 376-slot adx array allows. Its
    /// range is 5536..5545, so adw needs at least 5546 bytes for this entry to decode; with a
    /// shorter array the call throws and adx[375] stays null.
    /// </summary>
    public static string df()
    {
        return adx[375] ?? ady(375, 5536, 10);
    }
}
