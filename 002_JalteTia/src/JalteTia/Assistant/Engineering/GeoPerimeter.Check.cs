/*
 * Builds the pre-save review of a surveyed perimeter and writes edited sides back into the
 * drawing. Check reads the perimeter state once and runs a fixed series of tests over its
 * vertices, sides, point data, descriptive texts, the Sigef report, the area and the sheet pages.
 * It returns every result as a labelled item with a status and the vertex or side indices to
 * highlight. AreaItem builds the area line and is also usable on its own. ApplyEdits stores new
 * sides on the polyline, then rebuilds side lines, point records and labels from a state that
 * carries those sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo.Points;
using JalteTia.Geo.Sigef;

namespace JalteTia.Assistant.Engineering
{
    /// <summary>
    /// A revisão do perímetro antes da gravação.
    /// </summary>
    public static partial class GeoPerimeter
    {
        /// <summary>
        /// A revisão do polígono que já foi lido.
        /// </summary>
        public static GeoCheck Check(Document d)
        {
            // Read returns null when the drawing holds no perimeter; every later step depends on
            // the state being present.
            var state = Read(d, null);
            if (state is null)
            {
                // With no state the result carries a null state and a single error item, so
                // callers must handle a GeoCheck without a GeoState.
                return new GeoCheck(null, new[]
                {
                    new GeoCheckItem("Vértices", GeoCheckStatus.Error,
                        "não há um perímetro nesta mesa.", Array.Empty<int>())
                });
            }

            var items = new List<GeoCheckItem>();
            var v = state.Vertices;
            int n = v.Count;
            // Positions are taken in stored vertex order, so indices returned by the PerimeterMath
            // helpers refer to this same order.
            var points = v.Select(x => x.Position).ToList();

            // 1. Vértices suficientes e fechamento.
            items.Add(n >= 3 && state.Polyline!.IsClosed
                ? new GeoCheckItem("Vértices", GeoCheckStatus.Ok, $"{n} vértices, fecho exato.", Array.Empty<int>())
                : new GeoCheckItem("Vértices", GeoCheckStatus.Error,
                    "o perímetro não pode ser lido.", Array.Empty<int>()));

            // 2. Ordem e partida.
            var order = PerimeterMath.Order(points, state.Settings!.Start, state.Settings!.Clockwise);
            // These two labels only fill the message text; the comparison below uses the settings
            // directly.
            string ccw = state.Settings!.Clockwise ? "horário" : "anti-horário";
            string pto = state.Settings!.Start == PerimeterStart.First
                ? "Primeiro Ponto" : "Partida";
            // The stored order passes only when the computed order is exactly 0, 1, …, n-1;
            // otherwise the warning highlights order[0], the vertex the computed order would start
            // from.
            items.Add(order.SequenceEqual(Enumerable.Range(0, n))
                ? new GeoCheckItem("Ordem", GeoCheckStatus.Ok,
                    "Ordem preservada: " + ccw + ", com " + pto, Array.Empty<int>())
                : new GeoCheckItem("Ordem", GeoCheckStatus.Warning,
                    $"A leitura sugere uma ordem diferente ({ccw}, {pto}); a gravação preserva" +
                    " a ordem escolhida no mouse.", new[] { order[0] }));

            // 3. Auto-interseção.
            var crossings = PerimeterMath.SelfIntersections(points);
            // Each crossing is a pair of side indices; both sides of every pair are highlighted,
            // so one side can appear more than once.
            items.Add(crossings.Count > 0
                ? new GeoCheckItem("Interseção", GeoCheckStatus.Error,
                    "o perímetro cruza a si mesmo em " +
                    JoinLimited(crossings.Select(c =>
                        state.SideName(c.Item1) + "\u00d7" + state.SideName(c.Item2))),
                    crossings.SelectMany(c => new[] { c.Item1, c.Item2 }).ToList())
                : new GeoCheckItem("Interseção", GeoCheckStatus.Ok,
                    "sem auto-interseção.", Array.Empty<int>()));

            // 4. Lados curtos ou vértices repetidos.
            var tiny = PerimeterMath.CloseVertices(points, 2.0 / PaperUnits.MetersPerUnit(d));
            // The 2 m limit is turned into drawing units by dividing by metres per unit: at 0.001
            // m per unit the limit is 2000 units. A zero or negative length is reported as an
            // error, treated as a repeated vertex; any other short side only warns.
            items.Add(tiny.Count > 0
                ? new GeoCheckItem("Comprimento",
                    tiny.Any(t => t.Item3 <= 0) ? GeoCheckStatus.Error : GeoCheckStatus.Warning,
                    "lado curto em " +
                    JoinLimited(tiny.Select(t => $"{state.SideName(t.Item1)}\u2192{state.SideName(t.Item2)} {t.Item3:0.##} m")),
                    tiny.SelectMany(t => new[] { t.Item1, t.Item2 }).ToList())
                : new GeoCheckItem("Comprimento", GeoCheckStatus.Ok,
                    "sem lado abaixo de 2 m.", Array.Empty<int>()));

            // 5. Vértices sem ponto de campo.
            var msVertices = v.Where(x => x.Insert is null).ToList();
            // A vertex without an Insert has no field point attached, and each one is listed by
            // its Index.
            items.Add(msVertices.Count > 0
                ? new GeoCheckItem("Vértices", GeoCheckStatus.Error,
                    $"{msVertices.Count} pontos-limite precisam conservar a posição do Marco S/M:",
                    msVertices.Select(x => x.Index).ToList())
                : new GeoCheckItem("Vértices", GeoCheckStatus.Ok,
                    "nenhum dos pontos-limite dados em campo foi movido.", Array.Empty<int>()));

            // 6. Lados sem confrontante.
            var unnamed = Enumerable.Range(0, n).Where(i => string.IsNullOrWhiteSpace(state.Sides[i].Name)).ToList();
            // The Ok message counts confrontantes separately from sides, because several sides can
            // share one confrontante.
            items.Add(unnamed.Count > 0
                ? new GeoCheckItem("Confrontantes", GeoCheckStatus.Error,
                    SideCount(unnamed.Count) + " sem confrontante: " + JoinLimited(unnamed.Select(state.SideName)),
                    unnamed)
                : new GeoCheckItem("Confrontantes", GeoCheckStatus.Ok,
                    $"{n} lados, {state.Confrontantes.Count} confrontantes.", Array.Empty<int>()));

            // 7. Lados sem tipo de limite.
            var labelled = Enumerable.Range(0, n).Where(i => state.LimitOf(i) is null).ToList();
            // Despite its name, the list holds the sides whose limit type cannot be resolved; the
            // item is only a warning because saving regenerates the names.
            items.Add(labelled.Count == 0
                ? new GeoCheckItem("Rotulagem", GeoCheckStatus.Ok,
                    "os rótulos batem com os vértices.", Array.Empty<int>())
                : new GeoCheckItem("Rotulagem", GeoCheckStatus.Warning,
                    SideCount(labelled.Count) + " com rótulo que não bate com os vértices" +
                    " - gravar regenera os nomes.", labelled));

            // 8. Precisão horizontal dos pontos-limite: limites naturais e artificiais têm tolerâncias diferentes.
            var lowPrecision = new List<int>();
            var unreadPrecision = new List<int>();
            // Only vertices with point data are tested. Points with no precision go to a separate
            // list, reported further below, and not to the failure list.
            foreach (var x in v.Where(x => x.Point is not null))
            {
                var limit = SigefCatalog.Limit(state.LimitOf(x.Index));
                // The natural tolerance applies only when the side's limit resolves to a catalogue
                // entry that is not artificial. An unknown limit falls back to the artificial
                // tolerance.
                double maximum = limit is not null && !limit.IsArtificial
                    ? IncraPrecision.Natural : IncraPrecision.Artificial;
                if (x.Point!.HorizontalPrecision is not { } precision) unreadPrecision.Add(x.Index);
                else if (precision > maximum)
                    lowPrecision.Add(x.Index);
            }
            items.Add(lowPrecision.Count == 0
                ? new GeoCheckItem("Precisão", GeoCheckStatus.Ok,
                    "os pontos-limite têm a precisão para um Marco S/A.", Array.Empty<int>())
                : new GeoCheckItem("Precisão", GeoCheckStatus.Error,
                    "precisão acima do exigido em " +
                    JoinLimited(lowPrecision.Select(i => v[i].Point!.Name)), lowPrecision));

            // These vertices have an inserted block but no point data. When any exist they take
            // the whole "Dados do ponto" item as an error and hide the missing-precision warning.
            var unknownPoints = v.Where(x => x.Insert is not null && x.Point is null).Select(x => x.Index).ToList();
            items.Add(unknownPoints.Count > 0
                ? new GeoCheckItem("Dados do ponto", GeoCheckStatus.Error,
                    "precisão ausente para " +
                    JoinLimited(unknownPoints.Select(i => (i + 1).ToString(culture))), unknownPoints)
                : unreadPrecision.Count > 0
                    ? new GeoCheckItem("Dados do ponto", GeoCheckStatus.Warning,
                        "precisão não informada em " +
                        JoinLimited(unreadPrecision.Select(i => v[i].Point!.Name)), unreadPrecision)
                    : new GeoCheckItem("Dados do ponto", GeoCheckStatus.Ok,
                        "os pontos-limite têm precisão gravada.", Array.Empty<int>()));

            // 9. Pontos-limite com o mesmo nome.
            var names = PointSurvey.Points(d).Select(p => p.Item2.Name).ToList();
            // The match is made on names, compared case-insensitively against all survey points in
            // the document. A name found more than once flags the vertex, even if the points are
            // not at the same position.
            var duplicates = v.Where(x => x.Point is not null
                    && names.Count(name => string.Equals(name, x.Point.Name, StringComparison.OrdinalIgnoreCase)) > 1)
                .Select(x => x.Index).ToList();
            items.Add(duplicates.Count == 0
                ? new GeoCheckItem("Duplicados", GeoCheckStatus.Ok,
                    "não há pontos-limite empilhados no mesmo lugar.", Array.Empty<int>())
                : new GeoCheckItem("Duplicados", GeoCheckStatus.Error,
                    "pontos-limite empilhados: " +
                    JoinLimited(duplicates.Select(i => v[i].Point!.Name).Distinct()), duplicates));

            // 10. Confrontantes com matrícula e sem CNS.
            var withoutCns = Enumerable.Range(0, n)
                .Where(i => !string.IsNullOrWhiteSpace(state.Sides[i].Matricula) && string.IsNullOrWhiteSpace(state.Sides[i].Cns))
                .ToList();
            // From here on several checks add an item only when something is wrong; a clean result
            // leaves no entry.
            if (withoutCns.Count > 0)
            {
                items.Add(new GeoCheckItem("Matrícula", GeoCheckStatus.Warning,
                    "matrícula sem CNS em: " + JoinLimited(withoutCns.Select(i => state.Sides[i].Name).Distinct()),
                    withoutCns));
            }

            // 11. Confrontantes com dados faltando.
            var incompleteGroups = Groups(state)
                .Select(group => (Group: group, Missing: Descritivo.Of(group.Data).Unanswered))
                .Where(x => x.Missing.Count > 0).ToList();
            if (incompleteGroups.Count > 0)
            {
                // Stretch.Sides takes n, so a stretch can be turned into the side indices it
                // covers within this perimeter.
                var groupSides = incompleteGroups.SelectMany(x => x.Group.Stretches.SelectMany(t => t.Sides(n))).ToList();
                items.Add(new GeoCheckItem("Confrontação", GeoCheckStatus.Warning,
                    "dados faltando para: " +
                    JoinLimited(incompleteGroups.Select(x => x.Group.Name + " (" + string.Join(", ", x.Missing) + ")")),
                    groupSides));
            }

            // 12. Lados que pedem revisão.
            var review = Enumerable.Range(0, n).Where(i => state.Sides[i].NeedsReview).ToList();
            if (review.Count > 0)
            {
                items.Add(new GeoCheckItem("Revisão", GeoCheckStatus.Warning,
                    "revise os confrontantes: " + JoinLimited(review.Select(i => state.Sides[i].Name).Distinct()),
                    review));
            }

            // 13. Descritivos de cada confrontação.
            var templates = Descritivo.TemplatesOf(state);
            var customFields = Descritivo.CustomFields(state.Sides);
            // Unlike the check above, this one uses the document templates and custom fields, so a
            // group can pass the data check and still fail here.
            var descriptions = Groups(state)
                .Select(group => (Group: group, Text: Descritivo.Of(group.Data, templates, customFields)))
                .Where(x => x.Text.Missing.Count > 0).ToList();
            if (descriptions.Count > 0)
            {
                var descriptionSides = descriptions.SelectMany(x => x.Group.Stretches.SelectMany(t => t.Sides(n))).ToList();
                items.Add(new GeoCheckItem("Descritivos", GeoCheckStatus.Warning,
                    "descritivo incompleto para: " + JoinLimited(descriptions.Select(x => x.Group.Name)),
                    descriptionSides));
            }

            // 14. Relatório Sigef.
            var report = SigefSheet.Read(d, state).Report;
            var errors = report.Issues.Where(issue => issue.Severity == SigefSeverity.Error).ToList();
            // The bounds test also filters out issues with no vertex, since comparing a null index
            // is false.
            var errorVertices = errors
                .Where(issue => issue.VertexIndex >= 0 && issue.VertexIndex < n)
                .Select(issue => issue.VertexIndex!.Value)
                .Distinct().ToList();
            // A clean report is Ok only with zero warnings. A report that is not clean is an error
            // only if it has error-severity issues, otherwise a warning.
            items.Add(report.Clean
                ? new GeoCheckItem("Sigef",
                    report.WarningCount == 0 ? GeoCheckStatus.Ok : GeoCheckStatus.Warning,
                    "Sigef: " + report.Summary, Array.Empty<int>())
                : new GeoCheckItem("Sigef",
                    errors.Count > 0 ? GeoCheckStatus.Error : GeoCheckStatus.Warning,
                    "Sigef: " + report.Summary + " - veja a planilha Sigef.", errorVertices));

            // AreaItem always adds exactly one area item, whether or not SGL data exists.
            items.Add(AreaItem(state));

            // 15. Moldura e carimbo em toda página ativa.
            var pages = GeoSheet.Pages(d);
            // Frame and stamp checks run only when the document has sheet pages, so a drawing
            // without pages gets no Moldura or Carimbo item.
            if (pages.Count > 0)
            {
                var missing = GeoSheet.StampMissing(d);
                items.Add(missing.Count == 0
                    ? new GeoCheckItem("Moldura", GeoCheckStatus.Ok,
                        "carimbo em todas as páginas.", Array.Empty<int>())
                    : new GeoCheckItem("Moldura", GeoCheckStatus.Warning,
                        $"{missing.Count} página(s) sem o carimbo: {JoinLimited(missing.Select(m => m.Label))}",
                        Array.Empty<int>()));
                var problems = GeoSheetBlocks.Problems(d);
                items.Add(problems.Count == 0
                    ? new GeoCheckItem("Carimbo", GeoCheckStatus.Ok,
                        "carimbo e vizinhos íntegros em todas as páginas.", Array.Empty<int>())
                    : new GeoCheckItem("Carimbo", GeoCheckStatus.Warning,
                        "bloco do carimbo ou vizinho do carimbo com problema: " + JoinLimited(problems),
                        Array.Empty<int>()));
            }

            var boundary = CadastroBoundary.CheckItem(d, state);
            // The cadastro boundary check may return nothing, and then no item is added.
            if (boundary is { }) items.Add(boundary);

            return new GeoCheck(state, items);
        }

        /// <summary>A área em m² e em hectares.</summary>
        public static string FormatArea(double squareMeters) =>
            squareMeters.ToString("0.##", culture) + " m² (" + (squareMeters / 10000.0).ToString("0.####", culture) + " ha)";

        /// <summary>A área convencional (SGL) e a área na projeção.</summary>
        public static GeoCheckItem AreaItem(GeoState state)
        {
            // The projected area is always given in hectares with up to four decimals, e.g.
            // 123456.7 m² gives 12.3457.
            string projected = "Área na projeção " +
                (state.PlaneArea / 10000.0).ToString("0.####", culture) + " ha";
            var sgl = state.Sgl;
            // Without SGL data the item falls back to the plane area and length and warns.
            if (sgl is null)
                return new GeoCheckItem("SGL-22", GeoCheckStatus.Warning,
                    $"área convencional indisponível: {FormatArea(state.PlaneArea)} na projeção, perímetro " +
                    $"{state.PlaneLength.ToString("0.##", culture)} m; incline o letreiro ou reabra as coordenadas para obter a área horizontal reduzida.",
                    Array.Empty<int>());
            string facts = $"Área {FormatArea(sgl.Area)}, perímetro {sgl.Perimeter.ToString("0.##", culture)} m. " +
                projected + ".";
            // When SGL data exists but its UsedHeight flag is false, the item is a warning instead
            // of Ok.
            return sgl.UsedHeight
                ? new GeoCheckItem("SGL-22", GeoCheckStatus.Ok, facts, Array.Empty<int>())
                : new GeoCheckItem("SGL-22", GeoCheckStatus.Warning,
                    facts + " Sem oldura de fact: área convencional sem barrage (fator 1).", Array.Empty<int>());
        }

        /// <summary>Grava os lados editados no perímetro e atualiza linhas, pontos e rótulos.</summary>
        private static void ApplyEdits(EditorSession session, Transaction tx, GeoState state, IReadOnlyList<GeoSide> sides)
        {
            // ApplyEdits reads the document for the unit scale used by the rebuilt state.
            var document = session.Document;
            // The polyline is enlisted in the transaction before its app data is replaced, so the
            // change belongs to this transaction.
            tx.Modify(state.Polyline, null);
            // Settings and the new sides are serialised together under one record name, replacing
            // the stored record.
            state.Polyline.SetAppData(RecordName, SerializeSettings(state.Settings, sides));
            // A fresh state is built with the edited sides and the current unit scale. Line, point
            // and label updates below then read the new names and limit types, not the old ones.
            var updated = new GeoState(state.Polyline, state.Settings, state.Vertices, sides,
                PaperUnits.MetersPerUnit(document), state.ToGeo);
            RebuildSideLines(session, tx, updated);
            // Only vertices with an inserted block get a point edit, each carrying the limit type
            // resolved for its index in the updated state.
            var edits = updated.Vertices
                .Where(x => x.Insert is not null)
                .Select(x => new PointEdit(x.Insert!, updated.LimitOf(x.Index)))
                .ToList();
            PointSurvey.Update(session, tx, edits, false);
            // Labels are arranged last, after points have their new limits, using the updated
            // state and without resizing.
            PointLabels.Arrange(session, tx, new LabelArrangeOptions { Resize = false, Cards = true, State = updated });
        }
    }
}
