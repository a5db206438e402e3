/*
 * Static accessors, each returning one string by a fixed index. Each checks StringTable.Cache
 * first and calls DecodeAndCache only when that slot is null. The index appears twice in each
 * method: as the Cache subscript and as DecodeAndCache's first argument. The second and third
 * arguments are fixed numbers. Across this run, one accessor's second argument equals the previous
 * accessor's second plus third argument, so the numbers form one unbroken chain from 476747 up to
 * 481018 + 41 = 481059.
 */
namespace Localization;

internal partial class StringTable
{
	/// <summary>
	/// The methods are public static, but the class is internal, so only code in this assembly can
	/// call them; the shown indices run from 17252 here to 17447, 196 accessors in all.
	/// </summary>
	public static string StringAt17252()
	{
		// A null Cache slot, as before any fill, falls through ?? to DecodeAndCache(17252, 476747,
		// 13); a non-null slot is returned as it is and the call is skipped.
		return StringTable.Cache[17252] ?? StringTable.DecodeAndCache(17252, 476747, 13);
	}

	public static string StringAt17253()
	{
		// The chain begins: 476747 + 13 from index 17252 gives 476760, the second argument used
		// for index 17253.
		return StringTable.Cache[17253] ?? StringTable.DecodeAndCache(17253, 476760, 6);
	}

	public static string StringAt17254()
	{
		// Whether a later call skips DecodeAndCache depends only on Cache[17254] being non-null by
		// then; nothing in this method writes to the slot itself.
		return StringTable.Cache[17254] ?? StringTable.DecodeAndCache(17254, 476766, 7);
	}

	public static string StringAt17255()
	{
		// 476766 + 7 = 476773, so index 17255 continues exactly where index 17254's numbers end.
		return StringTable.Cache[17255] ?? StringTable.DecodeAndCache(17255, 476773, 8);
	}

	public static string StringAt17256()
	{
		// With 42 as third argument, 476781 + 42 = 476823, which is the second argument of index
		// 17257.
		return StringTable.Cache[17256] ?? StringTable.DecodeAndCache(17256, 476781, 42);
	}

	public static string StringAt17257()
	{
		// 476823 + 14 = 476837, the second argument of index 17258 just below.
		return StringTable.Cache[17257] ?? StringTable.DecodeAndCache(17257, 476823, 14);
	}

	public static string StringAt17258()
	{
		return StringTable.Cache[17258] ?? StringTable.DecodeAndCache(17258, 476837, 6);
	}

	public static string StringAt17259()
	{
		// The same third argument as index 17257, 14, moves the chain from 476843 to 476857.
		return StringTable.Cache[17259] ?? StringTable.DecodeAndCache(17259, 476843, 14);
	}

	public static string StringAt17260()
	{
		// 476857 + 11 = 476868 for index 17261; the ten accessors from 17252 to 17261 cover 476980
		// - 476747 = 233 between them.
		return StringTable.Cache[17260] ?? StringTable.DecodeAndCache(17260, 476857, 11);
	}

	public static string StringAt17261()
	{
		// A third argument of 112 carries 476868 to 476980, the second argument index 17262
		// passes.
		return StringTable.Cache[17261] ?? StringTable.DecodeAndCache(17261, 476868, 112);
	}

	public static string StringAt17262()
	{
		// 476980 + 24 = 477004 for index 17263.
		return StringTable.Cache[17262] ?? StringTable.DecodeAndCache(17262, 476980, 24);
	}

	public static string StringAt17263()
	{
		return StringTable.Cache[17263] ?? StringTable.DecodeAndCache(17263, 477004, 12);
	}

	public static string StringAt17264()
	{
		// The Cache subscript and the first argument both have to stay 17264; if they differed,
		// the method would test one slot and pass another index to DecodeAndCache.
		return StringTable.Cache[17264] ?? StringTable.DecodeAndCache(17264, 477016, 5);
	}

	public static string StringAt17265()
	{
		// 477021 + 33 = 477054, taken up by index 17266.
		return StringTable.Cache[17265] ?? StringTable.DecodeAndCache(17265, 477021, 33);
	}

	public static string StringAt17266()
	{
		return StringTable.Cache[17266] ?? StringTable.DecodeAndCache(17266, 477054, 19);
	}

