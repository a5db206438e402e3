/*
 * Runs an interactive clipping command on a RasterImage. It takes a raster image from the
 * pick-first selection or prompts for one, then asks which clip option to use. The on and off
 * options change ClippingOn through ImageEdits.Apply, and the delete option clears the boundary
 * through ImageEdits.SetClip. The default path may first confirm replacing an active boundary,
 * then loops on the type prompt. In that loop the invert keyword flips a flag and asks again, and
 * any other keyword hands off to one of three boundary helpers. Each helper returns a vertex list
 * or null, and only a non-null list reaches SetClip together with the invert flag.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// IMAGECLIP — corta uma imagem (IMAGE/RASTERIMAGE): ativa, desativa ou
/// exclui o corte existente, ou permite informar um novo limite de recorte
/// (polilinha, poligonal ou retangular, com opção de inverter o corte
/// dentro/fora).
/// </summary>
public sealed class ImageClipCommand : EditorCommand
{
    public override string Name { get; } = "IMAGECLIP";
    public override string LocalName { get; } = CommandNameResolver.Resolve("IMAGECLIP", "COR");
    public override IReadOnlyList<string> Aliases { get; } = new[] { CommandNameResolver.Resolve("IMAGECLIP", "COR") };
    public override string Description { get; } = CommandTextResolver.Resolve("IMAGECLIP",
        ImageCommandMessages.ImageClipDescription());

    public const string SelectPrompt = "Selecionar imagem a cortar:";
    public const string OptionPrompt = "Insira a opção de corte da imagem [ATivado/DEsativado/Excluir/Novo limite] <Novo limite>:";
    public const string DeleteOldPrompt = "Excluir limite antigo? [Sim/Não] <Sim>:";
    public const string TypePrompt = "Insira o tipo de corte [Selecionar polilinha/Poligonal/Retangular/Inverter corte] <Retangular>:";
    public const string NotImage = "O objeto selecionado não é uma imagem.";

    private static readonly KeywordList OptionKeywords = KeywordList.Parse(
        CommandSubKeywordResolver.Resolve("OPTION", OptionKeywordResources.Resolve("[ATivado/DEsativado/Excluir/NOvolimite]", ImageCommandMessages.ImageClipOptionKeywords())),
        new[] { OptionKeywordResources.Resolve("AT", "AT"), OptionKeywordResources.Resolve("DE", "DE"), OptionKeywordResources.Resolve("EX", "EX"), OptionKeywordResources.Resolve("NO", "NO") });

    private static readonly KeywordList YesNoKeywords = KeywordList.Parse(
        YesNoKeywordResources.ResolvePanel("Sim/Não", ImageCommandMessages.ImageClipYesNoKeywords()),
        new[] { YesNoKeywordResources.PanelYesResource, YesNoKeywordResources.PanelNoResource });

    private static readonly KeywordList TypeKeywords = KeywordList.Parse(
        CommandSubKeywordResolver.Resolve("TYPE", OptionKeywordResources.Resolve("[Selecionarpolilinha/Poligonal/Retangular/InverterCorte]", ImageCommandMessages.ImageClipTypeKeywords())),
        new[] { OptionKeywordResources.Resolve("SE", "SE"), OptionKeywordResources.Resolve("PO", "PO"), OptionKeywordResources.Resolve("RE", "RE"), OptionKeywordResources.Resolve("IN", "IN") });

    public override async Task RunAsync(EditorSession s)
    {
        // The pick-first selection is consumed here, and only its first RasterImage is used; other
        // entities in it are ignored.
        var image = s.Ui.TakePickFirstSelection().OfType<RasterImage>().FirstOrDefault();

        // Repeats until a RasterImage is obtained. A null pick ends the command with no change,
        // and a non-image pick prints NotImage and asks again.
        while (image is null)
        {
            var pick = await ObjectSelector.PickOneAsync(s,
                PickFilters.Of<RasterImage>(s.Localization.T(SelectPrompt)), OptionPrompt);
            if (pick is null)
            {
                return;
            }

            image = pick.Value.Entity as RasterImage;
            if (image is null)
            {
                s.WriteLine(NotImage);
            }
        }

        // The switch below handles only the codes "AT", "DE" and "EX". Every other keyword,
        // including the default, falls through to defining a new boundary.
        var option = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = OptionPrompt,
            Keywords = OptionKeywords,
            Default = s.Localization.T("NOvolimite")
        });

        if (option.IsCancel)
        {
            return;
        }

        switch (option.Keyword)
        {
            case "AT":
                // ClippingOn is set only when the boundary has at least two points; with fewer,
                // the command returns without changing anything or printing a message.
                if (image.ClipBoundary.Count >= 2)
                {
                    ImageEdits.Apply(s, LocalName, new[] { image }, e => e.ClippingOn = true);
                }
                return;
            case "DE":
                ImageEdits.Apply(s, LocalName, new[] { image }, e => e.ClippingOn = false);
                return;
            case "EX":
                // Passing a null boundary and false to SetClip removes the existing clip.
                ImageEdits.SetClip(s, image, null, false);
                return;
        }

        // The confirmation is asked only when the boundary has two or more points and clipping is
        // on. An inactive boundary is replaced without asking.
        if (image.ClipBoundary.Count >= 2 && image.ClippingOn)
        {
            var delete = await s.GetKeywordAsync(new KeywordPrompt
            {
                Message = DeleteOldPrompt,
                Keywords = YesNoKeywords,
                Default = s.Localization.T("Sim")
            });

            // Cancel or "Nao" keeps the old boundary and ends the command; any other answer goes
            // on to the new boundary.
            if (delete.IsCancel || delete.Keyword == "Nao")
            {
                return;
            }
        }

        // The flag persists across passes of the type loop. Each IN toggles it, so choosing IN
        // twice leaves it false, and SetClip receives its final value.
        var inverted = false;
        List<(double X, double Y)>? clip = null;

        while (true)
        {
            var type = await s.GetKeywordAsync(new KeywordPrompt
            {
                Message = inverted ? ImageCommandMessages.ImageClipTypeInverted() : TypePrompt,
                Keywords = TypeKeywords,
                Default = s.Localization.T("Retangular")
            });

            if (type.IsCancel)
            {
                return;
            }

            if (type.Keyword == "IN")
            {
                inverted = !inverted;
                s.WriteLine(inverted
                    ? ImageCommandMessages.ImageClipInvertedState()
                    : ImageCommandMessages.ImageClipNormalState());
                continue;
            }

            // SE selects the polyline helper and PO the polygon helper; RE, the default, and any
            // other keyword fall back to the rectangle helper.
            clip = type.Keyword switch
            {
                "SE" => await PickPolylineAsync(s, image),
                "PO" => await PickPolygonAsync(s, image),
                _ => await PickRectangleAsync(s, image)
            };

            break;
        }

        // A null result means the helper was cancelled or rejected its input, so the image is left
        // unchanged.
        if (clip is not null)
        {
            ImageEdits.SetClip(s, image, clip, inverted);
        }
    }

    /// <summary>
    /// Modo retangular: dois cantos opostos definem o retângulo de recorte.
    /// </summary>
    private static async Task<List<(double X, double Y)>?> PickRectangleAsync(EditorSession s, RasterImage image)
    {
        var first = await s.GetPointAsync(new PointPrompt { Message = ImageCommandMessages.ImageClipFirstCorner() });
        if (!first.IsOk)
        {
            return null;
        }

        // The opposite corner is taken relative to the first point; a null result aborts and
        // returns null.
        var second = await s.GetCornerAsync(ImageCommandMessages.ImageClipOppositeCorner(), first.Point);
        return second is { } corner
            ? ImageEdits.RectangleClip(image, first.Point, corner)
            : null;
    }

    /// <summary>
    /// Modo polilinha: o usuário escolhe uma polilinha como limite de
    /// recorte; polilinhas com arcos (bulge) são recusadas e os vértices
    /// formam o contorno do recorte.
    /// </summary>
    private static async Task<List<(double X, double Y)>?> PickPolylineAsync(EditorSession s, RasterImage image)
    {
        var sel = await ObjectSelector.PickOneAsync(s,
            PickFilters.Of<Polyline>(s.Localization.T("Select a closed polyline to use as the clipping boundary:")),
            ImageCommandMessages.ImageClipSelectPolylineMessage());

        // Cancel, or a picked entity that is not a Polyline, yields null.
        if (sel is not { Entity: Polyline poly })
        {
            return null;
        }

        // A vertex whose bulge magnitude exceeds 1e-12 counts as an arc, and one such vertex
        // rejects the whole polyline with an error message.
        if (poly.Vertices.Any(v => Math.Abs(v.Bulge) > 1e-12))
        {
            s.WriteLine(ImageCommandMessages.ImageClipPolylineArcsError());
            return null;
        }

        return ImageEdits.Polygon(image, poly.Vertices.Select(v => v.Location).ToList());
    }

    /// <summary>
    /// Modo poligonal: pontos sucessivos com cliques; a palavra-chave de
    /// voltar remove o último vértice (o primeiro é mantido). Enter finaliza
    /// com pelo menos três vértices; Cancel descarta o desenho.
    /// </summary>
    private static async Task<List<(double X, double Y)>?> PickPolygonAsync(EditorSession s, RasterImage image)
    {
        var vertices = new List<Vector3d>();

        var start = await s.GetPointAsync(new PointPrompt { Message = ImageCommandMessages.ImageClipPolygonFirstPoint() });
        if (!start.IsOk)
        {
            return null;
        }

        vertices.Add(start.Point);

        while (true)
        {
            // Below three vertices only the back keyword is offered, and from three vertices on
            // the closing set is offered. BasePoint ties the rubber band to the last vertex, and
            // AllowNone lets Enter end the input.
            var prompt = new PointPrompt
            {
                Message = vertices.Count < 3 ? ImageCommandMessages.ImageClipPolygonNextPoint() : ImageCommandMessages.ImageClipPolygonNextPointOrClose(),
                Keywords = vertices.Count < 3 ? OptionKeywordResources.Back() : OptionKeywordResources.ControlBack(),
                AllowNone = true,
                BasePoint = vertices[vertices.Count - 1]
            };

            var r = await s.GetPointAsync(prompt);
            if (r.IsCancel)
            {
                return null;
            }

            // Back removes the last vertex but never the first: [A, B] becomes [A], and [A] stays
            // unchanged.
            if (r.IsKeyword("<Inverter"))
            {
                if (vertices.Count > 1)
                {
                    vertices.RemoveAt(vertices.Count - 1);
                }
                continue;
            }

            // Any result that is neither a point, cancel nor back ends the drawing, for example
            // Enter. With two vertices an error is printed and null is returned, and with three or
            // more the polygon is built.
            if (!r.IsOk)
            {
                if (vertices.Count < 3)
                {
                    s.WriteLine(ImageCommandMessages.ImageClipPolylineMinimumError());
                    return null;
                }

                return ImageEdits.Polygon(image, vertices);
            }

            // Each accepted point becomes the new last vertex and therefore the base point of the
            // next prompt.
            vertices.Add(r.Point);
        }
    }
}
