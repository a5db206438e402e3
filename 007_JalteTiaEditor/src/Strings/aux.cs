/*
 * Serves numbered strings through StringTable accessors and declares the editor's fixed prompt
 * texts and enumerations. Each accessor reads one slot of the static aun array and calls auo only
 * when that slot is null. The accessors share aun as their only state, and none of them writes to
 * it, so whether a repeated call skips auo depends on auo. The remaining namespaces hold data with
 * no behaviour: Portuguese message constants, plain enums whose members count up from zero in
 * declaration order, and two flag enums, MatchProperties and OsnapModes, whose composite members
 * are fixed bit masks built from the single-bit ones.
 */
namespace JalteTia.Editor.Strings
{
	using System;
	using System.ComponentModel;
	using System.Runtime.Versioning;
	using System.Text.Json;
	internal partial class StringTable
	{
		/// <summary>
		/// Returns entry 3235, the first accessor in this run. In every accessor below, the number
		/// in the method name, the aun index and the first argument to auo are the same value.
		/// Copying an accessor therefore means changing all three together, or the name and the
		/// slot it reads will disagree.
		/// </summary>
		public static string String3235()
		{
			// The ?? operator evaluates auo only when aun[3235] is null, and a non-null slot is
			// returned as it is. Indexing happens before the null check, so an aun with 3235 or
			// fewer elements throws IndexOutOfRangeException here rather than falling back to auo.
			return StringTable.aun[3235] ?? StringTable.auo(3235, 67247, 26);
		}

		public static string String3236()
		{
			// The second argument follows from the accessor before it: 67247 + 26 from String3235
			// gives the 67273 used here. The same sum links every consecutive pair in this run.
			// Keeping that chain when an entry is added or its third argument changes means
			// adjusting the second argument of every accessor after it.
			return StringTable.aun[3236] ?? StringTable.auo(3236, 67273, 25);
		}

		public static string String3237()
		{
			return StringTable.aun[3237] ?? StringTable.auo(3237, 67298, 22);
		}

		public static string String3238()
		{
			return StringTable.aun[3238] ?? StringTable.auo(3238, 67320, 3);
		}

		public static string String3239()
		{
			return StringTable.aun[3239] ?? StringTable.auo(3239, 67323, 24);
		}

		public static string String3240()
		{
			return StringTable.aun[3240] ?? StringTable.auo(3240, 67347, 37);
		}

		public static string String3241()
		{
			return StringTable.aun[3241] ?? StringTable.auo(3241, 67384, 13);
		}

		public static string String3242()
		{
			return StringTable.aun[3242] ?? StringTable.auo(3242, 67397, 6);
		}

		public static string String3243()
		{
			return StringTable.aun[3243] ?? StringTable.auo(3243, 67403, 4);
		}

		public static string String3244()
		{
			return StringTable.aun[3244] ?? StringTable.auo(3244, 67407, 37);
		}

		public static string String3245()
		{
			return StringTable.aun[3245] ?? StringTable.auo(3245, 67444, 9);
		}

		public static string String3246()
		{
			return StringTable.aun[3246] ?? StringTable.auo(3246, 67453, 42);
		}

		public static string String3247()
		{
			return StringTable.aun[3247] ?? StringTable.auo(3247, 67495, 15);
		}

		public static string String3248()
		{
			return StringTable.aun[3248] ?? StringTable.auo(3248, 67510, 49);
		}

		public static string String3249()
		{
			return StringTable.aun[3249] ?? StringTable.auo(3249, 67559, 37);
		}

		public static string String3250()
		{
			return StringTable.aun[3250] ?? StringTable.auo(3250, 67596, 34);
		}

		public static string String3251()
		{
			return StringTable.aun[3251] ?? StringTable.auo(3251, 67630, 33);
		}

		public static string String3252()
		{
			return StringTable.aun[3252] ?? StringTable.auo(3252, 67663, 11);
		}

		public static string String3253()
		{
			return StringTable.aun[3253] ?? StringTable.auo(3253, 67674, 13);
		}

		public static string String3254()
		{
			return StringTable.aun[3254] ?? StringTable.auo(3254, 67687, 32);
		}

		public static string String3255()
		{
			return StringTable.aun[3255] ?? StringTable.auo(3255, 67719, 56);
		}

		public static string String3256()
		{
			return StringTable.aun[3256] ?? StringTable.auo(3256, 67775, 98);
		}

		public static string String3257()
		{
			return StringTable.aun[3257] ?? StringTable.auo(3257, 67873, 16);
		}

		public static string String3258()
		{
			// Its third argument, 2, is the smallest in this run, and 67889 + 2 gives the 67891
			// passed by String3259.
			return StringTable.aun[3258] ?? StringTable.auo(3258, 67889, 2);
		}

		public static string String3259()
		{
			return StringTable.aun[3259] ?? StringTable.auo(3259, 67891, 13);
		}

		public static string String3260()
		{
			return StringTable.aun[3260] ?? StringTable.auo(3260, 67904, 8);
		}

		public static string String3261()
		{
			return StringTable.aun[3261] ?? StringTable.auo(3261, 67912, 22);
		}

		public static string String3262()
		{
			return StringTable.aun[3262] ?? StringTable.auo(3262, 67934, 10);
		}

		public static string String3263()
		{
			return StringTable.aun[3263] ?? StringTable.auo(3263, 67944, 8);
		}

		public static string String3264()
		{
			return StringTable.aun[3264] ?? StringTable.auo(3264, 67952, 44);
		}

		public static string String3265()
		{
			return StringTable.aun[3265] ?? StringTable.auo(3265, 67996, 6);
		}

		public static string String3266()
		{
			return StringTable.aun[3266] ?? StringTable.auo(3266, 68002, 30);
		}

		public static string String3267()
		{
			return StringTable.aun[3267] ?? StringTable.auo(3267, 68032, 5);
		}

		public static string String3268()
		{
			return StringTable.aun[3268] ?? StringTable.auo(3268, 68037, 22);
		}

		public static string String3269()
		{
			return StringTable.aun[3269] ?? StringTable.auo(3269, 68059, 12);
		}

		public static string String3270()
		{
			return StringTable.aun[3270] ?? StringTable.auo(3270, 68071, 7);
		}

		public static string String3271()
		{
			return StringTable.aun[3271] ?? StringTable.auo(3271, 68078, 19);
		}

		public static string String3272()
		{
			return StringTable.aun[3272] ?? StringTable.auo(3272, 68097, 7);
		}

