/*
 * Builds the occupant spreadsheet of a Reurb nucleus and reads it back. Fields fixes the column
 * order: Columns uses it for headers and widths, and Row uses it for cell values, so export and
 * import agree on the layout. On import, GuessMap matches the sheet's headers to field keys.
 * Compare uses that map to group rows by lot key, rebuild the occupants and classify each lot as
 * Same, New, Changed or Conflict. Apply then writes the import's applicable items inside the
 * caller's transaction, looking each lot up again by key.
 */
using Localization;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// A folha dos ocupantes: exporta uma linha por ocupante de cada imóvel, com todas as colunas do
/// cadastro, e reimporta o que foi preenchido, imóvel a imóvel, pela chave de quadra e número.
/// </summary>
public static class ReurbFieldSheet
{
    /// <summary>O nome da folha.</summary>
    public const string SheetName = "Ocupantes";

    /// <summary>
    /// Each column key comes from StringTable. Row fills cells by these keys, and GuessMap also
    /// tries each key as a header word, with underscores turned into spaces. If two fields shared a
    /// key, Row would write the same value into both columns.
    /// </summary>
    static string LotLabelKey => StringTable.mp();
    static string LotNumberKey => StringTable.aAZ();
    static string LotAddressKey => StringTable.bXR();
    static string UseFieldKey => StringTable.aeK();
    static string ModalityFieldKey => StringTable.aek();
    static string NameFieldKey => StringTable.lT();
    static string CpfFieldKey => StringTable.lJ();
    static string RgFieldKey => StringTable.lj();
    static string RgIssuerFieldKey => StringTable.aWp();
    static string NationalityFieldKey => StringTable.aUp();
    static string ProfessionFieldKey => StringTable.aUq();
    static string MaritalFieldKey => StringTable.aUQ();
    static string PropertyRegimeFieldKey => StringTable.bXr();
    static string MotherFieldKey => StringTable.bXS();
    static string FatherFieldKey => StringTable.bXs();
    static string SpouseNameFieldKey => StringTable.bhc();
    static string SpouseCpfFieldKey => StringTable.asz();
    static string SpouseRgFieldKey => StringTable.bXT();
    static string SpouseRgIssuerFieldKey => StringTable.bXt();
    static string SpouseProfessionFieldKey => StringTable.bXU();
    static string SpouseNationalityFieldKey => StringTable.bXu();
    static string SpouseMotherFieldKey => StringTable.bXV();
    static string SpouseFatherFieldKey => StringTable.bXv();
    static string AddressFieldKey => StringTable.aev();
    static string PhoneFieldKey => StringTable.aYZ();
    static string EmailFieldKey => StringTable.aYY();
    static string IncomeFieldKey => StringTable.bXW();

    /// <summary>As opções da coluna de modalidade.</summary>
    static readonly IReadOnlyList<ReurbOption> Modalities =
    [
        new ReurbOption("ZR", "Desenho com detalhe unifilar de edificações (apenas desenho básico aprovado)."),
        new ReurbOption("CC", "Desenho composto das edificações (contorno com volume)."),
    ];

