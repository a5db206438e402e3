/*
 * Builds ready-made sample drawings, each with one registered urban lot, either in a new document
 * or in one passed in. Every builder follows the same path: NewDocument ensures the three named
 * layers exist, plain entities and streets are added in their own transactions, and Register adds
 * the lot polyline and creates its stored item in one transaction. The item returned by Register
 * is then edited with UrbanBook.SetSide and saved with Write. FourParts and Desmembramento instead
 * write and split the lot inside a single transaction. LongNeighbor and Married build the
 * Usucapiao sample first and then edit the active item it left behind.
 */
namespace JalteTia.Assistant.Engineering.Urban;

using Localization;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;

/// <summary>
/// Demonstração pronta, sem tela: cria lotes urbanos em um documento novo.
/// </summary>
public static class UrbanSample
{
    /// <summary>Largura do lote do desdobro em metros.</summary>
    public const double SplitWidth = 20;

    /// <summary>Profundidade do lote principal do desdobro.</summary>
    public const double SplitDepth = 50;

    /// <summary>Frente de cada lote do desdobro.</summary>
    public const double SplitFrontage = 10;

    /// <summary>Um CPF válido, de um titular fictício.</summary>
    public const string Cpf = "11144477735";

    /// <summary>
    /// The 15.00 m frontage and 20.83 m sides in this deed text match the 15 by 20.83 lot that
    /// Retificacao draws.
    /// </summary>
    public const string Deed = "Terreno de esquina com área de 300,00 m², medindo 15,00 m de frente para a Rua A, confrontando com a Rua A, 15,00 m de fundos confrontando com José Souza, 20,83 m pelo lado direito confrontando com a Rua B e 20,83 m pelo lado esquerdo confrontando com Maria Lima.";

    public const string LongName = "Condomínio Residencial Jardim das Acácias do Vale do São Francisco e Adjacências";

    /// <summary>
    /// Usucapião: um lote de quinze por trinta, cercado de lotes vizinhos e de frente para a rua.
    /// </summary>
    public static Document Usucapiao(string consent = "planta", Document? into = null)
    {
        // With into null a fresh Document is used; otherwise the given one gets the missing layers
        // added and receives the new lot alongside whatever it already holds.
        var document = NewDocument(into);
        var lots = document.Layers.First(static l => l.Name == StringTable.NC());
        // Each tuple is (x1, y1, x2, y2) for Rectangle. Two 12 m wide lots sit west of x = 0 and
        // two east of x = 15, all spanning y 0..30. Three more lie behind at y 30..60, so the 15
        // by 30 lot at the origin is enclosed on three sides.
        var belt =
            new[]
            {
                (-24, 0, -12, 30), (-12, 0, 0, 30), (15, 0, 27, 30), (27, 0, 39, 30),
                (-12, 30, 0, 60), (0, 30, 15, 60), (15, 30, 27, 60)
            };
        // Each neighbour goes through Add, so it gets its own committed transaction before the lot
        // is registered.
        foreach (var (x1, y1, x2, y2) in belt)
        {
            Add(document, Rectangle(lots, x1, y1, x2, y2));
        }

        // The street line runs at y = −6, six units below the lot's y = 0 edge, from x −60 to 80,
        // so it spans the whole row of lots.
        AddStreet(document, StringTable.bhm(), -60, -6, 80, -6);

        var party = NewProperty(StringTable.bhN(), StringTable.bHA());
        party.ConsentMode = consent;
        // The offset (7.5, 0, 0) is the midpoint of the first edge, from (0,0) to (15,0), which is
        // the edge that faces the street.
        var lot = Register(document, Rectangle(lots, 0, 0, 15, 30), party, new Vector3d(7.5, 0, 0));

        // SetSide edits item.Data in memory only; nothing reaches the document until Write runs
        // below.
        UrbanBook.SetSide(lot.Data, 0, "Azim", StringTable.bhm(), string.Empty, StringTable.bhm(), StringTable.asQ());
        UrbanBook.SetSide(lot.Data, 1, StringTable.GetString40(), StringTable.bhn(), StringTable.bhO(), StringTable.bho(), StringTable.asQ());
        UrbanBook.SetSide(lot.Data, 2, StringTable.GetString40(), StringTable.bhP(), StringTable.bhp(), StringTable.bhQ(), StringTable.asp());
        UrbanBook.SetSide(lot.Data, 3, StringTable.GetString40(), StringTable.bhq(), StringTable.bhR(), StringTable.bhr(), StringTable.asQ());
        Write(document, lot);
        return document;
    }