		public static string String3273()
		{
			return StringTable.aun[3273] ?? StringTable.auo(3273, 68104, 6);
		}

		public static string String3274()
		{
			return StringTable.aun[3274] ?? StringTable.auo(3274, 68110, 11);
		}

		public static string String3275()
		{
			return StringTable.aun[3275] ?? StringTable.auo(3275, 68121, 13);
		}

		public static string String3276()
		{
			return StringTable.aun[3276] ?? StringTable.auo(3276, 68134, 26);
		}

		public static string String3277()
		{
			return StringTable.aun[3277] ?? StringTable.auo(3277, 68160, 56);
		}

		public static string String3278()
		{
			return StringTable.aun[3278] ?? StringTable.auo(3278, 68216, 73);
		}

		public static string String3279()
		{
			return StringTable.aun[3279] ?? StringTable.auo(3279, 68289, 47);
		}

		public static string String3280()
		{
			return StringTable.aun[3280] ?? StringTable.auo(3280, 68336, 39);
		}

		public static string String3281()
		{
			return StringTable.aun[3281] ?? StringTable.auo(3281, 68375, 38);
		}

		public static string String3282()
		{
			return StringTable.aun[3282] ?? StringTable.auo(3282, 68413, 66);
		}

		public static string String3283()
		{
			return StringTable.aun[3283] ?? StringTable.auo(3283, 68479, 59);
		}

		public static string String3284()
		{
			return StringTable.aun[3284] ?? StringTable.auo(3284, 68538, 78);
		}

		public static string String3285()
		{
			return StringTable.aun[3285] ?? StringTable.auo(3285, 68616, 38);
		}

		public static string String3286()
		{
			return StringTable.aun[3286] ?? StringTable.auo(3286, 68654, 21);
		}

		public static string String3287()
		{
			return StringTable.aun[3287] ?? StringTable.auo(3287, 68675, 16);
		}

		public static string String3288()
		{
			return StringTable.aun[3288] ?? StringTable.auo(3288, 68691, 10);
		}

		public static string String3289()
		{
			return StringTable.aun[3289] ?? StringTable.auo(3289, 68701, 58);
		}

		public static string String3290()
		{
			return StringTable.aun[3290] ?? StringTable.auo(3290, 68759, 49);
		}

		public static string String3291()
		{
			return StringTable.aun[3291] ?? StringTable.auo(3291, 68808, 38);
		}

		public static string String3292()
		{
			return StringTable.aun[3292] ?? StringTable.auo(3292, 68846, 54);
		}

		public static string String3293()
		{
			return StringTable.aun[3293] ?? StringTable.auo(3293, 68900, 58);
		}

		public static string String3294()
		{
			return StringTable.aun[3294] ?? StringTable.auo(3294, 68958, 42);
		}

		public static string String3295()
		{
			return StringTable.aun[3295] ?? StringTable.auo(3295, 69000, 52);
		}

		public static string String3296()
		{
			return StringTable.aun[3296] ?? StringTable.auo(3296, 69052, 51);
		}

		public static string String3297()
		{
			return StringTable.aun[3297] ?? StringTable.auo(3297, 69103, 45);
		}

		public static string String3298()
		{
			return StringTable.aun[3298] ?? StringTable.auo(3298, 69148, 37);
		}

		public static string String3299()
		{
			return StringTable.aun[3299] ?? StringTable.auo(3299, 69185, 9);
		}

		public static string String3300()
		{
			return StringTable.aun[3300] ?? StringTable.auo(3300, 69194, 6);
		}

		public static string String3301()
		{
			return StringTable.aun[3301] ?? StringTable.auo(3301, 69200, 5);
		}

		public static string String3302()
		{
			return StringTable.aun[3302] ?? StringTable.auo(3302, 69205, 16);
		}

		public static string String3303()
		{
			return StringTable.aun[3303] ?? StringTable.auo(3303, 69221, 78);
		}

		public static string String3304()
		{
			return StringTable.aun[3304] ?? StringTable.auo(3304, 69299, 73);
		}

		public static string String3305()
		{
			return StringTable.aun[3305] ?? StringTable.auo(3305, 69372, 7);
		}

		public static string String3306()
		{
			return StringTable.aun[3306] ?? StringTable.auo(3306, 69379, 57);
		}

		public static string String3307()
		{
			return StringTable.aun[3307] ?? StringTable.auo(3307, 69436, 76);
		}

		public static string String3308()
		{
			return StringTable.aun[3308] ?? StringTable.auo(3308, 69512, 6);
		}

		public static string String3309()
		{
			return StringTable.aun[3309] ?? StringTable.auo(3309, 69518, 30);
		}

		public static string String3310()
		{
			return StringTable.aun[3310] ?? StringTable.auo(3310, 69548, 109);
		}

		public static string String3311()
		{
			return StringTable.aun[3311] ?? StringTable.auo(3311, 69657, 6);
		}

		public static string String3312()
		{
			return StringTable.aun[3312] ?? StringTable.auo(3312, 69663, 174);
		}

		public static string String3313()
		{
			// 182 is the largest third argument in this run; 69837 + 182 lands on 70019, the
			// second argument of String3314.
			return StringTable.aun[3313] ?? StringTable.auo(3313, 69837, 182);
		}

		public static string String3314()
		{
			return StringTable.aun[3314] ?? StringTable.auo(3314, 70019, 9);
		}

		public static string String3315()
		{
			return StringTable.aun[3315] ?? StringTable.auo(3315, 70028, 65);
		}

		public static string String3316()
		{
			return StringTable.aun[3316] ?? StringTable.auo(3316, 70093, 92);
		}

		public static string String3317()
		{
			return StringTable.aun[3317] ?? StringTable.auo(3317, 70185, 36);
		}

		public static string String3318()
		{
			return StringTable.aun[3318] ?? StringTable.auo(3318, 70221, 29);
		}

		public static string String3319()
		{
			return StringTable.aun[3319] ?? StringTable.auo(3319, 70250, 117);
		}

		public static string String3320()
		{
			// Equal neighbouring third arguments step the chain evenly: 70367 + 3 = 70370 for
			// String3321, then 70370 + 5 = 70375 and 70375 + 5 = 70380 for the next two accessors.
			return StringTable.aun[3320] ?? StringTable.auo(3320, 70367, 3);
		}

		public static string String3321()
		{
			return StringTable.aun[3321] ?? StringTable.auo(3321, 70370, 5);
		}