    /// <summary>
    /// As colunas da folha, em ordem, com a largura em unidades do Excel, a lista de escolha quando
    /// há uma e as palavras que reconhecem o cabeçalho na reimportação.
    /// </summary>
    public static IReadOnlyList<ReurbField> Fields { get; } =
    [
        new ReurbField(
            LotLabelKey, "Quadra", 8, null, false, true,
            new[] { "quadra do imóvel", "quadra imóvel", "quadra" }),
        new ReurbField(
            LotNumberKey, "Nº do imóvel", 8, null, false, true,
            new[] { "numero do imovel", "numero imovel", "num do imovel", "n do imovel" }),
        new ReurbField(
            LotAddressKey, "Endereço", 30, null, false, true,
            new[] { "endereco do imovel", "endereco imovel" }),
        new ReurbField(
            UseFieldKey, "Uso", 14, ReurbLists.Uses, false, true),
        new ReurbField(
            ModalityFieldKey, "Desenho", 12, Modalities, false, true),
        new ReurbField(
            NameFieldKey, "Nome", Width: 34,
            Aliases: new[] { "nome do ocupante", "morador", "nome do morador", StringTable.bxJ(), StringTable.bxj(), StringTable.bxK() }),
        new ReurbField(
            CpfFieldKey, "CPF", Width: 16, Cpf: true,
            Aliases: new[] { "cpf do ocupante", "cpf do requerente", StringTable.bxl() }),
        new ReurbField(
            RgFieldKey, "RG", Width: 14,
            Aliases: new[] { "rg do ocupante", "identidade" }),
        new ReurbField(
            RgIssuerFieldKey, "Órgão emissor", Width: 12,
            Aliases: new[] { "orgao emissor", "orgao expedidor", "emissor do rg" }),
        new ReurbField(NationalityFieldKey, "Nacionalidade", Width: 14),
        new ReurbField(ProfessionFieldKey, "Profissão", Width: 18, Aliases: new[] { "ocupação" }),
        new ReurbField(
            MaritalFieldKey, "Estado civil", Width: 18, List: ReurbLists.MaritalStatus),
        new ReurbField(
            PropertyRegimeFieldKey, "Regime de bens", Width: 24, List: ReurbLists.PropertyRegimes,
            Aliases: new[] { "regime de casamento" }),
        new ReurbField(
            MotherFieldKey, "Nome da mãe", Width: 30,
            Aliases: new[] { "mae", "nome da mae" }),
        new ReurbField(
            FatherFieldKey, "Nome do pai", Width: 30,
            Aliases: new[] { "pai", "nome do pai" }),
        new ReurbField(
            SpouseNameFieldKey, "Cônjuge/companheiro", Width: 30,
            Aliases: new[] { "conjuge", "companheiro", "esposo", "esposa" }),
        new ReurbField(
            SpouseCpfFieldKey, "CPF do cônjuge", Width: 16, Cpf: true,
            Aliases: new[] { "cpf conjuge", "cpf do conjuge companheiro" }),
        new ReurbField(
            SpouseRgFieldKey, "RG do cônjuge", Width: 14,
            Aliases: new[] { "rg conjuge" }),
        new ReurbField(
            SpouseRgIssuerFieldKey, "Emissor RG do cônjuge", Width: 12),
        new ReurbField(
            SpouseProfessionFieldKey, "Profissão do cônjuge", Width: 18,
            Aliases: new[] { "profissao conjuge" }),
        new ReurbField(
            SpouseNationalityFieldKey, "Nacionalidade do cônjuge", Width: 14),
        new ReurbField(
            SpouseMotherFieldKey, "Mãe do cônjuge", Width: 30,
            Aliases: new[] { "nome da mae do conjuge" }),
        new ReurbField(
            SpouseFatherFieldKey, "Pai do cônjuge", Width: 30,
            Aliases: new[] { "nome do pai do conjuge" }),
        new ReurbField(AddressFieldKey, "Endereço do ocupante", Width: 30,
            Aliases: new[] { AddressFieldKey, StringTable.bYa() }),
        new ReurbField(PhoneFieldKey, "Telefone", Width: 16,
            Aliases: new[] { "fone", StringTable.bYC(), StringTable.bYc() }),
        new ReurbField(EmailFieldKey, "Email", Width: 24, Aliases: new[] { EmailFieldKey, "e-mail" }),
        new ReurbField(IncomeFieldKey, "Renda", Width: 16,
            Aliases: new[] { IncomeFieldKey, "renda familiar", StringTable.bYF() }),
    ];

    /// <summary>O índice de uma coluna pela sua chave — para o que o importador relata por coluna.</summary>
    public static int Index(string key) => Fields.ToList().FindIndex(f => f.Key == key);

