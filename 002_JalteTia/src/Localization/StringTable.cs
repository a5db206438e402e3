/*
 * Provides 328 parameterless static accessors, GetString10995 through GetString11322. Each returns
 * the string held in its own numeric slot of StringTable.Cache when that slot is non-null;
 * otherwise it returns whatever StringTable.DecodeAndCache gives for that slot. Every
 * DecodeAndCache call passes three numbers: the slot index, a start offset and a length. In each
 * accessor the slot index is the same as the Cache index it reads and the method's numeric suffix.
 * The offsets are laid end to end, so each entry starts where the one before it stops, and the
 * block runs from 274520 to 284536 with no gap or overlap between neighbours.
 */
namespace Localization
{
	internal partial class StringTable
	{
		/// <summary>
		/// The ?? operator reads Cache[10995] first and calls DecodeAndCache only when that read
		/// yields null. A non-null cached value is therefore returned without using the offset or
		/// length at all. If DecodeAndCache itself returns null, that null is what this method
		/// returns. This entry starts at 274520, the lowest offset in the block, and spans 34
		/// units, so the next accessor starts at 274520 + 34 = 274554.
		/// </summary>
		public static string GetString10995()
		{
			return StringTable.Cache[10995] ?? StringTable.DecodeAndCache(10995, 274520, 34);
		}

		/// <summary>
		/// The start 274554 is the previous start 274520 plus the previous length 34. Every
		/// accessor below follows this rule. This entry's 36 units end at 274590, which is where
		/// GetString10997 begins.
		/// </summary>
		public static string GetString10996()
		{
			return StringTable.Cache[10996] ?? StringTable.DecodeAndCache(10996, 274554, 36);
		}

		public static string GetString10997()
		{
			// At 108 units this is the first long entry in the run. It ends at 274590 + 108 =
			// 274698, exactly where GetString10998 starts. Changing 108 without moving every later
			// start offset by the same amount would make neighbouring entries overlap or leave a
			// gap.
			return StringTable.Cache[10997] ?? StringTable.DecodeAndCache(10997, 274590, 108);
		}

		public static string GetString10998()
		{
			// The slot index appears twice: once as the Cache index and once as the first
			// DecodeAndCache argument. Both must stay 10998 so the slot that is checked for null
			// and the slot passed on to DecodeAndCache are the same one.
			return StringTable.Cache[10998] ?? StringTable.DecodeAndCache(10998, 274698, 22);
		}

		public static string GetString10999()
		{
			return StringTable.Cache[10999] ?? StringTable.DecodeAndCache(10999, 274720, 23);
		}

		public static string GetString11000()
		{
			// The 130-unit entry covers 274743 up to 274873. Its start, 274743, is 274720 + 23,
			// the end of GetString10999's range.
			return StringTable.Cache[11000] ?? StringTable.DecodeAndCache(11000, 274743, 130);
		}

		public static string GetString11001()
		{
			return StringTable.Cache[11001] ?? StringTable.DecodeAndCache(11001, 274873, 28);
		}

		public static string GetString11002()
		{
			return StringTable.Cache[11002] ?? StringTable.DecodeAndCache(11002, 274901, 29);
		}

		public static string GetString11003()
		{
			// The 161 units starting at 274930 end at 275091, which is the start offset passed by
			// GetString11004.
			return StringTable.Cache[11003] ?? StringTable.DecodeAndCache(11003, 274930, 161);
		}

		public static string GetString11004()
		{
			// A short 13-unit entry: 275091 + 13 = 275104, the start used by GetString11005.
			return StringTable.Cache[11004] ?? StringTable.DecodeAndCache(11004, 275091, 13);
		}

		public static string GetString11005()
		{
			return StringTable.Cache[11005] ?? StringTable.DecodeAndCache(11005, 275104, 24);
		}

		public static string GetString11006()
		{
			return StringTable.Cache[11006] ?? StringTable.DecodeAndCache(11006, 275128, 25);
		}

		public static string GetString11007()
		{
			// The 147-unit range starts at 275153, which is 275128 + 25 from GetString11006, and
			// ends at 275300.
			return StringTable.Cache[11007] ?? StringTable.DecodeAndCache(11007, 275153, 147);
		}

		public static string GetString11008()
		{
			return StringTable.Cache[11008] ?? StringTable.DecodeAndCache(11008, 275300, 31);
		}

		public static string GetString11009()
		{
			return StringTable.Cache[11009] ?? StringTable.DecodeAndCache(11009, 275331, 32);
		}

		public static string GetString11010()
		{
			// The 116 units from 275363 stop at 275479. The two short entries that follow take 21
			// and 23 units, bringing the next start to 275523.
			return StringTable.Cache[11010] ?? StringTable.DecodeAndCache(11010, 275363, 116);
		}

		public static string GetString11011()
		{
			return StringTable.Cache[11011] ?? StringTable.DecodeAndCache(11011, 275479, 21);
		}

		public static string GetString11012()
		{
			return StringTable.Cache[11012] ?? StringTable.DecodeAndCache(11012, 275500, 23);
		}

		public static string GetString11013()
		{
			// The range 275523 to 275730 is 207 units, among the largest here. Only three
			// accessors pass a larger length: GetString11269 (268), GetString11270 (229) and
			// GetString11287 (329).
			return StringTable.Cache[11013] ?? StringTable.DecodeAndCache(11013, 275523, 207);
		}

		public static string GetString11014()
		{
			return StringTable.Cache[11014] ?? StringTable.DecodeAndCache(11014, 275730, 11);
		}

		public static string GetString11015()
		{
			// Length 10 from 275741 ends at 275751. Lengths in this block vary from 1 to 329, and
			// no accessor passes 0.
			return StringTable.Cache[11015] ?? StringTable.DecodeAndCache(11015, 275741, 10);
		}

		public static string GetString11016()
		{
			return StringTable.Cache[11016] ?? StringTable.DecodeAndCache(11016, 275751, 14);
		}

		public static string GetString11017()
		{
			// The 169 units from 275765 end at 275934. That end is also the sum of the previous
			// start, 275751, and the previous length, 14, plus this length.
			return StringTable.Cache[11017] ?? StringTable.DecodeAndCache(11017, 275765, 169);
		}

		public static string GetString11018()
		{
			return StringTable.Cache[11018] ?? StringTable.DecodeAndCache(11018, 275934, 16);
		}

		public static string GetString11019()
		{
			return StringTable.Cache[11019] ?? StringTable.DecodeAndCache(11019, 275950, 17);
		}

		public static string GetString11020()
		{
			return StringTable.Cache[11020] ?? StringTable.DecodeAndCache(11020, 275967, 19);
		}

		public static string GetString11021()
		{
			// The 139-unit entry begins at 275986, which is 275967 + 19, and reaches 276125, the
			// start offset of GetString11022.
			return StringTable.Cache[11021] ?? StringTable.DecodeAndCache(11021, 275986, 139);
		}

		public static string GetString11022()
		{
			return StringTable.Cache[11022] ?? StringTable.DecodeAndCache(11022, 276125, 21);
		}