    /// <summary>
    /// Retificação: o desenho antigo fica em camada própria, e o lote sai com a matrícula lida do texto.
    /// </summary>
    public static Document Retificacao()
    {
        var document = NewDocument();
        var lots = document.Layers.First(static l => l.Name == StringTable.NC());

        // The old outline goes on a separate layer added here, so it is not on the lots layer that
        // Register's polyline uses.
        var old = new Layer(StringTable.bhS());
        document.Layers.Add(old);
        // Rectangle(old, 0, 0, 15, 20) reuses SplitWidth as its y extent, giving a 15 by 20
        // outline under the 15 by 20.83 lot drawn later.
        Add(document, Rectangle(old, 0, 0, 15, SplitWidth));

        AddStreet(document, StringTable.bhs(), -40, -5, 60, -5);
        // A vertical street at x = 21, six units east of the lot's x = 15 edge. AddStreet rotates
        // its label by atan2(100, 0) = π/2 and centres it at (21, 10).
        AddStreet(document, StringTable.bhT(), 21, -40, 21, 60);

        var property = NewProperty(StringTable.bht(), StringTable.bGg());
        property.DeedText = StringTable.bhU();
        // The same text is kept both raw in DeedText and parsed through UrbanDeed.Parse, so the
        // property carries both forms.
        property.Deed = UrbanDeed.Parse(StringTable.bhU());
        property.Address = StringTable.bhu();
        property.Municipality = StringTable.bhV();
        property.State = StringTable.Bmy();
        var item = Register(document, Rectangle(lots, 0, 0, 15, 20.83), property, new Vector3d(7.5, 0, 0));
        UrbanBook.SetSide(item.Data, 0, "Azim", StringTable.bhs(), string.Empty, string.Empty, StringTable.asQ());
        UrbanBook.SetSide(item.Data, 1, "Azim", StringTable.bhT(), string.Empty, string.Empty, StringTable.asQ());
        UrbanBook.SetSide(item.Data, 2, StringTable.GetString40(), StringTable.bhn(), StringTable.bhO(), string.Empty, StringTable.asQ());
        UrbanBook.SetSide(item.Data, 3, StringTable.GetString40(), StringTable.bhv(), StringTable.bhp(), string.Empty, StringTable.asQ());
        Write(document, item);
        return document;
    }

    /// <summary>
    /// Usucapião com outro confrontante no segundo lado.
    /// </summary>
    public static Document LongNeighbor()
    {
        // Passing into as null makes Usucapiao build a new document. UrbanStore.Active then
        // fetches the lot that sample registered, so this relies on Usucapiao leaving that lot as
        // the active item.
        var document = Usucapiao(StringTable.XJ(), null);
        var item = UrbanStore.Active(document);
        // Only side 1 is overwritten; the other three sides keep what Usucapiao set.
        UrbanBook.SetSide(item.Data, 1, StringTable.GetString40(), StringTable.bhW(), StringTable.bhO(), StringTable.bho(), StringTable.asQ());
        Write(document, item);
        return document;
    }