    /// <summary>As colunas da folha para a exportação, já na ordem final.</summary>
    public static List<ReurbColumn> Columns() => Fields
        .Select(f => new ReurbColumn(
            f.Title,
            f.Width,
            f.List?.Select(o => o.Label).ToList(),
            f.Cpf,
            StringTable.os()))
        .ToList();

    /// <summary>
    /// As linhas da folha: uma por ocupante de cada imóvel, na ordem dos imóveis, e os imóveis sem
    /// ninguém levam uma linha vazia de ocupante — é essa linha que o técnico preenche.
    /// </summary>
    public static List<IReadOnlyList<string>> Rows(
        Document d, IReadOnlyDictionary<string, List<ReurbOccupant>> occupants)
    {
        // Lots come in the order given by ReurbContext.Of(d).Ordered(), and each lot's occupants
        // stay in their stored order. Row index r of the result therefore lines up with the lot
        // sequence of the export.
        var rows = new List<IReadOnlyList<string>>();
        foreach (var lot in ReurbContext.Of(d).Ordered())
        {
            // GetValueOrDefault yields null for a lot with no entry, and the pattern on the next
            // line treats null the same as an empty list.
            var people = occupants.GetValueOrDefault(lot.Key);
            if (people is not { Count: > 0 })
            {
                // Uma linha em branco de ocupante, para o imóvel entrar na folha mesmo sem ninguém:
                // é nela que o técnico preenche.
                people = new List<ReurbOccupant> { new() { Nationality = string.Empty } };
            }

            foreach (var person in people)
            {
                // Each occupant gets its own full row, and the lot columns (quadra, number,
                // address, use, drawing) repeat on every row of that lot. Compare reads use and
                // modality back from only the first row of each lot.
                rows.Add(Row(lot, person));
            }
        }

        return rows;
    }

    private static string[] Row(ReurbLot lot, ReurbOccupant person)
    {
        // An empty ReurbPerson takes the place of a null spouse, so the spouse columns below are
        // read without null checks. Its nationality is cleared, as on the blank occupant, so that
        // cell exports empty.
        var spouse = person.Spouse ?? new ReurbPerson { Nationality = string.Empty };
        // The values are gathered by key and only projected into column order at the end.
        // Reordering Fields therefore reorders the output without touching this dictionary. A CPF
        // is formatted only when present, so an empty CPF stays an empty cell instead of going
        // through FormatCpf.
        var values = new Dictionary<string, string>
        {
            [LotLabelKey] = lot.Quadra,
            [LotNumberKey] = lot.Number,
            [LotAddressKey] = lot.Data.Address(),
            [UseFieldKey] = ReurbLists.Label(ReurbLists.Uses, lot.Data.Use),
            [ModalityFieldKey] = ReurbLists.Label(Modalities, lot.Data.Modality),
            [NameFieldKey] = person.Name,
            [CpfFieldKey] = person.Cpf.Length > 0 ? ReurbPrivacy.FormatCpf(person.Cpf) : string.Empty,
            [RgFieldKey] = person.Rg,
            [RgIssuerFieldKey] = person.RgIssuer,
            [NationalityFieldKey] = person.Nationality,
            [ProfessionFieldKey] = person.Profession,
            [MaritalFieldKey] = person.MaritalStatus.Length > 0
                ? ReurbLists.Label(ReurbLists.MaritalStatus, person.MaritalStatus)
                : string.Empty,
            [PropertyRegimeFieldKey] = person.PropertyRegime.Length > 0
                ? ReurbLists.Label(ReurbLists.PropertyRegimes, person.PropertyRegime)
                : string.Empty,
            [MotherFieldKey] = person.Mother,
            [FatherFieldKey] = person.Father,
            [SpouseNameFieldKey] = spouse.Name,
            [SpouseCpfFieldKey] = spouse.Cpf.Length > 0 ? ReurbPrivacy.FormatCpf(spouse.Cpf) : string.Empty,
            [SpouseRgFieldKey] = spouse.Rg,
            [SpouseRgIssuerFieldKey] = spouse.RgIssuer,
            [SpouseProfessionFieldKey] = spouse.Profession,
            [SpouseNationalityFieldKey] = spouse.Nationality,
            [SpouseMotherFieldKey] = spouse.Mother,
            [SpouseFatherFieldKey] = spouse.Father,
            [AddressFieldKey] = person.Address,
            [PhoneFieldKey] = person.Phone,
            [EmailFieldKey] = person.Email,
            [IncomeFieldKey] = person.Income,
        };
        // Any field without an entry here, or with a null value, becomes an empty string. Every
        // row therefore has exactly Fields.Count cells.
        return Fields.Select(f => values.GetValueOrDefault(f.Key) ?? string.Empty).ToArray();
    }