		public static string GetString11023()
		{
			return StringTable.Cache[11023] ?? StringTable.DecodeAndCache(11023, 276146, 22);
		}

		public static string GetString11024()
		{
			// Length 205 gives 276168 + 205 = 276373, which matches GetString11025's start offset.
			return StringTable.Cache[11024] ?? StringTable.DecodeAndCache(11024, 276168, 205);
		}

		public static string GetString11025()
		{
			return StringTable.Cache[11025] ?? StringTable.DecodeAndCache(11025, 276373, 26);
		}

		public static string GetString11026()
		{
			return StringTable.Cache[11026] ?? StringTable.DecodeAndCache(11026, 276399, 27);
		}

		public static string GetString11027()
		{
			// The 46 units starting at 276426 end at 276472. That start is 276399 + 27 from the
			// accessor above.
			return StringTable.Cache[11027] ?? StringTable.DecodeAndCache(11027, 276426, 46);
		}

		public static string GetString11028()
		{
			return StringTable.Cache[11028] ?? StringTable.DecodeAndCache(11028, 276472, 21);
		}

		public static string GetString11029()
		{
			return StringTable.Cache[11029] ?? StringTable.DecodeAndCache(11029, 276493, 23);
		}

		public static string GetString11030()
		{
			return StringTable.Cache[11030] ?? StringTable.DecodeAndCache(11030, 276516, 29);
		}

		public static string GetString11031()
		{
			return StringTable.Cache[11031] ?? StringTable.DecodeAndCache(11031, 276545, 24);
		}

		public static string GetString11032()
		{
			return StringTable.Cache[11032] ?? StringTable.DecodeAndCache(11032, 276569, 26);
		}

		public static string GetString11033()
		{
			// The 56-unit entry runs from 276595 to 276651. The next two accessors both take 13
			// units, so their starts are 276651 and 276664.
			return StringTable.Cache[11033] ?? StringTable.DecodeAndCache(11033, 276595, 56);
		}

		public static string GetString11034()
		{
			return StringTable.Cache[11034] ?? StringTable.DecodeAndCache(11034, 276651, 13);
		}

		public static string GetString11035()
		{
			return StringTable.Cache[11035] ?? StringTable.DecodeAndCache(11035, 276664, 13);
		}

		public static string GetString11036()
		{
			return StringTable.Cache[11036] ?? StringTable.DecodeAndCache(11036, 276677, 21);
		}

		public static string GetString11037()
		{
			return StringTable.Cache[11037] ?? StringTable.DecodeAndCache(11037, 276698, 22);
		}

		public static string GetString11038()
		{
			// The 128 units at 276720 run to 276848. This method, like every other one, does no
			// bounds check of its own on the offset or length before handing them to
			// DecodeAndCache.
			return StringTable.Cache[11038] ?? StringTable.DecodeAndCache(11038, 276720, 128);
		}

		public static string GetString11039()
		{
			return StringTable.Cache[11039] ?? StringTable.DecodeAndCache(11039, 276848, 18);
		}

		public static string GetString11040()
		{
			return StringTable.Cache[11040] ?? StringTable.DecodeAndCache(11040, 276866, 21);
		}

		public static string GetString11041()
		{
			return StringTable.Cache[11041] ?? StringTable.DecodeAndCache(11041, 276887, 31);
		}

		public static string GetString11042()
		{
			return StringTable.Cache[11042] ?? StringTable.DecodeAndCache(11042, 276918, 33);
		}

		public static string GetString11043()
		{
			// The range 276951 to 277003 is 52 units; 276951 is 276918 + 33.
			return StringTable.Cache[11043] ?? StringTable.DecodeAndCache(11043, 276951, 52);
		}

		public static string GetString11044()
		{
			return StringTable.Cache[11044] ?? StringTable.DecodeAndCache(11044, 277003, 18);
		}

		public static string GetString11045()
		{
			return StringTable.Cache[11045] ?? StringTable.DecodeAndCache(11045, 277021, 28);
		}

		public static string GetString11046()
		{
			return StringTable.Cache[11046] ?? StringTable.DecodeAndCache(11046, 277049, 30);
		}

		public static string GetString11047()
		{
			return StringTable.Cache[11047] ?? StringTable.DecodeAndCache(11047, 277079, 43);
		}

		public static string GetString11048()
		{
			return StringTable.Cache[11048] ?? StringTable.DecodeAndCache(11048, 277122, 18);
		}

		public static string GetString11049()
		{
			return StringTable.Cache[11049] ?? StringTable.DecodeAndCache(11049, 277140, 19);
		}

		public static string GetString11050()
		{
			// The 49 units from 277159 end at 277208, which is the start of the 14-unit
			// GetString11051.
			return StringTable.Cache[11050] ?? StringTable.DecodeAndCache(11050, 277159, 49);
		}

		public static string GetString11051()
		{
			return StringTable.Cache[11051] ?? StringTable.DecodeAndCache(11051, 277208, 14);
		}

		public static string GetString11052()
		{
			return StringTable.Cache[11052] ?? StringTable.DecodeAndCache(11052, 277222, 11);
		}

		public static string GetString11053()
		{
			return StringTable.Cache[11053] ?? StringTable.DecodeAndCache(11053, 277233, 26);
		}

		public static string GetString11054()
		{
			return StringTable.Cache[11054] ?? StringTable.DecodeAndCache(11054, 277259, 27);
		}

		public static string GetString11055()
		{
			// Length 42 from 277286 ends at 277328. The next three lengths, 17, 18 and 51, bring
			// the start of GetString11059 to 277414.
			return StringTable.Cache[11055] ?? StringTable.DecodeAndCache(11055, 277286, 42);
		}

		public static string GetString11056()
		{
			return StringTable.Cache[11056] ?? StringTable.DecodeAndCache(11056, 277328, 17);
		}

		public static string GetString11057()
		{
			return StringTable.Cache[11057] ?? StringTable.DecodeAndCache(11057, 277345, 18);
		}

		public static string GetString11058()
		{
			return StringTable.Cache[11058] ?? StringTable.DecodeAndCache(11058, 277363, 51);
		}

		public static string GetString11059()
		{
			// GetString11059 and GetString11060 both pass 15, so their starts differ by exactly
			// 15: 277414 and 277429.
			return StringTable.Cache[11059] ?? StringTable.DecodeAndCache(11059, 277414, 15);
		}

		public static string GetString11060()
		{
			return StringTable.Cache[11060] ?? StringTable.DecodeAndCache(11060, 277429, 15);
		}

		public static string GetString11061()
		{
			return StringTable.Cache[11061] ?? StringTable.DecodeAndCache(11061, 277444, 16);
		}

		public static string GetString11062()
		{
			return StringTable.Cache[11062] ?? StringTable.DecodeAndCache(11062, 277460, 34);
		}

		public static string GetString11063()
		{
			return StringTable.Cache[11063] ?? StringTable.DecodeAndCache(11063, 277494, 19);
		}