		public static string String3322()
		{
			return StringTable.aun[3322] ?? StringTable.auo(3322, 70375, 5);
		}

		public static string String3323()
		{
			return StringTable.aun[3323] ?? StringTable.auo(3323, 70380, 9);
		}

		public static string String3324()
		{
			return StringTable.aun[3324] ?? StringTable.auo(3324, 70389, 35);
		}

		public static string String3325()
		{
			return StringTable.aun[3325] ?? StringTable.auo(3325, 70424, 80);
		}

		public static string String3326()
		{
			return StringTable.aun[3326] ?? StringTable.auo(3326, 70504, 87);
		}

		public static string String3327()
		{
			return StringTable.aun[3327] ?? StringTable.auo(3327, 70591, 27);
		}

		public static string String3328()
		{
			return StringTable.aun[3328] ?? StringTable.auo(3328, 70618, 105);
		}

		public static string String3329()
		{
			return StringTable.aun[3329] ?? StringTable.auo(3329, 70723, 39);
		}

		public static string String3330()
		{
			return StringTable.aun[3330] ?? StringTable.auo(3330, 70762, 59);
		}

		public static string String3331()
		{
			return StringTable.aun[3331] ?? StringTable.auo(3331, 70821, 28);
		}

		public static string String3332()
		{
			return StringTable.aun[3332] ?? StringTable.auo(3332, 70849, 28);
		}

		public static string String3333()
		{
			return StringTable.aun[3333] ?? StringTable.auo(3333, 70877, 9);
		}

		public static string String3334()
		{
			return StringTable.aun[3334] ?? StringTable.auo(3334, 70886, 14);
		}

		public static string String3335()
		{
			return StringTable.aun[3335] ?? StringTable.auo(3335, 70900, 12);
		}

		public static string String3336()
		{
			return StringTable.aun[3336] ?? StringTable.auo(3336, 70912, 10);
		}

		public static string String3337()
		{
			return StringTable.aun[3337] ?? StringTable.auo(3337, 70922, 8);
		}

		public static string String3338()
		{
			return StringTable.aun[3338] ?? StringTable.auo(3338, 70930, 48);
		}

		public static string String3339()
		{
			return StringTable.aun[3339] ?? StringTable.auo(3339, 70978, 78);
		}

		public static string String3340()
		{
			return StringTable.aun[3340] ?? StringTable.auo(3340, 71056, 31);
		}

		public static string String3341()
		{
			return StringTable.aun[3341] ?? StringTable.auo(3341, 71087, 35);
		}

		public static string String3342()
		{
			return StringTable.aun[3342] ?? StringTable.auo(3342, 71122, 41);
		}

		public static string String3343()
		{
			return StringTable.aun[3343] ?? StringTable.auo(3343, 71163, 37);
		}

		public static string String3344()
		{
			return StringTable.aun[3344] ?? StringTable.auo(3344, 71200, 65);
		}

		public static string String3345()
		{
			return StringTable.aun[3345] ?? StringTable.auo(3345, 71265, 7);
		}

		public static string String3346()
		{
			return StringTable.aun[3346] ?? StringTable.auo(3346, 71272, 6);
		}

		public static string String3347()
		{
			return StringTable.aun[3347] ?? StringTable.auo(3347, 71278, 9);
		}

		public static string String3348()
		{
			return StringTable.aun[3348] ?? StringTable.auo(3348, 71287, 9);
		}

		public static string String3349()
		{
			return StringTable.aun[3349] ?? StringTable.auo(3349, 71296, 59);
		}

		public static string String3350()
		{
			return StringTable.aun[3350] ?? StringTable.auo(3350, 71355, 58);
		}

		public static string String3351()
		{
			return StringTable.aun[3351] ?? StringTable.auo(3351, 71413, 50);
		}

		public static string String3352()
		{
			return StringTable.aun[3352] ?? StringTable.auo(3352, 71463, 41);
		}

		public static string String3353()
		{
			return StringTable.aun[3353] ?? StringTable.auo(3353, 71504, 40);
		}

		public static string String3354()
		{
			return StringTable.aun[3354] ?? StringTable.auo(3354, 71544, 45);
		}

		public static string String3355()
		{
			return StringTable.aun[3355] ?? StringTable.auo(3355, 71589, 83);
		}

		public static string String3356()
		{
			return StringTable.aun[3356] ?? StringTable.auo(3356, 71672, 8);
		}

		public static string String3357()
		{
			return StringTable.aun[3357] ?? StringTable.auo(3357, 71680, 57);
		}

		public static string String3358()
		{
			return StringTable.aun[3358] ?? StringTable.auo(3358, 71737, 26);
		}

		public static string String3359()
		{
			return StringTable.aun[3359] ?? StringTable.auo(3359, 71763, 4);
		}

		public static string String3360()
		{
			return StringTable.aun[3360] ?? StringTable.auo(3360, 71767, 39);
		}

		public static string String3361()
		{
			return StringTable.aun[3361] ?? StringTable.auo(3361, 71806, 41);
		}

		public static string String3362()
		{
			return StringTable.aun[3362] ?? StringTable.auo(3362, 71847, 62);
		}

		public static string String3363()
		{
			return StringTable.aun[3363] ?? StringTable.auo(3363, 71909, 17);
		}

		public static string String3364()
		{
			return StringTable.aun[3364] ?? StringTable.auo(3364, 71926, 61);
		}

		public static string String3365()
		{
			return StringTable.aun[3365] ?? StringTable.auo(3365, 71987, 62);
		}

		public static string String3366()
		{
			return StringTable.aun[3366] ?? StringTable.auo(3366, 72049, 52);
		}

		public static string String3367()
		{
			return StringTable.aun[3367] ?? StringTable.auo(3367, 72101, 6);
		}

		public static string String3368()
		{
			return StringTable.aun[3368] ?? StringTable.auo(3368, 72107, 6);
		}

		public static string String3369()
		{
			return StringTable.aun[3369] ?? StringTable.auo(3369, 72113, 41);
		}

		public static string String3370()
		{
			return StringTable.aun[3370] ?? StringTable.auo(3370, 72154, 7);
		}

		public static string String3371()
		{
			return StringTable.aun[3371] ?? StringTable.auo(3371, 72161, 7);
		}

		public static string String3372()
		{
			return StringTable.aun[3372] ?? StringTable.auo(3372, 72168, 25);
		}

		public static string String3373()
		{
			return StringTable.aun[3373] ?? StringTable.auo(3373, 72193, 31);
		}