    /// <summary>Usucapião com requerente casado, cônjuge e titular.</summary>
    public static Document Married()
    {
        var document = Usucapiao(StringTable.XJ(), null);
        var item = UrbanStore.Active(document);
        item.Data.Applicant.MaritalStatus = StringTable.BHk();
        item.Data.Applicant.Spouse = new ReurbPerson { Name = StringTable.bhw(), Cpf = StringTable.bhX() };
        // The collection expression replaces Holders with a one-element list rather than appending
        // to it.
        item.Data.Holders = [new ReurbOccupant { Name = StringTable.bhx(), Cpf = StringTable.bhY() }];
        Write(document, item);
        return document;
    }

    /// <summary>Um lote de quinze por trinta com quatro degraus no fundo, de vinte lados.</summary>
    public static Document Twenty()
    {
        var document = NewDocument();
        var lots = document.Layers.First(static l => l.Name == StringTable.NC());

        var polyline = new Polyline(lots, PolylineKind.Polyline2D)
        {IsClosed = true};

        // Traced: (0,0), (15,0), (15,30), then four steps along the back edge, then (0,30). That
        // is 3 + 16 + 1 = 20 vertices, and closing the polyline gives 20 edges.
        var corners = new List<(double X, double Y)>
        {
            (0, 0), (15, 0), (15, 30)
        };
        double right = 9;
        // Each pass adds a 0.4 wide, 0.4 tall bump and moves 0.8 west. With right = 9 the first
        // bump spans x 9 to 8.6 and the last spans 6.6 to 6.2, so the back edge resumes at
        // (6.2,30).
        for (var i = 0; i < 4; i++)
        {
            corners.AddRange([(right, 30), (right, 30.4), (right - 0.4, 30.4), (right - 0.4, 30)]);
            right -= 0.8;
        }

        corners.Add((0, 30));
        foreach (var (x, y) in corners)
        {
            polyline.Vertices.Add(new PolylineVertex(new Vector3d(x, y, 0)));
        }

        AddStreet(document, StringTable.bhm(), -60, -6, 80, -6);
        var item = Register(document, polyline, NewProperty(StringTable.bhy(), StringTable.bHA()), new Vector3d(7.5, 0, 0));

        // Only indices 0, 1, 2, 18 and 19 get neighbours. In vertex order, edge 2 runs (15,30) to
        // (9,30), edge 18 runs (6.2,30) to (0,30) and edge 19 runs (0,30) back to (0,0).
        UrbanBook.SetSide(item.Data, 0, "Azim", StringTable.bhm(), string.Empty, string.Empty, StringTable.asQ());
        UrbanBook.SetSide(item.Data, 1, StringTable.GetString40(), StringTable.bhn(), StringTable.bhO(), string.Empty, StringTable.asQ());
        UrbanBook.SetSide(item.Data, 2, StringTable.GetString40(), StringTable.bhP(), StringTable.bhp(), string.Empty, StringTable.asQ());
        UrbanBook.SetSide(item.Data, 18, StringTable.GetString40(), StringTable.bhP(), StringTable.bhp(), string.Empty, StringTable.asQ());
        UrbanBook.SetSide(item.Data, 19, StringTable.GetString40(), StringTable.bhq(), StringTable.bhR(), string.Empty, StringTable.asQ());
        Write(document, item);
        return document;
    }