	public static string StringAt17267()
	{
		// 477073 + 118 = 477191, the second argument of index 17268.
		return StringTable.Cache[17267] ?? StringTable.DecodeAndCache(17267, 477073, 118);
	}

	public static string StringAt17268()
	{
		return StringTable.Cache[17268] ?? StringTable.DecodeAndCache(17268, 477191, 27);
	}

	public static string StringAt17269()
	{
		// 477218 + 43 = 477261 for index 17270.
		return StringTable.Cache[17269] ?? StringTable.DecodeAndCache(17269, 477218, 43);
	}

	public static string StringAt17270()
	{
		return StringTable.Cache[17270] ?? StringTable.DecodeAndCache(17270, 477261, 29);
	}

	public static string StringAt17271()
	{
		// A third argument of 97 takes 477290 to 477387, where index 17272 continues.
		return StringTable.Cache[17271] ?? StringTable.DecodeAndCache(17271, 477290, 97);
	}

	public static string StringAt17272()
	{
		// 163 is the largest third argument in this file; 477387 + 163 = 477550 carries the chain
		// on to index 17273.
		return StringTable.Cache[17272] ?? StringTable.DecodeAndCache(17272, 477387, 163);
	}

	public static string StringAt17273()
	{
		return StringTable.Cache[17273] ?? StringTable.DecodeAndCache(17273, 477550, 109);
	}

	public static string StringAt17274()
	{
		return StringTable.Cache[17274] ?? StringTable.DecodeAndCache(17274, 477659, 92);
	}

	public static string StringAt17275()
	{
		// 477751 + 136 = 477887 for index 17276.
		return StringTable.Cache[17275] ?? StringTable.DecodeAndCache(17275, 477751, 136);
	}

	public static string StringAt17276()
	{
		return StringTable.Cache[17276] ?? StringTable.DecodeAndCache(17276, 477887, 18);
	}

	public static string StringAt17277()
	{
		// A third argument of 4 moves the chain only from 477905 to 477909.
		return StringTable.Cache[17277] ?? StringTable.DecodeAndCache(17277, 477905, 4);
	}

	public static string StringAt17278()
	{
		return StringTable.Cache[17278] ?? StringTable.DecodeAndCache(17278, 477909, 5);
	}

	public static string StringAt17279()
	{
		return StringTable.Cache[17279] ?? StringTable.DecodeAndCache(17279, 477914, 9);
	}

	public static string StringAt17280()
	{
		// 477923 + 58 = 477981, the second argument of index 17281.
		return StringTable.Cache[17280] ?? StringTable.DecodeAndCache(17280, 477923, 58);
	}

	public static string StringAt17281()
	{
		return StringTable.Cache[17281] ?? StringTable.DecodeAndCache(17281, 477981, 122);
	}

	public static string StringAt17282()
	{
		// 478103 + 66 = 478169 for index 17283.
		return StringTable.Cache[17282] ?? StringTable.DecodeAndCache(17282, 478103, 66);
	}

	public static string StringAt17283()
	{
		return StringTable.Cache[17283] ?? StringTable.DecodeAndCache(17283, 478169, 124);
	}

	public static string StringAt17284()
	{
		return StringTable.Cache[17284] ?? StringTable.DecodeAndCache(17284, 478293, 10);
	}

	public static string StringAt17285()
	{
		// 478303 + 142 = 478445, passed on by index 17286.
		return StringTable.Cache[17285] ?? StringTable.DecodeAndCache(17285, 478303, 142);
	}

	public static string StringAt17286()
	{
		return StringTable.Cache[17286] ?? StringTable.DecodeAndCache(17286, 478445, 102);
	}

	public static string StringAt17287()
	{
		return StringTable.Cache[17287] ?? StringTable.DecodeAndCache(17287, 478547, 24);
	}

	public static string StringAt17288()
	{
		// 478571 + 82 = 478653 for index 17289.
		return StringTable.Cache[17288] ?? StringTable.DecodeAndCache(17288, 478571, 82);
	}

	public static string StringAt17289()
	{
		return StringTable.Cache[17289] ?? StringTable.DecodeAndCache(17289, 478653, 9);
	}

	public static string StringAt17290()
	{
		return StringTable.Cache[17290] ?? StringTable.DecodeAndCache(17290, 478662, 52);
	}

	public static string StringAt17291()
	{
		// 478714 + 127 = 478841; index 17294 uses the same third argument, 127.
		return StringTable.Cache[17291] ?? StringTable.DecodeAndCache(17291, 478714, 127);
	}

