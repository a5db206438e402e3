/*
 * Builds a drawing's generated documents: one memorial per outer included glebe with an optional
 * whole-property memorial, one letter per grouped confrontante, and a closing term. Build filters
 * the included glebes and hands them to DocBuilderContext. Its constructor turns the property data
 * into a key/value plan, derives the owner status and the owner, representative and technician
 * records, and fills one shared DocVars set. Every paragraph renders against that set through
 * child scopes. BuildDocSet then assembles the documents, checks the parties, arranges user
 * inserts, counts orphaned saved edits and applies the rest, with warnings gathered in one list
 * for the whole run.
 */
using System.Globalization;
using Localization;
using JalteTia.Core;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;

namespace JalteTia.Assistant.Engineering;

/// <summary>Montagem dos documentos do desenho a partir do seu estado.</summary>
public static class DocBuilder
{
    /// <summary>Monta o pacote. Não escreve nem toca em nada: só lê.</summary>
    public static DocSet Build(
        Document document,
        DocState? state = null,
        DateTime? today = null)
    {
        // Only glebes flagged Included take part. The list is materialized so its count can be
        // tested and the context receives one fixed list.
        var included = GeoGlebas.All(document).Where(glebe => glebe.Included).ToList();
        // With nothing included no document is built: the result holds an empty document array and
        // one warning with an empty source and no document id.
        if (included.Count == 0)
            return new DocSet(Array.Empty<GeoDoc>(), [new DocWarning(StringTable.aZA(), string.Empty, null)]);

        // A caller that already read the state can pass it in; otherwise it is read from the
        // document with the StringTable.QH() argument.
        var docState = state ?? DocState.Read(document, StringTable.QH());
        // A new context is built for every call, so its warning list and deduplication set start
        // empty each time. The today argument pins the date, but DocState.Options.Date still takes
        // precedence over it inside the constructor.
        return new DocBuilderContext(
            document, docState, included,
            today ?? DateTime.Today).BuildDocSet();
    }