    /// <summary>
    /// Desdobro do lote em quatro partes.
    /// </summary>
    public static Document FourParts()
    {
        var document = NewDocument();
        var lots = document.Layers.First(static l => l.Name == StringTable.NC());
        AddStreet(document, StringTable.bhm(), -60, -6, 80, -6);
        // Same shape as Desmembramento except for the name and MinFrontage, which is set only
        // here.
        var pod = NewProperty(StringTable.bhZ(), StringTable.asU());

        pod.Street = StringTable.bhm();
        pod.MinFrontage = 5;
        // A 20 wide by 50 deep lot. SplitFrontage, 10, places the offset at the midpoint of its 20
        // m street edge.
        var item = Register(document, Rectangle(lots, 0, 0, SplitWidth, SplitDepth), pod, new Vector3d(SplitFrontage, 0, 0));
        UrbanBook.SetSide(item.Data, 0, "Azim", StringTable.bhm(), string.Empty, StringTable.bhm(), StringTable.asQ());
        UrbanBook.SetSide(item.Data, 1, StringTable.GetString40(), StringTable.bhP(), StringTable.bhz(), string.Empty, StringTable.asQ());
        UrbanBook.SetSide(item.Data, 2, StringTable.GetString40(), StringTable.bIA(), StringTable.bIa(), string.Empty, StringTable.asQ());
        UrbanBook.SetSide(item.Data, 3, StringTable.GetString40(), StringTable.bIB(), StringTable.bIb(), string.Empty, StringTable.asQ());
        // The write, the re-read and the split share one transaction, so the original lot and its
        // parts are committed together or not at all.
        using var transaction = document.StartTransaction(StringTable.bIC());
        UrbanStore.Write(transaction, item.Entity, item.Data, true);
        // The lot is looked up again by Id inside the open transaction, so the split works on the
        // stored item just written rather than on the copy Register returned.
        var lot = UrbanStore.ById(document, item.Data.Id) !;
        // The count 4 is passed through to SplitByCount, which receives the same measurer and
        // annotation heights that Register uses.
        UrbanSplit.SplitByCount(document, transaction, lot, ApproximateTextMeasurer.Instance, AnnotationHeights.Default, 4);
        transaction.Commit();
        return document;
    }

    /// <summary>Desmembramento do lote pela frente informada.</summary>
    public static Document Desmembramento(string consent = "planta", Document? into = null, double frontage = SplitFrontage)
    {
        var document = NewDocument(into);
        var lots = document.Layers.First(static l => l.Name == StringTable.NC());
        AddStreet(document, StringTable.bhm(), -60, -6, 80, -6);

        var property = NewProperty(StringTable.Bqv(), StringTable.asU());
        property.ConsentMode = consent;
        property.Street = StringTable.bhm();
        var item = Register(document, Rectangle(lots, 0, 0, SplitWidth, SplitDepth), property, new Vector3d(SplitFrontage, 0, 0));
        UrbanBook.SetSide(item.Data, 0, "Azim", StringTable.bhm(), string.Empty, StringTable.bhm(), StringTable.asQ());
        UrbanBook.SetSide(item.Data, 1, StringTable.GetString40(), StringTable.bhP(), StringTable.bhz(), string.Empty, StringTable.asQ());
        UrbanBook.SetSide(item.Data, 2, StringTable.GetString40(), StringTable.bIA(), StringTable.bIa(), string.Empty, StringTable.asQ());
        UrbanBook.SetSide(item.Data, 3, StringTable.GetString40(), StringTable.bIB(), StringTable.bIb(), string.Empty, StringTable.asQ());
        using var transaction = document.StartTransaction(StringTable.bIC());
        UrbanStore.Write(transaction, item.Entity, item.Data, true);
        var lot = UrbanStore.ById(document, item.Data.Id) !;
        // The frontage argument defaults to SplitFrontage, 10, on the 20 m wide lot; callers can
        // pass another width.
        UrbanSplit.ByFrontage(document, transaction, lot, ApproximateTextMeasurer.Instance, AnnotationHeights.Default, frontage);
        transaction.Commit();
        return document;
    }