	public static string StringAt17292()
	{
		return StringTable.Cache[17292] ?? StringTable.DecodeAndCache(17292, 478841, 65);
	}

	public static string StringAt17293()
	{
		// A small third argument, 3: 478906 + 3 = 478909 for index 17294.
		return StringTable.Cache[17293] ?? StringTable.DecodeAndCache(17293, 478906, 3);
	}

	public static string StringAt17294()
	{
		return StringTable.Cache[17294] ?? StringTable.DecodeAndCache(17294, 478909, 127);
	}

	public static string StringAt17295()
	{
		return StringTable.Cache[17295] ?? StringTable.DecodeAndCache(17295, 479036, 20);
	}

	public static string StringAt17296()
	{
		// 479056 + 8 = 479064 for index 17297.
		return StringTable.Cache[17296] ?? StringTable.DecodeAndCache(17296, 479056, 8);
	}

	public static string StringAt17297()
	{
		return StringTable.Cache[17297] ?? StringTable.DecodeAndCache(17297, 479064, 21);
	}

	public static string StringAt17298()
	{
		return StringTable.Cache[17298] ?? StringTable.DecodeAndCache(17298, 479085, 18);
	}

	public static string StringAt17299()
	{
		// 479103 + 31 = 479134, the second argument of index 17300.
		return StringTable.Cache[17299] ?? StringTable.DecodeAndCache(17299, 479103, 31);
	}

	public static string StringAt17300()
	{
		return StringTable.Cache[17300] ?? StringTable.DecodeAndCache(17300, 479134, 9);
	}

	public static string StringAt17301()
	{
		return StringTable.Cache[17301] ?? StringTable.DecodeAndCache(17301, 479143, 6);
	}

	public static string StringAt17302()
	{
		return StringTable.Cache[17302] ?? StringTable.DecodeAndCache(17302, 479149, 5);
	}

	public static string StringAt17303()
	{
		// 479154 + 36 = 479190 for index 17304.
		return StringTable.Cache[17303] ?? StringTable.DecodeAndCache(17303, 479154, 36);
	}

	public static string StringAt17304()
	{
		return StringTable.Cache[17304] ?? StringTable.DecodeAndCache(17304, 479190, 9);
	}

	public static string StringAt17305()
	{
		return StringTable.Cache[17305] ?? StringTable.DecodeAndCache(17305, 479199, 7);
	}

	public static string StringAt17306()
	{
		return StringTable.Cache[17306] ?? StringTable.DecodeAndCache(17306, 479206, 10);
	}

	public static string StringAt17307()
	{
		// 479216 + 9 = 479225, where index 17308 continues.
		return StringTable.Cache[17307] ?? StringTable.DecodeAndCache(17307, 479216, 9);
	}

	public static string StringAt17308()
	{
		return StringTable.Cache[17308] ?? StringTable.DecodeAndCache(17308, 479225, 12);
	}

	public static string StringAt17309()
	{
		return StringTable.Cache[17309] ?? StringTable.DecodeAndCache(17309, 479237, 12);
	}

	public static string StringAt17310()
	{
		return StringTable.Cache[17310] ?? StringTable.DecodeAndCache(17310, 479249, 10);
	}

	public static string StringAt17311()
	{
		// 479259 + 8 = 479267 for index 17312.
		return StringTable.Cache[17311] ?? StringTable.DecodeAndCache(17311, 479259, 8);
	}

	public static string StringAt17312()
	{
		return StringTable.Cache[17312] ?? StringTable.DecodeAndCache(17312, 479267, 9);
	}

	public static string StringAt17313()
	{
		return StringTable.Cache[17313] ?? StringTable.DecodeAndCache(17313, 479276, 12);
	}

	public static string StringAt17314()
	{
		return StringTable.Cache[17314] ?? StringTable.DecodeAndCache(17314, 479288, 9);
	}

	public static string StringAt17315()
	{
		return StringTable.Cache[17315] ?? StringTable.DecodeAndCache(17315, 479297, 8);
	}

	public static string StringAt17316()
	{
		// 479316 is not used; 479305 + 18 = 479323 is the second argument of index 17317.
		return StringTable.Cache[17316] ?? StringTable.DecodeAndCache(17316, 479305, 18);
	}

