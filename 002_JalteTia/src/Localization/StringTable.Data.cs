using System.Runtime.CompilerServices;

namespace Localization;

/// <summary>
/// The table's packed data and its decoder are not in the source, and none is written: an entry
/// that is not cached is answered with the name of the getter that asked for it, as the getters no
/// table holds are.
/// </summary>
internal partial class StringTable
{
	private static readonly string?[] Cache = new string?[17448];

	private static string DecodeAndCache(int id, int offset, int length, [CallerMemberName] string getter = "") =>
		Cache[id] = getter;
}