		public static string GetString11064()
		{
			return StringTable.Cache[11064] ?? StringTable.DecodeAndCache(11064, 277513, 20);
		}

		public static string GetString11065()
		{
			return StringTable.Cache[11065] ?? StringTable.DecodeAndCache(11065, 277533, 38);
		}

		public static string GetString11066()
		{
			return StringTable.Cache[11066] ?? StringTable.DecodeAndCache(11066, 277571, 16);
		}

		public static string GetString11067()
		{
			return StringTable.Cache[11067] ?? StringTable.DecodeAndCache(11067, 277587, 18);
		}

		public static string GetString11068()
		{
			// The 40-unit entry starts at 277605, which is 277587 + 18, and ends at 277645.
			return StringTable.Cache[11068] ?? StringTable.DecodeAndCache(11068, 277605, 40);
		}

		public static string GetString11069()
		{
			return StringTable.Cache[11069] ?? StringTable.DecodeAndCache(11069, 277645, 18);
		}

		public static string GetString11070()
		{
			return StringTable.Cache[11070] ?? StringTable.DecodeAndCache(11070, 277663, 20);
		}

		public static string GetString11071()
		{
			return StringTable.Cache[11071] ?? StringTable.DecodeAndCache(11071, 277683, 27);
		}

		public static string GetString11072()
		{
			return StringTable.Cache[11072] ?? StringTable.DecodeAndCache(11072, 277710, 22);
		}

		public static string GetString11073()
		{
			return StringTable.Cache[11073] ?? StringTable.DecodeAndCache(11073, 277732, 24);
		}

		public static string GetString11074()
		{
			// The 50 units from 277756 end at 277806, the start used by the 13-unit
			// GetString11075.
			return StringTable.Cache[11074] ?? StringTable.DecodeAndCache(11074, 277756, 50);
		}

		public static string GetString11075()
		{
			return StringTable.Cache[11075] ?? StringTable.DecodeAndCache(11075, 277806, 13);
		}

		public static string GetString11076()
		{
			return StringTable.Cache[11076] ?? StringTable.DecodeAndCache(11076, 277819, 15);
		}

		public static string GetString11077()
		{
			return StringTable.Cache[11077] ?? StringTable.DecodeAndCache(11077, 277834, 17);
		}

		public static string GetString11078()
		{
			// The range 277851 to 277909 is 58 units. The 44-unit GetString11079 continues
			// straight on from 277909.
			return StringTable.Cache[11078] ?? StringTable.DecodeAndCache(11078, 277851, 58);
		}

		public static string GetString11079()
		{
			return StringTable.Cache[11079] ?? StringTable.DecodeAndCache(11079, 277909, 44);
		}

		public static string GetString11080()
		{
			return StringTable.Cache[11080] ?? StringTable.DecodeAndCache(11080, 277953, 17);
		}

		public static string GetString11081()
		{
			return StringTable.Cache[11081] ?? StringTable.DecodeAndCache(11081, 277970, 19);
		}

		public static string GetString11082()
		{
			return StringTable.Cache[11082] ?? StringTable.DecodeAndCache(11082, 277989, 12);
		}

		public static string GetString11083()
		{
			return StringTable.Cache[11083] ?? StringTable.DecodeAndCache(11083, 278001, 14);
		}

		public static string GetString11084()
		{
			return StringTable.Cache[11084] ?? StringTable.DecodeAndCache(11084, 278015, 27);
		}

		public static string GetString11085()
		{
			return StringTable.Cache[11085] ?? StringTable.DecodeAndCache(11085, 278042, 43);
		}

		public static string GetString11086()
		{
			// The 48 units from 278085 end at 278133, where a 43-unit entry begins and runs to
			// 278176.
			return StringTable.Cache[11086] ?? StringTable.DecodeAndCache(11086, 278085, 48);
		}

		public static string GetString11087()
		{
			return StringTable.Cache[11087] ?? StringTable.DecodeAndCache(11087, 278133, 43);
		}

		public static string GetString11088()
		{
			// The 7-unit entry at 278176 and the 11-unit one after it end at 278194. That is where
			// the run of single-unit entries starts.
			return StringTable.Cache[11088] ?? StringTable.DecodeAndCache(11088, 278176, 7);
		}

		public static string GetString11089()
		{
			return StringTable.Cache[11089] ?? StringTable.DecodeAndCache(11089, 278183, 11);
		}

		public static string GetString11090()
		{
			// GetString11090, GetString11091 and GetString11092 each pass length 1. Their starts,
			// 278194, 278195 and 278196, therefore advance by one each. The next entry starts at
			// 278197.
			return StringTable.Cache[11090] ?? StringTable.DecodeAndCache(11090, 278194, 1);
		}

		public static string GetString11091()
		{
			return StringTable.Cache[11091] ?? StringTable.DecodeAndCache(11091, 278195, 1);
		}

		public static string GetString11092()
		{
			return StringTable.Cache[11092] ?? StringTable.DecodeAndCache(11092, 278196, 1);
		}

		public static string GetString11093()
		{
			// The 12 units from 278197 end at 278209. A 5-unit entry follows, so the next start is
			// 278214.
			return StringTable.Cache[11093] ?? StringTable.DecodeAndCache(11093, 278197, 12);
		}

		public static string GetString11094()
		{
			return StringTable.Cache[11094] ?? StringTable.DecodeAndCache(11094, 278209, 5);
		}

		public static string GetString11095()
		{
			return StringTable.Cache[11095] ?? StringTable.DecodeAndCache(11095, 278214, 24);
		}

		public static string GetString11096()
		{
			return StringTable.Cache[11096] ?? StringTable.DecodeAndCache(11096, 278238, 40);
		}

		public static string GetString11097()
		{
			// The 48-unit range from 278278 stops at 278326. The 17-unit and 7-unit entries after
			// it reach 278350.
			return StringTable.Cache[11097] ?? StringTable.DecodeAndCache(11097, 278278, 48);
		}

		public static string GetString11098()
		{
			return StringTable.Cache[11098] ?? StringTable.DecodeAndCache(11098, 278326, 17);
		}

		public static string GetString11099()
		{
			return StringTable.Cache[11099] ?? StringTable.DecodeAndCache(11099, 278343, 7);
		}

		public static string GetString11100()
		{
			return StringTable.Cache[11100] ?? StringTable.DecodeAndCache(11100, 278350, 11);
		}

		public static string GetString11101()
		{
			return StringTable.Cache[11101] ?? StringTable.DecodeAndCache(11101, 278361, 6);
		}

		public static string GetString11102()
		{
			return StringTable.Cache[11102] ?? StringTable.DecodeAndCache(11102, 278367, 11);
		}

		public static string GetString11103()
		{
			return StringTable.Cache[11103] ?? StringTable.DecodeAndCache(11103, 278378, 16);
		}

		public static string GetString11104()
		{
			return StringTable.Cache[11104] ?? StringTable.DecodeAndCache(11104, 278394, 9);
		}

		public static string GetString11105()
		{
			return StringTable.Cache[11105] ?? StringTable.DecodeAndCache(11105, 278403, 10);
		}