	public static string StringAt17317()
	{
		return StringTable.Cache[17317] ?? StringTable.DecodeAndCache(17317, 479323, 14);
	}

	public static string StringAt17318()
	{
		return StringTable.Cache[17318] ?? StringTable.DecodeAndCache(17318, 479337, 10);
	}

	public static string StringAt17319()
	{
		return StringTable.Cache[17319] ?? StringTable.DecodeAndCache(17319, 479347, 12);
	}

	public static string StringAt17320()
	{
		// 479359 + 34 = 479393 for index 17321.
		return StringTable.Cache[17320] ?? StringTable.DecodeAndCache(17320, 479359, 34);
	}

	public static string StringAt17321()
	{
		return StringTable.Cache[17321] ?? StringTable.DecodeAndCache(17321, 479393, 4);
	}

	public static string StringAt17322()
	{
		return StringTable.Cache[17322] ?? StringTable.DecodeAndCache(17322, 479397, 22);
	}

	public static string StringAt17323()
	{
		return StringTable.Cache[17323] ?? StringTable.DecodeAndCache(17323, 479419, 8);
	}

	public static string StringAt17324()
	{
		// 2 is the smallest third argument here, shared with several others such as 17326 and
		// 17327; 479427 + 2 = 479429.
		return StringTable.Cache[17324] ?? StringTable.DecodeAndCache(17324, 479427, 2);
	}

	public static string StringAt17325()
	{
		return StringTable.Cache[17325] ?? StringTable.DecodeAndCache(17325, 479429, 24);
	}

	public static string StringAt17326()
	{
		// Two steps of 2 in a row: 479453 to 479455 here, then 479455 to 479457 at index 17327.
		return StringTable.Cache[17326] ?? StringTable.DecodeAndCache(17326, 479453, 2);
	}

	public static string StringAt17327()
	{
		return StringTable.Cache[17327] ?? StringTable.DecodeAndCache(17327, 479455, 2);
	}

	public static string StringAt17328()
	{
		// 479457 + 27 = 479484 for index 17329.
		return StringTable.Cache[17328] ?? StringTable.DecodeAndCache(17328, 479457, 27);
	}

	public static string StringAt17329()
	{
		return StringTable.Cache[17329] ?? StringTable.DecodeAndCache(17329, 479484, 13);
	}

	public static string StringAt17330()
	{
		return StringTable.Cache[17330] ?? StringTable.DecodeAndCache(17330, 479497, 6);
	}

	public static string StringAt17331()
	{
		return StringTable.Cache[17331] ?? StringTable.DecodeAndCache(17331, 479503, 11);
	}

	public static string StringAt17332()
	{
		// Indices 17332 and 17333 both use 4: 479514 to 479518, then 479518 to 479522.
		return StringTable.Cache[17332] ?? StringTable.DecodeAndCache(17332, 479514, 4);
	}

	public static string StringAt17333()
	{
		return StringTable.Cache[17333] ?? StringTable.DecodeAndCache(17333, 479518, 4);
	}

	public static string StringAt17334()
	{
		return StringTable.Cache[17334] ?? StringTable.DecodeAndCache(17334, 479522, 6);
	}

	public static string StringAt17335()
	{
		return StringTable.Cache[17335] ?? StringTable.DecodeAndCache(17335, 479528, 24);
	}

	public static string StringAt17336()
	{
		return StringTable.Cache[17336] ?? StringTable.DecodeAndCache(17336, 479552, 4);
	}

	public static string StringAt17337()
	{
		// 479556 + 3 = 479559 for index 17338, which also uses 3.
		return StringTable.Cache[17337] ?? StringTable.DecodeAndCache(17337, 479556, 3);
	}

	public static string StringAt17338()
	{
		return StringTable.Cache[17338] ?? StringTable.DecodeAndCache(17338, 479559, 3);
	}

	public static string StringAt17339()
	{
		return StringTable.Cache[17339] ?? StringTable.DecodeAndCache(17339, 479562, 4);
	}

	public static string StringAt17340()
	{
		return StringTable.Cache[17340] ?? StringTable.DecodeAndCache(17340, 479566, 5);
	}

	public static string StringAt17341()
	{
		// 479571 + 17 = 479588 for index 17342.
		return StringTable.Cache[17341] ?? StringTable.DecodeAndCache(17341, 479571, 17);
	}