    /// <summary>
    /// O polígono de doze vértices, com um confrontante em cada lado.
    /// </summary>
    public static Document Twelve()
    {
        var document = NewDocument();
        var lots = document.Layers.First(static l => l.Name == StringTable.NC());
        var polyline = new Polyline(lots, PolylineKind.Polyline2D)
        {IsClosed = true};
        for (var i = 0; i < 12; i++)
        {
            // Vertices go every 30° on an ellipse with x radius 20 and y radius 15. At i = 9 the
            // angle is 3π/2, giving roughly (0, −15), the lowest point.
            var angle = (i * Math.PI * 2) / 12;
            polyline.Vertices.Add(new PolylineVertex(new Vector3d(Math.Cos(angle) * 20, Math.Sin(angle) * 15, 0)));
        }

        // A frente fica no vértice mais baixo do contorno.
        var outline = Editor.Lots.LotOutline.FromPolyline(polyline, 0.01);
        // The outline is built with the same 0.01 tolerance that Register uses, so the vertex
        // picked by MinBy comes from the same kind of outline Register builds. No street is drawn
        // for this sample.
        var item = Register(document, polyline, NewProperty("Caso Doze", StringTable.bHA()), outline.Vertices.MinBy(static v => v.Y));
        for (var i = 0; i < 12; i++)
        {
            // Side i gets neighbour "Confrontante i+1", number 200+i formatted with the invariant
            // culture (200 to 211) and "Lote i+1".
            UrbanBook.SetSide(item.Data, i, StringTable.GetString40(), "Confrontante " + (i + 1), (200 + i).ToString(System.Globalization.CultureInfo.InvariantCulture), "Lote " + (i + 1), StringTable.asQ());
        }

        Write(document, item);
        return document;
    }

    /// <summary>Um lote com um recorte no fundo.</summary>
    public static Document Notch()
    {
        var document = NewDocument();
        var lots = document.Layers.First(static l => l.Name == StringTable.NC());
        var polyline = new Polyline(lots, PolylineKind.Polyline2D)
        {IsClosed = true};
        // Six vertices: the back edge drops from y 30.3 to 30 at x = 7.5. The recess is 0.3 deep
        // and covers the eastern half of the back.
        foreach (var (x, y) in new[]
                 {
                     (0, 0), (15, 0), (15, 30),
                     (7.5, 30), (7.5, 30.3), (0, 30.3)
                 })
        {
            polyline.Vertices.Add(new PolylineVertex(new Vector3d(x, y, 0)));
        }

        AddStreet(document, StringTable.bhm(), -60, -6, 80, -6);
        var item = Register(document, polyline, NewProperty(StringTable.bId(), StringTable.bHA()), new Vector3d(7.5, 0, 0));
        UrbanBook.SetSide(item.Data, 0, "Azim", StringTable.bhm(), string.Empty, string.Empty, StringTable.asQ());
        UrbanBook.SetSide(item.Data, 1, StringTable.GetString40(), StringTable.bhn(), StringTable.bhO(), string.Empty, StringTable.asQ());
        UrbanBook.SetSide(item.Data, 2, StringTable.GetString40(), StringTable.bhP(), StringTable.bhp(), string.Empty, StringTable.asQ());
        // Sides 2, 3 and 4 get identical neighbour data, so the three short edges around the
        // recess read as one neighbour.
        UrbanBook.SetSide(item.Data, 3, StringTable.GetString40(), StringTable.bhP(), StringTable.bhp(), string.Empty, StringTable.asQ());
        UrbanBook.SetSide(item.Data, 4, StringTable.GetString40(), StringTable.bhP(), StringTable.bhp(), string.Empty, StringTable.asQ());
        UrbanBook.SetSide(item.Data, 5, StringTable.GetString40(), StringTable.bhq(), StringTable.bhR(), string.Empty, StringTable.asQ());
        Write(document, item);
        return document;
    }

    /// <summary>
    /// These are the defaults shared by every sample, with Inscription fixed at "1". Builders
    /// override Address, ConsentMode, Deed, Street and other fields after this returns.
    /// </summary>
    private static UrbanProperty NewProperty(string name, string service) => new()
    {
        Name = name,
        Service = service,
        Address = StringTable.bIE(),
        Municipality = StringTable.Buo(),
        State = StringTable.BvR(),
        Registration = StringTable.BiA(),
        Office = StringTable.BKH(),
        Inscription = "1",
        CoordinateSystem = StringTable.bIF(),
        Technician = StringTable.bIf(),
        TechnicianTitle = StringTable.bIG(),
        Art = StringTable.bIg(),
        Applicant = new ReurbOccupant { Name = StringTable.bIH(), Cpf = StringTable.bIh() }
    };