		public static string GetString11106()
		{
			return StringTable.Cache[11106] ?? StringTable.DecodeAndCache(11106, 278413, 9);
		}

		public static string GetString11107()
		{
			return StringTable.Cache[11107] ?? StringTable.DecodeAndCache(11107, 278422, 8);
		}

		public static string GetString11108()
		{
			// The 13 units from 278430 end at 278443. Two 6-unit entries follow, with starts
			// 278443 and 278449.
			return StringTable.Cache[11108] ?? StringTable.DecodeAndCache(11108, 278430, 13);
		}

		public static string GetString11109()
		{
			return StringTable.Cache[11109] ?? StringTable.DecodeAndCache(11109, 278443, 6);
		}

		public static string GetString11110()
		{
			return StringTable.Cache[11110] ?? StringTable.DecodeAndCache(11110, 278449, 6);
		}

		public static string GetString11111()
		{
			return StringTable.Cache[11111] ?? StringTable.DecodeAndCache(11111, 278455, 16);
		}

		public static string GetString11112()
		{
			return StringTable.Cache[11112] ?? StringTable.DecodeAndCache(11112, 278471, 9);
		}

		public static string GetString11113()
		{
			return StringTable.Cache[11113] ?? StringTable.DecodeAndCache(11113, 278480, 19);
		}

		public static string GetString11114()
		{
			return StringTable.Cache[11114] ?? StringTable.DecodeAndCache(11114, 278499, 27);
		}

		public static string GetString11115()
		{
			return StringTable.Cache[11115] ?? StringTable.DecodeAndCache(11115, 278526, 15);
		}

		public static string GetString11116()
		{
			return StringTable.Cache[11116] ?? StringTable.DecodeAndCache(11116, 278541, 15);
		}

		public static string GetString11117()
		{
			return StringTable.Cache[11117] ?? StringTable.DecodeAndCache(11117, 278556, 6);
		}

		public static string GetString11118()
		{
			return StringTable.Cache[11118] ?? StringTable.DecodeAndCache(11118, 278562, 14);
		}

		public static string GetString11119()
		{
			// The 44 units from 278576 end at 278620, where a 1-unit entry sits.
			return StringTable.Cache[11119] ?? StringTable.DecodeAndCache(11119, 278576, 44);
		}

		public static string GetString11120()
		{
			// This single unit at 278620 is followed by a 2-unit entry at 278621, so the starts
			// step by 1 and then by 2 to reach 278623.
			return StringTable.Cache[11120] ?? StringTable.DecodeAndCache(11120, 278620, 1);
		}

		public static string GetString11121()
		{
			return StringTable.Cache[11121] ?? StringTable.DecodeAndCache(11121, 278621, 2);
		}

		public static string GetString11122()
		{
			return StringTable.Cache[11122] ?? StringTable.DecodeAndCache(11122, 278623, 9);
		}

		public static string GetString11123()
		{
			return StringTable.Cache[11123] ?? StringTable.DecodeAndCache(11123, 278632, 10);
		}

		public static string GetString11124()
		{
			return StringTable.Cache[11124] ?? StringTable.DecodeAndCache(11124, 278642, 30);
		}

		public static string GetString11125()
		{
			return StringTable.Cache[11125] ?? StringTable.DecodeAndCache(11125, 278672, 20);
		}

		public static string GetString11126()
		{
			return StringTable.Cache[11126] ?? StringTable.DecodeAndCache(11126, 278692, 13);
		}

		public static string GetString11127()
		{
			return StringTable.Cache[11127] ?? StringTable.DecodeAndCache(11127, 278705, 20);
		}

		public static string GetString11128()
		{
			return StringTable.Cache[11128] ?? StringTable.DecodeAndCache(11128, 278725, 37);
		}

		public static string GetString11129()
		{
			return StringTable.Cache[11129] ?? StringTable.DecodeAndCache(11129, 278762, 21);
		}

		public static string GetString11130()
		{
			// The 142-unit entry runs from 278783 to 278925. The 21-unit and 3-unit entries after
			// it bring the next start to 278949.
			return StringTable.Cache[11130] ?? StringTable.DecodeAndCache(11130, 278783, 142);
		}

		public static string GetString11131()
		{
			return StringTable.Cache[11131] ?? StringTable.DecodeAndCache(11131, 278925, 21);
		}

		public static string GetString11132()
		{
			return StringTable.Cache[11132] ?? StringTable.DecodeAndCache(11132, 278946, 3);
		}

		public static string GetString11133()
		{
			return StringTable.Cache[11133] ?? StringTable.DecodeAndCache(11133, 278949, 36);
		}

		public static string GetString11134()
		{
			return StringTable.Cache[11134] ?? StringTable.DecodeAndCache(11134, 278985, 34);
		}

		public static string GetString11135()
		{
			return StringTable.Cache[11135] ?? StringTable.DecodeAndCache(11135, 279019, 26);
		}

		public static string GetString11136()
		{
			return StringTable.Cache[11136] ?? StringTable.DecodeAndCache(11136, 279045, 13);
		}

		public static string GetString11137()
		{
			return StringTable.Cache[11137] ?? StringTable.DecodeAndCache(11137, 279058, 37);
		}

		public static string GetString11138()
		{
			// Two long entries come one after the other. First, 279095 + 121 = 279216, the start
			// of GetString11139.
			return StringTable.Cache[11138] ?? StringTable.DecodeAndCache(11138, 279095, 121);
		}

		public static string GetString11139()
		{
			// Second, 279216 + 185 = 279401, the start of GetString11140. Any change to either
			// length shifts every start from GetString11140 to the end of the block.
			return StringTable.Cache[11139] ?? StringTable.DecodeAndCache(11139, 279216, 185);
		}

		public static string GetString11140()
		{
			return StringTable.Cache[11140] ?? StringTable.DecodeAndCache(11140, 279401, 11);
		}

		public static string GetString11141()
		{
			return StringTable.Cache[11141] ?? StringTable.DecodeAndCache(11141, 279412, 12);
		}

		public static string GetString11142()
		{
			return StringTable.Cache[11142] ?? StringTable.DecodeAndCache(11142, 279424, 12);
		}

		public static string GetString11143()
		{
			return StringTable.Cache[11143] ?? StringTable.DecodeAndCache(11143, 279436, 13);
		}

		public static string GetString11144()
		{
			return StringTable.Cache[11144] ?? StringTable.DecodeAndCache(11144, 279449, 5);
		}

		public static string GetString11145()
		{
			// The range 279454 to 279507 is 53 units; 279454 is 279449 + 5.
			return StringTable.Cache[11145] ?? StringTable.DecodeAndCache(11145, 279454, 53);
		}

		public static string GetString11146()
		{
			return StringTable.Cache[11146] ?? StringTable.DecodeAndCache(11146, 279507, 28);
		}

		public static string GetString11147()
		{
			return StringTable.Cache[11147] ?? StringTable.DecodeAndCache(11147, 279535, 14);
		}

