/*
 * Implements a break command: the user picks one object, and the pick point becomes the first
 * break point unless a keyword asks for both points explicitly. RunAsync loops until a breakable
 * curve is picked, highlights it, gathers the points and clears the highlight in a finally block.
 * Break turns both points into curve parameters and chooses which pieces to keep. Commit replaces
 * the source entity with those pieces inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Geometry;
using JalteTia.Editor.Input;
using Strings = aho.aqe;

namespace JalteTia.Editor.Commands
{
    /// <summary>
    /// O comando BREAK — parte um objeto entre dois pontos.
    /// </summary>
    public sealed class BreakCommand : EditorCommand
    {
        public override string Name => Strings.RV();

        public override string LocalName => Strings.Rv();

        public override IReadOnlyList<string> Aliases => [Strings.jR()];

        public override string Description => Strings.RW();

        /// <summary>
        /// Keywords offered at the first-point prompt, parsed from two strings; Strings.Rx() is the
        /// one RunAsync checks before asking for a fresh first point.
        /// </summary>
        static readonly KeywordList Op = KeywordList.Parse(Strings.RX(), Strings.Rx());

        public const string SecondWithOption = "Especificar segundo ponto de quebra ou [Primeiro ponto]:";
        public const string First  = "Especificar primeiro ponto de quebra:";
        public const string Second = "Especificar segundo ponto de quebra:";

        public const string CannotBreak      = "O objeto não pode ser quebrado";
        public const string CannotBreakBlock = "Não é possível quebrar um bloco";
        public const string FullArc          = "O arco não pode ser completo (360 graus)";

        public override async Task RunAsync(EditorSession s)
        {
            PlanarCurve curve = null;
            var firstRaw = new Vector3d();

            // Repeats until the pick yields a curve: block references and objects that
            // PlanarCurve.From cannot convert print a message and ask again, while a cancelled
            // pick (null) ends the command before anything is highlighted.
            while (curve == null)
            {
                var picked = await ObjectSelector.PickOneAsync(s, PickFilters.Any, Strings.aar(), false);

                if (picked == null)
                {
                    return;
                }

                var (entity, pt) = picked.Value;

                // Blocos não podem ser quebrados.
                if (entity is Insert)
                {
                    s.WriteLine(Strings.aaS());
                    continue;
                }

                // Polilinhas 3D são recusadas aqui.
                curve = entity is Polyline { Is3D: true } ? null : PlanarCurve.From(entity);

                if (curve == null)
                {
                    s.WriteLine(Strings.aas());
                    continue;
                }

                firstRaw = pt;
                s.Ui.Highlight([curve.Source]);
            }

            try
            {
                // A point entered here is the second break point, and the first stays at the pick
                // point.
                var first = await s.GetPointAsync(new PointPrompt
                {
                    Message = Strings.aaT(), Keywords = Op, BasePoint = firstRaw,
                });

                Vector3d p1;

                if (first.IsKeyword(Strings.Rx()))
                {
                    var p = await s.GetPointAsync(new PointPrompt { Message = Strings.aat() });

                    if (!p.IsOk)
                    {
                        return;
                    }

                    p1 = p.Point;

                    var second = await s.GetPointAsync(new PointPrompt
                    {
                        Message = Strings.aaU(), BasePoint = p1,
                    });

                    if (!second.IsOk)
                    {
                        return;
                    }

                    // Reusing first lets the Break call read the second point from one variable
                    // whichever branch ran.
                    first = second;
                }
                else if (!first.IsOk)
                {
                    return;
                }
                else
                {
                    // Sem a opção, o primeiro ponto de quebra é o ponto em que o objeto foi selecionado.
                    p1 = firstRaw;
                }

                Break(s, curve, p1, first.Point);
            }
            finally
            {
                // O destaque é removido ao sair, tanto no sucesso quanto no cancelamento.
                s.Ui.Highlight(Array.Empty<Entity>());
            }
        }

        /// <summary>
        /// Maps both points to curve parameters with ParamOf and decides which slices survive: a
        /// closed curve keeps one piece, and an open curve keeps the two outer pieces.
        /// </summary>
        void Break(EditorSession s, PlanarCurve curve, Vector3d a, Vector3d b)
        {
            var ta = curve.ParamOf(a);
            var tb = curve.ParamOf(b);

            // Points at the same parameter, or at opposite ends of the seam, count as one break
            // point; with Count 4, ta 0 and tb 4 give |0 - 4| - 4 = 0.
            if (curve.Closed && (Math.Abs(ta - tb) < 1e-9 || Math.Abs(Math.Abs(ta - tb) - curve.Count) < 1e-9))
            {
                if (curve.Source is Circle)
                {
                    // Um círculo não pode ser quebrado num único ponto — recusar antes de abrir a transação.
                    s.WriteLine(Strings.Rw());
                    return;
                }

                // The closed curve is opened at ta into one piece that runs from ta around the
                // seam back to ta and covers the whole parameter range.
                var pieces = new List<(List<Seg>, bool)>
                {
                    (curve.Slice(ta, ta), false),
                };

                Commit(s, curve, pieces);
                return;
            }

            if (curve.Closed)
            {
                // Keeps the slice from tb round to ta, so the part from ta to tb is removed and
                // swapping the two picks removes the other side; with Count 4, ta 1 and tb 3, the
                // kept slice runs from 3 to 1.
                var pieces = new List<(List<Seg>, bool)> { (curve.Slice(tb, ta), false) };

                Commit(s, curve, pieces);
                return;
            }

            double lo, hi;

            // Orders the parameters so the open-curve slices come out the same whatever order the
            // points were picked in; with Count 3, ta 2.5 and tb 0.5 keep 0 to 0.5 and 2.5 to 3.
            if (ta <= tb)
            {
                lo = ta;
                hi = tb;
            }
            else
            {
                lo = tb;
                hi = ta;
            }

            // Curva aberta: ficam os dois pedaços fora do intervalo quebrado.
            var keep = new List<(List<Seg>, bool)>
            {
                (curve.Slice(0, lo), false),
                (curve.Slice(hi, curve.Count), false),
            };

            Commit(s, curve, keep);
        }

        void Commit(EditorSession s, PlanarCurve curve, List<(List<Seg> Edges, bool Reversed)> pieces)
        {
            // All pieces are written in one transaction named after the command; if SplitBoundary
            // throws, Commit is skipped and the using block disposes the transaction.
            using var t = s.StartTransaction(LocalName);
            JalteTia.Editing.GeometryHelper.SplitBoundary(t, curve.Source, pieces, true);
            t.Commit();
        }
    }
}