    private static Document NewDocument(Document? into = null)
    {
        var document = into ?? new Document();
        // InsertionUnits is set to 6 even on a document passed in as into, overwriting its
        // existing value.
        document.Settings.InsertionUnits = 6;
        var required = new[] { StringTable.NC(), StringTable.bII(), StringTable.abz() };
        for (var i = 0; i < required.Length; i++)
        {
            var name = required[i];
            // A layer is added only when no layer of that name exists, so reusing a document never
            // creates duplicate layers. The First lookups in the builders depend on these three
            // being present.
            if (document.Layers.All(l => l.Name != name))
            {
                document.Layers.Add(new Layer(name));
            }
        }

        return document;
    }

    /// <summary>
    /// Corners are emitted as (west,north), (east,north), (east,south), (west,south). For
    /// Rectangle(l, 0, 0, 15, 30) this gives (0,0), (15,0), (15,30), (0,30), so the first edge is
    /// the y = north one.
    /// </summary>
    private static Polyline Rectangle(Layer layer, double west, double north, double east, double south)
    {
        var polyline = new Polyline(layer, PolylineKind.Polyline2D)
        {IsClosed = true};
        foreach (var (x, y) in new[] {(west, north), (east, north), (east, south), (west, south)})
        {
            polyline.Vertices.Add(new PolylineVertex(new Vector3d(x, y, 0)));
        }

        return polyline;
    }

    /// <summary>
    /// Each call commits its own transaction, so every entity added here is a separate undo step
    /// independent of the lot registration.
    /// </summary>
    private static void Add(Document document, Entity entity)
    {
        using var transaction = document.StartTransaction(StringTable.bIi());
        transaction.Add(entity);
        transaction.Commit();
    }

    /// <summary>
    /// The street line and its label go on two different layers, both looked up by name. First
    /// throws if NewDocument has not created them.
    /// </summary>
    private static void AddStreet(Document document, string name, double west, double north, double east, double south)
    {
        var civil = document.Layers.First(static l => l.Name == StringTable.bII());
        var label = document.Layers.First(static l => l.Name == StringTable.abz());
        Add(document, new Line(civil, new Vector3d(west, north, 0), new Vector3d(east, south, 0)));
        // The label angle follows the line direction. For (−60,−6) to (80,−6), atan2(0, 140) = 0,
        // and the text is centred at (10, −6).
        var angle = Math.Atan2(south - north, east - west);
        Add(document, new Text(label, name, new Vector3d((west + east) / 2, (north + south) / 2, 0), 2) {Rotation = angle});
    }

    private static UrbanItem Register(Document document, Polyline polyline, UrbanProperty property, Vector3d offset)
    {
        string id;
        // The polyline has to be added in the same transaction as the item's creation and book
        // registration, so a failure before Commit leaves neither in the document.
        using (var transaction = document.StartTransaction(StringTable.bIC()))
        {
            transaction.Add(polyline);
            var item = UrbanStore.Create(document, transaction, property);
            // The Id is copied out because item is scoped to the using block, and the lot is
            // fetched again after commit.
            id = item.Data.Id;
            UrbanBook.Register(document, transaction, ApproximateTextMeasurer.Instance, AnnotationHeights.Default, item, Editor.Lots.LotOutline.FromPolyline(polyline, 0.01), polyline, offset);
            transaction.Commit();
        }

        // Reading the item back after commit returns it as stored, which is the copy that SetSide
        // and Write in the callers operate on.
        return UrbanStore.ById(document, id) !;
    }

    private static void Write(Document document, UrbanItem item)
    {
        using var transaction = document.StartTransaction(StringTable.bIC());
        // Register returns an item with its stored data. The false flag here differs from the true
        // that FourParts and Desmembramento pass before splitting.
        UrbanStore.Write(transaction, item.Entity, item.Data, false);
        transaction.Commit();
    }
}