		public static string GetString11148()
		{
			return StringTable.Cache[11148] ?? StringTable.DecodeAndCache(11148, 279549, 18);
		}

		public static string GetString11149()
		{
			return StringTable.Cache[11149] ?? StringTable.DecodeAndCache(11149, 279567, 18);
		}

		public static string GetString11150()
		{
			return StringTable.Cache[11150] ?? StringTable.DecodeAndCache(11150, 279585, 16);
		}

		public static string GetString11151()
		{
			return StringTable.Cache[11151] ?? StringTable.DecodeAndCache(11151, 279601, 14);
		}

		public static string GetString11152()
		{
			return StringTable.Cache[11152] ?? StringTable.DecodeAndCache(11152, 279615, 9);
		}

		public static string GetString11153()
		{
			return StringTable.Cache[11153] ?? StringTable.DecodeAndCache(11153, 279624, 25);
		}

		public static string GetString11154()
		{
			return StringTable.Cache[11154] ?? StringTable.DecodeAndCache(11154, 279649, 4);
		}

		public static string GetString11155()
		{
			return StringTable.Cache[11155] ?? StringTable.DecodeAndCache(11155, 279653, 7);
		}

		public static string GetString11156()
		{
			return StringTable.Cache[11156] ?? StringTable.DecodeAndCache(11156, 279660, 41);
		}

		public static string GetString11157()
		{
			return StringTable.Cache[11157] ?? StringTable.DecodeAndCache(11157, 279701, 12);
		}

		public static string GetString11158()
		{
			// The 65 units from 279713 end at 279778. A 76-unit entry follows and ends at 279854.
			return StringTable.Cache[11158] ?? StringTable.DecodeAndCache(11158, 279713, 65);
		}

		public static string GetString11159()
		{
			return StringTable.Cache[11159] ?? StringTable.DecodeAndCache(11159, 279778, 76);
		}

		public static string GetString11160()
		{
			return StringTable.Cache[11160] ?? StringTable.DecodeAndCache(11160, 279854, 9);
		}

		public static string GetString11161()
		{
			return StringTable.Cache[11161] ?? StringTable.DecodeAndCache(11161, 279863, 8);
		}

		public static string GetString11162()
		{
			return StringTable.Cache[11162] ?? StringTable.DecodeAndCache(11162, 279871, 6);
		}

		public static string GetString11163()
		{
			return StringTable.Cache[11163] ?? StringTable.DecodeAndCache(11163, 279877, 19);
		}

		public static string GetString11164()
		{
			return StringTable.Cache[11164] ?? StringTable.DecodeAndCache(11164, 279896, 12);
		}

		public static string GetString11165()
		{
			return StringTable.Cache[11165] ?? StringTable.DecodeAndCache(11165, 279908, 17);
		}

		public static string GetString11166()
		{
			return StringTable.Cache[11166] ?? StringTable.DecodeAndCache(11166, 279925, 16);
		}

		public static string GetString11167()
		{
			return StringTable.Cache[11167] ?? StringTable.DecodeAndCache(11167, 279941, 24);
		}

		public static string GetString11168()
		{
			return StringTable.Cache[11168] ?? StringTable.DecodeAndCache(11168, 279965, 22);
		}

		public static string GetString11169()
		{
			// The 47-unit entry from 279987 ends at 280034.
			return StringTable.Cache[11169] ?? StringTable.DecodeAndCache(11169, 279987, 47);
		}

		public static string GetString11170()
		{
			return StringTable.Cache[11170] ?? StringTable.DecodeAndCache(11170, 280034, 16);
		}

		public static string GetString11171()
		{
			return StringTable.Cache[11171] ?? StringTable.DecodeAndCache(11171, 280050, 12);
		}

		public static string GetString11172()
		{
			return StringTable.Cache[11172] ?? StringTable.DecodeAndCache(11172, 280062, 9);
		}

		public static string GetString11173()
		{
			return StringTable.Cache[11173] ?? StringTable.DecodeAndCache(11173, 280071, 8);
		}

		public static string GetString11174()
		{
			return StringTable.Cache[11174] ?? StringTable.DecodeAndCache(11174, 280079, 16);
		}

		public static string GetString11175()
		{
			// This 1-unit entry at 280095 is followed by a 3-unit entry at 280096 and a 28-unit
			// entry at 280099.
			return StringTable.Cache[11175] ?? StringTable.DecodeAndCache(11175, 280095, 1);
		}

		public static string GetString11176()
		{
			return StringTable.Cache[11176] ?? StringTable.DecodeAndCache(11176, 280096, 3);
		}

		public static string GetString11177()
		{
			return StringTable.Cache[11177] ?? StringTable.DecodeAndCache(11177, 280099, 28);
		}

		public static string GetString11178()
		{
			return StringTable.Cache[11178] ?? StringTable.DecodeAndCache(11178, 280127, 9);
		}

		public static string GetString11179()
		{
			return StringTable.Cache[11179] ?? StringTable.DecodeAndCache(11179, 280136, 4);
		}

		public static string GetString11180()
		{
			return StringTable.Cache[11180] ?? StringTable.DecodeAndCache(11180, 280140, 9);
		}

		public static string GetString11181()
		{
			// The 71 units from 280149 end at 280220. Here 280149 is 280140 + 9.
			return StringTable.Cache[11181] ?? StringTable.DecodeAndCache(11181, 280149, 71);
		}

		public static string GetString11182()
		{
			return StringTable.Cache[11182] ?? StringTable.DecodeAndCache(11182, 280220, 23);
		}

		public static string GetString11183()
		{
			return StringTable.Cache[11183] ?? StringTable.DecodeAndCache(11183, 280243, 15);
		}

		public static string GetString11184()
		{
			return StringTable.Cache[11184] ?? StringTable.DecodeAndCache(11184, 280258, 4);
		}

		public static string GetString11185()
		{
			return StringTable.Cache[11185] ?? StringTable.DecodeAndCache(11185, 280262, 32);
		}

		public static string GetString11186()
		{
			// GetString11186 and GetString11187 both take 4 units, giving starts 280294 and
			// 280298. GetString11188 therefore begins at 280302.
			return StringTable.Cache[11186] ?? StringTable.DecodeAndCache(11186, 280294, 4);
		}

		public static string GetString11187()
		{
			return StringTable.Cache[11187] ?? StringTable.DecodeAndCache(11187, 280298, 4);
		}

		public static string GetString11188()
		{
			return StringTable.Cache[11188] ?? StringTable.DecodeAndCache(11188, 280302, 47);
		}

		public static string GetString11189()
		{
			return StringTable.Cache[11189] ?? StringTable.DecodeAndCache(11189, 280349, 11);
		}

		public static string GetString11190()
		{
			return StringTable.Cache[11190] ?? StringTable.DecodeAndCache(11190, 280360, 26);
		}

		public static string GetString11191()
		{
			return StringTable.Cache[11191] ?? StringTable.DecodeAndCache(11191, 280386, 31);
		}