    /// <summary>Os confrontantes públicos com nome, já sem os inomeados.</summary>
    public static List<string> PublicNames(Document document) =>
        GeoGlebas.All(document)
            .Where(glebe => glebe.Included)
            .SelectMany(glebe => glebe.State.Sides)
            .Where(the => !the.IsEmpty && DocSituations.Of(the).IsPublic
                       && the.Name.Trim().Length > 0)
            .Select(the => the.Name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Legenda de um confrontante para listagem.</summary>
    public static string SideCaption(GeoSide side)
    {
        // The caption depends only on side.Kind compared against two StringTable values. Kind Mg
        // appends the matricula between two fixed strings when it is present, kind aVM appends a
        // fixed suffix, and every other kind yields the bare name.
        var kind = side.Kind;
        if (kind == StringTable.Mg())
            return side.Matricula.Length > 0
                ? side.Name + StringTable.aZa() + side.Matricula + StringTable.GetString922()
                : side.Name;
        if (kind == StringTable.aVM())
            return side.Name + StringTable.aZB();
        return side.Name;
    }

    /// <summary>
    /// This culture comes from a StringTable value and formats the numbers, dates and case
    /// conversions of the document text. Handles that become ids use the invariant culture instead.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo(StringTable.kc());

    /// <summary>
    /// Holds all state for one build: the plan of property values, the derived parties and owner
    /// status, the shared variable scope and the accumulated warnings. Many methods read
    /// constructor state, and coordsAbsent is set while sides render and is read by CheckParties,
    /// so the call order in BuildDocSet matters.
    /// </summary>
    private sealed class DocBuilderContext
    {
        public const string SigefDetailUrl = "https://sigef.incra.gov.br/geo/parcela/detalhe/";

        private readonly Document document;
        private readonly DocState docState;
        private readonly List<GeoGleba> included;
        /// <summary>
        /// Already resolved in the constructor: the option date when one is set, otherwise the date
        /// passed in.
        /// </summary>
        private readonly DateTime today;
        /// <summary>
        /// Property values keyed by field key with ordinal, case-sensitive comparison. Values are
        /// stored as read and trimmed on each access through Value.
        /// </summary>
        private readonly Dictionary<string, string> plan;
        private readonly List<DocWarning> warnings = new();
        /// <summary>
        /// Deduplication set used by Fail. The second tuple element is always string.Empty, so only
        /// the message text tells two warnings apart.
        /// </summary>
        private readonly HashSet<(string, string)> warned = new();
        /// <summary>
        /// Root variable scope filled once by FillShared. Per-paragraph values are set on scopes
        /// created with shared.Child().
        /// </summary>
        private readonly DocVars shared = new DocVars(null);
        /// <summary>
        /// The owner exactly as entered, with all names in one field. Gender, identity kind and
        /// civil data are read from this record even when several owners are split out of it.
        /// </summary>
        private readonly DocPerson ownerPerson;
        private readonly DocPerson representativePerson;
        private readonly DocPerson technicianPerson;
        private readonly bool hasRegistry;
        private readonly bool isTitled;
        /// <summary>
        /// Derived once from the situation of the first outer glebe and two plan values.
        /// hasRegistry and isTitled copy its Registered and Titled flags.
        /// </summary>
        private readonly OwnerStatus ownerStatus;
        /// <summary>
        /// Never empty: SplitPeople returns at least the original person.
        /// </summary>
        private readonly List<DocPerson> owners;
        /// <summary>
        /// Raised by VertexVariables when state.LatLong gives nothing for a vertex. CheckParties
        /// turns it into a single warning, so CheckParties has to run after every document that
        /// renders side variables.
        /// </summary>
        private bool coordsAbsent;

        public DocBuilderContext(
            Document document,
            DocState docState,
            List<GeoGleba> included,
            DateTime today)
        {
            this.document = document;
            this.docState = docState;
            this.included = included;
            // Options.Date overrides the date passed in, which itself defaults to DateTime.Today
            // in Build.
            this.today = docState.Options.Date ?? today;
            // ToDictionary throws if two fields share a key. Lookups are ordinal and
            // case-sensitive.
            plan = GeoPropertyData.Read(document)
                .ToDictionary(f => f.Field.Key, f => f.Value, StringComparer.Ordinal);
            // The first non-internal included glebe supplies the situation; when every included
            // glebe is internal, the first one is used. included is never empty here because Build
            // returns early in that case.
            var first = included.FirstOrDefault(glebe => !glebe.Internal) ?? included[0];
            // A missing Property gives an empty situation instead of null.
            var situation = first.State.Settings.Property?.Situacao.Trim() ?? string.Empty;
            ownerStatus = OwnerStatus.Of(
                situation, Value(StringTable.asj()), Value(StringTable.aUR()));
            hasRegistry = ownerStatus.Registered;
            isTitled = ownerStatus.Titled;
            // Each argument is a trimmed plan value; PersonIdentity parses the gender and identity
            // kind from their raw text.
            ownerPerson = new DocPerson(
                Value(StringTable.GetString40()), Value(StringTable.GetString34()),
                PersonIdentity.ParseGender(Value(StringTable.aUo())),
                PersonIdentity.ParseIdentity(Value(StringTable.aUL())),
                Value(StringTable.aUM()), Value(StringTable.aUm()), Value(StringTable.aUn()))
            {
                // Under ownerStatus.Espolio the owner has no civil data, and OwnerQualification
                // then skips the civil wording by testing Civil for null. The address is joined
                // from six plan values.
                Civil = ownerStatus.Espolio ? null : new DocCivil(
                    Value(StringTable.aUp()), Value(StringTable.aUQ()),
                    Value(StringTable.aUq()),
                    DocCivil.JoinAddress(
                        Value(StringTable.aUG()), Value(StringTable.aUg()),
                        Value(StringTable.aUH()), Value(StringTable.aUh()),
                        Value(StringTable.aUI()), Value(StringTable.aUi())))
            };
            // Mais de um nome no mesmo campo viram pessoas próprias, na ordem em que entram.
            owners = SplitPeople(ownerPerson);
            // The representative and the technician are built like the owner, each from its own
            // plan keys, but without civil data and without name splitting.
            representativePerson = new DocPerson(
                Value(StringTable.Mc()), Value(StringTable.aUK()),
                PersonIdentity.ParseGender(Value(StringTable.aUT())),
                PersonIdentity.ParseIdentity(Value(StringTable.aUr())),
                Value(StringTable.lK()), Value(StringTable.aUS()), Value(StringTable.aUs()));
            technicianPerson = new DocPerson(
                Value(StringTable.aIH()), Value(StringTable.auG()),
                PersonIdentity.ParseGender(Value(StringTable.aVa())),
                PersonIdentity.ParseIdentity(Value(StringTable.auy())),
                Value(StringTable.auZ()), Value(StringTable.auz()), Value(StringTable.aVA()));
            // Must come last: FillShared reads owners, ownerStatus and all three person records,
            // so calling it earlier would read fields that are not yet assigned.
            FillShared();
        }

        /// <summary>
        /// Returns the trimmed plan value, or empty when the key is absent. Property values in the
        /// builder go through here, so a whitespace-only entry counts as empty.
        /// </summary>
        private string Value(string key) => plan.GetValueOrDefault(key, string.Empty).Trim();

        /// <summary>
        /// Template lookups pass docState.Templates through here. The exceptions are the existence
        /// test in SideVariables and the custom-template test in PrivacyNote.
        /// </summary>
        private string Render(string key) => DocTemplates.For(key, docState.Templates);

        /// <summary>As glebas incluídas que não são internas.</summary>
        private IEnumerable<GeoGleba> Outer =>
            included.Where(glebe => !glebe.Internal);

        /// <summary>
        /// Memorials, letters and the term are generated first, and CheckParties runs after them
        /// because the coordinate flag is raised while they render. Arrangement comes before the
        /// orphan count, so user inserts and removals count as known ids. Edits are applied last,
        /// to the arranged paragraphs.
        /// </summary>
        public DocSet BuildDocSet()
        {
            var result = new List<GeoDoc>();

            // Um memorial por gleba externa e, se pedido, um do imóvel inteiro.
            var outer = Outer.ToList();
            // The single argument names the glebe only when there are two or more outer glebes. A
            // one-glebe property therefore gets a memorial whose title and signing line carry no
            // glebe name.
            foreach (var glebe in outer)
                result.Add(Memorial([glebe], outer.Count > 1 ? glebe : null));
            // The whole-property memorial needs both the option and at least two outer glebes;
            // with one outer glebe the per-glebe memorial already covers the property.
            if (docState.Options.WholeProperty && outer.Count > 1)
                result.Add(Memorial(outer, null, whole: true));

            // Confrontations is lazy. AddRange enumerates it here, and that is when its side
            // checks and warnings fire.
            result.AddRange(Confrontations());
            result.Add(Term());
            CheckParties();

            // Arrange gets two callbacks. One expands each user insert into paragraphs through
            // Inserted; the other sends arrangement failures into the warning list, tagged with
            // the document id.
            result = result.Select(doc => DocStructure.Arrange(
                doc, docState,
                insert => Inserted(doc.Id, insert),
                message => Fail(message, string.Empty, doc.Id))).ToList();

            // Collects every paragraph id and every removed id across all documents. An edit keyed
            // to any of these still belongs to a paragraph.
            var text = result.SelectMany(doc => doc.Paragraphs.Select(p => p.Id).Concat(doc.Removed)).ToHashSet(StringComparer.Ordinal);
            // Example: edits saved for ids a, b and c while only a and b exist give 1, reported
            // once as the count followed by a fixed message.
            var orphaned = docState.Edits.Keys.Count(id => !text.Contains(id));
            if (orphaned > 0)
                Fail($"{orphaned}{StringTable.cPu()}", string.Empty);
            // Edits are applied per document after the count. An orphaned edit is never matched by
            // ApplyEdit and so changes nothing.
            var arranged = new List<GeoDoc>();
            arranged.AddRange(result.Select(Edited));
            return new DocSet(arranged, warnings);
        }

        /// <summary>
        /// Fills the root scope that rendered paragraphs inherit. Some keys copy a plan value
        /// unchanged. Others hold derived text: joined owner names, owner qualification, the short
        /// registry text, ownership prose, the formatted SNCR value, the title deed, party
        /// qualifications, the responsibility document, the date and the reservoir level. Area and
        /// perimeter totals cover outer glebes only.
        /// </summary>
        private void FillShared()
        {
            var vars = shared;
            // Example for the area: outer glebes of 25000 and 15000 give 40000 / 10000 = 4,
            // written with the aRm format in Culture. Perimeter prefers Official.Perimeter and
            // falls back to PlaneLength for each glebe.
            vars.Set(StringTable.ll(), Value(StringTable.GetString35()))
                .Set(StringTable.GetString40(), OwnerNames)
                .Set(StringTable.cPV(), OwnerQualification())
                .Set(StringTable.cPv(), RegistryText(false))
                .Set(StringTable.cPW(), OwnershipText())
                .Set(StringTable.cPw(), Value(StringTable.BMN()))
                .Set(StringTable.cPX(), Value(StringTable.awA()))
                .Set(StringTable.Mc(), representativePerson.Name)
                .Set(StringTable.cPx(), representativePerson.HasData ? PersonIdentity.Qualification(representativePerson, StringTable.GetCachedString12309()) : string.Empty)
                .Set(StringTable.cPY(), Value(StringTable.GetString36()))
                .Set(StringTable.cPy(), Value(StringTable.aeZ()))
                .Set(StringTable.cPZ(), Value(StringTable.GetString33()))
                .Set(StringTable.GetString41(), PersonIdentity.FormatSncr(Value(StringTable.GetString41())))
                .Set(StringTable.BUg(), TitleDeedText())
                .Set(StringTable.cPz(), Value(StringTable.GetString37()))
                .Set(StringTable.aGL(), Value(StringTable.aGL()))
                .Set(StringTable.lu(), Value(StringTable.lu()))
                .Set(StringTable.aug(), Value(StringTable.aug()))
                .Set(StringTable.BFF(), technicianPerson.Name)
                .Set(StringTable.cpA(), technicianPerson.HasData ? PersonIdentity.Qualification(technicianPerson, StringTable.GetCachedString12309()) : string.Empty)
                .Set(StringTable.lY(), Value(StringTable.lY()))
                .Set(StringTable.ly(), Value(StringTable.ly()))
                .Set(StringTable.lZ(), Value(StringTable.lZ()))
                .Set(StringTable.MT(), Value(StringTable.MT()))
                .Set(StringTable.aGO(), GeoPropertyData.ResponsibilityDocument(Value(StringTable.auu()), Value(StringTable.ly()), Value(StringTable.aGO())))
                .Set(StringTable.cpa(), today.ToString(StringTable.bvu(), Culture))
                .Set(StringTable.Eu(), docState.Options.ReservoirLevel.ToString(StringTable.kB(), Culture))
                .Set(StringTable.GetString32(), (Outer.Sum(glebe => glebe.Area) / 10000d).ToString(StringTable.aRm(), Culture))
                .Set(StringTable.GetString39(), Outer.Sum(glebe => glebe.Official?.Perimeter ?? glebe.State.PlaneLength).ToString(StringTable.BEQ(), Culture));
            // Person registers each party's own variables under a prefix key. For the owner, the
            // GetString40 key is used both above, for the joined names, and here, as the prefix of
            // the owner record.
            vars.Person(StringTable.GetString40(), ownerPerson)
                .Person(StringTable.Mc(), representativePerson)
                .Person(StringTable.BFF(), technicianPerson);
        }

        // Mais de um nome no mesmo campo (separados por ';') viram pessoas próprias, na
        // ordem em que entram; cada uma leva o documento da mesma posição.
        private static List<DocPerson> SplitPeople(DocPerson person)
        {
            // Names are split on ';' with empty entries dropped and each entry trimmed, so "Ana;
            // Bia;" gives two people and a single name gives one.
            var people = person.Name.Split(';', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
            // A single name keeps the original record untouched, RG fields included.
            if (people.Length <= 1) return new List<DocPerson> { person };

            // Documents keep their empty entries, so each position still lines up with its slot.
            // With the document "111;" the second person gets an empty document, and a person
            // beyond the last document position also gets an empty one.
            var titulares = person.Document.Split(';', System.StringSplitOptions.TrimEntries);
            // Each split person is a copy of the original with its own name and document. Rg,
            // RgIssuer and RgUf are cleared, while the other fields, Civil included, carry over
            // from the original.
            return people.Select((name, i) => person with
            {
                Name = name,
                Document = i < titulares.Length ? titulares[i] : string.Empty,
                Rg = string.Empty, RgIssuer = string.Empty, RgUf = string.Empty,
            }).ToList();
        }

        /// <summary>
        /// Example: ["A", "B", "C"] gives A, the GetString205 separator, B, the GetString323
        /// joiner, then C. One name returns itself, and an empty list returns an empty string.
        /// </summary>
        private static string JoinNames(IReadOnlyList<string> names)
        {
            if (names.Count > 1)
                return string.Join(StringTable.GetString205(), names.Take(names.Count - 1))
                    + StringTable.GetString323() + names[names.Count - 1];
            return string.Concat(names);
        }

        /// <summary>
        /// Recomputed on every read from owners, so it always matches the split list.
        /// </summary>
        private string OwnerNames
        {
            get
            {
                var signatures = new List<string>();
                signatures.AddRange(owners.Select(owner => owner.Name));
                return JoinNames(signatures);
            }
        }

        /// <summary>Qualificação dos titulares em prosa.</summary>
        private string OwnerQualification()
        {
            // With one owner, the full qualification of the unsplit record is used, or nothing
            // when that record has no data.
            if (owners.Count == 1)
                return ownerPerson.HasData
                    ? PersonIdentity.Qualification(ownerPerson, StringTable.GetCachedString12309())
                    : string.Empty;

            // With several owners only the documents vary per person; gender, identity kind and
            // civil data all come from ownerPerson.
            var documents = owners.Select(owner => PersonIdentity.FormatDocument(owner.Document)).ToList();
            // Nothing is written when no owner has a document and no identity kind was given.
            if (documents.All(document => document.Length == 0) && ownerPerson.Identity == IdentityKind.None)
                return string.Empty;
            var lines = new List<string>();
            // A missing document is replaced by the placeholder string, which keeps one entry per
            // owner in the joined list.
            lines.AddRange(documents.Select(document => document.Length > 0 ? document : StringTable.GetCachedString12309()));
            var names = JoinNames(lines);
            var female = ownerPerson.Gender == Gender.Female;
            // The article is chosen by the owner's gender. The Cin identity kind adds a
            // gender-dependent leading word; any other kind uses the shorter form.
            var article = female ? StringTable.cpb() : StringTable.cpB();
            var text = ownerPerson.Identity != IdentityKind.Cin
                ? article + StringTable.cpC() + names + StringTable.cpc()
                : $"{(female ? StringTable.cpd() : StringTable.cpD())}{StringTable.BgU()}{article}{StringTable.cpC()}{names}{StringTable.cpc()}";
            // Under Espolio Civil is null and the bare text is returned; otherwise the civil
            // qualification is built around it.
            var civil = ownerPerson.Civil;
            return civil == null ? text : PersonIdentity.CivilQualification(civil, ownerPerson.Gender, true, text);
        }

        /// <summary>
        /// Only non-empty formatted documents appear, so documents "111" and "" give just the first
        /// one.
        /// </summary>
        private string OwnerDocuments =>
            string.Join(StringTable.GetString208(), owners
                .Select(owner => PersonIdentity.FormatDocument(owner.Document))
                .Where(document => document.Length > 0));

        /// <summary>
        /// Empty unless the status is registered and the GetString36 plan value is filled. The
        /// transcription form, chosen by status key asK, adds the BMN value when present. detailed
        /// appends the aeZ value with a connector that depends on the form, then the GetString33
        /// value between fixed strings. FillShared uses the short form and OwnershipText the
        /// detailed one.
        /// </summary>
        private string RegistryText(bool detailed)
        {
            if (!ownerStatus.Registered || Value(StringTable.GetString36()).Length == 0)
                return string.Empty;
            var transcription = ownerStatus.Key == StringTable.asK();
            var text = transcription
                ? StringTable.cpe() + Value(StringTable.GetString36()) + (Value(StringTable.BMN()).Length > 0 ? StringTable.cpF() + Value(StringTable.BMN()) : string.Empty)
                : StringTable.cpE() + Value(StringTable.GetString36());
            if (detailed && Value(StringTable.aeZ()).Length > 0)
                text = text + (transcription ? StringTable.cpf() : StringTable.buK()) + Value(StringTable.aeZ());
            // The short form stops here even when the GetString33 value is filled.
            if (!detailed || Value(StringTable.GetString33()).Length <= 0)
                return text;
            return text + StringTable.GetString11117() + Value(StringTable.GetString33()) + StringTable.GetString922();
        }

        /// <summary>
        /// A registered status wins over a titled one, so when both flags hold only the registry
        /// text is returned. A titled property with no title deed data falls through to empty.
        /// </summary>
        private string OwnershipText()
        {
            if (ownerStatus.Registered)
                return RegistryText(true);
            if (ownerStatus.Titled)
            {
                var title = TitleDeedText();
                if (title is { Length: > 0 })
                    return StringTable.bPn() + title + StringTable.cpG();
            }
            return string.Empty;
        }

        /// <summary>
        /// Empty unless the aWG value is filled. That value gets its first character lowered and is
        /// followed by the aWH value, then by the aWI and BMn values with their connectors when
        /// present.
        /// </summary>
        private string TitleDeedText()
        {
            if (Value(StringTable.aWG()).Length == 0)
                return string.Empty;
            return LowerFirst(Value(StringTable.aWG())) + StringTable.BMS() + Value(StringTable.aWH())
                + (Value(StringTable.aWI()).Length > 0 ? StringTable.BmD() + Value(StringTable.aWI()) : string.Empty)
                + (Value(StringTable.BMn()).Length > 0 ? StringTable.cpg() + Value(StringTable.BMn()) : string.Empty);
        }

        /// <summary>
        /// Returns a template key, not text. Outside Espolio the key combines the prefix, the owner
        /// status key and a company or person suffix, so each status and person-kind pair selects
        /// its own template; Espolio uses one fixed suffix.
        /// </summary>
        private string OwnerTemplate(string prefix)
        {
            if (!ownerStatus.Espolio)
                return $"{prefix}{StringTable.BFA()}{ownerStatus.Key}{StringTable.GetString165()}{(ownerPerson.IsCompany ? StringTable.BeZ() : StringTable.Bey())}";
            return prefix + StringTable.cpH();
        }

        /// <summary>
        /// Matches by reference on State, so only a state that is the State of an included glebe
        /// gets that glebe's Number. Any other state falls back to 1.
        /// </summary>
        private int GlebaNumber(GeoState state) =>
            included.FirstOrDefault(glebe => ReferenceEquals(glebe.State, state))?.Number ?? 1;

        /// <summary>
        /// Builds the variable scope for one side, running from the vertex at index to the next
        /// one. Start and end vertex values, side data, the confrontante's person and
        /// representative, the limit text, the variation name and the BFa text are added in that
        /// order, because later renders read earlier values. Names a template needs but cannot find
        /// go into missing for the caller to report.
        /// </summary>
        private DocVars SideVariables(GeoState state, int index, DocSituation situation, List<string> missing)
        {
            var count = state.Vertices.Count;
            // Example: with 5 vertices, side 4 runs from vertex 4 to (4 + 1) % 5 = 0, closing the
            // ring.
            var next = (index + 1) % count;
            var side = state.Sides[index];
            string Field(string key) => ConfrontanteFields.Get(side, key);

            // Values for this side are set on a child of the shared scope. For example,
            // GetString40 holds the joined owner names in the shared scope and the confrontante's
            // field value here.
            var vars = shared.Child();
            VertexVariables(vars, string.Empty, state, index);
            VertexVariables(vars, StringTable.cph(), state, next);
            vars
                .Set(StringTable.ur(), GeoAnalyticTable.Angle(state.SideAzimuth(index), StringTable.akb(), 0))
                .Set(StringTable.uq(), state.SideLength(index).ToString(StringTable.BEQ(), Culture))
                .Set(StringTable.lT(), side.Name)
                .Set(StringTable.GetString35(), side.Name)
                .Set(StringTable.GetString40(), Field(StringTable.GetString40()))
                .Set(StringTable.GetString36(), side.Matricula)
                .Set(StringTable.GetString33(), side.Cns)
                .Set(StringTable.aeZ(), Field(StringTable.aUc()))
                .Set(StringTable.asK(), Field(StringTable.asK()))
                .Set(StringTable.aWF(), Field(StringTable.aWF()))
                .Set(StringTable.aWG(), LowerFirst(Field(StringTable.aWG())))
                .Set(StringTable.aWH(), Field(StringTable.aWH()))
                .Set(StringTable.aWI(), Field(StringTable.aWI()))
                .Set(StringTable.awA(), Field(StringTable.awA()))
                .Set(StringTable.awb(), Field(StringTable.awb()))
                .Set(StringTable.aWn(), Field(StringTable.aWn()).ToLower(Culture))
                .Set(StringTable.aWp(), Field(StringTable.aWp()))
                .Set(StringTable.awd(), Field(StringTable.awd()))
                .Set(StringTable.cpI(), SideRecord(side));
            // Person and Representative are read from the side's own fields. Each qualification is
            // empty when its record has no data.
            var owner = ConfrontanteFields.Person(side);
            var representative = ConfrontanteFields.Representative(side);
            vars.Person(StringTable.MF(), owner).Person(StringTable.CXf(), representative)
                .Set(StringTable.cpi(), owner.HasData ? PersonIdentity.Qualification(owner, StringTable.GetCachedString12309()) : string.Empty)
                .Set(StringTable.Mc(), representative.Name)
                .Set(StringTable.cPx(), representative.HasData ? PersonIdentity.Qualification(representative, StringTable.GetCachedString12309()) : string.Empty);

            // Sides in situation BdM get no limit text. For the others, the limit template is
            // picked from the limit value stored for this side.
            var limit = situation.Key == StringTable.BdM() ? string.Empty : RenderMissing(DocSituations.LimitKey(state.LimitOf(index)), vars, missing);
            vars.Set(StringTable.adN(), limit);

            // The situation's own Variation takes precedence, then a cpJ-prefixed template for the
            // situation key if one exists, otherwise there is no variation.
            var variation = situation.Variation.Length > 0 ? situation.Variation
                : DocTemplates.Exists(StringTable.cpJ() + situation.Key) ? StringTable.cpJ() + situation.Key
                : string.Empty;
            if (variation.Length > 0)
            {
                // The first pass renders the variation with cpj blank and ignores its missing and
                // unknown names. It only supplies the words that StripRepeated removes from the
                // start of the side name.
                var rendered = DocRender.Render(
                    Render(variation),
                    vars.Child().Set(StringTable.cpj(), string.Empty),
                    StringTable.GetCachedString12309()).Text;
                // Example: if that text already contains Rio and the side is named Rio Azul, cpj
                // becomes Azul. The second render into BFB then uses the shortened name and
                // records its missing names.
                vars.Set(StringTable.cpj(), StripRepeated(side.Name, rendered));
                vars.Set(StringTable.BFB(), RenderMissing(variation, vars, missing));
            }
            else
                vars.Set(StringTable.cpj(), side.Name).Set(StringTable.BFB(), side.Name);
            // Rendered last because its template can use cpj, BFB and the limit set above.
            // PublicBoundaries reads it back as a group's display name.
            vars.Set(StringTable.BFa(), RenderMissing(StringTable.cpK() + situation.Key, vars, missing));
            return vars;
        }

        /// <summary>
        /// Sets the name, two coordinate strings and the height of one vertex, each key followed by
        /// suffix so the start and end vertices can share one scope. LatLong's Item2 fills the wj
        /// key and Item1 the wJ key, both through SurveyAngles.Dms with argument 3.
        /// </summary>
        private void VertexVariables(DocVars vars, string suffix, GeoState state, int index)
        {
            vars.Set(StringTable.XE() + suffix, state.Vertices[index].Name);
            var coordinates = state.LatLong(index);
            if (coordinates is { } value)
                vars.Set(StringTable.wj() + suffix, SurveyAngles.Dms(value.Item2, 3))
                    .Set(StringTable.wJ() + suffix, SurveyAngles.Dms(value.Item1, 3));
            else
            {
                // The keys are set to empty and coordsAbsent is raised. CheckParties reports this
                // once for the whole run, and WarnMissing skips names with these prefixes.
                vars.Set(StringTable.wj() + suffix, string.Empty).Set(StringTable.wJ() + suffix, string.Empty);
                coordsAbsent = true;
            }
            // A vertex without height gets an empty string; otherwise the height is formatted with
            // BEQ in Culture.
            vars.Set(StringTable.BJm() + suffix, GeoSgl.Height(state.Vertices[index])?.ToString(StringTable.BEQ(), Culture) ?? string.Empty);
        }

        /// <summary>
        /// Builds a side's registry reference by kind. Kind Mg needs the matricula and appends the
        /// aUc field and the Cns. Kind asK needs its asK field, adds aWF when present and appends
        /// the same tail. Kind Qj with an aWG field gives a title reference without that tail. Any
        /// other case yields empty.
        /// </summary>
        private string SideRecord(GeoSide side)
        {
            string Field(string key) => ConfrontanteFields.Get(side, key);

            var right = (Field(StringTable.aUc()).Length > 0 ? StringTable.buK() + Field(StringTable.aUc()) : string.Empty)
                      + (side.Cns.Length > 0 ? StringTable.GetString11117() + side.Cns + StringTable.GetString922() : string.Empty);
            var kind = side.Kind;
            if (kind == StringTable.Mg())
                return side.Matricula.Length > 0 ? StringTable.cpE() + side.Matricula + right : string.Empty;
            if (kind == StringTable.asK())
                return Field(StringTable.asK()).Length > 0
                    ? StringTable.cpe() + Field(StringTable.asK())
                        + (Field(StringTable.aWF()).Length > 0 ? StringTable.cpF() + Field(StringTable.aWF()) : string.Empty) + right
                    : string.Empty;
            if (kind == StringTable.Qj() && Field(StringTable.aWG()).Length > 0)
                return StringTable.bPn() + LowerFirst(Field(StringTable.aWG())) + StringTable.BMS() + Field(StringTable.aWH());
            return string.Empty;
        }

        /// <summary>
        /// Renders a template against vars and adds its missing names to the caller's list, to be
        /// reported later with side context by WarnMissing. Unknown names warn at once, labelled
        /// with the template's label.
        /// </summary>
        private string RenderMissing(string key, DocVars vars, List<string> missing)
        {
            var result = DocRender.Render(Render(key), vars, StringTable.GetCachedString12309());
            missing.AddRange(result.Missing);
            foreach (var unknown in result.Unknown)
                Fail(StringTable.GetString1028() + DocTemplates.LabelOf(key) + StringTable.cpk() + unknown + StringTable.cpL(), string.Empty);
            return result.Text;
        }

        /// <summary>Tira do nome as palavras iniciais que o texto montado já traz.</summary>
        private static string StripRepeated(string name, string rendered)
        {
            // The rendered text is reduced to plain text by Plain, split on spaces and commas,
            // normalized and kept in a set. The name then loses leading words only while each is
            // in that set, so a known word in the middle of the name stays.
            var known = DocRender.Plain(rendered).Split(new[] { ' ', ',' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(PersonIdentity.NormalizeText)
                .ToHashSet(StringComparer.Ordinal);
            var words = name.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).ToList();
            while (words.Count > 0 && known.Contains(PersonIdentity.NormalizeText(words[0]))) words.RemoveAt(0);
            // When every word of the name was already present, the result is empty.
            return string.Join(StringTable.GetString170(), words);
        }

        /// <summary>
        /// Only the first character is lowered, using Culture; empty input is returned as it is.
        /// </summary>
        private static string LowerFirst(string value) => value.Length > 0 ? char.ToLower(value[0], Culture) + value.Substring(1) : value;

        /// <summary>
        /// Records a warning once per message text. Source and doc take no part in deduplication,
        /// so a later warning with the same text but another source or document is dropped, and the
        /// first one keeps its tags.
        /// </summary>
        private void Fail(string message, string source, string? doc = null)
        {
            if (warned.Add((message, string.Empty)))
                warnings.Add(new DocWarning(message, source, doc));
        }

        /// <summary>
        /// Turns missing names from a side's render into warnings tagged with glebe number, side
        /// index and field key. Coordinate names, representative names and cpi are skipped. Height
        /// names give one warning for the side, and name-like keys collapse into lT. Names matching
        /// no confrontante field fall back to KeyLabel; names unknown to both are ignored.
        /// </summary>
        private void WarnMissing(GeoState state, int index, IEnumerable<string> names, string doc)
        {
            var number = GlebaNumber(state);
            var side = state.Sides[index];
            // The side name followed by the side's own name between wrappers; it prefixes every
            // field warning for this side.
            var label = side.Name + StringTable.GetString1043() + state.SideName(index) + StringTable.GetString922();
            foreach (var name in names.Distinct(StringComparer.Ordinal))
            {
                if (name.StartsWith(StringTable.wj(), StringComparison.Ordinal) ||
                    name.StartsWith(StringTable.wJ(), StringComparison.Ordinal) ||
                    name.StartsWith(StringTable.Mc(), StringComparison.Ordinal) ||
                    name == StringTable.cpi())
                    continue;
                if (name.StartsWith(StringTable.BJm(), StringComparison.Ordinal))
                {
                    Fail(StringTable.cpl() + state.SideName(index) + StringTable.cpM(),
                        $"{StringTable.cpm()}{number}{StringTable.acl()}{index}", doc);
                    continue;
                }

                // aeZ maps to the aUc field key, and the three name keys set in SideVariables (lT,
                // GetString35, cpj) all map to lT. Their messages are then identical, so Fail
                // keeps one name warning per side.
                string key;
                if (name == StringTable.aeZ())
                    key = StringTable.aUc();
                else if (name == StringTable.lT() || name == StringTable.GetString35() || name == StringTable.cpj())
                    key = StringTable.lT();
                else
                    key = name;

                var field = ConfrontanteFields.Find(key);
                if (field == null && key != StringTable.lT())
                {
                    if (KeyLabel(name) is { } known)
                        Fail(known.Label + StringTable.cpN(), known.Source, doc);
                    continue;
                }
                // For lT the key itself is the caption. For any other key field is non-null here,
                // and its caption depends on side.Kind.
                var caption = key == StringTable.lT() ? StringTable.lT() : field!.LabelFor(side.Kind);
                Fail(label + StringTable.cpn() + caption + StringTable.GetString165(),
                    $"{StringTable.cpO()}{number}{StringTable.acl()}{index}{StringTable.acl()}{key}", doc);
            }
        }

        /// <summary>Rótulo e campo de origem de uma chave que vem do quadro do imóvel.</summary>
        private static (string Label, string Source)? KeyLabel(string key)
        {
            // Maps a set of the keys filled by FillShared to a display label and the property
            // field where the value is entered. Other keys return null and produce no warning.
            if (key == StringTable.ll()) return (StringTable.cpo(), StringTable.cpP());
            if (key == StringTable.GetString40()) return (StringTable.atQ(), StringTable.cpp());
            if (key == StringTable.cPV()) return (StringTable.cpQ(), StringTable.cpq());
            if (key == StringTable.cPY()) return (StringTable.cpR(), StringTable.cpr());
            if (key == StringTable.cPy()) return (StringTable.Bmo(), StringTable.cpS());
            if (key == StringTable.cPZ()) return (StringTable.aJr(), StringTable.cps());
            if (key == StringTable.GetString41()) return (StringTable.BmO(), StringTable.cpT());
            if (key == StringTable.cPz()) return (StringTable.Bme(), StringTable.cpt());
            if (key == StringTable.aGL()) return (StringTable.BmG(), StringTable.cpU());
            if (key == StringTable.lu()) return (StringTable.cpu(), StringTable.cpV());
            if (key == StringTable.BFF()) return (StringTable.atR(), StringTable.cpv());
            if (key == StringTable.cpA()) return (StringTable.BnA(), StringTable.cpW());
            if (key == StringTable.lY()) return (StringTable.cpw(), StringTable.cpX());
            if (key == StringTable.ly()) return (StringTable.cpx(), StringTable.cpY());
            if (key == StringTable.lZ()) return (StringTable.bYZ(), StringTable.cpy());
            if (key == StringTable.MT()) return (StringTable.cpZ(), StringTable.cpz());
            if (key == StringTable.aGO()) return (StringTable.BnG(), StringTable.cQA());
            if (key == StringTable.BUg()) return (StringTable.cQa(), StringTable.cQB());
            return null;
        }

        /// <summary>
        /// Used for paragraphs not tied to a side. Only names known to KeyLabel produce a warning,
        /// once per distinct name.
        /// </summary>
        private void WarnKeys(IEnumerable<string> names, string doc)
        {
            foreach (var name in names.Distinct(StringComparer.Ordinal))
                if (KeyLabel(name) is { } known)
                    Fail(known.Label + StringTable.cpN(), known.Source, doc);
        }

        /// <summary>
        /// Warns for each problem PersonIdentity.Problems finds. The source is picked from the
        /// problem's prefix: BUX points to the name field, li to the document field, and anything
        /// else to the third source.
        /// </summary>
        private void CheckPerson(DocPerson person, string label, string nameSource, string documentSource, string otherSource, string? doc)
        {
            foreach (var problem in PersonIdentity.Problems(person))
            {
                var source = problem.StartsWith(StringTable.BUX(), StringComparison.Ordinal) ? nameSource
                    : problem.StartsWith(StringTable.li(), StringComparison.Ordinal) ? documentSource
                    : otherSource;
                Fail(label + StringTable.GetString167() + problem + StringTable.GetString165(), source, doc);
            }
        }

        /// <summary>
        /// Property-level party checks, run once after the documents are built. The owner name is
        /// required. Under Espolio the representative must have data and is checked; otherwise each
        /// split owner is checked, labelled by its own name when there are several. A company owner
        /// also needs a checked representative, the technician needs a name, and the coordsAbsent
        /// flag becomes one warning.
        /// </summary>
        private void CheckParties()
        {
            if (ownerPerson.Name.Length == 0)
                Fail(StringTable.cQb(), StringTable.cpp());
            if (ownerStatus.Espolio)
            {
                if (!representativePerson.HasData)
                    Fail(StringTable.cQC(), StringTable.cQc());
                else
                    CheckPerson(representativePerson, StringTable.cQD(), StringTable.cQd(), StringTable.cQE(), StringTable.cQe(), null);
            }
            else
            {
                foreach (var owner in owners)
                    CheckPerson(owner, owners.Count > 1 ? owner.Name : StringTable.atQ(), StringTable.cpq(), StringTable.cQF(), StringTable.cQf(), null);
            }
            if (ownerPerson.IsCompany && !representativePerson.HasData)
                Fail(StringTable.cQG(), StringTable.cQc());
            else if (ownerPerson.IsCompany)
                CheckPerson(representativePerson, StringTable.cQg(), StringTable.cQd(), StringTable.cQE(), StringTable.cQe(), null);
            if (technicianPerson.Name.Length == 0)
                Fail(StringTable.cQH(), StringTable.cpv());
            else
                CheckPerson(technicianPerson, StringTable.atR(), StringTable.cpW(), StringTable.cQh(), StringTable.cQI(), null);
            if (coordsAbsent)
                Fail(StringTable.cQi(), string.Empty);
        }

        /// <summary>
        /// Checks one side's confrontante, with sources built from glebe number, side index and
        /// field key. In situation aUR only the representative matters: missing data warns and
        /// stops, otherwise it is checked. Other situations warn on a missing owner name, with
        /// wording chosen by side kind, then check the person anyway and require a representative
        /// for a company.
        /// </summary>
        private void CheckSide(GeoState state, int index, DocSituation situation, string doc)
        {
            var number = GlebaNumber(state);
            string Source(string key) => $"{StringTable.cpO()}{number}{StringTable.acl()}{index}{StringTable.acl()}{key}";

            var side = state.Sides[index];
            // An unnamed side is labelled by its own name from state.SideName.
            var label = side.Name.Length > 0 ? side.Name : state.SideName(index);
            var person = ConfrontanteFields.Person(side);
            var representative = ConfrontanteFields.Representative(side);
            if (situation.Key == StringTable.aUR())
            {
                if (!representative.HasData)
                {
                    Fail(label + StringTable.cQJ(), Source(StringTable.Mc()), doc);
                    return;
                }
                CheckPerson(representative, label + StringTable.cQj(), Source(StringTable.aUK()), Source(StringTable.aUr()), Source(StringTable.lK()), doc);
                return;
            }
            if (person.Name.Length == 0)
                Fail(label + StringTable.cQK()
                    + (side.Kind == StringTable.aVM() ? StringTable.aws() : side.Kind == StringTable.Qj() ? StringTable.aIn() : StringTable.MH())
                    + StringTable.GetString165(), Source(StringTable.GetString40()), doc);
            CheckPerson(person, label, Source(StringTable.GetString34()), Source(StringTable.aUl()), Source(StringTable.lj()), doc);
            if (person.IsCompany && !representative.HasData)
                Fail(label + StringTable.cQk(), Source(StringTable.Mc()), doc);
        }

        /// <summary>
        /// Builds one memorial: an info block, then for each glebe a heading (whole mode only), its
        /// perimeter description and, for each hole, a heading and a description. Closing text,
        /// signing line, signatures and an optional vertex table follow. Ids start with cQL plus
        /// the glebe key, or the ll key in whole mode, so saved edits follow the glebe's id and not
        /// its position.
        /// </summary>
        private GeoDoc Memorial(IReadOnlyList<GeoGleba> glebes, GeoGleba? single, bool whole = false)
        {
            var key = whole ? StringTable.ll() : Key(glebes[0]);
            var id = StringTable.cQL() + key;
            var blocks = new List<DocParagraph>();
            // Example: glebes of 30000 and 12500 give an area of 42500 / 10000 = 4.25. The
            // perimeter adds Official.Perimeter, or PlaneLength where no official value exists.
            var area = glebes.Sum(glebe => glebe.Area) / 10000d;
            var perimeter = glebes.Sum(glebe => glebe.Official?.Perimeter ?? glebe.State.PlaneLength);
            var owner = Value(StringTable.GetString35());
            var infoId = id + StringTable.bvn();
            blocks.Add(new DocParagraph
            {
                Id = infoId, Block = DocBlock.Info, Info = Info(area, perimeter), Source = StringTable.ll()
            });
            foreach (var glebe in glebes)
            {
                if (whole)
                    blocks.Add(new DocParagraph
                    {
                        Id = id + StringTable.acl() + Key(glebe) + StringTable.bvN(), Block = DocBlock.Heading,
                        Text = glebe.Name.ToUpper(Culture), Marker = StringTable.xY()
                    });
                // Each description gets its own glebe's area and perimeter, while the info block
                // above shows the totals.
                blocks.AddRange(Description(glebe.State, id + StringTable.acl() + Key(glebe),
                    glebe.Area / 10000d, glebe.Official?.Perimeter ?? glebe.State.PlaneLength, id));
                foreach (var hole in glebe.Holes)
                {
                    blocks.Add(new DocParagraph
                    {
                        Id = id + StringTable.acl() + Key(hole) + StringTable.cQl(), Block = DocBlock.Heading,
                        Text = StringTable.cQM(), Marker = StringTable.xY()
                    });
                    // A hole's perimeter comes from hole.Sgl when present, otherwise from its
                    // PlaneLength.
                    blocks.AddRange(Description(hole, id + StringTable.acl() + Key(hole), hole.Area / 10000d, hole.Sgl?.Perimeter ?? hole.PlaneLength, id));
                }
            }
            blocks.Add(Editable(id + StringTable.Qf(), StringTable.BAq(), shared, id, StringTable.ll(), DocBlock.Text) with { Marker = StringTable.xY() });
            // The signing name is the property name, or the placeholder when that is empty,
            // followed by a whole-property suffix or, for a glebe memorial in a multi-glebe
            // property, a separator and the glebe name.
            var name = owner.Length > 0 ? owner : StringTable.GetCachedString12309();
            var signing = name + (whole ? StringTable.cQm() : single != null ? StringTable.aLW() + single.Name : string.Empty);
            var vars = shared.Child().Set(StringTable.GetString35(), signing)
                .Set(StringTable.GetString32(), area.ToString(StringTable.aRm(), Culture));
            blocks.Add(Editable(id + StringTable.cQN(), StringTable.BAr(), vars, id, StringTable.ll(), DocBlock.Text) with { Marker = StringTable.BDS() });
            var signatures = new List<DocSignature>();
            // Owners sign the memorial only when the option asks for it; the technician signs in
            // every case.
            if (docState.Options.OwnerSignsMemorial)
                signatures.AddRange(OwnerSignatures());
            signatures.Add(TechnicianSignature(false));
            var sigId = id + StringTable.cQn();
            blocks.Add(new DocParagraph
            {
                Id = sigId, Block = DocBlock.Signatures, Signatures = signatures,
                Source = StringTable.ll()
            });
            // The table lists the glebes' outer vertices, not holes. Its source points at the
            // glebe number when there is exactly one glebe.
            if (docState.Options.VertexTable)
                blocks.Add(new DocParagraph
                {
                    Id = id + StringTable.cQO(), Block = DocBlock.Table, Table = VertexTable(glebes),
                    Source = glebes.Count != 1 ? StringTable.ll() : $"{StringTable.cQo()}{glebes[0].Number}",
                    Marker = StringTable.aze()
                });
            var fields = Fields(infoId, sigId, signing, area, perimeter);
            var page = StringTable.cQP() + (owner.Length > 0 ? owner : StringTable.BHx())
                + (whole ? StringTable.cQp() : single != null ? StringTable.bBg() + single.Name : string.Empty);
            return new GeoDoc(id, DocKind.Memorial,
                whole ? StringTable.cQQ() : single != null ? StringTable.bWR() + single.Name : StringTable.aZV(),
                page, blocks)
            {
                Fields = fields,
                Sketch = docState.Options.SketchMemorial
                    ? MemorialSketch(glebes, signing, area, perimeter) : null
            };
        }

        /// <summary>Campos nomeados do memorial, com a assinatura ligada aos campos que a pedem.</summary>
        private Dictionary<string, DocField> Fields(
            string infoId, string sigId, string signing, double area, double perimeter)
        {
            // Each field text is the label and value wrapped in fixed strings, anchored to the
            // info block, with an optional signature text.
            DocField Field(string label, string value, string? signature = null) =>
                new DocField(StringTable.azI() + label + StringTable.bGe() + value, infoId, signature);

            var areaText = area.ToString(StringTable.aRm(), Culture);
            var perimeterText = perimeter.ToString(StringTable.BEQ(), Culture);
            // The owner signatures feed the two owner fields only when multi is true.
            var ownerSignatures = OwnerSignatures();
            var technician = TechnicianSignature(false);
            var multi = docState.Options.OwnerSignsMemorial;
            var fields = new Dictionary<string, DocField>(StringComparer.Ordinal);
            fields[StringTable.GetString35()] = Field(StringTable.bEk(), signing);
            // When owners sign, the owner field carries each owner's name between azI strings, and
            // the document field carries each signature's role and lines. Otherwise both signature
            // texts are empty strings.
            fields[StringTable.GetString40()] = Field(ownerStatus.Caption(ownerPerson.IsPlural, true), OrDashInternal(OwnerNames), multi
                ? string.Join(StringTable.GetString194(), ownerSignatures.Select(the => StringTable.azI() + the.Name + StringTable.azI())) : string.Empty);
            fields[StringTable.BDN()] = Field(StringTable.aWj(), OrDashInternal(OwnerDocuments), multi
                ? string.Join(StringTable.BfF(), ownerSignatures.Select(the => string.Join(StringTable.GetString194(), new[] { the.Role }.Concat(the.Lines)))) : string.Empty);
            fields[StringTable.BDn()] = Field(StringTable.Cfc(), OrDashInternal(Value(StringTable.GetString37())));
            fields[StringTable.BDO()] = Field(StringTable.bCH(), OrDashInternal(PersonIdentity.FormatSncr(Value(StringTable.GetString41()))));
            fields[StringTable.BDo()] = Field(StringTable.cQq(), OrDashInternal(technicianPerson.Name),
                string.Join(StringTable.GetString194(), new[] { StringTable.azI() + technician.Name + StringTable.azI(), technician.Role }.Concat(technician.Lines)));
            fields[StringTable.BDp()] = Field(StringTable.BNu(), OrDashInternal(Value(StringTable.lY())));
            // With an lZ value, the text is the ly value and BMS (when ly is filled) followed by
            // lZ. Without lZ the placeholder is used even if ly has text.
            fields[StringTable.BDQ()] = Field(StringTable.cQR(), Value(StringTable.lZ()).Length > 0
                ? (Value(StringTable.ly()).Length > 0 ? Value(StringTable.ly()) + StringTable.BMS() : string.Empty) + Value(StringTable.lZ())
                : StringTable.GetCachedString12309());
            fields[StringTable.BDq()] = Field(StringTable.cQr(), OrDashInternal(Value(StringTable.MT())));
            // Prefers the formatted responsibility text from the shared scope and falls back to
            // the raw value. An empty value gives an empty field that is still anchored to the
            // info block.
            fields[StringTable.BDR()] = Value(StringTable.aGO()).Length > 0
                ? Field(StringTable.cQS(), shared.Get(StringTable.aGO()) ?? Value(StringTable.aGO()))
                : new DocField(string.Empty, infoId, null);
            fields[StringTable.BDr()] = Field(StringTable.cQs(), areaText);
            fields[StringTable.aMv()] = Field(StringTable.aZx(), perimeterText);
            fields[StringTable.BDF()] = new DocField(StringTable.azI() + signing + StringTable.azI(), infoId, null);
            fields[StringTable.BDf()] = new DocField(StringTable.azI() + areaText + StringTable.azI(), infoId, null);
            fields[StringTable.kI()] = new DocField(OrDashInternal(Value(StringTable.GetString37())), infoId, null);
            // A registered property shows the GetString36 value, with the BMN value appended in
            // the transcription form. A second field joins the aeZ value and the wrapped
            // GetString33 value, leaving out empty parts.
            if (hasRegistry)
            {
                fields[StringTable.BDm()] = Field(ownerStatus.RegistryCaption + StringTable.cQT(),
                    OrDashInternal(Value(StringTable.GetString36()))
                    + (ownerStatus.Key == StringTable.asK() && Value(StringTable.BMN()).Length > 0 ? StringTable.cpF() + Value(StringTable.BMN()) : string.Empty));
                var registry = string.Join(StringTable.GetString170(), new[]
                {
                    Value(StringTable.aeZ()),
                    Value(StringTable.GetString33()).Length > 0 ? StringTable.BUS() + Value(StringTable.GetString33()) + StringTable.GetString922() : string.Empty
                }.Where(v => v.Length > 0));
                fields[StringTable.BDP()] = Field(StringTable.cQt(), OrDashInternal(registry));
            }
            else
            {
                // Without registry, a titled property shows the title deed text from the shared
                // scope; otherwise a fixed label and text are shown. The second registry field
                // stays empty.
                fields[StringTable.BDm()] = isTitled
                    ? Field(StringTable.aWg(), OrDashInternal(shared.Get(StringTable.BUg()) ?? string.Empty))
                    : Field(StringTable.BGx(), StringTable.cQU());
                fields[StringTable.BDP()] = new DocField(string.Empty, infoId, null);
            }
            // Binds the signature paragraph's id to the owner, document and technician fields.
            return BindSignature(fields, sigId, StringTable.GetString40(), StringTable.BDN(), StringTable.BDo());
        }

        /// <summary>
        /// Sets SignatureId on each listed field whose Signature is not null. An empty string still
        /// counts, so the owner fields are bound even when owners do not sign. A key absent from
        /// the dictionary is skipped.
        /// </summary>
        private static Dictionary<string, DocField> BindSignature(
            Dictionary<string, DocField> fields, string signatureId, params string[] keys)
        {
            foreach (var key in keys)
                if (fields.TryGetValue(key, out var field)
                    && field.Signature != null)
                    fields[key] = field with { SignatureId = signatureId };
            return fields;
        }

        /// <summary>
        /// One outer ring per glebe, each followed by its holes flagged as holes, together with the
        /// name and totals passed in.
        /// </summary>
        private DocSketchData MemorialSketch(
            IReadOnlyList<GeoGleba> glebes, string name,
            double area, double perimeter)
        {
            var rings = new List<SketchRing>();
            foreach (var glebe in glebes)
            {
                rings.Add(Ring(glebe.State, false));
                rings.AddRange(glebe.Holes.Select(hole => Ring(hole, true)));
            }
            return new DocSketchData
            {
                Rings = rings, Name = name, AreaHa = area, PerimeterM = perimeter
            };
        }

        /// <summary>
        /// Copies each vertex's name and planar X and Y in vertex order.
        /// </summary>
        private static SketchRing Ring(GeoState state, bool hole) =>
            new(state.Vertices.Select(the => new SketchVertex(the.Name, the.Position.X, the.Position.Y)).ToArray(), hole);

        private static string Key(GeoGleba glebe) => Key(glebe.State);

        /// <summary>
        /// The settings id, or the polyline handle formatted with GetString923 in the invariant
        /// culture when no id is set. It feeds paragraph and document ids.
        /// </summary>
        private static string Key(GeoState state) => state.Settings.Id.Length > 0
            ? state.Settings.Id
            : state.Polyline.Handle.ToString(StringTable.GetString923(), CultureInfo.InvariantCulture);

        /// <summary>Abertura, um parágrafo por lado e fecho da descrição de um perímetro.</summary>
        private IEnumerable<DocParagraph> Description(
            GeoState state, string id, double area, double perimeter, string doc)
        {
            // Iterator: nothing runs until the caller enumerates, and warnings are raised as each
            // paragraph is produced. An opening paragraph renders side 0 with a situation-specific
            // opening template. Each side then gets its own paragraph, followed by a check for
            // sides without a limit and a closing paragraph.
            var count = state.Vertices.Count;
            var number = GlebaNumber(state);
            var opening = DocSituations.Of(state.Sides[0]);
            var missing = new List<string>();
            var openingVars = SideVariables(state, 0, opening, missing);
            yield return Editable(id + StringTable.StringAt17412(), StringTable.StringAt17413() + opening.Key, openingVars, doc,
                $"{StringTable.cpm()}{number}{StringTable.StringAt17414()}", missing, state, 0) with { Marker = StringTable.xY() };

            // run counts the sides in a row that share the previous side's confrontante. Example:
            // six such sides use the side template for side 0, continuation templates 1, 2, 3 and
            // 4 for sides 1 to 4, then 1 again for side 5, because the template uses run % 4 + 1
            // before run grows.
            var run = 0;
            for (var n = 0; n < count; n++)
            {
                var situation = DocSituations.Of(state.Sides[n]);
                missing = new List<string>();
                var vars = SideVariables(state, n, situation, missing);
                var continued = n > 0 && SameConfrontante(state, n - 1, n);
                var template = continued
                    ? $"{StringTable.StringAt17416()}{run % 4 + 1}"
                    : StringTable.StringAt17415() + situation.Key;
                run = continued ? run + 1 : 0;
                // Ids use the vertex id of the side's start, so when the vertex has an insert
                // handle an edit stays with that vertex and not with its index.
                var paragraph = Editable(id + StringTable.StringAt17417() + VertexId(state, n), template, vars, doc,
                    $"{StringTable.cpm()}{number}{StringTable.acl()}{n}", missing, state, n) with { Continues = true, Marker = StringTable.xY() };
                // Only the last side's trailing ';' is replaced, with the GetString165 string, in
                // both Text and Generated.
                if (n == count - 1 && paragraph.Generated.EndsWith(';'))
                {
                    var generated = paragraph.Generated;
                    var closed = generated.Substring(0, generated.Length - 1) + StringTable.GetString165();
                    paragraph = paragraph with { Text = closed, Generated = closed };
                }
                // A generic situation still produces text but warns, pointing at the side.
                if (situation.IsGeneric)
                    Fail(StringTable.BMb() + state.SideName(n) + StringTable.StringAt17418(),
                        $"{StringTable.cpO()}{number}{StringTable.acl()}{n}{StringTable.StringAt17419()}", doc);
                // Situation BdI compares both ends of the side with the reservoir level. The end
                // index wraps to 0 after the last side.
                if (situation.Key == StringTable.BdI())
                {
                    CheckReservoir(state, n, doc);
                    CheckReservoir(state, (n + 1) % count, doc);
                }
                // Only situations with a letter, or aUR, get the confrontante check. Confrontation
                // checks the same sides again, and message deduplication in Fail leaves one
                // warning each.
                if (situation.HasLetter || situation.Key == StringTable.aUR())
                    CheckSide(state, n, situation, doc);
                yield return paragraph;
            }

            // A side lacks a limit when its limit value is empty and its situation is not BdM, the
            // same situation that skips limit text. Example: sides 2 and 5 lacking limits give the
            // count 2, the name of side 2 and the plural marker.
            var unlimited = Enumerable.Range(0, count)
                .Where(i => state.LimitOf(i).Length == 0 && DocSituations.Of(state.Sides[i]).Key != StringTable.BdM())
                .ToList();
            if (unlimited.Count > 0)
                Fail($"{unlimited.Count}{StringTable.StringAt17420()}{state.SideName(unlimited[0])}{(unlimited.Count > 1 ? StringTable.BPg() : string.Empty)}{StringTable.StringAt17421()}",
                    $"{StringTable.cpm()}{number}{StringTable.acl()}{unlimited[0]}", doc);

            // The closing paragraph gets the first vertex's name and this perimeter's own area and
            // perimeter, formatted like the totals.
            var closing = shared.Child()
                .Set(StringTable.StringAt17422(), state.Vertices[0].Name)
                .Set(StringTable.GetString32(), area.ToString(StringTable.aRm(), Culture))
                .Set(StringTable.GetString39(), perimeter.ToString(StringTable.BEQ(), Culture));
            yield return Editable(id + StringTable.StringAt17423(), StringTable.BAp(), closing, doc,
                $"{StringTable.cQo()}{number}", DocBlock.Text) with { Continues = false, Marker = StringTable.xY() };
        }

        /// <summary>
        /// Warns when the vertex has a height strictly below the reservoir level option. A vertex
        /// without height is not checked.
        /// </summary>
        private void CheckReservoir(GeoState state, int index, string doc)
        {
            if (GeoSgl.Height(state.Vertices[index]) is { } height && height < docState.Options.ReservoirLevel)
                Fail($"{StringTable.aRc()}{state.Vertices[index].Name}{StringTable.cQu()}{height.ToString(StringTable.BEQ(), Culture)}{StringTable.cQV()}{docState.Options.ReservoirLevel.ToString(StringTable.kB(), Culture)}{StringTable.cQv()}",
                    $"{StringTable.cpm()}{GlebaNumber(state)}{StringTable.acl()}{index}", doc);
        }

        /// <summary>
        /// The insert handle formatted with GetString923 in the invariant culture, or BiM plus the
        /// index when there is no insert or its handle is 0 or negative.
        /// </summary>
        private static string VertexId(GeoState state, int index)
        {
            var insert = state.Vertices[index].Insert;
            if (insert == null || insert.Handle <= 0)
                return StringTable.BiM() + index.ToString(CultureInfo.InvariantCulture);
            return insert.Handle.ToString(StringTable.GetString923(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The sides match when the current one is not empty, the names agree ignoring case, the
        /// matriculas agree exactly and the situation keys are equal.
        /// </summary>
        private static bool SameConfrontante(GeoState state, int previousIndex, int index)
        {
            var previous = state.Sides[previousIndex];
            var current = state.Sides[index];
            return !current.IsEmpty
                && string.Equals(previous.Name, current.Name, StringComparison.OrdinalIgnoreCase)
                && previous.Matricula == current.Matricula
                && DocSituations.Of(previous).Key == DocSituations.Of(current).Key;
        }

        /// <summary>
        /// Renders a paragraph tied to a side. Unknown names warn at once. Missing names from this
        /// render join those gathered by SideVariables and are reported per side through
        /// WarnMissing. Text and Generated start equal; ApplyEdit later compares a saved edit's
        /// base against Generated.
        /// </summary>
        private DocParagraph Editable(
            string id, string template, DocVars vars, string doc, string source,
            List<string> missing, GeoState state, int index)
        {
            var result = DocRender.Render(Render(template), vars, StringTable.GetCachedString12309());
            foreach (var unknown in result.Unknown)
                Fail(StringTable.GetString1028() + DocTemplates.LabelOf(template) + StringTable.cpk() + unknown + StringTable.cpL(), string.Empty);
            WarnMissing(state, index, missing.Concat(result.Missing), doc);
            return new DocParagraph
            {
                Id = id, TemplateKey = template, Text = result.Text, Generated = result.Text, Source = source
            };
        }

        /// <summary>
        /// Same as the side version but for paragraphs without a side: missing names go through
        /// WarnKeys, which warns only for property-level keys, and the block comes from the
        /// argument.
        /// </summary>
        private DocParagraph Editable(
            string id, string template, DocVars vars, string doc, string source, DocBlock block = DocBlock.Text)
        {
            var result = DocRender.Render(Render(template), vars, StringTable.GetCachedString12309());
            foreach (var unknown in result.Unknown)
                Fail(StringTable.GetString1028() + DocTemplates.LabelOf(template) + StringTable.cpk() + unknown + StringTable.cpL(), string.Empty);
            WarnKeys(result.Missing, doc);
            return new DocParagraph
            {
                Id = id, Block = block, TemplateKey = template, Text = result.Text, Generated = result.Text, Source = source
            };
        }

        /// <summary>
        /// A custom template is used when its key is in the state templates or in
        /// DocTemplates.User. Otherwise the brand's Lgpd text is used, falling back to the
        /// template. The brand name is supplied under Ma, and no unknown or missing names are
        /// reported for this paragraph.
        /// </summary>
        private DocParagraph PrivacyNote(string id)
        {
            var brand = DocBrand.Of(document);
            var custom = docState.Templates.ContainsKey(StringTable.BbT()) || DocTemplates.User.ContainsKey(StringTable.BbT());
            var template = custom ? Render(StringTable.BbT()) : brand.Lgpd ?? Render(StringTable.BbT());
            var rendered = DocRender.Render(template, shared.Child().Set(StringTable.Ma(), brand.Name), StringTable.GetCachedString12309());
            return new DocParagraph
            {
                Id = id + StringTable.cQW(), Block = DocBlock.Note, TemplateKey = StringTable.BbT(),
                Text = rendered.Text, Generated = rendered.Text, Source = StringTable.Ma(), Marker = StringTable.BDg()
            };
        }

        /// <summary>
        /// Rows of the memorial info block in display order; optional rows appear only when their
        /// value is filled. The documents row lists the split owners' documents when there are
        /// several, otherwise the single owner's document line.
        /// </summary>
        private List<DocInfoRow> Info(double area, double perimeter)
        {
            var rows = new List<DocInfoRow>
            {
                new DocInfoRow(StringTable.BHx(), OrDash(Value(StringTable.GetString35()))),
                new DocInfoRow(ownerStatus.Caption(ownerPerson.IsPlural, false), OrDash(OwnerNames)),
                new DocInfoRow(StringTable.BHX(), OrDash(owners.Count > 1 ? OwnerDocuments : PersonIdentity.DocumentLine(ownerPerson)))
            };
            if (ownerStatus.Espolio)
                rows.Add(new DocInfoRow(StringTable.cQD(), OrDash(representativePerson.Name)));
            // The registry row is BgI with the GetString36 value, the book when present, and the
            // joined aeZ and GetString33 values after a separator. Without a GetString36 value it
            // shows the placeholder.
            if (hasRegistry)
            {
                var registry = string.Join(StringTable.GetString170(), new[]
                {
                    Value(StringTable.aeZ()),
                    Value(StringTable.GetString33()).Length > 0 ? StringTable.BUS() + Value(StringTable.GetString33()) + StringTable.GetString922() : string.Empty
                }.Where(v => v.Length > 0));
                var book = ownerStatus.Key == StringTable.asK() && Value(StringTable.BMN()).Length > 0 ? StringTable.cpF() + Value(StringTable.BMN()) : string.Empty;
                rows.Add(new DocInfoRow(ownerStatus.RegistryCaption, Value(StringTable.GetString36()).Length > 0
                    ? StringTable.BgI() + Value(StringTable.GetString36()) + book + (registry.Length > 0 ? StringTable.aLW() + registry : string.Empty)
                    : StringTable.GetCachedString12309()));
            }
            else if (isTitled)
                rows.Add(new DocInfoRow(StringTable.aWg(), OrDash(shared.Get(StringTable.BUg()) ?? string.Empty)));
            else
                rows.Add(new DocInfoRow(StringTable.BGx(), StringTable.cQU()
                    + (Value(StringTable.awA()).Length > 0 ? StringTable.cQw() + Value(StringTable.awA()) + StringTable.cQX() : string.Empty)));
            rows.Add(new DocInfoRow(StringTable.Bme(), OrDash(Value(StringTable.GetString37()))));
            if (Value(StringTable.aGL()).Length > 0)
                rows.Add(new DocInfoRow(StringTable.BmG(), Value(StringTable.aGL())));
            rows.Add(new DocInfoRow(StringTable.BmO(), OrDash(PersonIdentity.FormatSncr(Value(StringTable.GetString41())))));
            if (Value(StringTable.lu()).Length > 0)
                rows.Add(new DocInfoRow(StringTable.cQx(), Value(StringTable.lu())));
            rows.Add(new DocInfoRow(StringTable.atR(), OrDash(technicianPerson.Name)));
            if (Value(StringTable.lY()).Length > 0)
                rows.Add(new DocInfoRow(StringTable.BNu(), Value(StringTable.lY())));
            rows.Add(new DocInfoRow(StringTable.bYZ(), Value(StringTable.lZ()).Length > 0
                ? (Value(StringTable.ly()).Length > 0 ? Value(StringTable.ly()) + StringTable.BMS() : string.Empty) + Value(StringTable.lZ())
                : StringTable.GetCachedString12309()));
            rows.Add(new DocInfoRow(StringTable.cpZ(), OrDash(Value(StringTable.MT()))));
            if (Value(StringTable.aGO()).Length > 0)
            {
                // The label changes when RtKind returns a kind for the auu and ly values. The
                // value prefers the formatted text from the shared scope.
                var kind = GeoPropertyData.RtKind(Value(StringTable.auu()), Value(StringTable.ly()));
                rows.Add(new DocInfoRow(kind.Length > 0 ? StringTable.cQY() : StringTable.BnG(),
                    shared.Get(StringTable.aGO()) ?? Value(StringTable.aGO())));
            }
            rows.Add(new DocInfoRow(StringTable.cQy(), StringTable.aRB()));
            rows.Add(new DocInfoRow(StringTable.ResolveText10730(), StringTable.cQZ()));
            rows.Add(new DocInfoRow(StringTable.cQz(), StringTable.cqA()));
            // Area and perimeter use the same formats as the shared totals, each followed by a
            // fixed suffix.
            rows.Add(new DocInfoRow(StringTable.cqa(), area.ToString(StringTable.aRm(), Culture) + StringTable.auJ()));
            rows.Add(new DocInfoRow(StringTable.cqB(), perimeter.ToString(StringTable.BEQ(), Culture) + StringTable.kA()));
            return rows;
        }

        /// <summary>
        /// One row per vertex of each glebe's outer ring, with eight cells: start and end names,
        /// length, azimuth, two coordinate strings, height and confrontante label. With several
        /// glebes, each glebe starts with a heading row of one cell spanning all eight columns.
        /// </summary>
        private static DocTable VertexTable(IReadOnlyList<GeoGleba> glebes)
        {
            var rows = new List<IReadOnlyList<DocCell>>();
            foreach (var glebe in glebes)
            {
                if (glebes.Count > 1)
                    rows.Add([new DocCell(glebe.Name.ToUpper(Culture), 8)]);
                var state = glebe.State;
                var count = state.Vertices.Count;
                for (var n = 0; n < count; n++)
                {
                    var coordinates = Coordinates(state, n);
                    rows.Add(
                    [
                        new DocCell(state.Vertices[n].Name, 1),
                        new DocCell(state.Vertices[(n + 1) % count].Name, 1),
                        new DocCell(state.SideLength(n).ToString(StringTable.BEQ(), Culture), 1),
                        new DocCell(GeoAnalyticTable.Angle(state.SideAzimuth(n), StringTable.akb(), 0), 1),
                        new DocCell(coordinates.Item1, 1),
                        new DocCell(coordinates.Item2, 1),
                        new DocCell(HeightText(state, n), 1),
                        new DocCell(ConfrontanteLabel(state.Sides[n]), 1)
                    ]);
                }
            }
            return new DocTable(
                [StringTable.BfC(), StringTable.cqb(), StringTable.cqC(), StringTable.BXx(), StringTable.Bps(), StringTable.BpS(), StringTable.ResolveText10670(), StringTable.brx()],
                rows);
        }

        /// <summary>
        /// Same order as VertexVariables, Item2 then Item1. Without coordinates both cells get the
        /// GetString204 string.
        /// </summary>
        private static (string, string) Coordinates(GeoState state, int index)
        {
            if (state.LatLong(index) is { } value)
                return (SurveyAngles.Dms(value.Item2, 3), SurveyAngles.Dms(value.Item1, 3));
            return (StringTable.GetString204(), StringTable.GetString204());
        }

        private static string HeightText(GeoState state, int index) =>
            GeoSgl.Height(state.Vertices[index])?.ToString(StringTable.BEQ(), Culture) ?? StringTable.GetString204();

        /// <summary>
        /// Kind Mg joins the non-empty parts (prefixed Cns, prefixed matricula, name and owner
        /// field) with the mg separator. Kind aVM puts cqd before the joined name and owner. Other
        /// kinds give the name alone.
        /// </summary>
        public static string ConfrontanteLabel(GeoSide side)
        {
            var owner = ConfrontanteFields.Get(side, StringTable.GetString40());
            var kind = side.Kind;
            if (kind == StringTable.Mg())
                return string.Join(StringTable.mg(), new[]
                {
                    side.Cns.Length > 0 ? StringTable.cqc() + side.Cns : string.Empty,
                    side.Matricula.Length > 0 ? StringTable.cqD() + side.Matricula : string.Empty,
                    side.Name,
                    owner
                }.Where(part => part.Length > 0));
            if (kind == StringTable.aVM())
                return StringTable.cqd() + string.Join(StringTable.mg(), new[] { side.Name, owner }.Where(part => part.Length > 0));
            return side.Name;
        }

        /// <summary>
        /// Under Espolio there is one block for the representative, whose first line names the
        /// owners after BUM. Several owners each sign through OwnerSignature. A single owner signs
        /// with its document line and, for a company with representative data, adds the
        /// representative's name and document line.
        /// </summary>
        private List<DocSignature> OwnerSignatures()
        {
            if (ownerStatus.Espolio)
            {
                var lines = new List<string>
                {
                    StringTable.BUM() + (ownerPerson.Name.Length > 0 ? OwnerNames : StringTable.GetCachedString12309())
                };
                var representativeLine = PersonIdentity.DocumentLine(representativePerson);
                if (representativeLine is { Length: > 0 })
                    lines.Add(representativeLine);
                return [new DocSignature(StringTable.cQD(),
                    representativePerson.Name.Length > 0 ? representativePerson.Name : StringTable.GetCachedString12309(), lines)];
            }
            if (owners.Count > 1)
                return owners.Select(OwnerSignature).ToList();

            var documents = new List<string>();
            var ownerLine = PersonIdentity.DocumentLine(ownerPerson);
            if (ownerLine is { Length: > 0 })
                documents.Add(ownerLine);
            if (ownerPerson.IsCompany && representativePerson.HasData)
            {
                documents.Add(StringTable.cqE() + representativePerson.Name);
                var representativeLine = PersonIdentity.DocumentLine(representativePerson);
                if (representativeLine is { Length: > 0 })
                    documents.Add(representativeLine);
            }
            return [new DocSignature(ownerStatus.Role(ownerPerson),
                ownerPerson.Name.Length > 0 ? ownerPerson.Name : StringTable.GetCachedString12309(), documents)];
        }

        /// <summary>
        /// Lines hold the lY value, then lZ preceded by ly and BMS, or by cqe when ly is empty,
        /// then MT with its prefix; empty values are left out. The role is inflected by gender, and
        /// letters add the cqG suffix.
        /// </summary>
        private DocSignature TechnicianSignature(bool forLetter)
        {
            var lines = new List<string>();
            if (Value(StringTable.lY()).Length > 0)
                lines.Add(Value(StringTable.lY()));
            if (Value(StringTable.lZ()).Length > 0)
                lines.Add((Value(StringTable.ly()).Length > 0 ? Value(StringTable.ly()) + StringTable.BMS() : StringTable.cqe()) + Value(StringTable.lZ()));
            if (Value(StringTable.MT()).Length > 0)
                lines.Add(StringTable.cqF() + Value(StringTable.MT()));
            var role = PersonIdentity.Inflect(technicianPerson.Gender, StringTable.atR(), StringTable.cqf())
                + (forLetter ? StringTable.cqG() : string.Empty);
            return new DocSignature(role, technicianPerson.Name.Length > 0 ? technicianPerson.Name : StringTable.GetCachedString12309(), lines);
        }

        /// <summary>
        /// In situation aUR the representative signs: its name, or the placeholder, opens the
        /// lines, and the block is named BUM plus the person's name or the side name. Otherwise the
        /// confrontante signs under its own name or the side name, a company representative is
        /// added, and plural persons get the plural role.
        /// </summary>
        private static DocSignature ConfrontanteSignature(GeoSide side, DocSituation situation)
        {
            var person = ConfrontanteFields.Person(side);
            var representative = ConfrontanteFields.Representative(side);
            var lines = new List<string>();
            if (situation.Key == StringTable.aUR())
            {
                lines.Add(StringTable.cqE() + (representative.Name.Length > 0 ? representative.Name : StringTable.GetCachedString12309()));
                var representativeLine = PersonIdentity.DocumentLine(representative);
                if (representativeLine is { Length: > 0 })
                    lines.Add(representativeLine);
                return new DocSignature(StringTable.cqg(), StringTable.BUM() + (person.Name.Length > 0 ? person.Name : side.Name), lines);
            }
            var personLine = PersonIdentity.DocumentLine(person);
            if (personLine is { Length: > 0 })
                lines.Add(personLine);
            if (person.IsCompany && representative.HasData)
            {
                lines.Add(StringTable.cqE() + representative.Name);
                var representativeLine = PersonIdentity.DocumentLine(representative);
                if (representativeLine is { Length: > 0 })
                    lines.Add(representativeLine);
            }
            var role = person.IsPlural ? StringTable.ResolveText10775() : StringTable.aRl();
            return new DocSignature(role, person.Name.Length > 0 ? person.Name : side.Name, lines);
        }

        /// <summary>Uma carta por confrontante: lados com a mesma situação, nome e matrícula vão juntos.</summary>
        private IEnumerable<GeoDoc> Confrontations()
        {
            // Groups keep first-seen order; the list with a linear search preserves it.
            var found = new List<(string Key, List<(GeoState State, int Index)> Sides)>();

            // Every included glebe is scanned, internal ones too, while the memorials cover outer
            // glebes only.
            foreach (var glebe in included)
            {
                var state = glebe.State;
                for (var n = 0; n < state.Sides.Count; n++)
                {
                    var the = state.Sides[n];
                    var situation = DocSituations.Of(the);
                    // Empty sides and situations without a letter get no letter.
                    if (the.IsEmpty || !situation.HasLetter) continue;
                    // The key joins the situation key, the normalized name and the exact matricula
                    // with BCm. The same neighbour on non-adjacent sides or on other glebes
                    // therefore shares one letter.
                    var key = $"{situation.Key}{StringTable.BCm()}{PersonIdentity.NormalizeText(the.Name)}{StringTable.BCm()}{the.Matricula}";
                    var sides = found.FirstOrDefault(x => x.Key == key);
                    // An unmatched key yields the default tuple, whose Sides is null. The tuple is
                    // a copy, but its list is the same object stored in found, so adding to it
                    // updates the group.
                    if (sides.Sides == null)
                    {
                        sides = (key, new List<(GeoState State, int Index)>());
                        found.Add(sides);
                    }
                    sides.Sides.Add((state, n));
                }
            }

            foreach (var bound in found)
                yield return Confrontation(bound.Key, bound.Sides);
        }

        /// <summary>
        /// Builds one letter from the group's first side: info block, owner opening, situation
        /// action, registry and privilege paragraphs, a table of all grouped sides, closing texts,
        /// signatures and a privacy note. Every grouped side is checked, and the heading names the
        /// confrontante when a name is known.
        /// </summary>
        private GeoDoc Confrontation(string key, List<(GeoState State, int Index)> sides)
        {
            var (state, index) = sides[0];
            var side = state.Sides[index];
            var situation = DocSituations.Of(side);
            var slug = DocSituations.Slug(string.Concat(side.Name, StringTable.GetString170(), side.Matricula, StringTable.GetString170(), situation.Key));
            // The id is the slug of the first side's name, matricula and situation; when that slug
            // is empty, the group key's slug is used.
            var id = StringTable.cqH() + (slug.Length > 0 ? slug : DocSituations.Slug(key));
            var missing = new List<string>();
            var vars = SideVariables(state, index, situation, missing);
            var person = ConfrontanteFields.Person(side);

            var infoId = id + StringTable.bvn();
            var blocks = new List<DocParagraph>
            {
                new()
                {
                    Id = infoId, Block = DocBlock.Info, Info = ConfrontanteInfo(side, situation), Source = StringTable.cpO() + side.Name
                },
                Editable(id + StringTable.cqh(), OwnerTemplate(StringTable.QU()),
                    shared, id, StringTable.ll(), DocBlock.Text) with { Marker = StringTable.BDU() }
            };
            // Situation aUR uses the fixed template Bbk. Other situations use a per-situation key
            // with a company or person suffix.
            var action = situation.Key == StringTable.aUR()
                ? StringTable.Bbk()
                : string.Concat(StringTable.cqI(), situation.Key, StringTable.GetString165(), person.IsCompany ? StringTable.BeZ() : StringTable.Bey());
            blocks.Add(Editable(id + StringTable.cqi(), action, vars, id, StringTable.cpO() + side.Name, missing, state, index) with { Marker = StringTable.BDU() });
            blocks.Add(Editable(id + StringTable.cqJ(), StringTable.cqj() + (hasRegistry ? StringTable.Bez() : StringTable.aVM()),
                vars, id, StringTable.ll(), new List<string>(), state, index) with { Marker = StringTable.BDU() });
            // BFm when the lu value is empty, BFN with a registry, cqK otherwise.
            var privilege = Value(StringTable.lu()).Length == 0 ? StringTable.BFm() : hasRegistry ? StringTable.BFN() : StringTable.cqK();
            blocks.Add(Editable(id + StringTable.cqk(), StringTable.cqL() + privilege,
                vars, id, StringTable.ll(), new List<string>(), state, index) with { Marker = StringTable.BDU() });
            blocks.Add(new DocParagraph
            {
                Id = id + StringTable.cQO(), Block = DocBlock.Table, Table = SideTable(sides),
                Source = StringTable.cpO() + side.Name, Marker = StringTable.aze()
            });
            blocks.Add(Editable(id + StringTable.cql(), StringTable.Bbq(), shared, id, StringTable.ll(), DocBlock.Note) with { Marker = StringTable.BDG() });
            blocks.Add(Editable(id + StringTable.cqM(), StringTable.Bbr(), shared, id, StringTable.ll(), DocBlock.Text) with { Marker = StringTable.BDu() });
            blocks.Add(Editable(id + StringTable.bvq(), StringTable.Bbs(), shared, id, StringTable.ll(), DocBlock.Place) with { Marker = StringTable.QF() });
            // Owners, then the confrontante, then the technician with the letter role suffix.
            blocks.Add(new DocParagraph
            {
                Id = id + StringTable.cQn(), Block = DocBlock.Signatures,
                Signatures = [.. OwnerSignatures(), ConfrontanteSignature(side, situation), TechnicianSignature(true)],
                Source = StringTable.ll(), Marker = StringTable.QF()
            });
            blocks.Add(PrivacyNote(id));
            foreach (var (sideState, sideIndex) in sides)
                CheckSide(sideState, sideIndex, situation, id);

            // A known person name gives that name plus bBg, with BUM in front under aUR; no name
            // gives no heading.
            var heading = person.Name.Length > 0 && situation.Key != StringTable.aUR()
                ? person.Name + StringTable.bBg()
                : situation.Key == StringTable.aUR() && person.Name.Length > 0
                    ? StringTable.BUM() + person.Name + StringTable.bBg()
                    : string.Empty;
            return new GeoDoc(id, DocKind.Carta, side.Name, heading + side.Name, blocks)
            {
                Fields = LetterFields(infoId, side, situation),
                Sketch = docState.Options.SketchCarta ? ConfrontanteSketch(sides, side, situation) : null
            };
        }

        /// <summary>
        /// The intro is chosen by Espolio first, then registry, then titled, then none of these,
        /// with the placeholder standing in for empty values. The confrontante field gets BUM for
        /// aUR, and the record field removes CKW from SideRecord before wrapping it.
        /// </summary>
        private Dictionary<string, DocField> LetterFields(string infoId, GeoSide side, DocSituation situation)
        {
            var property = OrDashLower(Value(StringTable.GetString35()));
            var names = OrDashLower(OwnerNames);
            string intro;
            if (ownerStatus.Espolio)
            {
                // CKW is removed from the ownership text before it is wrapped.
                var title = OwnershipText();
                intro = string.Concat(
                    StringTable.cqm(), property, StringTable.azI(),
                    title is { Length: > 0 }
                        ? StringTable.GetString1043() + title.Replace(StringTable.CKW(), string.Empty, StringComparison.Ordinal) + StringTable.GetString922()
                        : string.Empty,
                    StringTable.cqQ(), names, StringTable.cqn());
            }
            else if (hasRegistry)
                intro = $"{StringTable.cqm()}{property}{StringTable.cqO()}{(ownerStatus.Key == StringTable.asK() ? StringTable.aXx() : StringTable.aJS())}{StringTable.cqP()}{OrDashLower(Value(StringTable.GetString36()))}{StringTable.cqp()}{names}{StringTable.cqn()}";
            else if (isTitled)
                intro = $"{StringTable.cqm()}{property}{StringTable.cqO()}{shared.Get(StringTable.BUg())}{StringTable.cqo()}{names}{StringTable.cqn()}";
            else
                intro = $"{StringTable.cqm()}{property}{StringTable.cqN()}{names}{StringTable.cqn()}";

            var prenotation = Value(StringTable.lu());
            var person = ConfrontanteFields.Person(side);
            var confrontante = situation.Key == StringTable.aUR() ? StringTable.BUM() + OrDashLower(person.Name) : OrDashLower(person.Name);
            var record = SideRecord(side);
            return new Dictionary<string, DocField>(StringComparer.Ordinal)
            {
                [StringTable.BDs()] = new DocField(intro, infoId, null),
                [StringTable.lu()] = new DocField(prenotation.Length > 0 ? StringTable.cqq() + prenotation + StringTable.azI() : string.Empty, infoId, null),
                [StringTable.BDT()] = new DocField(prenotation.Length > 0 ? StringTable.cqR() + prenotation : string.Empty, infoId, null),
                [StringTable.MF()] = new DocField(StringTable.bgp() + confrontante, infoId, null),
                [StringTable.BDt()] = new DocField(StringTable.cqr() + side.Name
                    + (record.Length > 0 ? StringTable.GetString1043() + record.Replace(StringTable.CKW(), string.Empty, StringComparison.Ordinal) + StringTable.GetString922() : string.Empty),
                    infoId, null)
            };
        }

        /// <summary>
        /// Rings are the distinct states of the grouped sides, and Limit pairs each side's ring
        /// index with its side index. Name, area and perimeter describe the whole property over
        /// outer glebes. Extra names the side and adds the confrontante name between wrappers when
        /// that name is non-blank and differs from the side name.
        /// </summary>
        private DocSketchData ConfrontanteSketch(List<(GeoState State, int Index)> sides, GeoSide side, DocSituation situation)
        {
            var states = sides.Select(s => s.State).Distinct().ToList();
            var rings = states.Select(s => Ring(s, false)).ToList();
            var limit = sides.Select(s => (states.IndexOf(s.State), s.Index)).ToList();
            var person = ConfrontanteFields.Person(side);
            var name = situation.Key == StringTable.aUR() ? StringTable.BUM() + person.Name : person.Name;
            var owner = Value(StringTable.GetString35());
            return new DocSketchData
            {
                Rings = rings,
                Limit = limit,
                Name = owner.Length > 0 ? owner : StringTable.GetCachedString12309(),
                AreaHa = Outer.Sum(glebe => glebe.Area) / 10000d,
                PerimeterM = Outer.Sum(glebe => glebe.Official?.Perimeter ?? glebe.State.PlaneLength),
                Extra = StringTable.cqS() + side.Name
                    + (name.Trim().Length > 0 && name != side.Name ? StringTable.GetString1043() + name + StringTable.GetString922() : string.Empty)
            };
        }

        /// <summary>
        /// Property rows come first, with the registry caption or a titled or plain label. The lu
        /// row follows when lu is filled, with the aug value between wrappers when present. Then
        /// come the confrontante, its record and the situation label.
        /// </summary>
        private List<DocInfoRow> ConfrontanteInfo(GeoSide side, DocSituation situation)
        {
            var rows = new List<DocInfoRow>
            {
                new DocInfoRow(StringTable.BHx(), OrDashFirst(Value(StringTable.GetString35()))),
                new DocInfoRow(ownerStatus.Caption(ownerPerson.IsPlural, false), OrDashFirst(OwnerNames)),
                hasRegistry
                    ? new DocInfoRow(ownerStatus.RegistryCaption, OrDashFirst(Value(StringTable.GetString36())))
                    : new DocInfoRow(StringTable.BGx(), isTitled ? StringTable.aXf() : StringTable.cQU()),
                new DocInfoRow(StringTable.Bme(), OrDashFirst(Value(StringTable.GetString37()))),
                new DocInfoRow(StringTable.BmO(), OrDashFirst(PersonIdentity.FormatSncr(Value(StringTable.GetString41()))))
            };
            if (Value(StringTable.lu()).Length > 0)
                rows.Add(new DocInfoRow(StringTable.cqs(), Value(StringTable.lu())
                    + (Value(StringTable.aug()).Length > 0 ? StringTable.GetString1043() + Value(StringTable.aug()) + StringTable.GetString922() : string.Empty)));
            var person = ConfrontanteFields.Person(side);
            rows.Add(new DocInfoRow(StringTable.aRl(), situation.Key == StringTable.aUR()
                ? StringTable.BUM() + OrDashFirst(person.Name)
                : OrDashFirst(person.Name)));
            var record = SideRecord(side);
            rows.Add(new DocInfoRow(StringTable.cqT(), side.Name
                + (record is { Length: > 0 } ? StringTable.GetString1043() + record.Replace(StringTable.CKW(), string.Empty, StringComparison.Ordinal) + StringTable.GetString922() : string.Empty)));
            rows.Add(new DocInfoRow(StringTable.cqt(), situation.Label));
            return rows;
        }

        /// <summary>
        /// Seven-column table of the grouped sides. Each side row holds start and end vertex,
        /// length, azimuth, and the start vertex's coordinates and height. When the next grouped
        /// side does not begin where this one ends, an end row for the closing vertex follows and,
        /// if another side comes next, a separator row naming its start vertex.
        /// </summary>
        private static DocTable SideTable(List<(GeoState State, int Index)> sides)
        {
            var rows = new List<IReadOnlyList<DocCell>>();
            for (var n = 0; n < sides.Count; n++)
            {
                var (state, index) = sides[n];
                var count = state.Vertices.Count;
                var next = (index + 1) % count;
                rows.Add(VertexRow(state, index,
                [
                    new DocCell(state.Vertices[next].Name, 1),
                    new DocCell(state.SideLength(index).ToString(StringTable.BEQ(), Culture), 1),
                    new DocCell(GeoAnalyticTable.Angle(state.SideAzimuth(index), StringTable.akb(), 0), 1)
                ]));
                // Example with 10 vertices and sides (S,2), (S,3), (S,7): side 2 ends at vertex 3
                // where side 3 starts, so nothing is added. Side 3 ends at 4, so an end row for
                // vertex 4 and a separator naming vertex 7 follow. Side 7 has no follower, so only
                // its end row for vertex 8 is added.
                var following = n + 1 < sides.Count ? sides[n + 1] : default;
                // Past the last side, following is the default tuple, with a null State.
                var joined = following.State != null && ReferenceEquals(following.State, state) && following.Index == next;
                if (!joined)
                {
                    rows.Add(VertexRow(state, next, [new DocCell(StringTable.cqU(), 3)]));
                    if (following.State != null)
                        rows.Add([new DocCell(StringTable.cqu() + following.State.Vertices[following.Index].Name + StringTable.GetString165(), 7)]);
                }
            }
            return new DocTable(
                [StringTable.BfC(), StringTable.cqb(), StringTable.cqC(), StringTable.BXx(), StringTable.Bps(), StringTable.BpS(), StringTable.ResolveText10670()],
                rows);
        }

        /// <summary>
        /// Builds the closing term: owner opening, a fixed paragraph, a public-boundaries
        /// paragraph, an ownership paragraph chosen by registry, title or neither, a closing text,
        /// the place and the signatures of owners and technician. Its document and paragraph ids
        /// are fixed strings, not derived from glebe keys.
        /// </summary>
        private GeoDoc Term()
        {
            var blocks = new List<DocParagraph>
            {
                Editable(StringTable.cqV(), OwnerTemplate(StringTable.Qu()), shared, StringTable.Qu(), StringTable.ll(), DocBlock.Text) with { Marker = StringTable.BDV() },
                Editable(StringTable.cqv(), StringTable.BCc(), shared, StringTable.Qu(), StringTable.ll(), DocBlock.Text) with { Continues = true, Marker = StringTable.BDV() }
            };
            var publicSides = PublicBoundaries();
            // With public boundaries, template BCd gets their listing under cqw; without them,
            // template BCe is used.
            blocks.Add((publicSides.Length > 0
                ? Editable(StringTable.cqW(), StringTable.BCd(), shared.Child().Set(StringTable.cqw(), publicSides), StringTable.Qu(), StringTable.lx(), DocBlock.Text)
                : Editable(StringTable.cqW(), StringTable.BCe(), shared, StringTable.Qu(), StringTable.lx(), DocBlock.Text)) with { Continues = true, Marker = StringTable.BDV() });
            blocks.Add(Editable(StringTable.cqX(), StringTable.cqx() + (hasRegistry ? StringTable.Bez() : isTitled ? StringTable.Qj() : StringTable.aVM()),
                shared, StringTable.Qu(), StringTable.ll(), DocBlock.Text) with { Marker = StringTable.BDV() });
            blocks.Add(Editable(StringTable.cqY(), StringTable.BCi(), shared, StringTable.Qu(), StringTable.ll(), DocBlock.Text) with { Marker = StringTable.BDV() });
            blocks.Add(Editable(StringTable.cqy(), StringTable.BCj(), shared, StringTable.Qu(), StringTable.ll(), DocBlock.Place) with { Marker = StringTable.BDv() });
            blocks.Add(new DocParagraph
            {
                Id = StringTable.cqZ(), Block = DocBlock.Signatures,
                Signatures = [.. OwnerSignatures(), TechnicianSignature(false)],
                Source = StringTable.ll(), Marker = StringTable.BDv()
            });
            var owner = Value(StringTable.GetString35());
            return new GeoDoc(StringTable.Qu(), DocKind.Termo, StringTable.BDE(),
                StringTable.cqz() + (owner.Length > 0 ? owner : StringTable.BHx()), blocks);
        }

        /// <summary>Os confrontantes públicos, cada um com os trechos de divisa que ocupa.</summary>
        private string PublicBoundaries()
        {
            // Groups public sides by situation key and normalized name in first-seen order, each
            // with the vertex runs it bounds. Sides named by IsPublicOut are left out.
            var groups = new List<(string Key, string Name, List<(string From, string To)> Runs)>();
            foreach (var glebe in included)
            {
                var state = glebe.State;
                var count = state.Vertices.Count;
                for (var n = 0; n < count; n++)
                {
                    var side = state.Sides[n];
                    var situation = DocSituations.Of(side);
                    if (side.IsEmpty || !situation.IsPublic || docState.Options.IsPublicOut(side.Name)) continue;
                    var key = situation.Key + StringTable.BCm() + PersonIdentity.NormalizeText(side.Name);
                    var found = groups.FindIndex(x => x.Key == key);
                    if (found < 0)
                    {
                        // The group name is the BFa text rendered for its first side. Missing
                        // names are discarded here, but unknown names still warn through
                        // RenderMissing, and this render can raise coordsAbsent.
                        var vars = SideVariables(state, n, situation, new List<string>());
                        groups.Add((key, vars.Get(StringTable.BFa()) ?? side.Name, new List<(string From, string To)>()));
                        found = groups.Count - 1;
                    }
                    var runs = groups[found].Runs;
                    var to = state.Vertices[(n + 1) % count].Name;
                    // A side with the same confrontante as the previous one extends the last run
                    // when that run ends at this side's start: sides V3→V4 and V4→V5 become V3→V5.
                    // Side 0 is never merged, so a run crossing vertex 0 stays split in two.
                    if (n > 0 && runs.Count > 0 && SameConfrontante(state, n - 1, n) && runs[^1].To == state.Vertices[n].Name)
                        runs[^1] = (runs[^1].From, to);
                    else
                        runs.Add((state.Vertices[n].Name, to));
                }
            }
            // Groups are joined with GetString208. Each group is its name, GetString205, then its
            // runs, each written as StringAt17409, start, StringAt17410, end, and joined with
            // GetString323.
            return string.Join(StringTable.GetString208(), groups.Select(group =>
                group.Name + StringTable.GetString205() + string.Join(StringTable.GetString323(),
                    group.Runs.Select(run => StringTable.StringAt17409() + run.From + StringTable.StringAt17410() + run.To))));
        }

        // Seções, tabelas, quebras, figuras e certidões que o usuário acrescenta ao documento.
        private IReadOnlyList<DocParagraph> Inserted(string doc, DocInsert insert)
        {
            // Section, table, break and unknown kinds each give one inserted paragraph with source
            // Qq. Image goes through Image. Matricula builds a heading, the BMM title text, an
            // optional origin line and an optional image.
            switch (insert.Kind)
            {
                case DocInsertKind.Section:
                    return [InsertedParagraph(insert.Id, DocBlock.Heading, insert.Text, StringTable.Qq())];
                case DocInsertKind.Table:
                    return [InsertedParagraph(insert.Id, DocBlock.Table, insert.Text, StringTable.Qq())];
                case DocInsertKind.Break:
                    return [InsertedParagraph(insert.Id, DocBlock.Break, string.Empty, StringTable.Qq())];
                case DocInsertKind.Image:
                    return Image(doc, insert, ResolvePath(insert.Path), insert.Id, insert.Text);
                case DocInsertKind.Matricula:
                {
                    var blocks = new List<DocParagraph>
                    {
                        InsertedParagraph(insert.Id, DocBlock.Heading, StringTable.cRA(), StringTable.ll())
                    };
                    var title = Value(StringTable.BMM());
                    // A missing BMM value warns, and the placeholder is shown in its place.
                    if (title.Length == 0)
                        Fail(StringTable.cRa(), StringTable.cRB(), doc);
                    blocks.Add(InsertedParagraph(insert.Id + StringTable.cRb(), DocBlock.Text,
                        title.Length > 0 ? title : StringTable.GetCachedString12309(), StringTable.ll()));
                    // CertificateOrigin receives Value as a lookup function, so it reads trimmed
                    // plan values.
                    var origin = GeoPropertyData.CertificateOrigin(Value);
                    if (origin is { Length: > 0 })
                        blocks.Add(InsertedParagraph(insert.Id + StringTable.cRC(), DocBlock.Text,
                            StringTable.aRo() + origin + StringTable.GetString165(), StringTable.ll()));
                    if (insert.Path.Length > 0)
                        blocks.AddRange(Image(doc, insert, ResolvePath(insert.Path), insert.Id + StringTable.cRc(), StringTable.cRD()));
                    return blocks;
                }
                default:
                    return [InsertedParagraph(insert.Id, DocBlock.Text, insert.Text, StringTable.Qq())];
            }
        }

        /// <summary>Caminho do arquivo de uma inserção; a marca do projeto é reservada.</summary>
        private string ResolvePath(string path)
        {
            // The pk path is reserved for the project stamp image. When that lookup gives null,
            // the path becomes empty, and Image reports it.
            if (path == StringTable.pk())
                return JalteTia.Editor.Sheets.ProjectStamp.ImagePath(document, StringTable.pM()) ?? string.Empty;
            return path.Length == 0 ? path : DocumentFiles.Resolve(document, path);
        }

        private List<DocParagraph> Image(string doc, DocInsert insert, string path, string id, string text)
        {
            // An empty path warns and returns a text placeholder whose Generated is empty.
            if (path.Length == 0)
            {
                Fail(StringTable.cRd(), StringTable.cRE(), doc);
                return
                [
                    new DocParagraph
                    {
                        Id = id, Block = DocBlock.Text, Text = StringTable.cRe(), Generated = string.Empty,
                        Source = StringTable.Qq(), Inserted = true
                    }
                ];
            }
            // A load error and skipped pages each add a warning, but any images that did load are
            // still used.
            var loaded = DocImages.Load(path, insert.Page, insert.Crop, insert.Border);
            if (loaded.Error is { } error)
                Fail(error, string.Empty, doc);
            if (loaded.Skipped.Count > 0)
                Fail(Path.GetFileName(path) + StringTable.cRF() + string.Join(StringTable.GetString205(), loaded.Skipped) + StringTable.cRf(), string.Empty, doc);
            if (loaded.Images.Count == 0)
                return
                [
                    new DocParagraph
                    {
                        Id = id, Block = DocBlock.Text, Text = StringTable.cRG() + Path.GetFileName(path) + StringTable.aLv(),
                        Generated = string.Empty, Source = StringTable.Qq(), Inserted = true
                    }
                ];
            // One paragraph per loaded image, and only the last keeps the insert id and the
            // caption. Example with three images: ids are id + StringAt17411 + 1, id +
            // StringAt17411 + 2, then id.
            return loaded.Images.Select((image, i) => new DocParagraph
            {
                Id = i != loaded.Images.Count - 1 ? $"{id}{StringTable.StringAt17411()}{i + 1}" : id,
                Block = DocBlock.Image,
                Text = i == loaded.Images.Count - 1 ? text : string.Empty,
                Generated = i == loaded.Images.Count - 1 ? text : string.Empty,
                Source = StringTable.Qq(),
                Inserted = true,
                Picture = new DocPicture(image.Png, image.Width, image.Height, insert.WidthMm, insert.Align)
            }).ToList();
        }

        /// <summary>
        /// Returns a copy of the document whose paragraph list has the saved edits applied.
        /// </summary>
        private GeoDoc Edited(GeoDoc doc)
        {
            var edited = doc with { };
            var paragraphs = new List<DocParagraph>();
            paragraphs.AddRange(doc.Paragraphs.Select(ApplyEdit));
            return edited with { Paragraphs = paragraphs };
        }

        private DocParagraph ApplyEdit(DocParagraph paragraph)
        {
            // Only editable paragraphs with a saved edit under their id change; all others pass
            // through as they are.
            if (!paragraph.Editable || !docState.Edits.TryGetValue(paragraph.Id, out var edit))
                return paragraph;
            // Stale is set when the edit's base text differs from the current Generated, meaning
            // the generated text has changed since the edit was saved.
            return paragraph with
            {
                Text = edit.Text, Origin = edit.Origin, EditedAt = edit.At, Stale = edit.Base != paragraph.Generated
            };
        }

        /// <summary>
        /// Returns the placeholder for empty input and the value otherwise; OrDash, OrDashLower and
        /// OrDashFirst below do the same.
        /// </summary>
        internal static string OrDashInternal(string value) =>
            value.Length <= 0 ? StringTable.GetCachedString12309() : value;

        internal static string OrDash(string value) =>
            value.Length <= 0 ? StringTable.GetCachedString12309() : value;

        /// <summary>
        /// One owner's block: the role from ownerStatus.SingleRole, the split name and at most one
        /// document line.
        /// </summary>
        private DocSignature OwnerSignature(DocPerson person)
        {
            var line = PersonIdentity.DocumentLine(person);
            IReadOnlyList<string> lines = line is { Length: > 0 } ? new[] { line } : Array.Empty<string>();
            return new DocSignature(ownerStatus.SingleRole(person), person.Name, lines);
        }

        internal static string OrDashLower(string value) =>
            value.Length <= 0 ? StringTable.GetCachedString12309() : value;

        internal static string OrDashFirst(string value) =>
            value.Length <= 0 ? StringTable.GetCachedString12309() : value;

        /// <summary>
        /// Row layout: vertex name, the caller's cells, then that vertex's coordinates and height.
        /// The caller sets the span of its own cells.
        /// </summary>
        internal static IReadOnlyList<DocCell> VertexRow(GeoState state, int index, List<DocCell> cells)
        {
            var coordinates = Coordinates(state, index);
            return
            [
                new DocCell(state.Vertices[index].Name, 1),
                .. cells,
                new DocCell(coordinates.Item1, 1),
                new DocCell(coordinates.Item2, 1),
                new DocCell(HeightText(state, index), 1)
            ];
        }

        /// <summary>
        /// Marks the paragraph Inserted, with Text and Generated equal.
        /// </summary>
        internal static DocParagraph InsertedParagraph(string id, DocBlock block, string text, string source = "inserido") =>
            new()
            {
                Id = id, Block = block, Text = text, Generated = text, Source = source, Inserted = true
            };
    }
}