		public static string String3374()
		{
			// A long entry shifts its successor just as a short one does: 72224 + 118 = 72342 for
			// String3375.
			return StringTable.aun[3374] ?? StringTable.auo(3374, 72224, 118);
		}

		public static string String3375()
		{
			return StringTable.aun[3375] ?? StringTable.auo(3375, 72342, 5);
		}

		public static string String3376()
		{
			return StringTable.aun[3376] ?? StringTable.auo(3376, 72347, 7);
		}

		public static string String3377()
		{
			return StringTable.aun[3377] ?? StringTable.auo(3377, 72354, 3);
		}

		public static string String3378()
		{
			return StringTable.aun[3378] ?? StringTable.auo(3378, 72357, 4);
		}

		public static string String3379()
		{
			return StringTable.aun[3379] ?? StringTable.auo(3379, 72361, 8);
		}

		public static string String3380()
		{
			return StringTable.aun[3380] ?? StringTable.auo(3380, 72369, 28);
		}

		public static string String3381()
		{
			return StringTable.aun[3381] ?? StringTable.auo(3381, 72397, 53);
		}

		public static string String3382()
		{
			return StringTable.aun[3382] ?? StringTable.auo(3382, 72450, 74);
		}

		public static string String3383()
		{
			return StringTable.aun[3383] ?? StringTable.auo(3383, 72524, 79);
		}

		public static string String3384()
		{
			return StringTable.aun[3384] ?? StringTable.auo(3384, 72603, 41);
		}

		public static string String3385()
		{
			return StringTable.aun[3385] ?? StringTable.auo(3385, 72644, 14);
		}

		public static string String3386()
		{
			return StringTable.aun[3386] ?? StringTable.auo(3386, 72658, 64);
		}

		public static string String3387()
		{
			return StringTable.aun[3387] ?? StringTable.auo(3387, 72722, 8);
		}

		public static string String3388()
		{
			return StringTable.aun[3388] ?? StringTable.auo(3388, 72730, 7);
		}

		public static string String3389()
		{
			return StringTable.aun[3389] ?? StringTable.auo(3389, 72737, 57);
		}

		public static string String3390()
		{
			return StringTable.aun[3390] ?? StringTable.auo(3390, 72794, 3);
		}

		public static string String3391()
		{
			return StringTable.aun[3391] ?? StringTable.auo(3391, 72797, 66);
		}

		public static string String3392()
		{
			return StringTable.aun[3392] ?? StringTable.auo(3392, 72863, 31);
		}

		public static string String3393()
		{
			return StringTable.aun[3393] ?? StringTable.auo(3393, 72894, 7);
		}

		public static string String3394()
		{
			return StringTable.aun[3394] ?? StringTable.auo(3394, 72901, 25);
		}

		public static string String3395()
		{
			return StringTable.aun[3395] ?? StringTable.auo(3395, 72926, 29);
		}

		public static string String3396()
		{
			return StringTable.aun[3396] ?? StringTable.auo(3396, 72955, 103);
		}

		public static string String3397()
		{
			return StringTable.aun[3397] ?? StringTable.auo(3397, 73058, 12);
		}

		public static string String3398()
		{
			return StringTable.aun[3398] ?? StringTable.auo(3398, 73070, 53);
		}

		public static string String3399()
		{
			return StringTable.aun[3399] ?? StringTable.auo(3399, 73123, 36);
		}

		public static string String3400()
		{
			return StringTable.aun[3400] ?? StringTable.auo(3400, 73159, 20);
		}

		public static string String3401()
		{
			return StringTable.aun[3401] ?? StringTable.auo(3401, 73179, 63);
		}

		public static string String3402()
		{
			return StringTable.aun[3402] ?? StringTable.auo(3402, 73242, 13);
		}

		public static string String3403()
		{
			return StringTable.aun[3403] ?? StringTable.auo(3403, 73255, 40);
		}

		public static string String3404()
		{
			return StringTable.aun[3404] ?? StringTable.auo(3404, 73295, 17);
		}

		public static string String3405()
		{
			return StringTable.aun[3405] ?? StringTable.auo(3405, 73312, 12);
		}

		public static string String3406()
		{
			return StringTable.aun[3406] ?? StringTable.auo(3406, 73324, 66);
		}

		public static string String3407()
		{
			return StringTable.aun[3407] ?? StringTable.auo(3407, 73390, 46);
		}

		public static string String3408()
		{
			return StringTable.aun[3408] ?? StringTable.auo(3408, 73436, 46);
		}

		public static string String3409()
		{
			return StringTable.aun[3409] ?? StringTable.auo(3409, 73482, 30);
		}

		public static string String3410()
		{
			return StringTable.aun[3410] ?? StringTable.auo(3410, 73512, 37);
		}

		public static string String3411()
		{
			return StringTable.aun[3411] ?? StringTable.auo(3411, 73549, 23);
		}

		public static string String3412()
		{
			return StringTable.aun[3412] ?? StringTable.auo(3412, 73572, 30);
		}

		public static string String3413()
		{
			return StringTable.aun[3413] ?? StringTable.auo(3413, 73602, 9);
		}

		public static string String3414()
		{
			return StringTable.aun[3414] ?? StringTable.auo(3414, 73611, 35);
		}

		public static string String3415()
		{
			return StringTable.aun[3415] ?? StringTable.auo(3415, 73646, 43);
		}

		public static string String3416()
		{
			return StringTable.aun[3416] ?? StringTable.auo(3416, 73689, 28);
		}

		public static string String3417()
		{
			return StringTable.aun[3417] ?? StringTable.auo(3417, 73717, 35);
		}

		public static string String3418()
		{
			return StringTable.aun[3418] ?? StringTable.auo(3418, 73752, 13);
		}

		public static string String3419()
		{
			return StringTable.aun[3419] ?? StringTable.auo(3419, 73765, 43);
		}

		public static string String3420()
		{
			return StringTable.aun[3420] ?? StringTable.auo(3420, 73808, 6);
		}

		public static string String3421()
		{
			return StringTable.aun[3421] ?? StringTable.auo(3421, 73814, 9);
		}

		public static string String3422()
		{
			return StringTable.aun[3422] ?? StringTable.auo(3422, 73823, 53);
		}

		public static string String3423()
		{
			return StringTable.aun[3423] ?? StringTable.auo(3423, 73876, 33);
		}

		public static string String3424()
		{
			return StringTable.aun[3424] ?? StringTable.auo(3424, 73909, 57);
		}