	public static string StringAt17342()
	{
		return StringTable.Cache[17342] ?? StringTable.DecodeAndCache(17342, 479588, 14);
	}

	public static string StringAt17343()
	{
		return StringTable.Cache[17343] ?? StringTable.DecodeAndCache(17343, 479602, 2);
	}

	public static string StringAt17344()
	{
		return StringTable.Cache[17344] ?? StringTable.DecodeAndCache(17344, 479604, 15);
	}

	public static string StringAt17345()
	{
		return StringTable.Cache[17345] ?? StringTable.DecodeAndCache(17345, 479619, 10);
	}

	public static string StringAt17346()
	{
		// 479629 + 4 = 479633 for index 17347.
		return StringTable.Cache[17346] ?? StringTable.DecodeAndCache(17346, 479629, 4);
	}

	public static string StringAt17347()
	{
		return StringTable.Cache[17347] ?? StringTable.DecodeAndCache(17347, 479633, 5);
	}

	public static string StringAt17348()
	{
		return StringTable.Cache[17348] ?? StringTable.DecodeAndCache(17348, 479638, 15);
	}

	public static string StringAt17349()
	{
		return StringTable.Cache[17349] ?? StringTable.DecodeAndCache(17349, 479653, 8);
	}

	public static string StringAt17350()
	{
		return StringTable.Cache[17350] ?? StringTable.DecodeAndCache(17350, 479661, 15);
	}

	public static string StringAt17351()
	{
		// 479676 + 8 = 479684 for index 17352.
		return StringTable.Cache[17351] ?? StringTable.DecodeAndCache(17351, 479676, 8);
	}

	public static string StringAt17352()
	{
		return StringTable.Cache[17352] ?? StringTable.DecodeAndCache(17352, 479684, 15);
	}

	public static string StringAt17353()
	{
		return StringTable.Cache[17353] ?? StringTable.DecodeAndCache(17353, 479699, 12);
	}

	public static string StringAt17354()
	{
		return StringTable.Cache[17354] ?? StringTable.DecodeAndCache(17354, 479711, 2);
	}

	public static string StringAt17355()
	{
		// 479713 + 15 = 479728 for index 17356.
		return StringTable.Cache[17355] ?? StringTable.DecodeAndCache(17355, 479713, 15);
	}

	public static string StringAt17356()
	{
		return StringTable.Cache[17356] ?? StringTable.DecodeAndCache(17356, 479728, 3);
	}

	public static string StringAt17357()
	{
		return StringTable.Cache[17357] ?? StringTable.DecodeAndCache(17357, 479731, 7);
	}

	public static string StringAt17358()
	{
		return StringTable.Cache[17358] ?? StringTable.DecodeAndCache(17358, 479738, 2);
	}

	public static string StringAt17359()
	{
		return StringTable.Cache[17359] ?? StringTable.DecodeAndCache(17359, 479740, 14);
	}

	public static string StringAt17360()
	{
		// 479754 + 13 = 479767 for index 17361.
		return StringTable.Cache[17360] ?? StringTable.DecodeAndCache(17360, 479754, 13);
	}

	public static string StringAt17361()
	{
		return StringTable.Cache[17361] ?? StringTable.DecodeAndCache(17361, 479767, 6);
	}

	public static string StringAt17362()
	{
		return StringTable.Cache[17362] ?? StringTable.DecodeAndCache(17362, 479773, 4);
	}

	public static string StringAt17363()
	{
		return StringTable.Cache[17363] ?? StringTable.DecodeAndCache(17363, 479777, 3);
	}

	public static string StringAt17364()
	{
		return StringTable.Cache[17364] ?? StringTable.DecodeAndCache(17364, 479780, 3);
	}

	public static string StringAt17365()
	{
		// Indices 17365 and 17366 both use 12: 479783 to 479795, then 479795 to 479807.
		return StringTable.Cache[17365] ?? StringTable.DecodeAndCache(17365, 479783, 12);
	}

	public static string StringAt17366()
	{
		return StringTable.Cache[17366] ?? StringTable.DecodeAndCache(17366, 479795, 12);
	}

	public static string StringAt17367()
	{
		return StringTable.Cache[17367] ?? StringTable.DecodeAndCache(17367, 479807, 13);
	}

	public static string StringAt17368()
	{
		return StringTable.Cache[17368] ?? StringTable.DecodeAndCache(17368, 479820, 15);
	}

