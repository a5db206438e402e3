namespace JalteTia.Geo.Sigef
{
    /// <summary>
    /// A single cell of an OpenDocument spreadsheet: the string shown on
    /// screen (<see cref="Text"/>), the stored value (<see cref="Data"/>),
    /// the declared value type (<see cref="ValueType"/>) and the typed number
    /// when the cell declares one (<see cref="Number"/>).
    /// </summary>
    public readonly record struct OdsCell(
        string Text,
        string Data,
        string ValueType,
        double? Number)
    {
        /// <summary>
        /// Number is null here, so the empty cell declares no number.
        /// </summary>
        public static readonly OdsCell Empty = new(string.Empty, string.Empty, string.Empty, default);

        /// <summary>True when the cell carries neither display text nor data.</summary>
        public bool IsEmpty => Text.Length == 0 && Data.Length == 0;
    }
}