		public static string String3425()
		{
			return StringTable.aun[3425] ?? StringTable.auo(3425, 73966, 6);
		}

		public static string String3426()
		{
			return StringTable.aun[3426] ?? StringTable.auo(3426, 73972, 5);
		}

		public static string String3427()
		{
			return StringTable.aun[3427] ?? StringTable.auo(3427, 73977, 38);
		}

		public static string String3428()
		{
			return StringTable.aun[3428] ?? StringTable.auo(3428, 74015, 50);
		}

		public static string String3429()
		{
			return StringTable.aun[3429] ?? StringTable.auo(3429, 74065, 93);
		}

		public static string String3430()
		{
			return StringTable.aun[3430] ?? StringTable.auo(3430, 74158, 90);
		}

		public static string String3431()
		{
			return StringTable.aun[3431] ?? StringTable.auo(3431, 74248, 27);
		}

		public static string String3432()
		{
			return StringTable.aun[3432] ?? StringTable.auo(3432, 74275, 5);
		}

		public static string String3433()
		{
			return StringTable.aun[3433] ?? StringTable.auo(3433, 74280, 4);
		}

		public static string String3434()
		{
			return StringTable.aun[3434] ?? StringTable.auo(3434, 74284, 4);
		}

		public static string String3435()
		{
			return StringTable.aun[3435] ?? StringTable.auo(3435, 74288, 7);
		}

		public static string String3436()
		{
			return StringTable.aun[3436] ?? StringTable.auo(3436, 74295, 16);
		}

		public static string String3437()
		{
			return StringTable.aun[3437] ?? StringTable.auo(3437, 74311, 47);
		}

		public static string String3438()
		{
			return StringTable.aun[3438] ?? StringTable.auo(3438, 74358, 45);
		}

		public static string String3439()
		{
			return StringTable.aun[3439] ?? StringTable.auo(3439, 74403, 42);
		}

		public static string String3440()
		{
			return StringTable.aun[3440] ?? StringTable.auo(3440, 74445, 35);
		}

		public static string String3441()
		{
			return StringTable.aun[3441] ?? StringTable.auo(3441, 74480, 3);
		}

		public static string String3442()
		{
			return StringTable.aun[3442] ?? StringTable.auo(3442, 74483, 49);
		}

		public static string String3443()
		{
			return StringTable.aun[3443] ?? StringTable.auo(3443, 74532, 99);
		}

		public static string String3444()
		{
			return StringTable.aun[3444] ?? StringTable.auo(3444, 74631, 11);
		}

		public static string String3445()
		{
			return StringTable.aun[3445] ?? StringTable.auo(3445, 74642, 4);
		}

		public static string String3446()
		{
			return StringTable.aun[3446] ?? StringTable.auo(3446, 74646, 4);
		}

		public static string String3447()
		{
			return StringTable.aun[3447] ?? StringTable.auo(3447, 74650, 7);
		}

		public static string String3448()
		{
			return StringTable.aun[3448] ?? StringTable.auo(3448, 74657, 6);
		}

		public static string String3449()
		{
			return StringTable.aun[3449] ?? StringTable.auo(3449, 74663, 26);
		}

		public static string String3450()
		{
			return StringTable.aun[3450] ?? StringTable.auo(3450, 74689, 37);
		}

		public static string String3451()
		{
			return StringTable.aun[3451] ?? StringTable.auo(3451, 74726, 54);
		}

		public static string String3452()
		{
			return StringTable.aun[3452] ?? StringTable.auo(3452, 74780, 67);
		}

		public static string String3453()
		{
			return StringTable.aun[3453] ?? StringTable.auo(3453, 74847, 27);
		}

		public static string String3454()
		{
			return StringTable.aun[3454] ?? StringTable.auo(3454, 74874, 38);
		}

		public static string String3455()
		{
			return StringTable.aun[3455] ?? StringTable.auo(3455, 74912, 55);
		}

		public static string String3456()
		{
			return StringTable.aun[3456] ?? StringTable.auo(3456, 74967, 27);
		}

		public static string String3457()
		{
			return StringTable.aun[3457] ?? StringTable.auo(3457, 74994, 38);
		}

		public static string String3458()
		{
			return StringTable.aun[3458] ?? StringTable.auo(3458, 75032, 55);
		}

		public static string String3459()
		{
			return StringTable.aun[3459] ?? StringTable.auo(3459, 75087, 93);
		}

		public static string String3460()
		{
			return StringTable.aun[3460] ?? StringTable.auo(3460, 75180, 35);
		}

		public static string String3461()
		{
			return StringTable.aun[3461] ?? StringTable.auo(3461, 75215, 78);
		}

		public static string String3462()
		{
			return StringTable.aun[3462] ?? StringTable.auo(3462, 75293, 66);
		}

		public static string String3463()
		{
			return StringTable.aun[3463] ?? StringTable.auo(3463, 75359, 75);
		}

		public static string String3464()
		{
			// 75434 + 162 = 75596, the second argument of String3465, so this entry alone moves
			// the chain forward by 162.
			return StringTable.aun[3464] ?? StringTable.auo(3464, 75434, 162);
		}

		public static string String3465()
		{
			return StringTable.aun[3465] ?? StringTable.auo(3465, 75596, 4);
		}

		public static string String3466()
		{
			return StringTable.aun[3466] ?? StringTable.auo(3466, 75600, 4);
		}

		public static string String3467()
		{
			return StringTable.aun[3467] ?? StringTable.auo(3467, 75604, 5);
		}

		public static string String3468()
		{
			return StringTable.aun[3468] ?? StringTable.auo(3468, 75609, 6);
		}

		public static string String3469()
		{
			return StringTable.aun[3469] ?? StringTable.auo(3469, 75615, 35);
		}

		public static string String3470()
		{
			return StringTable.aun[3470] ?? StringTable.auo(3470, 75650, 55);
		}

		public static string String3471()
		{
			return StringTable.aun[3471] ?? StringTable.auo(3471, 75705, 70);
		}

		public static string String3472()
		{
			return StringTable.aun[3472] ?? StringTable.auo(3472, 75775, 4);
		}

		public static string String3473()
		{
			return StringTable.aun[3473] ?? StringTable.auo(3473, 75779, 61);
		}

		public static string String3474()
		{
			return StringTable.aun[3474] ?? StringTable.auo(3474, 75840, 71);
		}

		public static string String3475()
		{
			return StringTable.aun[3475] ?? StringTable.auo(3475, 75911, 76);
		}