	public static string StringAt17369()
	{
		return StringTable.Cache[17369] ?? StringTable.DecodeAndCache(17369, 479835, 18);
	}

	public static string StringAt17370()
	{
		return StringTable.Cache[17370] ?? StringTable.DecodeAndCache(17370, 479853, 8);
	}

	public static string StringAt17371()
	{
		return StringTable.Cache[17371] ?? StringTable.DecodeAndCache(17371, 479861, 15);
	}

	public static string StringAt17372()
	{
		// The eleven accessors from 17372 to 17382 span only 479916 - 479876 = 40, with third
		// arguments from 2 to 5.
		return StringTable.Cache[17372] ?? StringTable.DecodeAndCache(17372, 479876, 2);
	}

	public static string StringAt17373()
	{
		return StringTable.Cache[17373] ?? StringTable.DecodeAndCache(17373, 479878, 3);
	}

	public static string StringAt17374()
	{
		return StringTable.Cache[17374] ?? StringTable.DecodeAndCache(17374, 479881, 2);
	}

	public static string StringAt17375()
	{
		return StringTable.Cache[17375] ?? StringTable.DecodeAndCache(17375, 479883, 3);
	}

	public static string StringAt17376()
	{
		return StringTable.Cache[17376] ?? StringTable.DecodeAndCache(17376, 479886, 4);
	}

	public static string StringAt17377()
	{
		return StringTable.Cache[17377] ?? StringTable.DecodeAndCache(17377, 479890, 5);
	}

	public static string StringAt17378()
	{
		return StringTable.Cache[17378] ?? StringTable.DecodeAndCache(17378, 479895, 5);
	}

	public static string StringAt17379()
	{
		// 479900 + 5 = 479905 for index 17380.
		return StringTable.Cache[17379] ?? StringTable.DecodeAndCache(17379, 479900, 5);
	}

	public static string StringAt17380()
	{
		return StringTable.Cache[17380] ?? StringTable.DecodeAndCache(17380, 479905, 3);
	}

	public static string StringAt17381()
	{
		return StringTable.Cache[17381] ?? StringTable.DecodeAndCache(17381, 479908, 3);
	}

	public static string StringAt17382()
	{
		return StringTable.Cache[17382] ?? StringTable.DecodeAndCache(17382, 479911, 5);
	}

	public static string StringAt17383()
	{
		return StringTable.Cache[17383] ?? StringTable.DecodeAndCache(17383, 479916, 7);
	}

	public static string StringAt17384()
	{
		return StringTable.Cache[17384] ?? StringTable.DecodeAndCache(17384, 479923, 15);
	}

	public static string StringAt17385()
	{
		return StringTable.Cache[17385] ?? StringTable.DecodeAndCache(17385, 479938, 8);
	}

	public static string StringAt17386()
	{
		// 479946 + 5 = 479951 for index 17387.
		return StringTable.Cache[17386] ?? StringTable.DecodeAndCache(17386, 479946, 5);
	}

	public static string StringAt17387()
	{
		return StringTable.Cache[17387] ?? StringTable.DecodeAndCache(17387, 479951, 3);
	}

	public static string StringAt17388()
	{
		return StringTable.Cache[17388] ?? StringTable.DecodeAndCache(17388, 479954, 3);
	}

	public static string StringAt17389()
	{
		return StringTable.Cache[17389] ?? StringTable.DecodeAndCache(17389, 479957, 3);
	}

	public static string StringAt17390()
	{
		return StringTable.Cache[17390] ?? StringTable.DecodeAndCache(17390, 479960, 5);
	}

	public static string StringAt17391()
	{
		return StringTable.Cache[17391] ?? StringTable.DecodeAndCache(17391, 479965, 5);
	}

	public static string StringAt17392()
	{
		// 479970 + 9 = 479979 for index 17393.
		return StringTable.Cache[17392] ?? StringTable.DecodeAndCache(17392, 479970, 9);
	}

	public static string StringAt17393()
	{
		return StringTable.Cache[17393] ?? StringTable.DecodeAndCache(17393, 479979, 15);
	}

	public static string StringAt17394()
	{
		return StringTable.Cache[17394] ?? StringTable.DecodeAndCache(17394, 479994, 4);
	}

	public static string StringAt17395()
	{
		return StringTable.Cache[17395] ?? StringTable.DecodeAndCache(17395, 479998, 3);
	}

