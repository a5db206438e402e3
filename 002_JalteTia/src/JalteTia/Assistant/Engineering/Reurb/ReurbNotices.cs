/*
 * Works out which neighbours on a Reurb nucleus perimeter must be notified, then turns that list
 * into a text report, letter and report documents, and files on disk. List is the entry point. It
 * groups perimeter sides and explicit perimeter links by confrontant, gives each listed
 * confrontant a Notice when it has none, and builds the text of each item's sides. Report and
 * ReportPiece read those items, Letter builds one letter per item, and WriteLetters and
 * WriteReport compose the pieces through ReurbDocModel and write DOCX, PDF and PNG files. Place,
 * Span and Safe are shared helpers for the place line, side ranges and file names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Localization;
using JalteTia.Core.Model;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb
{
    // Notificações dos confrontantes: quais dos lotes vizinhos precisam
    // ser notificados (proprietários e posseiros), o relatório do
    // andamento e a preparação da carta de notificação.

    public static class ReurbNotices
    {
        public const string ReportName = "Relatório das notificações";

        /// <summary>
        /// Culture taken from the string table; it is used to format the dd/MM/yyyy dates and to
        /// lowercase status labels in the report summary.
        /// </summary>
        private static readonly CultureInfo Cti = CultureInfo.GetCultureInfo(StringTable.GetString1097());

        // Tipos de confrontante que precisam ser notificados.
        public static bool NeedsNotice(string kind)
        {
            // Any other kind, including null, returns false, so that confrontant is left out of
            // List.
            return kind == ReurbKinds.Property || kind == ReurbKinds.Holder
                || kind == ReurbKinds.Unregistered || kind == ReurbKinds.NoRecord;
        }

        // Uma linha por confrontante do perímetro que precisa de aviso.
        public static IReadOnlyList<ReurbNoticeItem> List(ReurbContext ctx, ReurbNucleus nucleus = null)
        {
            // An explicit nucleus takes precedence over the context's own. With neither, the
            // result is an empty list rather than an exception.
            var nu = nucleus ?? ctx.Nucleus;
            if (nu == null) return Array.Empty<ReurbNoticeItem>();

            // Number of edges in the nucleus outline, or 0 when there is no outline. It feeds the
            // total passed to Span.
            var cuts = ctx.NucleusOutline?.Edges().Count ?? 0;

            // Agrupa as arestas do perímetro por confrontante.
            var map = new Dictionary<string, (ReurbConfrontant Confrontant, List<int> Sides)>(StringComparer.Ordinal);
            foreach (var side in ReurbConfrontantBook.PerimeterOf(ctx, nu))
            {
                var id = side.ConfrontantId;
                // Perimeter sides with no confrontant id assigned are not notice candidates.
                if (id == null || id.Length == 0) continue;

                var confrontant = ReurbConfrontantBook.Find(nu, id);
                if (confrontant == null || !NeedsNotice(confrontant.Kind)) continue;

                if (!map.TryGetValue(id, out var entry))
                {
                    entry = (confrontant, new List<int>());
                    // List fills a missing Notice on the confrontant object itself. Report,
                    // ReportPiece and Letter then read item.Notice without a null check.
                    confrontant.Notice ??= new ReurbNotice();
                    map[id] = entry;
                }
                // Every entry created here gets at least one side straight away, so the
                // Sides.Min() ordering below never runs on an empty list.
                entry.Sides.Add(side.Index);
            }

            // Ligações explícitas a arestas do contorno acrescentam os
            // trechos ao confrontante ligado.
            foreach (var (key, link) in nu.PerimeterLinks)
            {
                if (link.Mode != ReurbCopy.Mode.Confrontante || link.Id.Length == 0) continue;
                // Link keys are side indices stored as text. A key that does not parse as an int
                // is skipped.
                if (!int.TryParse(key, out var cut)) continue;

                var confrontant = ReurbConfrontantBook.Find(nu, link.Id);
                if (confrontant == null || !NeedsNotice(confrontant.Kind)) continue;
                if (!map.TryGetValue(confrontant.Id, out var entry))
                {
                    entry = (confrontant, new List<int>());
                    confrontant.Notice ??= new ReurbNotice();
                    map[confrontant.Id] = entry;
                }
                // The same index can arrive from both the perimeter pass and a link. The Contains
                // check keeps it from being listed twice.
                if (!entry.Sides.Contains(cut)) entry.Sides.Add(cut);
            }

            // Total side count is the larger of the outline edge count and the highest index seen
            // plus one. Example: no outline (cuts 0) and sides up to 7 gives 8. With no sides at
            // all, DefaultIfEmpty(-1) yields -1 + 1 = 0, so the total falls back to cuts.
            var total = Math.Max(cuts,
                (map.Values.SelectMany(v => v.Sides).DefaultIfEmpty(-1).Max()) + 1);

            var list = new List<ReurbNoticeItem>();
            // Items come out in perimeter order, sorted by each confrontant's lowest side index.
            foreach (var (confrontant, sides) in map.Values.OrderBy(v => v.Sides.Min()))
            {
                list.Add(new ReurbNoticeItem
                {
                    Confrontant = confrontant,
                    SideIndices = sides,
                    Span = Span(sides, total),
                });
            }
            return new System.Collections.ObjectModel.ReadOnlyCollection<ReurbNoticeItem>(list);
        }

        // Trechos do perímetro: índices consecutivos formam uma faixa.
        private static string Span(IReadOnlyList<int> sides, int cuts)
        {
            if (sides.Count == 0) return string.Empty;
            // Sorting first lets the loop find runs of consecutive indices. Example: sides [5, 1,
            // 2, 3] sort to [1, 2, 3, 5], giving the ranges (1, 3) and (5, 5).
            var sorted = sides.OrderBy(i => i).ToList();
            var ranges = new List<string>();
            var first = sorted[0];
            var last = sorted[0];
            for (var k = 1; k < sorted.Count; k++)
            {
                if (sorted[k] == last + 1)
                {
                    last = sorted[k];
                }
                else
                {
                    // A gap closes the current run, which is formatted by
                    // ReurbConfrontantBook.Span with the side total, and a new run starts at the
                    // current index.
                    ranges.Add(ReurbConfrontantBook.Span(first, last, cuts, StringTable.GetString2161()));
                    first = last = sorted[k];
                }
            }
            // The last run is never closed inside the loop, so it is added here.
            ranges.Add(ReurbConfrontantBook.Span(first, last, cuts, StringTable.GetString2161()));
            return string.Join(", ", ranges);
        }

        // Relatório das notificações em texto: quem foi ouvido e quem falta.
        public static string Report(IReadOnlyList<ReurbNoticeItem> items)
        {
            var sb = new StringBuilder();
            sb.AppendLine("NOTIFICAÇÕES DOS CONFRONTANTES");
            sb.AppendLine("Reurb — Lei 13.465/2017, arts. 31 e 32");
            sb.AppendLine();
            if (items.Count == 0)
            {
                sb.AppendLine("Nenhum confrontante carece de notificação no perímetro.");
                return sb.ToString();
            }

            // GroupBy keeps the order in which statuses first appear in items. A status key
            // missing from ReurbNotice.Statuses is printed as the raw key.
            foreach (var group in items.GroupBy(i => i.Notice.Status))
            {
                var label = ReurbNotice.Statuses.FirstOrDefault(o => o.Key == group.Key)?.Label ?? group.Key;
                sb.AppendLine($"{label}: {group.Count()}");
            }

            sb.AppendLine();
            // Tab-separated table, one line per item in the order List produced. Form and status
            // keys are shown by label, or as the raw key when unknown.
            sb.AppendLine("TRECHO\tNOME\tMATRÍCULA\tENDEREÇO\tSTATUS\tDATA\tMODO");
            foreach (var item in items)
            {
                var form = ReurbNotice.Forms.FirstOrDefault(o => o.Key == item.Notice.Form)?.Label ?? item.Notice.Form;
                var status = ReurbNotice.Statuses.FirstOrDefault(o => o.Key == item.Notice.Status)?.Label ?? item.Notice.Status;
                sb.AppendLine($"{item.Span}\t{item.Confrontant.Name}\t{item.Confrontant.Registration}\t{item.Confrontant.Address}\t{status}\t{item.Notice.Date}\t{form}");
            }
            return sb.ToString();
        }

        // Carta de notificação ao confrontante: identificação, texto,
        // trechos do perímetro e assinatura do responsável técnico.
        public static ReurbPiece Letter(ReurbContext ctx, ReurbNoticeItem item, DateTime today,
            bool sketch = true)
        {
            // Without a nucleus, a fresh ReurbNucleus stands in, so every field below falls back
            // to its placeholder text.
            var nucleus = ctx.Nucleus ?? new ReurbNucleus();
            var confrontant = item.Confrontant;
            var district = Place(nucleus);

            // Blank or whitespace names become "NÃO CADASTRADO". The same value is used in
            // FileTitle and Footer.
            var name = confrontant.Name.Trim().Length > 0 ? confrontant.Name.Trim() : "NÃO CADASTRADO";
            var identification = new List<string> { "Ao(À) " + name };
            // The title line is added only when a registration exists, and the office is appended
            // after a comma only when it too is non-blank.
            if (confrontant.Registration.Trim().Length > 0)
                identification.Add("título " + confrontant.Registration.Trim()
                    + (confrontant.Office.Trim().Length > 0 ? ", " + confrontant.Office.Trim() : string.Empty));
            if (confrontant.Address.Trim().Length > 0)
                identification.Add("Endereço: " + confrontant.Address.Trim());
            identification.Add("Núcleo urbano informal: " + (nucleus.Name.Trim().Length > 0 ? nucleus.Name.Trim() : "a definir"));
            identification.Add("Município: " + (district.Length > 0 ? district : "NÃO CADASTRADO"));
            identification.Add("Processo: " + (nucleus.Process.Trim().Length > 0 ? nucleus.Process.Trim() : "NÃO CADASTRADO"));
            identification.Add("Perímetro: " + item.Span);

            var data = ReurbMemorial.Perimeter(ctx);
            // Passing sketch false skips the drawing, and the wording of the description changes
            // to match.
            var desenho = sketch ? ReurbSketch.Notice(ctx, item) : null;

            var description = new List<string>
            {
                "Senhor(a) proprietário(a) ou possuidor(a),",
                "O Mapa do Núcleo Urbano Informal "
                    + (nucleus.Name.Trim().Length > 0 ? nucleus.Name.Trim() : "em processo de regularização fundiária")
                    + " está concluído, com o levantamento do seu imóvel lindeiro no perímetro do núcleo ("
                    + item.Span + ").",
                (desenho != null ? "O desenho em anexo do imóvel lindeiro e a" : "A") + "presentação pública ficam à disposição para consulta na Secretaria da Reurb.",
                "Convocamos o(a) Senhor(a) para participar, mantendo-o(a) ciente da marcação dos marcos ("
                    + item.Span + ") e havendo outra pessoa interessada na área pode, por isso, oferecer impugnação.",
            };
            var rows = new List<IReadOnlyList<string>>();
            // With no perimeter data, only the header would be missing too. The rows.Count > 1
            // checks below then leave the table empty.
            if (data != null)
            {
                rows.Add(new[] { "MARCOS", "E", "N", "RUMO", "DISTÂNCIA ATÉ" });
                // Indices outside the course list are dropped, and the rest are sorted. Each row
                // describes one course starting at its From vertex.
                foreach (var ci in item.SideIndices.Where(i => i >= 0 && i < data.Courses.Count).Order())
                {
                    var c = data.Courses[ci];
                    var from = data.Vertices[c.From];
                    rows.Add(new[]
                    {
                        from.Name,
                        ReurbMemorial.Coord(from.Easting),
                        ReurbMemorial.Coord(from.Northing),
                        ReurbMemorial.Azimuth(c.Azimuth),
                        ReurbMemorial.Meters(c.IsArc ? c.Development : c.Distance) + "m até " + data.Vertices[c.To].Name,
                    });
                }
            }
            var tecnico = new List<string> { nucleus.Technician.Trim().Length > 0 ? nucleus.Technician.Trim() : "Responsável técnico" };
            // Title and registry are joined with ", " after dropping blank ones. Only a title
            // gives just the title; neither adds no line.
            var registro = string.Join(", ", new[] { nucleus.TechnicianTitle, nucleus.TechnicianRegistry }.Where(s => s.Trim().Length > 0).Select(s => s.Trim()));
            if (registro.Length > 0) tecnico.Add(registro);
            // Technician, registry and ART are joined with " — " in that order, with "ART a
            // emitir" when no ART is set.
            tecnico.Add(nucleus.Art.Trim().Length > 0 ? nucleus.Art.Trim() : "ART a emitir");
            return new ReurbPiece
            {
                Title = "Carta de notificação ao confrontante",
                Identification = identification,
                DescriptionTitle = "Comunica e convoca",
                Description = description,
                TableTitle = rows.Count > 1 ? "SEÇÃO DESCRITIVA DO PERÍMETRO" : string.Empty,
                Rows = rows.Count > 1 ? rows : new List<IReadOnlyList<string>>(),
                PlaceDate = (district.Length > 0 ? district + ", " : string.Empty) + today.ToString("dd/MM/yyyy", Cti) + ".",
                Technician = string.Join(" — ", tecnico),
                Signers = nucleus.ApprovalAuthority.Trim().Length > 0
                    ? new[] { nucleus.ApprovalAuthority.Trim() + " — presidente da comissão" }
                    : Array.Empty<string>(),
                FileTitle = "Notificação de " + Safe(name),
                Sketch = desenho,
                SketchTitle = "ANEXO",
                Footer = "Notificação ao confrontante: " + name,
                Nucleus = nucleus.Name.Trim(),
            };
        }

        // Relatório das notificações: trecho, nome, matrícula, status,
        // data e forma de cada confrontante, com o resumo por status.
        public static ReurbPiece ReportPiece(ReurbContext ctx, IReadOnlyList<ReurbNoticeItem> items, DateTime today)
        {
            var nucleus = ctx.Nucleus ?? new ReurbNucleus();
            var district = Place(nucleus);
            // Summary follows the order of ReurbNotice.Statuses and omits statuses with no items,
            // e.g. two items in one status and one in another give "label: 2, label: 1". Status
            // keys not in Statuses are not counted here.
            var summary = items.Count == 0
                ? string.Empty
                : string.Join(", ", ReurbNotice.Statuses
                    .Select(o => (Label: o.Label, Count: items.Count(i => i.Notice.Status == o.Key)))
                    .Where(x => x.Count > 0)
                    .Select(x => $"{x.Label.ToLower(Cti)}: {x.Count}"));
            // The header row is always built, but Rows only uses it when there is at least one
            // item.
            var rows = new List<IReadOnlyList<string>>
            {
                new[] { "TRECHO", "NOME DO CONFRONTANTE", "MATRÍCULA", "STATUS", "DATA DA REMESSA", "FORMA" },
            };
            foreach (var item in items)
            {
                rows.Add(new[]
                {
                    item.Span,
                    item.Confrontant.Name.Trim().Length > 0 ? item.Confrontant.Name.Trim() : "a definir",
                    item.Confrontant.Registration.Trim().Length > 0 ? item.Confrontant.Registration.Trim() : "—",
                    ReurbNotice.Statuses.FirstOrDefault(o => o.Key == item.Notice.Status)?.Label ?? item.Notice.Status,
                    item.Notice.Date.Trim().Length > 0 ? item.Notice.Date.Trim() : "—",
                    item.Notice.Date.Trim().Length == 0 && item.Notice.Status == ReurbNotice.Pending
                        ? "—"
                        : ReurbNotice.Forms.FirstOrDefault(o => o.Key == item.Notice.Form)?.Label ?? "—",
                });
            }

            var technician = new List<string> { nucleus.Technician.Trim().Length > 0 ? nucleus.Technician.Trim() : "Responsável técnico" };
            var registry = string.Join(", ", new[] { nucleus.TechnicianTitle, nucleus.TechnicianRegistry }.Where(s => s.Trim().Length > 0).Select(s => s.Trim()));
            if (registry.Length > 0) technician.Add(registry);

            return new ReurbPiece
            {
                Title = "Relatório de notificações",
                Identification = new[]
                {
                    "Núcleo urbano informal: " + (nucleus.Name.Trim().Length > 0 ? nucleus.Name.Trim() : "a definir"),
                    "Município: " + (district.Length > 0 ? district : "NÃO CADASTRADO"),
                    "Processo: " + (nucleus.Process.Trim().Length > 0 ? nucleus.Process.Trim() : "NÃO CADASTRADO"),
                    "Notificações cadastradas: " + items.Count.ToString(CultureInfo.InvariantCulture) + (items.Count > 0 ? " (- " + summary + ")." : string.Empty),
                },
                DescriptionTitle = "Relatório das notificações",
                Description = new[] { "Confrontantes do perímetro do núcleo, com o andamento de cada um: — QUADRA. — LOTE." },
                TableTitle = items.Count > 0 ? "LOTEAMENTO — NIRF" : string.Empty,
                Rows = items.Count > 0 ? rows : new List<IReadOnlyList<string>>(),
                PlaceDate = (district.Length > 0 ? district + ", " : string.Empty) + today.ToString("dd/MM/yyyy", Cti) + ".",
                Technician = string.Join(" — ", technician),
                FileTitle = "Relatório de notificações — " + (nucleus.Name.Trim().Length > 0 ? nucleus.Name.Trim() : "núcleo"),
                Footer = "Relatório das notificações",
                Nucleus = nucleus.Name.Trim(),
            };
        }

        // Local do núcleo: bairro, município e UF ("Bairro, Município - UF").
        private static string Place(ReurbNucleus nucleus)
        {
            var city = nucleus.Municipality.Trim();
            var state = nucleus.State.Trim().ToUpperInvariant();
            var district = nucleus.District.Trim();
            // Municipality and state join as "City - UF". With no municipality the state stands
            // alone, and with neither the result is empty.
            var place = city.Length > 0 ? city + (state.Length > 0 ? " - " + state : string.Empty) : state;
            // The district is dropped when it matches the city ignoring case. Example: District
            // "Centro", Municipality "Campinas", State "sp" gives "Centro, Campinas - SP".
            return district.Length > 0 && !string.Equals(district, city, StringComparison.OrdinalIgnoreCase)
                ? (place.Length > 0 ? district + ", " + place : district)
                : place;
        }

        // Planta do perímetro com os trechos do confrontante destacados
        // (Norte para cima).
        public static byte[] PlanPng(ReurbContext ctx, ReurbNoticeItem item)
        {
            // Without a nucleus outline there is nothing to draw. The empty array tells
            // WriteLetters to write no plan file.
            if (ctx.NucleusOutline is not { } outline) return Array.Empty<byte>();
            var perimeter = ReurbConfrontantBook.PerimeterOf(ctx, null);
            // The item's side indices become the set of perimeter sides to highlight in the 720 by
            // 520 image.
            var highlight = item.SideIndices.ToHashSet();
            return ReurbConfrontantPreview.Png(ctx, perimeter, outline, highlight, 720, 520, null,
                ReurbPreviewView.FitNorthUp, 2f);
        }

        // Escreve uma carta por notificação em `folder` (DOCX e/ou PDF),
        // com a planta do lote lindeiro quando disponível. Devolve os
        // caminhos criados.
        public static IReadOnlyList<string> WriteLetters(ReurbContext ctx, IReadOnlyList<ReurbNoticeItem> items,
            string folder, bool docx, bool pdf, DateTime? today = null)
        {
            // The folder is created if needed. The date, brand and template are read once and
            // shared by every letter, so all letters carry the same date.
            Directory.CreateDirectory(folder);
            var day = today ?? DateTime.Today;
            var brand = DocBrand.Of(ctx.Document);
            var template = ReurbDocModel.Bytes(ctx.Document.FilePath);
            var written = new List<string>();
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in items)
            {
                var piece = Letter(ctx, item, day);
                // The file name uses the untrimmed name when it has any characters. Two
                // confrontants whose names become the same after Safe get a numbered suffix, so
                // each letter keeps its own file.
                var baseName = Path.Combine(folder, "Notificação de " + Safe(item.Confrontant.Name.Length > 0 ? item.Confrontant.Name : item.Span));
                var uniqueName = baseName;
                // used.Add fails for a name already taken in this call, ignoring case, so the loop
                // tries "name (2)", "name (3)" and so on. Files already on disk are not checked,
                // and File.WriteAllBytes overwrites them.
                for (var n = 2; !used.Add(uniqueName); n++)
                    uniqueName = baseName + " (" + n.ToString(CultureInfo.InvariantCulture) + ")";
                baseName = uniqueName;
                // The composed document is built once per letter and reused for both the DOCX and
                // the PDF.
                var composed = ReurbDocModel.Compose(piece, brand, template);
                if (docx)
                {
                    var path = baseName + ".docx";
                    File.WriteAllBytes(path, composed.Bytes);
                    written.Add(path);
                }
                if (pdf)
                {
                    var path = baseName + ".pdf";
                    File.WriteAllBytes(path, ReurbDocModel.Pdf(composed.Bytes, piece.FileTitle, composed.Vectors));
                    written.Add(path);
                }
                // The plan PNG is written whenever an outline exists, independent of the docx and
                // pdf flags.
                var png = PlanPng(ctx, item);
                if (png.Length > 0)
                {
                    var path = baseName + " — planta.png";
                    File.WriteAllBytes(path, png);
                    written.Add(path);
                }
            }
            // Paths are returned in the order they were written: per item DOCX, PDF, then plan.
            return written;
        }

        // Pasta padrão das cartas, dentro da pasta dos documentos da Reurb.
        public static string DefaultFolder(Document d)
        {
            // Letters go in a "carta" subfolder of the folder ReurbDocumentsCommand uses for Reurb
            // documents.
            return Path.Combine(ReurbDocumentsCommand.DefaultFolder(d), "carta");
        }

        /// <summary>
        /// Writes the report as both DOCX and PDF under a fixed name, replacing earlier files of
        /// that name. Only the PDF path is returned.
        /// </summary>
        public static string WriteReport(ReurbContext ctx, IReadOnlyList<ReurbNoticeItem> items, string folder, DateTime? today = null)
        {
            Directory.CreateDirectory(folder);
            var piece = ReportPiece(ctx, items, today ?? DateTime.Today);
            var brand = DocBrand.Of(ctx.Document);
            var composed = ReurbDocModel.Compose(piece, brand, ReurbDocModel.Bytes(ctx.Document.FilePath));
            var baseName = Path.Combine(folder, "Relatório das notificações");
            File.WriteAllBytes(baseName + ".docx", composed.Bytes);
            File.WriteAllBytes(baseName + ".pdf", ReurbDocModel.Pdf(composed.Bytes, piece.FileTitle, composed.Vectors));
            return baseName + ".pdf";
        }

        private static string Safe(string s)
        {
            // Each character that is invalid in a file name becomes '-', e.g. "A/B" becomes "A-B".
            // A name that is empty after trimming becomes "confrontante".
            var chars = s.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray();
            var text = new string(chars);
            return text.Length > 0 ? text : "confrontante";
        }
    }
}