		public static string GetString11192()
		{
			return StringTable.Cache[11192] ?? StringTable.DecodeAndCache(11192, 280417, 5);
		}

		public static string GetString11193()
		{
			return StringTable.Cache[11193] ?? StringTable.DecodeAndCache(11193, 280422, 28);
		}

		public static string GetString11194()
		{
			return StringTable.Cache[11194] ?? StringTable.DecodeAndCache(11194, 280450, 13);
		}

		public static string GetString11195()
		{
			return StringTable.Cache[11195] ?? StringTable.DecodeAndCache(11195, 280463, 49);
		}

		public static string GetString11196()
		{
			return StringTable.Cache[11196] ?? StringTable.DecodeAndCache(11196, 280512, 13);
		}

		public static string GetString11197()
		{
			// The 73-unit entry covers 280525 to 280598, and 280525 is 280512 + 13.
			return StringTable.Cache[11197] ?? StringTable.DecodeAndCache(11197, 280525, 73);
		}

		public static string GetString11198()
		{
			return StringTable.Cache[11198] ?? StringTable.DecodeAndCache(11198, 280598, 39);
		}

		public static string GetString11199()
		{
			return StringTable.Cache[11199] ?? StringTable.DecodeAndCache(11199, 280637, 10);
		}

		public static string GetString11200()
		{
			return StringTable.Cache[11200] ?? StringTable.DecodeAndCache(11200, 280647, 19);
		}

		public static string GetString11201()
		{
			return StringTable.Cache[11201] ?? StringTable.DecodeAndCache(11201, 280666, 18);
		}

		public static string GetString11202()
		{
			return StringTable.Cache[11202] ?? StringTable.DecodeAndCache(11202, 280684, 20);
		}

		public static string GetString11203()
		{
			return StringTable.Cache[11203] ?? StringTable.DecodeAndCache(11203, 280704, 11);
		}

		public static string GetString11204()
		{
			return StringTable.Cache[11204] ?? StringTable.DecodeAndCache(11204, 280715, 11);
		}

		public static string GetString11205()
		{
			return StringTable.Cache[11205] ?? StringTable.DecodeAndCache(11205, 280726, 9);
		}

		public static string GetString11206()
		{
			return StringTable.Cache[11206] ?? StringTable.DecodeAndCache(11206, 280735, 9);
		}

		public static string GetString11207()
		{
			// GetString11207 and GetString11208 each pass 5, so their starts are 280744 and
			// 280749. The next start is 280754.
			return StringTable.Cache[11207] ?? StringTable.DecodeAndCache(11207, 280744, 5);
		}

		public static string GetString11208()
		{
			return StringTable.Cache[11208] ?? StringTable.DecodeAndCache(11208, 280749, 5);
		}

		public static string GetString11209()
		{
			return StringTable.Cache[11209] ?? StringTable.DecodeAndCache(11209, 280754, 13);
		}

		public static string GetString11210()
		{
			return StringTable.Cache[11210] ?? StringTable.DecodeAndCache(11210, 280767, 4);
		}

		public static string GetString11211()
		{
			return StringTable.Cache[11211] ?? StringTable.DecodeAndCache(11211, 280771, 10);
		}

		public static string GetString11212()
		{
			return StringTable.Cache[11212] ?? StringTable.DecodeAndCache(11212, 280781, 14);
		}

		public static string GetString11213()
		{
			return StringTable.Cache[11213] ?? StringTable.DecodeAndCache(11213, 280795, 25);
		}

		public static string GetString11214()
		{
			return StringTable.Cache[11214] ?? StringTable.DecodeAndCache(11214, 280820, 16);
		}

		public static string GetString11215()
		{
			return StringTable.Cache[11215] ?? StringTable.DecodeAndCache(11215, 280836, 5);
		}

		public static string GetString11216()
		{
			return StringTable.Cache[11216] ?? StringTable.DecodeAndCache(11216, 280841, 16);
		}

		public static string GetString11217()
		{
			return StringTable.Cache[11217] ?? StringTable.DecodeAndCache(11217, 280857, 39);
		}

		public static string GetString11218()
		{
			return StringTable.Cache[11218] ?? StringTable.DecodeAndCache(11218, 280896, 20);
		}

		public static string GetString11219()
		{
			return StringTable.Cache[11219] ?? StringTable.DecodeAndCache(11219, 280916, 33);
		}

		public static string GetString11220()
		{
			return StringTable.Cache[11220] ?? StringTable.DecodeAndCache(11220, 280949, 9);
		}

		public static string GetString11221()
		{
			return StringTable.Cache[11221] ?? StringTable.DecodeAndCache(11221, 280958, 19);
		}

		public static string GetString11222()
		{
			// The 3 units at 280977 end at 280980, where a 36-unit entry begins.
			return StringTable.Cache[11222] ?? StringTable.DecodeAndCache(11222, 280977, 3);
		}

		public static string GetString11223()
		{
			return StringTable.Cache[11223] ?? StringTable.DecodeAndCache(11223, 280980, 36);
		}

		public static string GetString11224()
		{
			return StringTable.Cache[11224] ?? StringTable.DecodeAndCache(11224, 281016, 17);
		}

		public static string GetString11225()
		{
			return StringTable.Cache[11225] ?? StringTable.DecodeAndCache(11225, 281033, 13);
		}

		public static string GetString11226()
		{
			return StringTable.Cache[11226] ?? StringTable.DecodeAndCache(11226, 281046, 5);
		}

		public static string GetString11227()
		{
			return StringTable.Cache[11227] ?? StringTable.DecodeAndCache(11227, 281051, 16);
		}

		public static string GetString11228()
		{
			return StringTable.Cache[11228] ?? StringTable.DecodeAndCache(11228, 281067, 25);
		}

		public static string GetString11229()
		{
			return StringTable.Cache[11229] ?? StringTable.DecodeAndCache(11229, 281092, 18);
		}

		public static string GetString11230()
		{
			return StringTable.Cache[11230] ?? StringTable.DecodeAndCache(11230, 281110, 27);
		}

		public static string GetString11231()
		{
			return StringTable.Cache[11231] ?? StringTable.DecodeAndCache(11231, 281137, 15);
		}

		public static string GetString11232()
		{
			return StringTable.Cache[11232] ?? StringTable.DecodeAndCache(11232, 281152, 25);
		}

		public static string GetString11233()
		{
			return StringTable.Cache[11233] ?? StringTable.DecodeAndCache(11233, 281177, 21);
		}

		public static string GetString11234()
		{
			return StringTable.Cache[11234] ?? StringTable.DecodeAndCache(11234, 281198, 32);
		}

		public static string GetString11235()
		{
			return StringTable.Cache[11235] ?? StringTable.DecodeAndCache(11235, 281230, 18);
		}

		public static string GetString11236()
		{
			return StringTable.Cache[11236] ?? StringTable.DecodeAndCache(11236, 281248, 33);
		}

		public static string GetString11237()
		{
			// Two 6-unit entries come in a row, at 281281 and 281287. The 11-unit GetString11239
			// follows at 281293.
			return StringTable.Cache[11237] ?? StringTable.DecodeAndCache(11237, 281281, 6);
		}