		public static string String3476()
		{
			return StringTable.aun[3476] ?? StringTable.auo(3476, 75987, 68);
		}

		public static string String3477()
		{
			return StringTable.aun[3477] ?? StringTable.auo(3477, 76055, 80);
		}

		public static string String3478()
		{
			return StringTable.aun[3478] ?? StringTable.auo(3478, 76135, 87);
		}

		public static string String3479()
		{
			return StringTable.aun[3479] ?? StringTable.auo(3479, 76222, 6);
		}

		public static string String3480()
		{
			return StringTable.aun[3480] ?? StringTable.auo(3480, 76228, 60);
		}

		public static string String3481()
		{
			return StringTable.aun[3481] ?? StringTable.auo(3481, 76288, 56);
		}

		public static string String3482()
		{
			return StringTable.aun[3482] ?? StringTable.auo(3482, 76344, 6);
		}

		public static string String3483()
		{
			return StringTable.aun[3483] ?? StringTable.auo(3483, 76350, 7);
		}

		public static string String3484()
		{
			return StringTable.aun[3484] ?? StringTable.auo(3484, 76357, 75);
		}

		public static string String3485()
		{
			return StringTable.aun[3485] ?? StringTable.auo(3485, 76432, 62);
		}

		public static string String3486()
		{
			// 76494 + 150 gives 76644 for String3487, the next accessor.
			return StringTable.aun[3486] ?? StringTable.auo(3486, 76494, 150);
		}

		public static string String3487()
		{
			return StringTable.aun[3487] ?? StringTable.auo(3487, 76644, 7);
		}

		public static string String3488()
		{
			return StringTable.aun[3488] ?? StringTable.auo(3488, 76651, 50);
		}

		public static string String3489()
		{
			return StringTable.aun[3489] ?? StringTable.auo(3489, 76701, 5);
		}

		public static string String3490()
		{
			return StringTable.aun[3490] ?? StringTable.auo(3490, 76706, 7);
		}

		public static string String3491()
		{
			return StringTable.aun[3491] ?? StringTable.auo(3491, 76713, 7);
		}

		public static string String3492()
		{
			return StringTable.aun[3492] ?? StringTable.auo(3492, 76720, 63);
		}

		public static string String3493()
		{
			return StringTable.aun[3493] ?? StringTable.auo(3493, 76783, 67);
		}

		public static string String3494()
		{
			return StringTable.aun[3494] ?? StringTable.auo(3494, 76850, 68);
		}

		public static string String3495()
		{
			return StringTable.aun[3495] ?? StringTable.auo(3495, 76918, 79);
		}

		public static string String3496()
		{
			return StringTable.aun[3496] ?? StringTable.auo(3496, 76997, 22);
		}

		public static string String3497()
		{
			return StringTable.aun[3497] ?? StringTable.auo(3497, 77019, 28);
		}

		public static string String3498()
		{
			return StringTable.aun[3498] ?? StringTable.auo(3498, 77047, 102);
		}

		public static string String3499()
		{
			return StringTable.aun[3499] ?? StringTable.auo(3499, 77149, 51);
		}

		public static string String3500()
		{
			return StringTable.aun[3500] ?? StringTable.auo(3500, 77200, 88);
		}

		public static string String3501()
		{
			return StringTable.aun[3501] ?? StringTable.auo(3501, 77288, 11);
		}

		public static string String3502()
		{
			return StringTable.aun[3502] ?? StringTable.auo(3502, 77299, 42);
		}

		public static string String3503()
		{
			return StringTable.aun[3503] ?? StringTable.auo(3503, 77341, 24);
		}

		public static string String3504()
		{
			return StringTable.aun[3504] ?? StringTable.auo(3504, 77365, 31);
		}

		public static string String3505()
		{
			return StringTable.aun[3505] ?? StringTable.auo(3505, 77396, 55);
		}

		public static string String3506()
		{
			return StringTable.aun[3506] ?? StringTable.auo(3506, 77451, 4);
		}

		public static string String3507()
		{
			return StringTable.aun[3507] ?? StringTable.auo(3507, 77455, 39);
		}

		public static string String3508()
		{
			return StringTable.aun[3508] ?? StringTable.auo(3508, 77494, 74);
		}

		public static string String3509()
		{
			return StringTable.aun[3509] ?? StringTable.auo(3509, 77568, 67);
		}

		public static string String3510()
		{
			return StringTable.aun[3510] ?? StringTable.auo(3510, 77635, 73);
		}

		public static string String3511()
		{
			// This is the last and highest accessor in the run, so aun needs at least 3512
			// elements for all 277 accessors from 3235 to 3511 to index without throwing. The
			// chain that starts at 67247 ends at 77708 + 66 = 77774, which is 10527 in total, the
			// sum of all third arguments here.
			return StringTable.aun[3511] ?? StringTable.auo(3511, 77708, 66);
		}
	}
}
namespace JalteTia.Editor
{
	using System;
	using JalteTia.Core.Geometry;
	using JalteTia.Core.Maths;
	using JalteTia.Editor.Commands;
	using JalteTia.Editor.Drafting;
	using JalteTia.Editor.Geometry;

	/// <summary>
	/// Holds the fixed Portuguese prompt and error texts as public const strings. C# copies a
	/// const's value into every assembly compiled against it, so an edit here reaches other
	/// assemblies only after they are rebuilt.
	/// </summary>
	public static class Messages
	{
		public const string InvalidPoint = "Ponto inválido.";
		public const string FromBase = "Ponto base:";
		public const string FromOffset = "<Deslocamento>:";
		public const string MidFirst = "Primeiro ponto do meio:";
		public const string MidSecond = "Segundo ponto do meio:";
		public const string TemporaryTrack = "Especificar ponto RASTOBJ temporário:";
		/// <summary>
		/// The trailing space belongs to the value, so text appended directly after it is already
		/// separated.
		/// </summary>
		public const string OsnapCurrent = "Modos de osnap atuais: ";
		public const string OsnapList = "Inserir lista de modos de snap ao objeto:";
		public const string OsnapInvalid = "Modos de snap ao objeto inválidos.";
		/// <summary>
		/// PointOrOption, AngleOrPoint, AnglePointOrOption and DistancePointOrOption are distinct
		/// strings, so each caller picks its wording by which constant it names.
		/// </summary>
		public const string PointOrOption = "Ponto ou opção necessário.";
		public const string InvalidOption = "Opção inválida.";
		public const string PositiveNonZero = "O valor deve ser positivo e diferente de zero.";
		public const string AngleOrPoint = "Requer um ângulo numérico válido ou segundo ponto.";
		public const string AnglePointOrOption = "Requer um ângulo numérico válido, segundo ponto ou opção.";
		public const string DistancePointOrOption = "Requer distância numérica, segundo ponto ou opção.";
		/// <summary>
		/// This is the only constant here that starts with a space, and that space is part of the
		/// value.
		/// </summary>
		public const string SecondPoint = " Especificar segundo ponto:";
		public const string Invalid = "*Inválido*";
	}
	/// <summary>
	/// Ok comes first and takes 0, so an unset PromptStatus field or default(PromptStatus) reads as
	/// Ok, not None.
	/// </summary>
	public enum PromptStatus
	{
		Ok,
		Keyword,
		None,
		/// <summary>
		/// Cancel is 3, the highest value. Inserting a member above it renumbers it, which matters
		/// wherever the number rather than the name is used.
		/// </summary>
		Cancel
	}
}
namespace JalteTia.Editor.Commands
{
    using System;
    using JalteTia.Core.Geometry;
    using JalteTia.Core.Graphics;
    using JalteTia.Core.Primitives;
    using JalteTia.Editor.Input;