	public static string StringAt17396()
	{
		// 480001 + 15 = 480016 for index 17397.
		return StringTable.Cache[17396] ?? StringTable.DecodeAndCache(17396, 480001, 15);
	}

	public static string StringAt17397()
	{
		return StringTable.Cache[17397] ?? StringTable.DecodeAndCache(17397, 480016, 8);
	}

	public static string StringAt17398()
	{
		return StringTable.Cache[17398] ?? StringTable.DecodeAndCache(17398, 480024, 3);
	}

	public static string StringAt17399()
	{
		return StringTable.Cache[17399] ?? StringTable.DecodeAndCache(17399, 480027, 18);
	}

	public static string StringAt17400()
	{
		// 480045 + 79 = 480124; the 48 accessors from here to 17447 span 481059 - 480045 = 1014.
		return StringTable.Cache[17400] ?? StringTable.DecodeAndCache(17400, 480045, 79);
	}

	public static string StringAt17401()
	{
		return StringTable.Cache[17401] ?? StringTable.DecodeAndCache(17401, 480124, 9);
	}

	public static string StringAt17402()
	{
		return StringTable.Cache[17402] ?? StringTable.DecodeAndCache(17402, 480133, 20);
	}

	public static string StringAt17403()
	{
		return StringTable.Cache[17403] ?? StringTable.DecodeAndCache(17403, 480153, 10);
	}

	public static string StringAt17404()
	{
		return StringTable.Cache[17404] ?? StringTable.DecodeAndCache(17404, 480163, 12);
	}

	public static string StringAt17405()
	{
		// 480175 + 3 = 480178 for index 17406.
		return StringTable.Cache[17405] ?? StringTable.DecodeAndCache(17405, 480175, 3);
	}

	public static string StringAt17406()
	{
		return StringTable.Cache[17406] ?? StringTable.DecodeAndCache(17406, 480178, 10);
	}

	public static string StringAt17407()
	{
		return StringTable.Cache[17407] ?? StringTable.DecodeAndCache(17407, 480188, 17);
	}

	public static string StringAt17408()
	{
		return StringTable.Cache[17408] ?? StringTable.DecodeAndCache(17408, 480205, 31);
	}

	public static string StringAt17409()
	{
		return StringTable.Cache[17409] ?? StringTable.DecodeAndCache(17409, 480236, 12);
	}

	public static string StringAt17410()
	{
		// 480248 + 13 = 480261 for index 17411, whose third argument is 2.
		return StringTable.Cache[17410] ?? StringTable.DecodeAndCache(17410, 480248, 13);
	}

	public static string StringAt17411()
	{
		return StringTable.Cache[17411] ?? StringTable.DecodeAndCache(17411, 480261, 2);
	}

	public static string StringAt17412()
	{
		return StringTable.Cache[17412] ?? StringTable.DecodeAndCache(17412, 480263, 7);
	}

	public static string StringAt17413()
	{
		return StringTable.Cache[17413] ?? StringTable.DecodeAndCache(17413, 480270, 16);
	}

	public static string StringAt17414()
	{
		// 480286 + 2 = 480288 for index 17415.
		return StringTable.Cache[17414] ?? StringTable.DecodeAndCache(17414, 480286, 2);
	}

	public static string StringAt17415()
	{
		return StringTable.Cache[17415] ?? StringTable.DecodeAndCache(17415, 480288, 14);
	}

	public static string StringAt17416()
	{
		return StringTable.Cache[17416] ?? StringTable.DecodeAndCache(17416, 480302, 22);
	}

	public static string StringAt17417()
	{
		return StringTable.Cache[17417] ?? StringTable.DecodeAndCache(17417, 480324, 6);
	}

	public static string StringAt17418()
	{
		// 480330 + 49 = 480379 for index 17419.
		return StringTable.Cache[17418] ?? StringTable.DecodeAndCache(17418, 480330, 49);
	}

	public static string StringAt17419()
	{
		return StringTable.Cache[17419] ?? StringTable.DecodeAndCache(17419, 480379, 5);
	}

	public static string StringAt17420()
	{
		return StringTable.Cache[17420] ?? StringTable.DecodeAndCache(17420, 480384, 65);
	}

	public static string StringAt17421()
	{
		return StringTable.Cache[17421] ?? StringTable.DecodeAndCache(17421, 480449, 46);
	}

