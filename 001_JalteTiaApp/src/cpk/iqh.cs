/*
 * Hands out 354 strings by slot, each a fixed slice of the shared byte array ixl that is decoded
 * as UTF-8 on first use and then kept in the slot array ixm. Every getter reads its own slot
 * first. Only when that slot is null does it call ixn with its index, byte offset and byte count,
 * and ixn decodes, stores and returns the text. The slices lie end to end, covering bytes 0 to
 * 7230, and each offset is the previous offset plus the previous count. Because ixn stores
 * whatever it produces, ixl must be assigned before a getter is first called; otherwise that
 * getter keeps returning its own name until its slot is reset.
 */
namespace cpk {
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)] internal partial class iqh {
/// <summary>
/// ixl is not in the source and nothing assigns it: while it is null, a lookup answers with the
/// name of the getter that asked (nothing is decoded). ixm needs at least 354 slots, for
/// indexes 0 to 353. ixl needs at least 7231 bytes, because the last slice starts at 7221 and runs
/// 10 bytes. A null slot means "not decoded yet". Anything already in a slot is returned as is, so
/// filling slots early overrides the bytes.
/// </summary>
internal static byte[] ixl; internal static string[] ixm = new string[354]; private static string
ixn(int index, int offset,int count, [System.Runtime.CompilerServices.CallerMemberName] string getter = "") {string value=ixl == null ? getter : System.Text. Encoding.UTF8 .GetString(ixl,offset,
count);ixm[ index] =value; return
value ;}
/// <summary>
/// A owns slot 0 and bytes 0 to 24 of ixl. On a miss the compiler fills ixn's getter parameter with
/// "A", so with ixl still null this call returns "A" and stores it in slot 0.
/// </summary>
public static string A() {return ixm[0] ?? ixn(0,0,25);}
/// <summary>
/// Offset 25 is exactly where A's slice ends (0 + 25). Every later offset is built the same way, so
/// resizing, inserting or removing one slice shifts the offset of every getter below it.
/// </summary>
public static string a() {return ixm[1] ?? ixn(1,25,62);}
/// <summary>
/// After the first successful call ixm[2] is non-null and the ?? short-circuits, so ixl is read at
/// most once for this slot, as long as no other thread is making the same first call.
/// </summary>
public static string B() {return ixm[2] ?? ixn(2,87,25);}
/// <summary>
/// The count is in bytes, not characters. These 110 bytes decode to 110 chars only when each byte
/// is a one-byte UTF-8 character, and to fewer when the slice holds multi-byte sequences.
/// </summary>
public static string b() {return ixm[3] ?? ixn(3,112,110);}
/// <summary>
/// On a miss the getter returns ixn's own return value, which is the same reference ixn has just
/// written to slot 4, so later calls read back the very string the first call returned.
/// </summary>
public static string C() {return ixm[4] ?? ixn(4,222,22);}
public static string c() {return ixm[5] ?? ixn(5,244,38);}
public static string D() {return ixm[6] ?? ixn(6,282,26);}
public static string d() {return ixm[7] ?? ixn(7,308,24);}
public static string E() {return ixm[8] ?? ixn(8,332,35);}
public static string e() {return ixm[9] ?? ixn(9,367,25);}
/// <summary>
/// When ixl is set but shorter than offset plus count, here 392 + 63 = 455 bytes, GetString throws
/// ArgumentOutOfRangeException before the slot is written. The slot stays null and the next call
/// tries again.
/// </summary>
public static string F() {return ixm[10] ?? ixn(10,392,63);}
public static string f() {return ixm[11] ?? ixn(11,455,15);}
public static string G() {return ixm[12] ?? ixn(12,470,19);}
public static string g() {return ixm[13] ?? ixn(13,489,17);}
public static string H() {return ixm[14] ?? ixn(14,506,23);}
public static string h() {return ixm[15] ?? ixn(15,529,43);}
public static string I() {return ixm[16] ?? ixn(16,572,29);}
/// <summary>
/// Short slices such as this 7-byte one at 601 are still decoded on their own. Each getter sees
/// only its own bytes, so a multi-byte character split across two neighbouring slices would decode
/// correctly in neither.
/// </summary>
public static string i() {return ixm[17] ?? ixn(17,601,7);}
public static string J() {return ixm[18] ?? ixn(18,608,4);}
public static string j() {return ixm[19] ?? ixn(19,612,101);}
/// <summary>
/// K's slice is a single byte at 713, the smallest count used; the next slice, k, begins at 714.
/// </summary>
public static string K() {return ixm[20] ?? ixn(20,713,1);}
public static string k() {return ixm[21] ?? ixn(21,714,4);}
public static string L() {return ixm[22] ?? ixn(22,718,4);}
public static string l() {return ixm[23] ?? ixn(23,722,6);}
public static string M() {return ixm[24] ?? ixn(24,728,21);}
public static string m() {return ixm[25] ?? ixn(25,749,21);}
public static string N() {return ixm[26] ?? ixn(26,770,11);}
/// <summary>
/// Each getter's index equals the number of getters above it, here 27. Every slot of ixm therefore
/// belongs to exactly one getter, and no two getters overwrite each other's cache.
/// </summary>
public static string n() {return ixm[27] ?? ixn(27,781,89);}
public static string O() {return ixm[28] ?? ixn(28,870,28);}
public static string o() {return ixm[29] ?? ixn(29,898,66);}
public static string P() {return ixm[30] ?? ixn(30,964,31);}
/// <summary>
/// p's 25 bytes, 995 to 1019, end exactly at Q's offset 1020. Checking that each offset equals the
/// previous offset plus the previous count is the quick test after editing the table.
/// </summary>
public static string p() {return ixm[31] ?? ixn(31,995,25);}
public static string Q() {return ixm[32] ?? ixn(32,1020,57);}
public static string q() {return ixm[33] ?? ixn(33,1077,32);}
public static string R() {return ixm[34] ?? ixn(34,1109,102);}
/// <summary>
/// Nothing locks ixn or ixm. If two threads miss the same slot at once, both decode and both store.
/// With ixl unchanged between them the two strings are equal, so whichever write lands last gives
/// the same text.
/// </summary>
public static string r() {return ixm[35] ?? ixn(35,1211,115);}
public static string S() {return ixm[36] ?? ixn(36,1326,30);}
public static string s() {return ixm[37] ?? ixn(37,1356,25);}
public static string T() {return ixm[38] ?? ixn(38,1381,10);}
public static string t() {return ixm[39] ?? ixn(39,1391,30);}
public static string U() {return ixm[40] ?? ixn(40,1421,3);}
public static string u() {return ixm[41] ?? ixn(41,1424,27);}
/// <summary>
/// V has the longest slice, 122 bytes covering offsets 1451 to 1572; the next getter, v, starts at
/// 1573.
/// </summary>
public static string V() {return ixm[42] ?? ixn(42,1451,122);}
public static string v() {return ixm[43] ?? ixn(43,1573,65);}
public static string W() {return ixm[44] ?? ixn(44,1638,6);}
public static string w() {return ixm[45] ?? ixn(45,1644,8);}
public static string X() {return ixm[46] ?? ixn(46,1652,30);}
public static string x() {return ixm[47] ?? ixn(47,1682,17);}
public static string Y() {return ixm[48] ?? ixn(48,1699,3);}
public static string y() {return ixm[49] ?? ixn(49,1702,8);}
public static string Z() {return ixm[50] ?? ixn(50,1710,10);}
/// <summary>
/// z, slot 51, closes the single-letter names: 26 upper-case getters interleaved with 26 lower-case
/// ones take slots 0 to 51.
/// </summary>
public static string z() {return ixm[51] ?? ixn(51,1720,16);}
/// <summary>
/// From here names take two letters, but the slot indexes simply continue at 52. A getter's name
/// matters to the lookup only as the fallback text while ixl is null.
/// </summary>
public static string aA() {return ixm[52] ?? ixn(52,1736,12);}
public static string aa() {return ixm[53] ?? ixn(53,1748,15);}
public static string aB() {return ixm[54] ?? ixn(54,1763,17);}
public static string ab() {return ixm[55] ?? ixn(55,1780,8);}
public static string aC() {return ixm[56] ?? ixn(56,1788,7);}
public static string ac() {return ixm[57] ?? ixn(57,1795,7);}
public static string aD() {return ixm[58] ?? ixn(58,1802,10);}
public static string ad() {return ixm[59] ?? ixn(59,1812,32);}
public static string aE() {return ixm[60] ?? ixn(60,1844,20);}
public static string ae() {return ixm[61] ?? ixn(61,1864,9);}
public static string aF() {return ixm[62] ?? ixn(62,1873,5);}
public static string af() {return ixm[63] ?? ixn(63,1878,14);}
/// <summary>
/// aG's 2-byte slice at 1892 can hold at most two one-byte characters or one two-byte character;
/// what it actually holds depends on the bytes in ixl.
/// </summary>
public static string aG() {return ixm[64] ?? ixn(64,1892,2);}
public static string ag() {return ixm[65] ?? ixn(65,1894,25);}
public static string aH() {return ixm[66] ?? ixn(66,1919,19);}
public static string ah() {return ixm[67] ?? ixn(67,1938,4);}
public static string aI() {return ixm[68] ?? ixn(68,1942,20);}
public static string ai() {return ixm[69] ?? ixn(69,1962,3);}
public static string aJ() {return ixm[70] ?? ixn(70,1965,24);}
public static string aj() {return ixm[71] ?? ixn(71,1989,14);}
public static string aK() {return ixm[72] ?? ixn(72,2003,11);}
public static string ak() {return ixm[73] ?? ixn(73,2014,4);}
/// <summary>
/// aL's 59 bytes run from 2018 to 2076, and al starts at 2077. The getter whose name differs only
/// by a lower-case last letter always takes the next slot and the next slice.
/// </summary>
public static string aL() {return ixm[74] ?? ixn(74,2018,59);}
public static string al() {return ixm[75] ?? ixn(75,2077,5);}
public static string aM() {return ixm[76] ?? ixn(76,2082,7);}
public static string am() {return ixm[77] ?? ixn(77,2089,12);}
public static string aN() {return ixm[78] ?? ixn(78,2101,4);}
public static string an() {return ixm[79] ?? ixn(79,2105,4);}
public static string aO() {return ixm[80] ?? ixn(80,2109,7);}
public static string ao() {return ixm[81] ?? ixn(81,2116,7);}
public static string aP() {return ixm[82] ?? ixn(82,2123,5);}
public static string ap() {return ixm[83] ?? ixn(83,2128,7);}
public static string aQ() {return ixm[84] ?? ixn(84,2135,12);}
public static string aq() {return ixm[85] ?? ixn(85,2147,6);}
public static string aR() {return ixm[86] ?? ixn(86,2153,19);}
public static string ar() {return ixm[87] ?? ixn(87,2172,13);}
public static string aS() {return ixm[88] ?? ixn(88,2185,10);}
/// <summary>
/// The @ only lets the keyword as serve as a method name. CallerMemberName passes "as" without the
/// @, so "as" is the text slot 89 caches while ixl is null.
/// </summary>
public static string @as() {return ixm[89] ?? ixn(89,2195,6);}
public static string aT() {return ixm[90] ?? ixn(90,2201,14);}
public static string at() {return ixm[91] ?? ixn(91,2215,20);}
public static string aU() {return ixm[92] ?? ixn(92,2235,11);}
public static string au() {return ixm[93] ?? ixn(93,2246,5);}
public static string aV() {return ixm[94] ?? ixn(94,2251,13);}
public static string av() {return ixm[95] ?? ixn(95,2264,10);}
public static string aW() {return ixm[96] ?? ixn(96,2274,10);}
public static string aw() {return ixm[97] ?? ixn(97,2284,16);}
public static string aX() {return ixm[98] ?? ixn(98,2300,4);}
public static string ax() {return ixm[99] ?? ixn(99,2304,4);}
public static string aY() {return ixm[100] ?? ixn(100,2308,3);}
public static string ay() {return ixm[101] ?? ixn(101,2311,9);}
public static string aZ() {return ixm[102] ?? ixn(102,2320,4);}
public static string az() {return ixm[103] ?? ixn(103,2324,12);}
public static string BA() {return ixm[104] ?? ixn(104,2336,13);}
public static string Ba() {return ixm[105] ?? ixn(105,2349,10);}
public static string BB() {return ixm[106] ?? ixn(106,2359,6);}
public static string Bb() {return ixm[107] ?? ixn(107,2365,9);}
public static string BC() {return ixm[108] ?? ixn(108,2374,6);}
public static string Bc() {return ixm[109] ?? ixn(109,2380,7);}
public static string BD() {return ixm[110] ?? ixn(110,2387,7);}
public static string Bd() {return ixm[111] ?? ixn(111,2394,4);}
/// <summary>
/// BE and Be together span 196 bytes, from 2398 to 2593. Be's 116 bytes are the second longest
/// slice after V's 122.
/// </summary>
public static string BE() {return ixm[112] ?? ixn(112,2398,80);}
public static string Be() {return ixm[113] ?? ixn(113,2478,116);}
public static string BF() {return ixm[114] ?? ixn(114,2594,12);}
public static string Bf() {return ixm[115] ?? ixn(115,2606,13);}
/// <summary>
/// BG reads the one byte at 2619. Like every slice, its offset plus count (2620) is exactly where
/// the next getter, Bg, begins.
/// </summary>
public static string BG() {return ixm[116] ?? ixn(116,2619,1);}
public static string Bg() {return ixm[117] ?? ixn(117,2620,38);}
public static string BH() {return ixm[118] ?? ixn(118,2658,31);}
public static string Bh() {return ixm[119] ?? ixn(119,2689,11);}
public static string BI() {return ixm[120] ?? ixn(120,2700,9);}
public static string Bi() {return ixm[121] ?? ixn(121,2709,15);}
public static string BJ() {return ixm[122] ?? ixn(122,2724,44);}
public static string Bj() {return ixm[123] ?? ixn(123,2768,2);}
public static string BK() {return ixm[124] ?? ixn(124,2770,3);}
public static string Bk() {return ixm[125] ?? ixn(125,2773,6);}
public static string BL() {return ixm[126] ?? ixn(126,2779,15);}
public static string Bl() {return ixm[127] ?? ixn(127,2794,48);}
/// <summary>
/// BM is another one-byte slice, at 2842. ixn handles one-byte and long slices alike, with no
/// separate path for small counts.
/// </summary>
public static string BM() {return ixm[128] ?? ixn(128,2842,1);}
public static string Bm() {return ixm[129] ?? ixn(129,2843,6);}
public static string BN() {return ixm[130] ?? ixn(130,2849,14);}
public static string Bn() {return ixm[131] ?? ixn(131,2863,19);}
public static string BO() {return ixm[132] ?? ixn(132,2882,15);}
public static string Bo() {return ixm[133] ?? ixn(133,2897,20);}
public static string BP() {return ixm[134] ?? ixn(134,2917,22);}
/// <summary>
/// ixn only runs for a null slot. For a newly assigned ixl to reach slots that are already filled,
/// those ixm entries have to be set back to null first.
/// </summary>
public static string Bp() {return ixm[135] ?? ixn(135,2939,19);}
public static string BQ() {return ixm[136] ?? ixn(136,2958,18);}
public static string Bq() {return ixm[137] ?? ixn(137,2976,25);}
public static string BR() {return ixm[138] ?? ixn(138,3001,29);}
public static string Br() {return ixm[139] ?? ixn(139,3030,25);}
public static string BS() {return ixm[140] ?? ixn(140,3055,25);}
public static string Bs() {return ixm[141] ?? ixn(141,3080,21);}
public static string BT() {return ixm[142] ?? ixn(142,3101,16);}
public static string Bt() {return ixm[143] ?? ixn(143,3117,5);}
public static string BU() {return ixm[144] ?? ixn(144,3122,8);}
public static string Bu() {return ixm[145] ?? ixn(145,3130,4);}
public static string BV() {return ixm[146] ?? ixn(146,3134,11);}
public static string Bv() {return ixm[147] ?? ixn(147,3145,4);}
public static string BW() {return ixm[148] ?? ixn(148,3149,9);}
public static string Bw() {return ixm[149] ?? ixn(149,3158,4);}
public static string BX() {return ixm[150] ?? ixn(150,3162,4);}
public static string Bx() {return ixm[151] ?? ixn(151,3166,13);}
public static string BY() {return ixm[152] ?? ixn(152,3179,6);}
public static string By() {return ixm[153] ?? ixn(153,3185,25);}
public static string BZ() {return ixm[154] ?? ixn(154,3210,24);}
public static string Bz() {return ixm[155] ?? ixn(155,3234,12);}
/// <summary>
/// bA starts the lower-case-first two-letter names at slot 156 and offset 3246; the offsets keep
/// running without gaps across the change of name pattern.
/// </summary>
public static string bA() {return ixm[156] ?? ixn(156,3246,24);}
public static string ba() {return ixm[157] ?? ixn(157,3270,15);}
public static string bB() {return ixm[158] ?? ixn(158,3285,12);}
public static string bb() {return ixm[159] ?? ixn(159,3297,9);}
public static string bC() {return ixm[160] ?? ixn(160,3306,13);}
public static string bc() {return ixm[161] ?? ixn(161,3319,6);}
public static string bD() {return ixm[162] ?? ixn(162,3325,6);}
public static string bd() {return ixm[163] ?? ixn(163,3331,5);}
public static string bE() {return ixm[164] ?? ixn(164,3336,5);}
public static string be() {return ixm[165] ?? ixn(165,3341,16);}
public static string bF() {return ixm[166] ?? ixn(166,3357,14);}
public static string bf() {return ixm[167] ?? ixn(167,3371,17);}
public static string bG() {return ixm[168] ?? ixn(168,3388,15);}
public static string bg() {return ixm[169] ?? ixn(169,3403,21);}
/// <summary>
/// bH's 2 bytes at 3424 and bh's 3 at 3426 are among the smallest slices. Each still costs one
/// decode and one array write on its first call.
/// </summary>
public static string bH() {return ixm[170] ?? ixn(170,3424,2);}
public static string bh() {return ixm[171] ?? ixn(171,3426,3);}
public static string bI() {return ixm[172] ?? ixn(172,3429,21);}
public static string bi() {return ixm[173] ?? ixn(173,3450,16);}
public static string bJ() {return ixm[174] ?? ixn(174,3466,5);}
public static string bj() {return ixm[175] ?? ixn(175,3471,3);}
public static string bK() {return ixm[176] ?? ixn(176,3474,21);}
public static string bk() {return ixm[177] ?? ixn(177,3495,6);}
public static string bL() {return ixm[178] ?? ixn(178,3501,6);}
public static string bl() {return ixm[179] ?? ixn(179,3507,5);}
public static string bM() {return ixm[180] ?? ixn(180,3512,4);}
public static string bm() {return ixm[181] ?? ixn(181,3516,11);}
public static string bN() {return ixm[182] ?? ixn(182,3527,12);}
public static string bn() {return ixm[183] ?? ixn(183,3539,6);}
public static string bO() {return ixm[184] ?? ixn(184,3545,12);}
public static string bo() {return ixm[185] ?? ixn(185,3557,7);}
public static string bP() {return ixm[186] ?? ixn(186,3564,11);}
public static string bp() {return ixm[187] ?? ixn(187,3575,15);}
public static string bQ() {return ixm[188] ?? ixn(188,3590,7);}
public static string bq() {return ixm[189] ?? ixn(189,3597,7);}
public static string bR() {return ixm[190] ?? ixn(190,3604,5);}
public static string br() {return ixm[191] ?? ixn(191,3609,11);}
public static string bS() {return ixm[192] ?? ixn(192,3620,13);}
public static string bs() {return ixm[193] ?? ixn(193,3633,18);}
public static string bT() {return ixm[194] ?? ixn(194,3651,13);}
public static string bt() {return ixm[195] ?? ixn(195,3664,12);}
public static string bU() {return ixm[196] ?? ixn(196,3676,4);}
/// <summary>
/// bu's 66-byte slice, 3680 to 3745, sits among short ones. The slices are not sorted or aligned by
/// size; they follow slot order.
/// </summary>
public static string bu() {return ixm[197] ?? ixn(197,3680,66);}
public static string bV() {return ixm[198] ?? ixn(198,3746,7);}
public static string bv() {return ixm[199] ?? ixn(199,3753,12);}
public static string bW() {return ixm[200] ?? ixn(200,3765,3);}
public static string bw() {return ixm[201] ?? ixn(201,3768,9);}
public static string bX() {return ixm[202] ?? ixn(202,3777,8);}
public static string bx() {return ixm[203] ?? ixn(203,3785,4);}
public static string bY() {return ixm[204] ?? ixn(204,3789,6);}
public static string by() {return ixm[205] ?? ixn(205,3795,4);}
public static string bZ() {return ixm[206] ?? ixn(206,3799,8);}
public static string bz() {return ixm[207] ?? ixn(207,3807,4);}
/// <summary>
/// CA starts the C-prefixed names at slot 208 and offset 3811, which is where bz's four bytes end
/// (3807 + 4).
/// </summary>
public static string CA() {return ixm[208] ?? ixn(208,3811,56);}
public static string Ca() {return ixm[209] ?? ixn(209,3867,9);}
public static string CB() {return ixm[210] ?? ixn(210,3876,7);}
public static string Cb() {return ixm[211] ?? ixn(211,3883,7);}
public static string CC() {return ixm[212] ?? ixn(212,3890,17);}
public static string Cc() {return ixm[213] ?? ixn(213,3907,34);}
public static string CD() {return ixm[214] ?? ixn(214,3941,8);}
public static string Cd() {return ixm[215] ?? ixn(215,3949,66);}
public static string CE() {return ixm[216] ?? ixn(216,4015,10);}
public static string Ce() {return ixm[217] ?? ixn(217,4025,47);}
public static string CF() {return ixm[218] ?? ixn(218,4072,12);}
public static string Cf() {return ixm[219] ?? ixn(219,4084,3);}
public static string CG() {return ixm[220] ?? ixn(220,4087,3);}
/// <summary>
/// Cg is a single byte at 4090, between CG, which ends there (4087 + 3), and CH, which starts at
/// 4091.
/// </summary>
public static string Cg() {return ixm[221] ?? ixn(221,4090,1);}
public static string CH() {return ixm[222] ?? ixn(222,4091,22);}
public static string Ch() {return ixm[223] ?? ixn(223,4113,21);}
public static string CI() {return ixm[224] ?? ixn(224,4134,9);}
public static string Ci() {return ixm[225] ?? ixn(225,4143,8);}
public static string CJ() {return ixm[226] ?? ixn(226,4151,5);}
public static string Cj() {return ixm[227] ?? ixn(227,4156,17);}
public static string CK() {return ixm[228] ?? ixn(228,4173,3);}
public static string Ck() {return ixm[229] ?? ixn(229,4176,6);}
public static string CL() {return ixm[230] ?? ixn(230,4182,13);}
public static string Cl() {return ixm[231] ?? ixn(231,4195,23);}
public static string CM() {return ixm[232] ?? ixn(232,4218,18);}
public static string Cm() {return ixm[233] ?? ixn(233,4236,7);}
public static string CN() {return ixm[234] ?? ixn(234,4243,14);}
public static string Cn() {return ixm[235] ?? ixn(235,4257,9);}
public static string CO() {return ixm[236] ?? ixn(236,4266,17);}
public static string Co() {return ixm[237] ?? ixn(237,4283,8);}
public static string CP() {return ixm[238] ?? ixn(238,4291,18);}
public static string Cp() {return ixm[239] ?? ixn(239,4309,6);}
public static string CQ() {return ixm[240] ?? ixn(240,4315,29);}
public static string Cq() {return ixm[241] ?? ixn(241,4344,6);}
public static string CR() {return ixm[242] ?? ixn(242,4350,28);}
public static string Cr() {return ixm[243] ?? ixn(243,4378,6);}
public static string CS() {return ixm[244] ?? ixn(244,4384,26);}
public static string Cs() {return ixm[245] ?? ixn(245,4410,4);}
public static string CT() {return ixm[246] ?? ixn(246,4414,17);}
public static string Ct() {return ixm[247] ?? ixn(247,4431,7);}
public static string CU() {return ixm[248] ?? ixn(248,4438,16);}
public static string Cu() {return ixm[249] ?? ixn(249,4454,5);}
public static string CV() {return ixm[250] ?? ixn(250,4459,8);}
public static string Cv() {return ixm[251] ?? ixn(251,4467,8);}
public static string CW() {return ixm[252] ?? ixn(252,4475,8);}
public static string Cw() {return ixm[253] ?? ixn(253,4483,6);}
public static string CX() {return ixm[254] ?? ixn(254,4489,7);}
public static string Cx() {return ixm[255] ?? ixn(255,4496,8);}
public static string CY() {return ixm[256] ?? ixn(256,4504,20);}
public static string Cy() {return ixm[257] ?? ixn(257,4524,18);}
public static string CZ() {return ixm[258] ?? ixn(258,4542,4);}
/// <summary>
/// Cz's 3 bytes end at 4549, where cA begins the c-prefixed names at slot 260.
/// </summary>
public static string Cz() {return ixm[259] ?? ixn(259,4546,3);}
public static string cA() {return ixm[260] ?? ixn(260,4549,20);}
public static string ca() {return ixm[261] ?? ixn(261,4569,16);}
public static string cB() {return ixm[262] ?? ixn(262,4585,11);}
public static string cb() {return ixm[263] ?? ixn(263,4596,13);}
public static string cC() {return ixm[264] ?? ixn(264,4609,21);}
public static string cc() {return ixm[265] ?? ixn(265,4630,7);}
public static string cD() {return ixm[266] ?? ixn(266,4637,15);}
public static string cd() {return ixm[267] ?? ixn(267,4652,14);}
/// <summary>
/// cE's 36 bytes run from 4666 to 4701. As with every slice, the decoded length in chars can be
/// smaller than the byte count but never larger.
/// </summary>
public static string cE() {return ixm[268] ?? ixn(268,4666,36);}
public static string ce() {return ixm[269] ?? ixn(269,4702,16);}
public static string cF() {return ixm[270] ?? ixn(270,4718,8);}
public static string cf() {return ixm[271] ?? ixn(271,4726,6);}
public static string cG() {return ixm[272] ?? ixn(272,4732,8);}
public static string cg() {return ixm[273] ?? ixn(273,4740,2);}
public static string cH() {return ixm[274] ?? ixn(274,4742,18);}
public static string ch() {return ixm[275] ?? ixn(275,4760,7);}
public static string cI() {return ixm[276] ?? ixn(276,4767,9);}
public static string ci() {return ixm[277] ?? ixn(277,4776,10);}
public static string cJ() {return ixm[278] ?? ixn(278,4786,16);}
public static string cj() {return ixm[279] ?? ixn(279,4802,12);}
public static string cK() {return ixm[280] ?? ixn(280,4814,18);}
public static string ck() {return ixm[281] ?? ixn(281,4832,11);}
public static string cL() {return ixm[282] ?? ixn(282,4843,10);}
public static string cl() {return ixm[283] ?? ixn(283,4853,19);}
public static string cM() {return ixm[284] ?? ixn(284,4872,16);}
public static string cm() {return ixm[285] ?? ixn(285,4888,11);}
public static string cN() {return ixm[286] ?? ixn(286,4899,4);}
public static string cn() {return ixm[287] ?? ixn(287,4903,12);}
public static string cO() {return ixm[288] ?? ixn(288,4915,7);}
/// <summary>
/// co, cP and cp read one byte each, at 4922, 4923 and 4924, so three consecutive slots cover three
/// consecutive bytes of ixl.
/// </summary>
public static string co() {return ixm[289] ?? ixn(289,4922,1);}
public static string cP() {return ixm[290] ?? ixn(290,4923,1);}
public static string cp() {return ixm[291] ?? ixn(291,4924,1);}
public static string cQ() {return ixm[292] ?? ixn(292,4925,5);}
public static string cq() {return ixm[293] ?? ixn(293,4930,6);}
public static string cR() {return ixm[294] ?? ixn(294,4936,5);}
public static string cr() {return ixm[295] ?? ixn(295,4941,11);}
public static string cS() {return ixm[296] ?? ixn(296,4952,25);}
public static string cs() {return ixm[297] ?? ixn(297,4977,11);}
public static string cT() {return ixm[298] ?? ixn(298,4988,10);}
public static string ct() {return ixm[299] ?? ixn(299,4998,47);}
public static string cU() {return ixm[300] ?? ixn(300,5045,14);}
public static string cu() {return ixm[301] ?? ixn(301,5059,47);}
public static string cV() {return ixm[302] ?? ixn(302,5106,4);}
public static string cv() {return ixm[303] ?? ixn(303,5110,8);}
public static string cW() {return ixm[304] ?? ixn(304,5118,10);}
/// <summary>
/// cw's 66 bytes span 5128 to 5193. The cached string holds the full decoded text, and nothing
/// trims or caps it.
/// </summary>
public static string cw() {return ixm[305] ?? ixn(305,5128,66);}
public static string cX() {return ixm[306] ?? ixn(306,5194,8);}
public static string cx() {return ixm[307] ?? ixn(307,5202,25);}
public static string cY() {return ixm[308] ?? ixn(308,5227,80);}
public static string cy() {return ixm[309] ?? ixn(309,5307,5);}
public static string cZ() {return ixm[310] ?? ixn(310,5312,44);}
public static string cz() {return ixm[311] ?? ixn(311,5356,18);}
/// <summary>
/// DA begins the D-prefixed names at slot 312 and offset 5374. Slots 312 to 353 take the last 1857
/// bytes, from 5374 to 7230.
/// </summary>
public static string DA() {return ixm[312] ?? ixn(312,5374,12);}
public static string Da() {return ixm[313] ?? ixn(313,5386,73);}
public static string DB() {return ixm[314] ?? ixn(314,5459,13);}
public static string Db() {return ixm[315] ?? ixn(315,5472,47);}
/// <summary>
/// DC's 94 bytes and Dc's 98 start a run where several slices exceed 70 bytes. Each is still
/// decoded in one GetString call.
/// </summary>
public static string DC() {return ixm[316] ?? ixn(316,5519,94);}
public static string Dc() {return ixm[317] ?? ixn(317,5613,98);}
public static string DD() {return ixm[318] ?? ixn(318,5711,77);}
public static string Dd() {return ixm[319] ?? ixn(319,5788,97);}
public static string DE() {return ixm[320] ?? ixn(320,5885,74);}
public static string De() {return ixm[321] ?? ixn(321,5959,92);}
public static string DF() {return ixm[322] ?? ixn(322,6051,73);}
public static string Df() {return ixm[323] ?? ixn(323,6124,9);}
public static string DG() {return ixm[324] ?? ixn(324,6133,55);}
public static string Dg() {return ixm[325] ?? ixn(325,6188,87);}
public static string DH() {return ixm[326] ?? ixn(326,6275,63);}
public static string Dh() {return ixm[327] ?? ixn(327,6338,11);}
public static string DI() {return ixm[328] ?? ixn(328,6349,52);}
public static string Di() {return ixm[329] ?? ixn(329,6401,7);}
public static string DJ() {return ixm[330] ?? ixn(330,6408,77);}
public static string Dj() {return ixm[331] ?? ixn(331,6485,4);}
public static string DK() {return ixm[332] ?? ixn(332,6489,59);}
public static string Dk() {return ixm[333] ?? ixn(333,6548,9);}
public static string DL() {return ixm[334] ?? ixn(334,6557,58);}
public static string Dl() {return ixm[335] ?? ixn(335,6615,15);}
public static string DM() {return ixm[336] ?? ixn(336,6630,60);}
public static string Dm() {return ixm[337] ?? ixn(337,6690,5);}
public static string DN() {return ixm[338] ?? ixn(338,6695,60);}
public static string Dn() {return ixm[339] ?? ixn(339,6755,16);}
public static string DO() {return ixm[340] ?? ixn(340,6771,38);}
public static string Do() {return ixm[341] ?? ixn(341,6809,15);}
public static string DP() {return ixm[342] ?? ixn(342,6824,60);}
public static string Dp() {return ixm[343] ?? ixn(343,6884,13);}
public static string DQ() {return ixm[344] ?? ixn(344,6897,58);}
public static string Dq() {return ixm[345] ?? ixn(345,6955,13);}
/// <summary>
/// DR covers 6968 to 7012. From here only slots 346 to 353 remain, reading offsets 6968 through
/// 7230.
/// </summary>
public static string DR() {return ixm[346] ?? ixn(346,6968,45);}
public static string Dr() {return ixm[347] ?? ixn(347,7013,19);}
public static string DS() {return ixm[348] ?? ixn(348,7032,36);}
public static string Ds() {return ixm[349] ?? ixn(349,7068,14);}
/// <summary>
/// DT's 98 bytes, 7082 to 7179, are the last long slice. A failed decode here, as anywhere, leaves
/// only this one slot empty and does not affect the others.
/// </summary>
public static string DT() {return ixm[350] ?? ixn(350,7082,98);}
public static string Dt() {return ixm[351] ?? ixn(351,7180,10);}
/// <summary>
/// DU's 31 bytes end at 7220, one byte before Du's offset 7221.
/// </summary>
public static string DU() {return ixm[352] ?? ixn(352,7190,31);}
/// <summary>
/// Du is the final slot, 353. No slice reads past offset 7230, so any bytes ixl holds beyond its
/// first 7231 are never decoded by these getters.
/// </summary>
public static string Du() {return ixm[353] ?? ixn(353,7221,10);}}}
