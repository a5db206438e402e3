using SkiaSharp;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>One cell of the stamp's table — a label over a value.</summary>
/// <param name="Label">The label of the cell.</param>
/// <param name="Value">The value written below it.</param>
/// <param name="Weight">How much of its row's width this field takes.</param>
public sealed record StampField(string Label, string Value, float Weight = 1);

/// <summary>What the stamp of a sheet shows: the title, the sheet number,
/// the rows of the table and the technician who signs it.</summary>
public sealed class StampSpec
{
        /// <summary>The title of the work.</summary>
        public required string Title { get; init; }

        /// <summary>The sheet number.</summary>
        public string Sheet { get; init; } = "1/1";

        /// <summary>The rows of the table, each a line of fields.</summary>
        public IReadOnlyList<IReadOnlyList<StampField>> Rows { get; init; }
                = Array.Empty<IReadOnlyList<StampField>>();

        /// <summary>The preparer's name.</summary>
        public string Technician { get; init; } = string.Empty;

        /// <summary>The title, e.g. <c>Architect</c>.</summary>
        public string TechnicianTitle { get; init; } = string.Empty;

        /// <summary>The technician's registration number.</summary>
        public string TechnicianRegistry { get; init; } = string.Empty;

        /// <summary>The work record number.</summary>
        public string Art { get; init; } = string.Empty;

        /// <summary>Whether the technician signs on this sheet.</summary>
        public bool SignsHere { get; init; } = true;
}