		public static string GetString11238()
		{
			return StringTable.Cache[11238] ?? StringTable.DecodeAndCache(11238, 281287, 6);
		}

		public static string GetString11239()
		{
			return StringTable.Cache[11239] ?? StringTable.DecodeAndCache(11239, 281293, 11);
		}

		public static string GetString11240()
		{
			return StringTable.Cache[11240] ?? StringTable.DecodeAndCache(11240, 281304, 15);
		}

		public static string GetString11241()
		{
			return StringTable.Cache[11241] ?? StringTable.DecodeAndCache(11241, 281319, 5);
		}

		public static string GetString11242()
		{
			return StringTable.Cache[11242] ?? StringTable.DecodeAndCache(11242, 281324, 6);
		}

		public static string GetString11243()
		{
			return StringTable.Cache[11243] ?? StringTable.DecodeAndCache(11243, 281330, 41);
		}

		public static string GetString11244()
		{
			return StringTable.Cache[11244] ?? StringTable.DecodeAndCache(11244, 281371, 14);
		}

		public static string GetString11245()
		{
			return StringTable.Cache[11245] ?? StringTable.DecodeAndCache(11245, 281385, 16);
		}

		public static string GetString11246()
		{
			return StringTable.Cache[11246] ?? StringTable.DecodeAndCache(11246, 281401, 42);
		}

		public static string GetString11247()
		{
			return StringTable.Cache[11247] ?? StringTable.DecodeAndCache(11247, 281443, 22);
		}

		public static string GetString11248()
		{
			return StringTable.Cache[11248] ?? StringTable.DecodeAndCache(11248, 281465, 23);
		}

		public static string GetString11249()
		{
			return StringTable.Cache[11249] ?? StringTable.DecodeAndCache(11249, 281488, 24);
		}

		public static string GetString11250()
		{
			return StringTable.Cache[11250] ?? StringTable.DecodeAndCache(11250, 281512, 17);
		}

		public static string GetString11251()
		{
			return StringTable.Cache[11251] ?? StringTable.DecodeAndCache(11251, 281529, 22);
		}

		public static string GetString11252()
		{
			// The 61 units from 281551 end at 281612.
			return StringTable.Cache[11252] ?? StringTable.DecodeAndCache(11252, 281551, 61);
		}

		public static string GetString11253()
		{
			return StringTable.Cache[11253] ?? StringTable.DecodeAndCache(11253, 281612, 12);
		}

		public static string GetString11254()
		{
			return StringTable.Cache[11254] ?? StringTable.DecodeAndCache(11254, 281624, 11);
		}

		public static string GetString11255()
		{
			return StringTable.Cache[11255] ?? StringTable.DecodeAndCache(11255, 281635, 29);
		}

		public static string GetString11256()
		{
			return StringTable.Cache[11256] ?? StringTable.DecodeAndCache(11256, 281664, 7);
		}

		public static string GetString11257()
		{
			return StringTable.Cache[11257] ?? StringTable.DecodeAndCache(11257, 281671, 31);
		}

		public static string GetString11258()
		{
			return StringTable.Cache[11258] ?? StringTable.DecodeAndCache(11258, 281702, 6);
		}

		public static string GetString11259()
		{
			return StringTable.Cache[11259] ?? StringTable.DecodeAndCache(11259, 281708, 6);
		}

		public static string GetString11260()
		{
			return StringTable.Cache[11260] ?? StringTable.DecodeAndCache(11260, 281714, 27);
		}

		public static string GetString11261()
		{
			return StringTable.Cache[11261] ?? StringTable.DecodeAndCache(11261, 281741, 7);
		}

		public static string GetString11262()
		{
			return StringTable.Cache[11262] ?? StringTable.DecodeAndCache(11262, 281748, 48);
		}

		public static string GetString11263()
		{
			// The 97-unit range runs from 281796 to 281893. Two more long entries follow: 88 units
			// up to 281981, then 124 units up to 282105.
			return StringTable.Cache[11263] ?? StringTable.DecodeAndCache(11263, 281796, 97);
		}

		public static string GetString11264()
		{
			return StringTable.Cache[11264] ?? StringTable.DecodeAndCache(11264, 281893, 88);
		}

		public static string GetString11265()
		{
			return StringTable.Cache[11265] ?? StringTable.DecodeAndCache(11265, 281981, 124);
		}

		public static string GetString11266()
		{
			return StringTable.Cache[11266] ?? StringTable.DecodeAndCache(11266, 282105, 54);
		}

		public static string GetString11267()
		{
			return StringTable.Cache[11267] ?? StringTable.DecodeAndCache(11267, 282159, 19);
		}

		public static string GetString11268()
		{
			return StringTable.Cache[11268] ?? StringTable.DecodeAndCache(11268, 282178, 26);
		}

		public static string GetString11269()
		{
			// The 268 units from 282204 end at 282472. That is where the 229-unit GetString11270
			// starts, and it runs to 282701.
			return StringTable.Cache[11269] ?? StringTable.DecodeAndCache(11269, 282204, 268);
		}

		public static string GetString11270()
		{
			return StringTable.Cache[11270] ?? StringTable.DecodeAndCache(11270, 282472, 229);
		}

		public static string GetString11271()
		{
			return StringTable.Cache[11271] ?? StringTable.DecodeAndCache(11271, 282701, 24);
		}

		public static string GetString11272()
		{
			return StringTable.Cache[11272] ?? StringTable.DecodeAndCache(11272, 282725, 41);
		}

		public static string GetString11273()
		{
			return StringTable.Cache[11273] ?? StringTable.DecodeAndCache(11273, 282766, 71);
		}

		public static string GetString11274()
		{
			// The 80 units from 282837 end at 282917. The 71-unit entry before it started at
			// 282766.
			return StringTable.Cache[11274] ?? StringTable.DecodeAndCache(11274, 282837, 80);
		}

		public static string GetString11275()
		{
			return StringTable.Cache[11275] ?? StringTable.DecodeAndCache(11275, 282917, 27);
		}

		public static string GetString11276()
		{
			return StringTable.Cache[11276] ?? StringTable.DecodeAndCache(11276, 282944, 18);
		}

		public static string GetString11277()
		{
			return StringTable.Cache[11277] ?? StringTable.DecodeAndCache(11277, 282962, 20);
		}

		public static string GetString11278()
		{
			return StringTable.Cache[11278] ?? StringTable.DecodeAndCache(11278, 282982, 21);
		}

		public static string GetString11279()
		{
			return StringTable.Cache[11279] ?? StringTable.DecodeAndCache(11279, 283003, 34);
		}

		public static string GetString11280()
		{
			return StringTable.Cache[11280] ?? StringTable.DecodeAndCache(11280, 283037, 31);
		}

		public static string GetString11281()
		{
			return StringTable.Cache[11281] ?? StringTable.DecodeAndCache(11281, 283068, 46);
		}

