using System.Collections.Generic;
using System.Linq;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;

namespace JalteTia.Editor.Commands
{
    /// <summary>Auxiliares da colagem: a verificação da área de transferência e a colocação do seu conteúdo no desenho.</summary>
    internal static class PasteClipSupport
    {
        public const string InsertionPrompt = "Especificar ponto de inserção:";

        /// <summary>A verificação comum às colagens: a área de transferência vazia dá a mesma mensagem para qualquer uma delas.</summary>
        public static bool TryGetContent(JalteTia.Editor.EditorSession session, out JalteTia.Core.Model.Document content)
        {
            // Reads the shared static content, so every paste sees the last COPYCLIP, CUTCLIP or
            // COPYBASE from any document.
            content = JalteTia.Editor.Commands.CadClipboard.Content;

            if (content == null)
            {
                session.WriteLine(aho.aqe.Il());
                return false;
            }

            return true;
        }

        /// <summary>As entidades da model space colada, transladadas de modo que a base de inserção caia sobre o ponto.</summary>
        public static IReadOnlyList<Entity> PlaceAligned(JalteTia.Core.Model.Document content, Vector3d point)
        {
            // The offset is point minus the insertion base. For example, base (10,5,0) and point
            // (100,50,0) move everything by (90,45,0).
            return LinearTransforms.Preview(content.ModelSpace.DrawOrder().ToList(), Matrix3d.Translation(point - content.Settings.InsertionBase), null);
        }

        /// <summary>
        /// Importa <paramref name="source"/> (via <see cref="DrawingExtractor.ImportEntities"/>) e coloca todas as entidades transladadas no alvo
        /// dentro de um único lote da transação.
        /// </summary>
        public static List<Entity> ImportInto(JalteTia.Editor.EditorSession session, Transaction transaction, JalteTia.Core.Model.Document source, Vector3d offset)
        {
            // All imported entities are added in one batch of the given transaction, not one by
            // one.
            return transaction.Batch(session.Document, () =>
            {
                Matrix3d translation = Matrix3d.Translation(offset);
                List<Entity> added = new();

                foreach (Entity entity in DrawingExtractor.ImportEntities(session.Document, source, source.ModelSpace.DrawOrder()))
                {
                    // Each entity is translated before it is added, so it enters the drawing
                    // already at its final position.
                    entity.TransformBy(translation);
                    added.Add(transaction.Add(entity));
                }

                return added;
            });
        }
    }
}