    /// <summary>
    /// Above is 0, so default(DrawOrderMove) is Above; Back is the last member at 3.
    /// </summary>
    public enum DrawOrderMove
	{
		Above,
		Under,
		Front,
		Back
	}
	/// <summary>
	/// Stretch takes 0 and is the value of an unassigned GripMode, and Mirror is 4.
	/// </summary>
	public enum GripMode
	{
		Stretch,
		Move,
		Rotate,
		Scale,
		Mirror
	}
	/// <summary>
	/// These texts are public const strings too, so callers in other assemblies keep the old text
	/// until they are recompiled.
	/// </summary>
	public static class LayoutMessages
	{
		public const string ModelTab = "** Comando não permitido na guia 'Modelo' **";
		public const string AlreadyModel = "Já está no espaço do modelo.";
		public const string AlreadyPaper = "Já está no espaço do papel.";
		public const string RegenModel = "Regenerando modelo.";
		public const string RegenLayout = "Regenerando layout.";
		public const string NoViewports = "Não há viewports ativas do espaço do modelo.";
		public const string NotAvailable = "Esta opção ainda não está disponível no Umbrella.";
	}
	/// <summary>
	/// [Flags] lets these values combine with |. The single properties own one distinct bit each,
	/// 23 in all, from Color at 0x1 to VisualStyle at 0x400000.
	/// </summary>
	[Flags]
	public enum MatchProperties
	{
		/// <summary>
		/// None is 0, so (value &amp; None) != 0 is never true and value.HasFlag(None) is always
		/// true. Test for no properties with == None.
		/// </summary>
		None = 0,
		/// <summary>
		/// Color through PlotStyle are the eight lowest bits, 0x1 to 0x80, and together they make
		/// up Basic.
		/// </summary>
		Color = 1,
		Layer = 2,
		LineType = 4,
		LineTypeScale = 8,
		LineWeight = 0x10,
		Transparency = 0x20,
		Thickness = 0x40,
		PlotStyle = 0x80,
		/// <summary>
		/// Dimension, at 0x100, is the first bit of Special and sits one step above PlotStyle, the
		/// top bit of Basic.
		/// </summary>
		Dimension = 0x100,
		Text = 0x200,
		Hatch = 0x400,
		Polyline = 0x800,
		Viewport = 0x1000,
		Table = 0x2000,
		Material = 0x4000,
		MultiLeader = 0x8000,
		ShadowDisplay = 0x10000,
		CenterObject = 0x20000,
		TableStyle = 0x40000,
		TextStyle = 0x80000,
		Dimstyle = 0x100000,
		MlRoundSpace = 0x200000,
		VisualStyle = 0x400000,
		/// <summary>
		/// 0xff is exactly Color through PlotStyle. For example, Basic &amp; ~PlotStyle = 0x7f
		/// keeps the other seven basic properties.
		/// </summary>
		Basic = 0xff,
		/// <summary>
		/// Special is every bit from 0x100 to 0x400000, so it has no bits in common with Basic.
		/// </summary>
		Special = Dimension | Text | Hatch | Polyline | Viewport | Table | Material | MultiLeader | ShadowDisplay | CenterObject | TableStyle | TextStyle | Dimstyle | MlRoundSpace | VisualStyle,
		/// <summary>
		/// All is the union of Basic and Special, which is 0x7fffff. A new single-bit property above
		/// 0x400000 must also be added to Special for All to include it.
		/// </summary>
		All = Basic | Special,
		/// <summary>
		/// Works out to 0x1F1F: the five basic bits Color to LineWeight (0x1F) plus Dimension to
		/// Viewport (0x1F00). Transparency, Thickness and PlotStyle are in Basic but not here, so
		/// Basic &amp; ~Supported = 0xE0 names exactly those three. Special &amp; ~Supported =
		/// 0x7FE000 names Table through VisualStyle.
		/// </summary>
		Supported = Color | Layer | LineType | LineTypeScale | LineWeight | Dimension | Text | Hatch | Polyline | Viewport
	}
	/// <summary>
	/// StretchVertex is 0 and therefore the default, while the separate Stretch member is 3; the
	/// two are distinct values.
	/// </summary>
	public enum PolylineGripAction
	{
		StretchVertex,
		AddVertex,
		RemoveVertex,
		Stretch,
		ConvertToArc,
		ConvertToLine
	}
}
namespace JalteTia.Editor.Drafting
{
	using System;