		public static string GetString11282()
		{
			return StringTable.Cache[11282] ?? StringTable.DecodeAndCache(11282, 283114, 10);
		}

		public static string GetString11283()
		{
			return StringTable.Cache[11283] ?? StringTable.DecodeAndCache(11283, 283124, 5);
		}

		public static string GetString11284()
		{
			return StringTable.Cache[11284] ?? StringTable.DecodeAndCache(11284, 283129, 45);
		}

		public static string GetString11285()
		{
			return StringTable.Cache[11285] ?? StringTable.DecodeAndCache(11285, 283174, 17);
		}

		public static string GetString11286()
		{
			return StringTable.Cache[11286] ?? StringTable.DecodeAndCache(11286, 283191, 10);
		}

		public static string GetString11287()
		{
			// At 329 units this is the largest length in the block. 283201 + 329 = 283530, the
			// start handed to GetString11288.
			return StringTable.Cache[11287] ?? StringTable.DecodeAndCache(11287, 283201, 329);
		}

		public static string GetString11288()
		{
			return StringTable.Cache[11288] ?? StringTable.DecodeAndCache(11288, 283530, 29);
		}

		public static string GetString11289()
		{
			return StringTable.Cache[11289] ?? StringTable.DecodeAndCache(11289, 283559, 32);
		}

		public static string GetString11290()
		{
			return StringTable.Cache[11290] ?? StringTable.DecodeAndCache(11290, 283591, 29);
		}

		public static string GetString11291()
		{
			return StringTable.Cache[11291] ?? StringTable.DecodeAndCache(11291, 283620, 13);
		}

		public static string GetString11292()
		{
			return StringTable.Cache[11292] ?? StringTable.DecodeAndCache(11292, 283633, 8);
		}

		public static string GetString11293()
		{
			return StringTable.Cache[11293] ?? StringTable.DecodeAndCache(11293, 283641, 14);
		}

		public static string GetString11294()
		{
			return StringTable.Cache[11294] ?? StringTable.DecodeAndCache(11294, 283655, 6);
		}

		public static string GetString11295()
		{
			return StringTable.Cache[11295] ?? StringTable.DecodeAndCache(11295, 283661, 11);
		}

		public static string GetString11296()
		{
			return StringTable.Cache[11296] ?? StringTable.DecodeAndCache(11296, 283672, 15);
		}

		public static string GetString11297()
		{
			// The 67-unit entry runs from 283687 to 283754; 283687 is 283672 + 15.
			return StringTable.Cache[11297] ?? StringTable.DecodeAndCache(11297, 283687, 67);
		}

		public static string GetString11298()
		{
			return StringTable.Cache[11298] ?? StringTable.DecodeAndCache(11298, 283754, 9);
		}

		public static string GetString11299()
		{
			return StringTable.Cache[11299] ?? StringTable.DecodeAndCache(11299, 283763, 49);
		}

		public static string GetString11300()
		{
			return StringTable.Cache[11300] ?? StringTable.DecodeAndCache(11300, 283812, 10);
		}

		public static string GetString11301()
		{
			return StringTable.Cache[11301] ?? StringTable.DecodeAndCache(11301, 283822, 47);
		}

		public static string GetString11302()
		{
			return StringTable.Cache[11302] ?? StringTable.DecodeAndCache(11302, 283869, 15);
		}

		public static string GetString11303()
		{
			return StringTable.Cache[11303] ?? StringTable.DecodeAndCache(11303, 283884, 20);
		}

		public static string GetString11304()
		{
			// The 151 units from 283904 end at 284055, the start offset of the 11-unit
			// GetString11305.
			return StringTable.Cache[11304] ?? StringTable.DecodeAndCache(11304, 283904, 151);
		}

		public static string GetString11305()
		{
			return StringTable.Cache[11305] ?? StringTable.DecodeAndCache(11305, 284055, 11);
		}

		public static string GetString11306()
		{
			return StringTable.Cache[11306] ?? StringTable.DecodeAndCache(11306, 284066, 50);
		}

		public static string GetString11307()
		{
			return StringTable.Cache[11307] ?? StringTable.DecodeAndCache(11307, 284116, 29);
		}

		public static string GetString11308()
		{
			return StringTable.Cache[11308] ?? StringTable.DecodeAndCache(11308, 284145, 25);
		}

		public static string GetString11309()
		{
			return StringTable.Cache[11309] ?? StringTable.DecodeAndCache(11309, 284170, 77);
		}

		public static string GetString11310()
		{
			// The 90 units from 284247 end at 284337. The 77-unit entry before it started at
			// 284170.
			return StringTable.Cache[11310] ?? StringTable.DecodeAndCache(11310, 284247, 90);
		}

		public static string GetString11311()
		{
			// GetString11311 through GetString11315 each use length 19. Their starts therefore
			// step evenly: 284337, 284356, 284375, 284394 and 284413.
			return StringTable.Cache[11311] ?? StringTable.DecodeAndCache(11311, 284337, 19);
		}

		public static string GetString11312()
		{
			return StringTable.Cache[11312] ?? StringTable.DecodeAndCache(11312, 284356, 19);
		}

		public static string GetString11313()
		{
			return StringTable.Cache[11313] ?? StringTable.DecodeAndCache(11313, 284375, 19);
		}

		public static string GetString11314()
		{
			return StringTable.Cache[11314] ?? StringTable.DecodeAndCache(11314, 284394, 19);
		}

		public static string GetString11315()
		{
			return StringTable.Cache[11315] ?? StringTable.DecodeAndCache(11315, 284413, 19);
		}

		public static string GetString11316()
		{
			// The 20 units from 284432 end at 284452, where a run of 4-unit entries begins.
			return StringTable.Cache[11316] ?? StringTable.DecodeAndCache(11316, 284432, 20);
		}

		public static string GetString11317()
		{
			// GetString11317 through GetString11321 each take 4 units. Their starts are 284452,
			// 284456, 284460, 284464 and 284468.
			return StringTable.Cache[11317] ?? StringTable.DecodeAndCache(11317, 284452, 4);
		}

		public static string GetString11318()
		{
			return StringTable.Cache[11318] ?? StringTable.DecodeAndCache(11318, 284456, 4);
		}

		public static string GetString11319()
		{
			return StringTable.Cache[11319] ?? StringTable.DecodeAndCache(11319, 284460, 4);
		}

		public static string GetString11320()
		{
			return StringTable.Cache[11320] ?? StringTable.DecodeAndCache(11320, 284464, 4);
		}

		public static string GetString11321()
		{
			return StringTable.Cache[11321] ?? StringTable.DecodeAndCache(11321, 284468, 4);
		}

		public static string GetString11322()
		{
			// The last accessor starts at 284468 + 4 = 284472 and takes 64 units, so the block
			// ends at 284536. Counted from 274520, that is 10016 units across 328 entries. This
			// equals the sum of every length passed in the block, because no two ranges overlap
			// and none leaves a gap.
			return StringTable.Cache[11322] ?? StringTable.DecodeAndCache(11322, 284472, 64);
		}
	}
}