	public static string StringAt17422()
	{
		// 480495 + 16 = 480511 for index 17423.
		return StringTable.Cache[17422] ?? StringTable.DecodeAndCache(17422, 480495, 16);
	}

	public static string StringAt17423()
	{
		return StringTable.Cache[17423] ?? StringTable.DecodeAndCache(17423, 480511, 11);
	}

	public static string StringAt17424()
	{
		return StringTable.Cache[17424] ?? StringTable.DecodeAndCache(17424, 480522, 3);
	}

	public static string StringAt17425()
	{
		return StringTable.Cache[17425] ?? StringTable.DecodeAndCache(17425, 480525, 6);
	}

	public static string StringAt17426()
	{
		return StringTable.Cache[17426] ?? StringTable.DecodeAndCache(17426, 480531, 4);
	}

	public static string StringAt17427()
	{
		return StringTable.Cache[17427] ?? StringTable.DecodeAndCache(17427, 480535, 7);
	}

	public static string StringAt17428()
	{
		// 480542 + 3 = 480545 for index 17429.
		return StringTable.Cache[17428] ?? StringTable.DecodeAndCache(17428, 480542, 3);
	}

	public static string StringAt17429()
	{
		return StringTable.Cache[17429] ?? StringTable.DecodeAndCache(17429, 480545, 7);
	}

	public static string StringAt17430()
	{
		return StringTable.Cache[17430] ?? StringTable.DecodeAndCache(17430, 480552, 10);
	}

	public static string StringAt17431()
	{
		return StringTable.Cache[17431] ?? StringTable.DecodeAndCache(17431, 480562, 29);
	}

	public static string StringAt17432()
	{
		return StringTable.Cache[17432] ?? StringTable.DecodeAndCache(17432, 480591, 23);
	}

	public static string StringAt17433()
	{
		// 480614 + 22 = 480636 for index 17434.
		return StringTable.Cache[17433] ?? StringTable.DecodeAndCache(17433, 480614, 22);
	}

	public static string StringAt17434()
	{
		return StringTable.Cache[17434] ?? StringTable.DecodeAndCache(17434, 480636, 30);
	}

	public static string StringAt17435()
	{
		return StringTable.Cache[17435] ?? StringTable.DecodeAndCache(17435, 480666, 29);
	}

	public static string StringAt17436()
	{
		return StringTable.Cache[17436] ?? StringTable.DecodeAndCache(17436, 480695, 8);
	}

	public static string StringAt17437()
	{
		// 480703 + 70 = 480773 for index 17438.
		return StringTable.Cache[17437] ?? StringTable.DecodeAndCache(17437, 480703, 70);
	}

	public static string StringAt17438()
	{
		return StringTable.Cache[17438] ?? StringTable.DecodeAndCache(17438, 480773, 30);
	}

	public static string StringAt17439()
	{
		return StringTable.Cache[17439] ?? StringTable.DecodeAndCache(17439, 480803, 30);
	}

	public static string StringAt17440()
	{
		return StringTable.Cache[17440] ?? StringTable.DecodeAndCache(17440, 480833, 18);
	}

	public static string StringAt17441()
	{
		return StringTable.Cache[17441] ?? StringTable.DecodeAndCache(17441, 480851, 21);
	}

	public static string StringAt17442()
	{
		// 480872 + 11 = 480883 for index 17443.
		return StringTable.Cache[17442] ?? StringTable.DecodeAndCache(17442, 480872, 11);
	}

	public static string StringAt17443()
	{
		return StringTable.Cache[17443] ?? StringTable.DecodeAndCache(17443, 480883, 18);
	}

	public static string StringAt17444()
	{
		return StringTable.Cache[17444] ?? StringTable.DecodeAndCache(17444, 480901, 20);
	}

	public static string StringAt17445()
	{
		return StringTable.Cache[17445] ?? StringTable.DecodeAndCache(17445, 480921, 28);
	}

	public static string StringAt17446()
	{
		return StringTable.Cache[17446] ?? StringTable.DecodeAndCache(17446, 480949, 69);
	}

	public static string StringAt17447()
	{
		// This is the last accessor shown. Its call ends the chain at 481018 + 41 = 481059, so the
		// whole run from 17252 to here spans 481059 - 476747 = 4312.
		return StringTable.Cache[17447] ?? StringTable.DecodeAndCache(17447, 481018, 41);
	}
}
