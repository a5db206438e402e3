using SkiaSharp;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>The sheet formats on offer for the plans.</summary>
public static class PlanFormats
{
        /// <summary>Automatic choice of the format.</summary>
        public const string Auto = "auto";
        /// <summary>Size <c>A4</c>.</summary>
        public const string A4 = "A4";
        /// <summary>Size <c>A3</c>.</summary>
        public const string A3 = "A3";
        /// <summary>Size <c>A2</c>.</summary>
        public const string A2 = "A2";
        /// <summary>Size <c>A1</c>.</summary>
        public const string A1 = "A1";

        /// <summary>The offered formats, in offer order.</summary>
        public static IReadOnlyList<ReurbOption> All => Offers;

        /// <summary>The key if it names an offered format, else <see cref="Auto"/>.</summary>
        public static string Normalize(string key)
        {
                // Any unknown, null or empty key falls back to the automatic choice rather than
                // failing.
                return All.Any(o => o.Key == key) ? key : Auto;
        }

        /// <summary>The label of the key's format.</summary>
        public static string Label(string key)
        {
                // The key is normalized first, so an unknown key gets the automatic choice's
                // label.
                return ReurbLists.Label(All, Normalize(key));
        }

        /// <summary>The key of the format with the given label, else <see cref="Auto"/>.</summary>
        public static string KeyOf(string label)
        {
                // Matching is by exact label; the automatic choice's label is "Annex", not its
                // key.
                return All.FirstOrDefault(o => o.Label == label)?.Key ?? Auto;
        }

        /// <summary>The offers, the automatic choice first.</summary>
        private static readonly IReadOnlyList<ReurbOption> Offers =
        [
                new("auto", "Annex"),
                new("A4", "A4"),
                new("A3", "A3"),
                new("A2", "A2"),
                new("A1", "A1")
        ];
}

/// <summary>Placement of a plan on a sheet — page size, scale, and the areas
/// of its parts.</summary>
public sealed record UrbanLayout(SKSize Page, int Scale, bool SignaturesOnPlan, bool ExtraSheet,
        float SituationMm, float RowMm)
{
        /// <summary>The sheet's format name.</summary>
        public string Format => ReurbPlans.SheetName(Page);

        /// <summary>Whether the layout is a compacted one.</summary>
        public bool Compact { get; init; }

        /// <summary><see langword="true" /> when the sheet is taller than wide.</summary>
        public bool Portrait => Page.Height > Page.Width;

        /// <summary><see cref="Format"/>, with the orientation when the layout is compact.</summary>
        public string FormatText => Compact ? $"{Format}{(Portrait ? " perpendicular" : " horizontal")}" : Format;

        /// <summary>The area of the plan drawing.</summary>
        public SKRect Main { get; init; }

        /// <summary>The area of the information panel.</summary>
        public SKRect Info { get; init; }

        /// <summary>The area of the stamp.</summary>
        public SKRect Stamp { get; init; }

        /// <summary>Whether the tables go on a sheet of their own.</summary>
        public bool TablesApart { get; init; } = false;

        /// <summary>Whether the plan is split onto an extra sheet.</summary>
        public bool SplitApart { get; init; } = false;

        /// <summary>Whether the detail goes apart from the plan.</summary>
        public bool DetailApart { get; init; } = false;

        /// <summary>The number of annex sheets.</summary>
        public int AnnexSheets { get; init; } = 0;

        /// <summary>The layout's notes.</summary>
        public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

        /// <summary>The number of sheets: the plan, the split sheet and the annexes.</summary>
        public int SheetCount => 1 + (SplitApart ? 1 : 0) + AnnexSheets;

        /// <summary>The number of the first annex sheet.</summary>
        public int FirstAnnex =>
                SplitApart ? 3 : 2;
}
