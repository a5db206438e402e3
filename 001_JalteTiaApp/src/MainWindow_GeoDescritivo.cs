/*
 * Adds three geodesic actions to the main window: assigning a polyline's confronting side to a
 * stretch of perimeter edges, editing the descriptive text templates, and georeferencing a
 * situation image. The first two read the perimeter state with GeoPerimeter.Read and stop early
 * when the document has none. They write changes inside a named document transaction, commit it,
 * and then reload the geo panel. Each dialog is shown through an optional delegate on the window
 * when one is set, and otherwise as a modal ShowDialog. The image routine is static and writes its
 * result next to the image file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Core;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Editor.Sheets;
using JalteTia.Geo;

using JalteTia.Assistant.Engineering;
namespace JalteTia.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// Perimetro geodesico: oferece TODOS os vertices como opcao; o ponto clicado na
        /// geometria define o lado de partida E o sentido (mais perto do inicio → cresce
        /// pelo final; senao pelo inicio). Confronto ja usado por OUTRO lado avisa e
        /// pede confirmacao antes de associar o trecho.
        /// </summary>
        private async Task StampGeoPerimeterAsync(JalteTia.Core.Entities.Polyline polyline, JalteTia.Core.Geometry.Vector3d clicado)
        {
            if (!TryDocument(out var document, out var editor)) { return; }
            var perimetro = GeoPerimeter.Read(document);
            if (perimetro is null) { return; }
            var n = perimetro.Vertices.Count;
            var vertices = polyline.GetVerticesWcs().ToList();
            // The perimeter vertex lying on a point of the polyline (within the pick tolerance), or null.
            int? Dentro(JalteTia.Core.Geometry.Vector3d p)
            {
                // FirstOrDefault uses -1 as its default because 0 is a valid index; the
                // lowest-indexed vertex within tolerance wins.
                var i = Enumerable.Range(0, n).FirstOrDefault(k => JalteTia.Core.Geometry.Vector3d.Distance(perimetro.Vertices[k].Position, p) <= editor.Ui.PickTolerance, -1);
                return i < 0 ? null : i;
            }
            var iA = Dentro(vertices[0]);
            var iB = Dentro(vertices[^1]);
            // Both polyline ends must snap to perimeter vertices, and to different ones.
            if (iA is null || iB is null || iB == iA) { WriteLine("Perimetro: selecione um segmento entre dois pontos da mesma propriedade."); return; }
            // The side name comes from the Side entry of the polyline's Assoc app data when
            // present, otherwise from the side at iA. The side actually assigned (lado) is always
            // the side at iA.
            var nomeMarcado = System.Text.Json.Nodes.JsonNode.Parse(polyline.GetAppData(Assoc))?[Side]?.GetValue<string>() ?? perimetro.Sides[iA.Value].Name;
            var lado = perimetro.Sides[iA.Value];
            var direto = GeoPerimeter.Path(n, iA.Value, iB.Value, forward: true); // edges iA→iB
            // A tie counts as nearer the end. For example, a click 2 units from the last vertex
            // and 5 from the first makes iA the entry. A click nearer the first vertex makes iB
            // the entry.
            var daEntrada = Dist(clicado, vertices[^1]) <= Dist(clicado, vertices[0]);
            int novaEntrada = daEntrada ? iA.Value : iB.Value;
            // The only preview is a circle of twice the pick tolerance, with colour index 2,
            // centred on the entry vertex.
            var trecho = new[] { new Circle(document.CurrentLayer, perimetro.Vertices[novaEntrada].Position, editor.Ui.PickTolerance * 2) { Color = CadColor.FromIndex(2) } };
            // The status line shows the path length from the entry to the opposite endpoint, or
            // "trajeto" when ComprimentoCaminho returns null. Vertex numbers are shown 1-based.
            var prompt = new PointPrompt { Message = $"Clique o 1ponto de ENTRADA do perimetro — mais perto de {(daEntrada ? "" : "a inicia42")} {nomeMarcado} 【Objeto】.", ObjectCursor = true, PickVertices = perimetro.Vertices.Select(v => new Editor.Input.PickVertex(v.Position)).ToList(), FindVertex = perimetro.Find, Preview = _ => trecho, DottedPreview = p => null, Status = () => $".sentido — saindo pela borda {nomeMarcado}: 2{(perimetro.ComprimentoCaminho(novaEntrada, daEntrada ? iB.Value : iA.Value)?.ToString()) ?? "trajeto"} ({novaEntrada + 1}…{(daEntrada ? iB.Value : iA.Value) + 1})." };
            var result = await editor.GetPointAsync(prompt);
            if (!result.IsOk) { return; }
            // An explicit vertex pick wins. Otherwise the point snaps to the nearest vertex within
            // the larger of the pick and aperture tolerances, giving -1 when there is none.
            var pick = result.Pick >= 0 ? result.Pick : NearestVertex(perimetro, result.Point, Math.Max(editor.Ui.PickTolerance, editor.Ui.ApertureTolerance)) ?? -1;
            if (pick < 0 || pick == novaEntrada) { WriteLine("Perimetro: indique o vertice de saida do perimetro."); return; }
            var caminho = GeoPerimeter.Path(n, novaEntrada, pick, forward: true);
            // Except takes set differences and also drops duplicates. With direto {1,2} and
            // caminho {1,2,3,4}, novoTrecho is {3,4} and removidos is empty. With caminho {1},
            // removidos is {2}. The two lists never share an edge.
            var novoTrecho = caminho.Except(direto).ToList();
            var removidos = direto.Except(caminho).ToList();
            // Only newly added edges are checked for conflicts with sides other than nomeMarcado.
            var conflitos = GeoPerimeter.Conflicts(perimetro, novoTrecho, nomeMarcado);
            if (conflitos.Count > 0)
            {
                var msg = GeoPerimeter.ConflictText(perimetro, conflitos) + "Confirma alterar a propriedade?";
                WriteLine(msg);
                // Sim (padrao) associa o trecho inteiro; Isolar mantém os vigentes.
                string resp = await AskYesNoIsolateAsync(msg);
                if (resp == "Isolar")
                {
                    // Mantém vigentes os vértices já confrontantes do trecho novo.
                    var intrusos = conflitos.SelectMany(c => c.Stretch.Sides(n)).ToHashSet();
                    novoTrecho = novoTrecho.Where(i => !intrusos.Contains(i)).ToList();
                }
                else if (resp != "Sim")
                {
                    WriteLine("Perimetro: alteracao cancelada.");
                    return;
                }
            }
            using (var transaction = document.StartTransaction("Associar segmento"))
            {
                // Removed edges are paired with a null side, new edges with lado, and both go to
                // Assign in a single call within one transaction.
                GeoPerimeter.Assign(editor, transaction, perimetro, removidos.Select(i => (i, default(GeoSide)!)).Concat(novoTrecho.Select(i => (i, lado))));
                transaction.Commit();
            }
            GaW.ClearSelection();
            // The stretch is named from iA to the picked vertex when entering at iA, otherwise
            // from the picked vertex to iB.
            WriteLine($".perimetro: borda {nomeMarcado} associada entre {perimetro.Vertices[daEntrada ? iA.Value : pick].Name} e {perimetro.Vertices[daEntrada ? pick : iB.Value].Name}.");
            _geoPanel?.Reload();
        }

        /// <summary>
        /// Modelos de texto do descritivo: dialogo modal com os campos personalizados
        /// do documento; persiste no documento ao confirmar.
        /// </summary>
        private async Task DescritivoTemplatesAsync()
        {
            if (!TryDocument(out var document, out _, mutates: true)) { return; }
            var state = GeoPerimeter.Read(document);
            if (state is null) { WriteLine(".descritivomodelo: abra um documento com o geodesico."); return; }
            var dlg = new DescritivoTemplatesWindow(state.Settings.Templates, state.Sides, Descritivo.CustomFields(state.Sides));
            // When DescritivoTemplatesDialog is set, it shows the dialog instead of a ShowDialog
            // owned by this window. Focus returns to GaW whether or not the user confirmed.
            var confirmado = DescritivoTemplatesDialog is not null ? await DescritivoTemplatesDialog(dlg) : await dlg.ShowDialog<bool>(this);
            GaW.Focus();
            if (!confirmado) { return; }
            var templates = dlg.Result!;
            // Equal templates skip the transaction entirely. A null result reactivates the
            // defaults, as the final message reports.
            if (Equals(templates, state.Settings.Templates)) { WriteLine(".descritivomodelo: modelos sem alteracoes."); return; }
            using (var tx = document.StartTransaction("Modelos do descritivo"))
            {
                GeoPerimeter.SetTemplates(tx, state, templates);
                tx.Commit();
            }
            _geoPanel?.Reload();
            // The state is re-read after the commit so paragraph counts reflect the new templates.
            // Each group that yields no paragraphs adds to the warning count.
            state = GeoPerimeter.Read(document);
            var emBranco = GeoPerimeter.Groups(state!).Count(g => Descritivo.Paragraphs(state!, g).Count == 0);
            WriteLine(".descritivomodelo: " + (templates is null ? "padrao reativado." : "por documento aplicado.") + (emBranco > 0 ? $" Atencao: {emBranco} confrontante(s) sem vizinho tera o paragrafo omitido — associe o pertencente no perimetro para completar." : string.Empty));
        }

        /// <summary>
        /// Imagem de situacao do documento: o utilizador georreferencia a imagem indicando
        /// vertices nomeados das glebas; o resultado e gravado junto ao ficheiro da imagem.
        /// </summary>
        private static async Task<bool> ConfigurarSituacaoAsync(Document document, string imagem, IReadOnlyList<GeoGleba> glebas, MainWindow host, Window owner)
        {
            var path = GeoSheetBlocks.ResolveImage(document, imagem);
            // The size is read only for an existing file. A missing file or an unreadable size
            // returns false without opening a dialog.
            var size = File.Exists(path) ? ProjectStamp.PixelSize(path) : null;
            if (size is null) { return false; }
            var quadro = GeoSheetBlocks.Frame(document);
            var metrosPorUnidade = PaperUnits.MetersPerUnit(document);
            // Known points are the named vertices of every gleba, keeping the first occurrence of
            // each name and only X and Y.
            var conhecidos = glebas
                .SelectMany(g => g.State.Vertices)
                .Where(v => !string.IsNullOrEmpty(v.Name))
                .DistinctBy(v => v.Name)
                .Select(v => new GeoKnownPoint(v.Name, v.Position.X, v.Position.Y))
                .ToList();
            Avalonia.Media.Imaging.Bitmap? bitmap = null;
            // A load failure of these kinds leaves bitmap null. The dialog still opens with the
            // pixel size, and using accepts null.
            try { bitmap = new Avalonia.Media.Imaging.Bitmap(path); } catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException) { }
            using (bitmap)
            {
                var dlg = new GeoImageGeorefWindow(bitmap, new Avalonia.PixelSize(size.Value.Item1, size.Value.Item2), conhecidos);
                // Returns false on cancel or when the dialog produced no World; only otherwise is
                // the georeference written beside the image.
                if (!(host.GeoImageGeorefDialog is not null ? await host.GeoImageGeorefDialog(dlg) : await dlg.ShowDialog<bool>(owner)) || dlg.World is not { } w) { return false; }
                GeoSituationMap.Write(path, w);
                return true;
            }
        }
    }
}