	using JalteTia.Core.Geometry;
	using JalteTia.Core.Graphics;
	using JalteTia.Core.Maths;
	using JalteTia.Core.Primitives;
	using JalteTia.Editor.Input;
	using JalteTia.Rendering;
	/// <summary>
	/// [Flags] set with 14 single-bit snap modes from Endpoint (0x1) to Parallel (0x2000), one
	/// further bit Disabled (0x4000), and two masks, Supported and Tracked.
	/// </summary>
	[Flags]
	public enum OsnapModes
	{
		/// <summary>
		/// None is 0, so HasFlag(None) is true for any value. Compare with == None to test for an
		/// empty mode set.
		/// </summary>
		None = 0,
		Endpoint = 1,
		Midpoint = 2,
		Center = 4,
		Node = 8,
		Quadrant = 0x10,
		Intersection = 0x20,
		Insertion = 0x40,
		Perpendicular = 0x80,
		Tangent = 0x100,
		Nearest = 0x200,
		GeometricCenter = 0x400,
		ApparentIntersection = 0x800,
		Extension = 0x1000,
		Parallel = 0x2000,
		/// <summary>
		/// Disabled is the one bit above Supported, so it can be set alongside any mode combination
		/// without altering which mode bits are present.
		/// </summary>
		Disabled = 0x4000,
		/// <summary>
		/// 0x3FFF covers every bit from Endpoint to Parallel and leaves out Disabled. For example,
		/// (Endpoint | Disabled) &amp; Supported = 0x4001 &amp; 0x3FFF = 0x0001, which is Endpoint
		/// alone.
		/// </summary>
		Supported = 0x3FFF,
		/// <summary>
		/// 0x3800 = ApparentIntersection 0x800 | Extension 0x1000 | Parallel 0x2000, the top three
		/// bits of Supported. For Endpoint | Extension = 0x1001, masking with Tracked gives 0x1000,
		/// so that set contains one tracked mode.
		/// </summary>
		Tracked = 0x3800
	}
}
namespace JalteTia.Editor.Geometry
{
	/// <summary>
	/// None is 0, so an unset CornerFailure reads as no failure. Parallel, Diverge, NoValidFillet
	/// and TooLarge are 1 to 4.
	/// </summary>
	public enum CornerFailure
	{
		None,
		Parallel,
		Diverge,
		NoValidFillet,
		TooLarge
	}
}
namespace JalteTia.Editor.Input
{
	using System;
	using System.Text.Json;
	using System.Threading.Tasks;
	using JalteTia.Core.Geometry;
	using JalteTia.Core.Maths;
	using JalteTia.Editor.Commands;
	using JalteTia.Editor.Drafting;
	using JalteTia.Editor.Geometry;

	/// <summary>
	/// Polar is 0 and the default while None is 2, so an unassigned DynamicDimensions means Polar
	/// rather than None.
	/// </summary>
	public enum DynamicDimensions
	{
		Polar,
		Rectangle,
		None,
		/// <summary>
		/// PolarAt is 3 because it follows None; its number comes from its position, not from any
		/// link to Polar.
		/// </summary>
		PolarAt
	}
	/// <summary>
	/// Last is 0, so the default value is Last rather than a particular tab; the named tabs run
	/// from ObjectSnap at 1 to Selection at 7.
	/// </summary>
	public enum DraftingSettingsTab
	{
		Last,
		ObjectSnap,
		PolarTracking,
		DynamicInput,
		SnapAndGrid,
		Coordinates,
		Options,
		Selection
	}
	/// <summary>
	/// Text is 0 and the default, and the kinds run up to Button at 6.
	/// </summary>
	public enum FormFieldKind
	{
		Text,
		Number,
		Choice,
		Check,
		MultiChoice,
		Info,
		Button
	}
	/// <summary>
	/// Move is 0, so an unset phase reads as Move; Cancel is the last member at 3.
	/// </summary>
	public enum FormPictureGesturePhase
	{
		Move,
		Drop,
		Click,
		Cancel
	}
	/// <summary>
	/// None is 0 and the default, followed by Click at 1 and Drag at 2.
	/// </summary>
	public enum FormPictureGrab
	{
		None,
		Click,
		Drag
	}
	/// <summary>
	/// Ok is 0 and the default, and the nine actions run up to RecreateBoundary at 8.
	/// </summary>
	public enum HatchDialogAction
	{
		Ok,
		PickPoints,
		SelectObjects,
		RemoveBoundaries,
		ViewSelections,
		PickOrigin,
		Inherit,
		Preview,
		RecreateBoundary
	}
	/// <summary>
	/// Pattern is 0 and the default; Gradient is last at 3.
	/// </summary>
	public enum HatchDialogKind
	{
		Pattern,
		UserDefined,
		Solid,
		Gradient
	}
	/// <summary>
	/// None is 0 and the default, and the four real orders are Back 1, Front 2, BehindBoundary 3
	/// and InFrontOfBoundary 4.
	/// </summary>
	public enum HatchDrawOrder
	{
		None,
		Back,
		Front,
		BehindBoundary,
		InFrontOfBoundary
	}
	/// <summary>
	/// Text is 0 and the default, and None sits in the middle at 4. Moving or removing None would
	/// renumber Points, Length, Line and Entity, which are now 5 to 8.
	/// </summary>
	public enum InputKind
	{
		Text,
		Point,
		Corner,
		Selection,
		None,
		Points,
		Length,
		Line,
		Entity
	}
	/// <summary>
	/// Object is 0 and the default, and Region is 3.
	/// </summary>
	public enum PickTarget
	{
		Object,
		Segment,
		Vertex,
		Region
	}
	/// <summary>
	/// Auto is 0, so an unset SelectionArea means Auto; Window is 1 and Crossing is 2.
	/// </summary>
	public enum SelectionArea
	{
		Auto,
		Window,
		Crossing
	}
}
namespace JalteTia.Editor.Lots
{
	using System;

	using JalteTia.Core.Model;
	using JalteTia.Core.Geometry;
	using JalteTia.Core.Maths;

	/// <summary>
	/// Full is 0 and the default, while None is last at 5, so an unassigned CenterFit reads as
	/// Full, not None.
	/// </summary>
	public enum CenterFit
	{
		Full,
		Reduced,
		Restacked,
		NumberOnly,
		Leader,
		None
	}
	/// <summary>
	/// Regular is 0 and the default, Irregular is 1 and Critical is 2, so a numeric comparison
	/// follows declaration order.
	/// </summary>
	public enum LotClass
	{
		Regular,
		Irregular,
		Critical
	}
	/// <summary>
	/// NotRegistered is 0, so an unset LotIssueKind reads as NotRegistered. The fourteen kinds run
	/// from 0 to 13, with QuadraOverLabel last.
	/// </summary>
	public enum LotIssueKind
	{
		NotRegistered,
		DuplicateNumber,
		MissingNumber,
		InvalidNumber,
		OutOfOrder,
		AreaMismatch,
		StaleLabels,
		DuplicateSide,
		LooseText,
		LooseDimension,
		DuplicateQuadra,
		StaleQuadra,
		StaleAnnotation,
		QuadraOverLabel
	}
	/// <summary>
	/// Number is 0 and the default, and the six kinds run up to Occupant at 5.
	/// </summary>
	public enum LotTextKind
	{
		Number,
		Area,
		Quadra,
		Side,
		Perimeter,
		Occupant
	}
}
