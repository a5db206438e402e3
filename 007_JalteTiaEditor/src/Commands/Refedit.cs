using JalteTia;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JalteTia.Editor.Commands
{
    /// <summary>
    /// The session-scoped reference-edit state behind refedit/refclose. The
    /// chosen insert's referenced block definition is edited in place;
    /// <see cref="ToBlock"/> maps drawing coordinates back into block
    /// coordinates so an added entity lands inside the block;
    /// <see cref="Before"/> is the model-space snapshot taken when the edit
    /// was opened.
    /// </summary>
    public sealed class RefEditState
    {
        internal RefEditState(Insert insert, Matrix3d toBlock,
            HashSet<Entity> before, bool wasInvisible)
        {
            Insert = insert; ToBlock = toBlock; Before = before;
            WasInvisible = wasInvisible;
        }

        public Insert Insert { get; }
        internal Matrix3d ToBlock { get; }
        internal HashSet<Entity> Before { get; }
        internal bool WasInvisible { get; }
    }

    /// <summary>
    /// REFEDIT — open one block reference for in-place editing. Only a
    /// single, uniform, non-external plain block insert qualifies; the
    /// insert is then drawn invisible (the block at its insertion transform
    /// plus whatever is added in edit mode replaces it, so no double draw).
    /// </summary>
    public sealed class RefeditCommand : EditorCommand
    {
        public override string Name => Str.Xtt;
        public override string LocalName => Str.Xtu;
        public override string Description => Str.Xtv;

        public override async Task RunAsync(EditorSession s)
        {
            var doc = s.Document;
            // A session holds one open reference edit; it blocks a new one only while its insert
            // is still in model space.
            if (s.RefEdit is { } open
                && doc.ModelSpace.Entities.Contains(open.Insert))
            {
                s.WriteLine(Str.Xts + open.Insert.Block.Name + Str.Xu); return;
            }
            s.RefEdit = null;   // stale state: the insert was erased or replaced

            var p = await ObjectSelector.PickOneAsync(s, PickFilters.Any, Str.Xtw);
            if (p is null) return;
            if (p.Value.Item1 is not Insert ins
                || ins.ColumnCount != 1 || ins.RowCount != 1
                || ins.Block.IsXref)
            { s.WriteLine(Str.Xtx); return; }
            // Mirrored scales pass because absolute values are compared; the tolerance is
            // relative, e.g. X=1000 allows a difference up to 1e-6.
            if (System.Math.Abs(System.Math.Abs(ins.Scale.X)
                                - System.Math.Abs(ins.Scale.Y))
                > 1e-9 * System.Math.Max(1, System.Math.Abs(ins.Scale.X)))
            { s.WriteLine(Str.Xty); return; }

            // Only the first transform is used, which matches the single-row, single-column check
            // above.
            var toBlock = ins.GetBlockTransforms().First();
            // The snapshot is taken before the block copies are added, so those copies count as
            // edited content at close.
            var before = new HashSet<Entity>(doc.ModelSpace.Entities,
                ReferenceEqualityComparer.Instance);
            using var tr = s.StartTransaction(LocalName);
            foreach (var e in ins.Block.DrawOrder())
            {
                var draw = LinearTransforms.CloneForDocument(e, doc);
                LinearTransforms.TransformOne(draw, toBlock, s.TextOptions);
                tr.Add(draw);
            }
            // The original visibility is kept so closing restores it rather than forcing the
            // insert visible.
            bool wasInvisible = ins.IsInvisible;
            // Modify is recorded before the property changes so undo can restore the prior state.
            tr.Modify(ins);
            ins.IsInvisible = true;
            tr.Commit();
            // The inverse maps drawing coordinates back into block coordinates when content is
            // saved.
            s.RefEdit = new RefEditState(ins, toBlock.Inverse(), before,
                wasInvisible);
            s.WriteLine(Str.Xtz + ins.Block.Name + Str.Xu2);
        }
    }

    /// <summary>
    /// REFCLOSE — close the current reference edit, optionally committing
    /// the edited content back into the block (and every reference to it).
    /// </summary>
    public sealed class RefcloseCommand : EditorCommand
    {
        private static readonly KeywordList Kw = KeywordList.Parse(Str.Xu0, Str.Xu1);

        public override string Name => Str.Xu3;
        public override string LocalName => Str.Xu4;
        public override string Description => Str.Xu5;

        public override async Task RunAsync(EditorSession s)
        {
            var doc = s.Document;
            // State whose insert has been erased is cleared here, the same as having no edit open.
            if (s.RefEdit is not RefEditState open
                || !doc.ModelSpace.Entities.Contains(open.Insert))
            {
                s.RefEdit = null;
                s.WriteLine(Str.Xu6); return;
            }
            var r = await s.GetKeywordAsync(new KeywordPrompt
            {
                Message = Str.Xu7, Keywords = Kw,
                Default = Str.Xu9
            });
            if (r.IsCancel) return;

            // Everything added since opening, including the drawn block copies, becomes the new
            // content; anything removed during the edit is simply absent.
            var edited = doc.ModelSpace.DrawOrder().Where(e => !open.Before.Contains(e)).ToList();
            using var tr = s.StartTransaction(LocalName);
            // Only the saving keyword rewrites the definition; any other choice discards the edit
            // but still erases the temporary content.
            if (r.Keyword == Str.Xu9)
            {
                var content = new List<Entity>();
                foreach (var e in edited)
                {
                    var def = BlockCommand.CloneForDefinition(e, doc);
                    // Each copy is moved back into block coordinates so it lands at the same place
                    // inside the definition.
                    LinearTransforms.TransformOne(def, open.ToBlock, s.TextOptions);
                    content.Add(def);
                }
                BlockSupport.Replace(tr, open.Insert.Block,
                    open.Insert.Block.BasePoint, content);
            }
            // The temporary entities are erased whether saved or discarded, so the insert alone
            // shows the block again.
            if (edited.Count > 0) tr.Erase(edited);
            tr.Modify(open.Insert);
            open.Insert.IsInvisible = open.WasInvisible;
            tr.Commit();
            // State is cleared only after commit; a cancelled prompt above leaves the edit open.
            s.RefEdit = null;
            s.WriteLine(r.Keyword == Str.Xu9
                ? Str.Xu8 + open.Insert.Block.Name + Str.Vr
                : Str.Xtm2);
        }
    }
}
