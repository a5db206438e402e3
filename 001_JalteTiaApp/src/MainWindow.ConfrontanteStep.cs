using Avalonia;
using Avalonia.Controls;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.App.Editing;
using JalteTia.Assistant;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Rendering;
using JalteTia.IO.Dxf;
using JalteTia.Core.Geometry;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{

    /// <summary>
    /// Immutable pair recording one step of the boundary trace; both indices are fixed at
    /// construction and never change afterwards.
    /// </summary>
    private sealed class ConfrontanteStep
    {

        /// <summary>
        /// Neither value is range-checked here, so callers must pass valid indices.
        /// </summary>
        public ConfrontanteStep(int vertex, int anchor)
        {
            Vertex = vertex;
            Anchor = anchor;
        }

        public int Vertex { get; }



        public int Anchor { get; }

        /// <summary>A step that ends at <paramref name="vertex"/> after taking <paramref name="sides"/>.</summary>
        public ConfrontanteStep(int vertex, IReadOnlyList<int> sides) : this(vertex, -1) => Sides = sides;

        /// <summary>The perimeter sides the step takes; none for a starting vertex.</summary>
        public IReadOnlyList<int> Sides { get; } = [];

    }

}
