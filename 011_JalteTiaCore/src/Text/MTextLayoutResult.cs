using System.Collections.Generic;

namespace JalteTia.Core.Text
{
    /// <summary>
    /// Result of laying out a multi-line text.
    /// </summary>
    public sealed class MTextLayoutResult
    {
        /// <summary>Every placed text run.</summary>
        public List<MTextPlacedRun> Runs { get; } = new List<MTextPlacedRun>();

        /// <summary>Underlines/overlines.</summary>
        public List<MTextDecoration> Decorations { get; } = new List<MTextDecoration>();

        /// <summary>One entry per output line.</summary>
        public List<MTextLine> Lines { get; } = new List<MTextLine>();

        /// <summary>
        /// Overall extent of the laid-out block; set by the layout code, not computed from Runs or
        /// Lines, so the two can drift apart if edited separately.
        /// </summary>
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
