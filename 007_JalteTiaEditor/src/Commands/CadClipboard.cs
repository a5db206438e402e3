using System;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Editor.Commands
{
    /// <summary>
    /// A "área de transferência" de linha de comando: o que COPYCLIP/CUTCLIP/COPYBASE guardaram e o que a colagem usa.
    /// Estática — uma por processo, sobrevivendo à troca de documento.
    /// </summary>
    public static class CadClipboard
    {
        /// <summary>
        /// A seleção capturada, já extraída para um documento isolado. `null` quando a área de transferência está vazia.
        /// </summary>
        public static Document Content { get; private set; }

        /// <summary>
        /// O documento de origem no momento da captura.
        /// </summary>
        static WeakReference<Document> Source;

        /// <summary>
        /// Raised with a null sender after every Set and Clear.
        /// </summary>
        public static event EventHandler Changed;

        public static bool IsEmpty => Content == null;

        /// <summary>Captura <paramref name="entities"/> de <paramref name="source"/>, extraindo-as e guardando relativo a <paramref name="basePoint"/>.</summary>
        public static void Set(Document source, System.Collections.Generic.IReadOnlyList<Entity> entities, Vector3d basePoint)
        {
            Content = DrawingExtractor.Extract(source, entities, basePoint);
            // A weak reference, so the clipboard never keeps a closed source document alive.
            Source = new WeakReference<Document>(source);
            Changed?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Esvazia a área de transferência e esquece o documento de origem.
        /// </summary>
        public static void Clear()
        {
            Content = null;
            Source = null;
            Changed?.Invoke(null, EventArgs.Empty);
        }

        public static bool CameFrom(Document document)
        {
            // False after Clear, once the source has been collected, or for any other document
            // instance.
            return Source != null && Source.TryGetTarget(out var source) && ReferenceEquals(source, document);
        }

        /// <summary>O canto inferior-esquerdo da extensão geométrica da seleção.</summary>
        public static Vector3d LowerLeft(Document source, System.Collections.Generic.IReadOnlyList<Entity> entities)
        {
            // The extraction here is only for measuring extents and is discarded. The Z of the
            // corner is dropped, and an empty extent gives the origin.
            var extracted = DrawingExtractor.Extract(source, entities, Vector3d.Zero);
            var bounds = extracted.ComputeExtents();

            return bounds.IsEmpty ? Vector3d.Zero : new Vector3d(bounds.Min.X, bounds.Min.Y, 0);
        }
    }
}