    /// <summary>
    /// A coluna a que cada campo corresponde, dados os cabeçalhos da folha; -1 onde nenhum
    /// cabeçalho corresponde.
    /// </summary>
    public static Dictionary<string, int> GuessMap(IReadOnlyList<string> headers)
    {
        // Headers are folded and stripped of two StringTable substrings before matching. Titles
        // and aliases are folded with the same ReurbLists.Fold, so both sides compare in one form.
        var folded = headers
            .Select(h => ReurbLists.Fold(h)
                .Replace(StringTable.acl(), string.Empty, StringComparison.Ordinal)
                .Replace(StringTable.DGo(), string.Empty, StringComparison.Ordinal)
                .Trim())
            .ToList();
        var map = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var field in Fields)
        {
            // The candidate words for a field are its folded title (with one of the two substrings
            // removed), its key with underscores as spaces, and its folded aliases. A header
            // matches only when equal to one of these words; a header that merely contains one
            // does not match.
            var words = new[]
                {
                    ReurbLists.Fold(field.Title).Replace(StringTable.acl(), string.Empty, StringComparison.Ordinal),
                    field.Key.Replace('_', ' '),
                }
                .Concat(field.Aliases.Select(ReurbLists.Fold))
                .ToList();
            // FindIndex returns only the first matching header. Suppose headers 0 and 3 both match
            // a field and column 0 was already taken by an earlier field: the field gets -1, and
            // header 3 is not tried.
            var column = folded.FindIndex(h => words.Contains(h));

            // Uma coluna só pertence a um campo: repeti-la entre dois daria duas leituras para a
            // mesma célula.
            map[field.Key] = column >= 0 && !map.ContainsValue(column) ? column : -1;
        }

