namespace JalteTia.Core.Entities;

/// <summary>
/// Values are bit flags and combine, so None (zero) means no flag set rather than a separate mode.
/// </summary>
[Flags]
public enum AttributeModes
{
	/// <summary>
	/// Normal (prompted, visible) attribute.
	/// </summary>
	None = 0,

	/// <summary>
	/// Invisible attribute (still stored in the block reference).
	/// </summary>
	Invisible = 1,

	/// <summary>
	/// Constant attribute: value is fixed, not prompted at insert.
	/// </summary>
	Constant = 2,

	/// <summary>
	/// Prompt the user to verify the value at insert time.
	/// </summary>
	Verify = 4,

	/// <summary>
	/// Preset: value is pre-filled when inserting, not prompted.
	/// </summary>
	Preset = 8,
}

/// <summary>
/// Off, Normal and On take positions zero to two; reordering changes stored values.
/// </summary>
public enum AttributeDisplay
{
	Off,
	Normal,
	On,
}
