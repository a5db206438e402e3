using JalteTia;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;

namespace JalteTia.Editor.Commands
{
    /// <summary>
    /// Session state of an open block-definition edit: the document, the
    /// block name, the target definition and the disposable
    /// <see cref="Working"/> copy the edit runs against.
    /// </summary>
    public sealed class BlockEditorState
    {
        internal BlockEditorState(Document doc, string name,
            BlockDefinition target, BlockDefinition working)
        {
            // The handler subscribed here must be removed through Dispose, or the document keeps
            // this state alive and keeps marking it dirty.
            Document = doc; Name = name; Target = target; Working = working;
            // Any document change marks the session dirty.
            doc.Changed += MarkDirty;
        }

        public Document Document { get; }
        public string Name { get; }
        /// <summary>The session's current target definition.</summary>
        public BlockDefinition Target { get; internal set; }
        public BlockDefinition Working { get; }
        /// <summary>Set on any document change.</summary>
        public bool IsDirty { get; internal set; }

        /// <summary>
        /// Any change sets the flag, including ones unrelated to the block being edited; nothing
        /// shown clears it.
        /// </summary>
        private void MarkDirty(object? sender, DocumentChange e) => IsDirty = true;

        internal void Dispose() => Document.Changed -= MarkDirty;
    }
}