        return map;
    }

    /// <summary>
    /// Compara os ocupantes que a folha traz, imóvel a imóvel, com os que o ficheiro já guarda, e
    /// relata as escolhas fora da lista, os CPFs inválidos e os CPFs repetidos noutros imóveis.
    /// </summary>
    public static ReurbImport Compare(Document d, ReurbNucleus n, ReurbTable table,
        IReadOnlyDictionary<string, int> map)
    {
        // Compare needs the stored occupants to judge Same versus Changed, so a null result throws
        // instead of treating every lot as new.
        var occupants = ReurbOccupancy.All(d, n)
            ?? throw new InvalidOperationException("A carregar os ocupantes do nucleado.");
        // Lots are keyed by Key, and when two lots share a key only the first is kept. Sheet rows
        // for that key are then compared and applied against that one lot.
        var lots = ReurbStore.Lots(d)
            .GroupBy(l => l.Key, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // Cell returns the trimmed cell text, or an empty string when the field has no column
        // (absent from the map or mapped to -1). Callers can read any field without checking the
        // map first.
        string Cell(int row, string key) =>
            map.TryGetValue(key, out var c) && c >= 0 ? table.Cell(row, c).Trim() : string.Empty;

        // CellOr differs from Cell only for an unmapped field, where it returns a StringTable
        // default. A mapped column with a blank cell still yields an empty string, so a sheet that
        // has the column can clear the nationality.
        string CellOr(int row, string key) =>
            map.TryGetValue(key, out var c) && c >= 0 ? table.Cell(row, c).Trim() : StringTable.Bgw();

        // As linhas da folha, agrupadas pela chave do imóvel.
        var rows = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        var items = new List<ReurbImportItem>();
        // Row indexes are zero-based data rows, while messages use r + 2, so data row 0 is
        // reported as sheet row 2.
        for (var r = 0; r < table.Rows.Count; r++)
        {
            var quadra = Cell(r, LotLabelKey);
            var number = Cell(r, LotNumberKey);
            if (number.Length == 0)
            {
                // Sem o número não há imóvel a que aplicar a linha; se traz um ocupante, relata-se
                // em vez de se perder em silêncio.
                if (Cell(r, NameFieldKey).Length > 0 || Cell(r, CpfFieldKey).Length > 0)
                {
                    // The item has an empty occupant list and no use or modality, so it carries
                    // the message and nothing to write.
                    items.Add(new ReurbImportItem($"folha A{r + 2}", $"linha {r + 2}",
                        ReurbImportKind.Conflict, StringTable.bXX(), new List<ReurbOccupant>(),
                        null, null));
                }

                continue;
            }

            // Rows are grouped by ReurbStore.LotKey(quadra, number), so a lot's occupants may sit
            // on non-adjacent rows and still be gathered together. A missing quadra is still
            // passed to LotKey; only a missing number drops the row.
            var key = ReurbStore.LotKey(quadra, number);
            if (!rows.TryGetValue(key, out var idx))
            {
                rows[key] = idx = new List<int>();
            }

            idx.Add(r);
        }

        var candidates = new List<(ReurbImportItem Item, ReurbLot Lot)>();
        foreach (var (key, idx) in rows)
        {
            // The title is built from the first row of the group. It is used only when the key
            // matches no stored lot; otherwise lot.Title is used.
            var title = ReurbStore.LotTitle(Cell(idx[0], LotLabelKey), Cell(idx[0], LotNumberKey));
            if (!lots.TryGetValue(key, out var lot))
            {
                items.Add(new ReurbImportItem(key, title, ReurbImportKind.Conflict, StringTable.bXx(),
                    new List<ReurbOccupant>(), null, null));
                continue;
            }

            var warnings = new List<string>();

            // Pick returns null both for an empty cell and for text that ReurbLists.Find does not
            // match. Only the second case adds a warning, and any warning turns the whole lot into
            // a Conflict.
            string? Pick(int row, string key, System.Collections.Generic.IReadOnlyList<ReurbOption>? list)
            {
                var text = Cell(row, key);
                if (text.Length == 0)
                {
                    return null;
                }

                var pick = ReurbLists.Find(list, text);
                if (pick is null)
                {
                    warnings.Add($"{Fields[Index(key)].Title} «{text}» não está na linha {row + 2})");
                }

                return pick;
            }

            // Use and modality are read from the first row of the lot alone, so differing values
            // on later rows of the same lot are ignored.
            var use = Pick(idx[0], UseFieldKey, ReurbLists.Uses);
            var modality = Pick(idx[0], ModalityFieldKey, Modalities);

            var occupantsRows = new List<ReurbOccupant>();
            foreach (var row in idx)
            {
                // Fields are taken from the cell as typed. Only the choice lists go through Pick,
                // and only CPFs are normalized further down.
                var person = new ReurbOccupant
                {
                    Name = Cell(row, NameFieldKey),
                    Cpf = Cell(row, CpfFieldKey),
                    Rg = Cell(row, RgFieldKey),
                    RgIssuer = Cell(row, RgIssuerFieldKey),
                    Nationality = CellOr(row, NationalityFieldKey),
                    Profession = Cell(row, ProfessionFieldKey),
                    MaritalStatus = Pick(row, MaritalFieldKey, ReurbLists.MaritalStatus) ?? string.Empty,
                    PropertyRegime = Pick(row, PropertyRegimeFieldKey, ReurbLists.PropertyRegimes) ?? string.Empty,
                    Mother = Cell(row, MotherFieldKey),
                    Father = Cell(row, FatherFieldKey),
                    Address = Cell(row, AddressFieldKey),
                    Phone = Cell(row, PhoneFieldKey),
                    Email = Cell(row, EmailFieldKey),
                    Income = Cell(row, IncomeFieldKey),
                };

                // O cônjuge existe quando o nome ou o CPF vieram preenchidos, e só então.
                if (Cell(row, SpouseNameFieldKey).Length > 0
                    || Cell(row, SpouseCpfFieldKey).Length > 0)
                {
                    // The spouse is created only when name or CPF is filled in. For example, a
                    // spouse RG alone on a row gives an occupant with no spouse, and that RG is
                    // dropped.
                    person.Spouse = new ReurbPerson
                    {
                        Name = Cell(row, SpouseNameFieldKey),
                        Cpf = Cell(row, SpouseCpfFieldKey),
                        Rg = Cell(row, SpouseRgFieldKey),
                        RgIssuer = Cell(row, SpouseRgIssuerFieldKey),
                        Profession = Cell(row, SpouseProfessionFieldKey),
                        Nationality = CellOr(row, SpouseNationalityFieldKey),
                        Mother = Cell(row, SpouseMotherFieldKey),
                        Father = Cell(row, SpouseFatherFieldKey),
                    };
                }

                // Rows that come out empty add nothing. If every row of a lot is empty,
                // occupantsRows ends empty, and the lot is reported as losing its occupants when
                // some are stored.
                if (person.IsEmpty)
                {
                    continue;
                }

                // Um CPF com dígitos de controle inválidos impede a importação do imóvel.
                foreach (var (label, cpf) in new[] { ("do ocupante", person.Cpf), ("do cônjuge", person.Spouse?.Cpf ?? string.Empty) })
                {
                    if (cpf.Length > 0 && !ReurbPrivacy.CpfValid(cpf))
                    {
                        warnings.Add($"CPF {label} na linha {row + 2} não tem dígitos de controle válidos ({ReurbPrivacy.MaskCpf(cpf)})");
                    }
                }

                // A CPF that reduces to exactly 11 digits is stored in digit-only form. Anything
                // else keeps the text as typed, so it still appears in the comparison and in the
                // masked summary.
                person.Cpf = ReurbPrivacy.Digits(person.Cpf).Length == 11 ? ReurbPrivacy.Digits(person.Cpf) : person.Cpf;
                if (person.Spouse is { } s)
                {
                    s.Cpf = ReurbPrivacy.Digits(s.Cpf).Length == 11 ? ReurbPrivacy.Digits(s.Cpf) : s.Cpf;
                }

                occupantsRows.Add(person);
            }

            if (warnings.Count > 0)
            {
                // The conflict item carries the warnings joined into one message and an empty
                // occupant list, so a lot with one bad cell brings none of its rows.
                items.Add(new ReurbImportItem(
                    key, lot.Title,
                    ReurbImportKind.Conflict, string.Join(StringTable.GetString208(), warnings) + ".",
                    new List<ReurbOccupant>(), null, null));
                continue;
            }

            // Both sides pass through FieldsOf and ReurbJson.Write, so empty occupants and CPF
            // punctuation do not make the lists differ. Order still counts: the same people in a
            // different row order read as changed.
            var current = occupants.GetValueOrDefault(key) ?? new List<ReurbOccupant>();
            var unchanged = ReurbJson.Write(FieldsOf(current)) == ReurbJson.Write(FieldsOf(occupantsRows));
            // A blank or unmatched use or modality counts as matching the stored value. Only an
            // explicit different choice makes coversData false.
            var coversData = (use is null || use == lot.Data.Use)
                             && (modality is null || modality == lot.Data.Modality);
            // Same needs both unchanged occupants and covered lot data. New needs no stored
            // occupants and at least one incoming. Everything else is Changed. For example, zero
            // stored and two in the sheet gives New; one stored and the lot's rows all empty gives
            // Changed; zero stored, zero incoming and a new use gives Changed.
            var state = unchanged && coversData
                ? ReurbImportKind.Same
                : current.Count == 0 && occupantsRows.Count > 0
                    ? ReurbImportKind.New
                    : ReurbImportKind.Changed;

            // Each occupant is summarized by short name and masked CPF, so the message never shows
            // a full CPF.
            var text = occupantsRows.Count == 0
                ? StringTable.bxA()
                : string.Join(StringTable.GetString208(), occupantsRows.Select(p =>
                    ReurbPrivacy.ShortName(p.Name) + StringTable.DeF() + ReurbPrivacy.MaskCpf(p.Cpf) + ")"));
            if (!coversData)
            {
                text += $"; {ReurbLists.Label(ReurbLists.Uses, use ?? lot.Data.Use).ToLowerInvariant()}, "
                        + ReurbLists.Label(Modalities, modality ?? lot.Data.Modality);
            }

            // The stored occupant count is appended only when occupants actually differ. A lot
            // that is Changed only because of use or modality does not mention the stored count.
            if (state == ReurbImportKind.Changed && current.Count > 0 && !unchanged)
            {
                text += StringTable.bxB() + ReurbText.Occupants(current.Count) + ")";
            }

            // Items that pass here are held as candidates, not added to items, because the
            // repeated-CPF check below can still turn them into conflicts.
            candidates.Add((new ReurbImportItem(key, lot.Title, state, text + ".",
                occupantsRows, use, modality), lot));
        }

        // Os CPFs dos imóveis da folha e os que o cadastro já guarda nos imóveis que a folha não
        // traz; os repetidos mostram-se mascarados.
        var live = occupants.Where(kv => !rows.ContainsKey(kv.Key))
            .SelectMany(kv => kv.Value.SelectMany(ReurbOccupancy.CpfDigitsOf)
                .Select(cpf => (Lot: kv.Key, Cpf: cpf)))
            .Concat(candidates
                .SelectMany(c => c.Item.Occupants.SelectMany(ReurbOccupancy.CpfDigitsOf)
                    .Select(cpf => (Lot: c.Item.LotKey, Cpf: cpf))))
            .ToList();
        // Titles cover every stored lot, whether or not the sheet brings it, so repeats can name
        // lots outside the sheet.
        var titles = lots.ToDictionary(kv => kv.Key, kv => kv.Value.Title, StringComparer.Ordinal);
        var repeats = ReurbOccupancy.GroupRepeatedCpfs(live, titles);

        // A candidate is checked by whether its key appears in a repeat group. The message lists
        // the other lots' titles, leaving out the candidate's own title.
        foreach (var (item, _) in candidates)
        {
            var mine = repeats
                .Where(r => r.Lots.Contains(item.LotKey))
                .ToList();
            // The with expression keeps the key, title and occupants of the candidate and replaces
            // only Kind and Text.
            items.Add(mine.Count == 0
                ? item
                : item with
                {
                    Kind = ReurbImportKind.Conflict,
                    Text = string.Join(StringTable.GetString208(), mine.Select(r
                        => $"CPF {ReurbPrivacy.MaskCpf(r.Cpf)} com "
                           + string.Join(", ", r.Titles.Where(t => t != item.Title)))) + ".",
                });
        }

        // The second value counts stored lots whose keys no sheet row produced.
        return new ReurbImport(items, lots.Keys.Count(k => !rows.ContainsKey(k)));
    }

    /// <summary>Os ocupantes não vazios, com os CPFs só em dígitos, para comparar o que o ficheiro guarda com o que a folha traz.</summary>
    private static List<ReurbOccupant> FieldsOf(IEnumerable<ReurbOccupant> occupants) =>
        occupants
            .Where(p => !p.IsEmpty)
            .Select(p =>
            {
                // The CPFs are rewritten on p.Clone() rather than on p. Spouse CPFs are reduced
                // with Digits as well, so a CPF stored with punctuation and one read from the
                // sheet compare alike in the JSON.
                var c = p.Clone();
                c.Cpf = ReurbPrivacy.Digits(c.Cpf);
                if (c.Spouse is { } s)
                {
                    s.Cpf = ReurbPrivacy.Digits(s.Cpf);
                }

                return c;
            })
            .ToList();

    /// <summary>Aplica os imóveis que o importador aprovou; devolve quantos foram.</summary>
    public static int Apply(Document d, Transaction tr, ReurbImport import)
    {
        // Writing occupants needs the open nucleus and its polyline. If the nucleus is no longer
        // open, Apply throws before any write, so no item of the import is applied.
        var (poly, n) = ReurbStore.Nucleus(d)
            ?? throw new InvalidOperationException("O nucleado deixou de estar aberto na prancheta.");
        // Lots are looked up again from the document, keyed the same way as in Compare (first lot
        // per key). A lot removed since Compare is skipped rather than failing the whole import.
        var lots = ReurbStore.Lots(d)
            .GroupBy(l => l.Key, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        var applied = 0;
        foreach (var item in import.Applicable)
        {
            if (!lots.TryGetValue(item.LotKey, out var lot))
            {
                continue;
            }

            // Lot data is written only when the item brought a use or modality. A null side keeps
            // the stored value, and the clone is changed instead of lot.Data.
            if (item.Use is not null || item.Modality is not null)
            {
                var data = lot.Data.Clone();
                data.Use = item.Use ?? data.Use;
                data.Modality = item.Modality ?? data.Modality;
                ReurbStore.Write(tr, lot.Polyline, data);
            }

            // The occupant list is written for every applicable lot, even when it is empty, so a
            // lot whose sheet rows were all blank ends with no occupants.
            ReurbStore.WriteOccupants(tr, poly, n, lot.Polyline, item.Occupants);
            applied++;
        }

        // The returned count covers the items whose lot was still found, which can be fewer than
        // the applicable items.
        return applied;
    }

    /// <summary>The part of the artifacts' file names from which the nucleus' name follows.</summary>
    public static string ArtifactInfix => StringTable.bxc();

    /// <summary>Uma sugestão de ficheiro ao lado do DWG, ou nos Documentos do utilizador quando ainda não há.</summary>
    public static string DefaultPath(Document d, string extension)
    {
        // GetDirectoryName returns an empty string for a bare file name, so such a path falls back
        // to the Documents folder just as an unsaved drawing does.
        var folder = string.IsNullOrEmpty(d.FilePath) ? null : Path.GetDirectoryName(d.FilePath);
        var dir = string.IsNullOrEmpty(folder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), StringTable.GetString314(), StringTable.bxC())
            : folder!;
        // Without an open nucleus, the name falls back to a StringTable default.
        var nucleus = ReurbStore.Nucleus(d)?.Item2.Name;
        var name = string.IsNullOrEmpty(nucleus) ? StringTable.bwG() : nucleus;
        // Each character that is invalid in file names becomes '_' before trimming, so a nucleus
        // named "A/B" yields the stem "A_B".
        var stem = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray())
            .Trim();
        // The prefix is the same StringTable value that ArtifactInfix exposes, so names built here
        // share that infix.
        return Path.Combine(dir, StringTable.bxc() + stem + extension);
    }
}
