/*
 * Editor command that computes cut and fill volumes between terrain surfaces, or against a datum
 * or extent, and hands the resulting view definition to ExportAsync. It stops with a message when
 * the document has no surfaces. When the form is available it uses the dialog only. Otherwise it
 * asks for the method, surfaces, method-specific values, cut and fill factors and an insertion
 * point, and any cancel ends the command without changes.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// Computes the cut/fill volumes of the imported terrain surfaces, inserts the report into the
/// drawing and writes it as a PDF.
/// </summary>
public sealed partial class SurfaceVolumesCommand : EditorCommand
{
    /// <inheritdoc />
    public override string Name => StringTable.SurfaceVolumesName();

    /// <inheritdoc />
    public override string LocalName => StringTable.SurfaceVolumesLocalName();

    /// <inheritdoc />
    public override IReadOnlyList<string> Aliases => [StringTable.SurfaceVolumesAlias()];

    /// <inheritdoc />
    public override string Description => StringTable.SurfaceVolumesDescription();

    /// <inheritdoc />
    public override async Task RunAsync(EditorSession s)
    {
        TerrainSurfaces.EnsureReactor();
        var doc = s.Document;
        // Only the surface names are kept; they drive the defaults and the list printed for the
        // user.
        var surfaces = TerrainSurfaces.All(doc).Select(tsu => tsu.Name).ToList();
        if (surfaces.Count == 0)
        {
            s.WriteLine(StringTable.NoSurfaces());
            return;
        }

        // The dialog is the main path; the prompts below are the fallback when it is not available.
        if (TerrainForms.Available(s))
        {
            // A null dialog result means the user cancelled, and the command returns rather than
            // falling back to the prompts.
            var dialogView = await ShowDialogAsync(s, surfaces);
            if (dialogView is not null)
            {
                await ExportAsync(s, dialogView);
            }
            return;
        }

        s.WriteLine(StringTable.SurfacesAvailable() + string.Join(StringTable.GetString205(), surfaces));
        // The default method is the surface comparison when two or more surfaces exist, and the
        // elevation datum otherwise.
        var method = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = StringTable.VolumeMethodPrompt(),
            Keywords = KeywordList.Parse(StringTable.VolumeMethodKeywords(), StringTable.VolumeMethodLocalKeywords()),
            Default = surfaces.Count > 1 ? StringTable.SurfaceKeyword() : StringTable.ElevationKeyword(),
        });
        if (method.IsCancel)
        {
            return;
        }

        // The reference surface defaults to the first surface in the list.
        var ground = await PromptSurfaceAsync(s, StringTable.ReferenceSurfacePrompt(), surfaces[0]);
        if (ground is null)
        {
            return;
        }

        // Base definition; the cut and fill factors and the origin are added only at the final
        // export.
        TerrainViewDefinition world = new()
        {
            Kind = StringTable.VolumesKind(),
            Alignment = string.Empty,
            Surfaces = [ground],
            Exaggeration = 1,
        };
        if (method.IsKeyword(StringTable.SurfaceKeyword()) || method.IsKeyword(StringTable.AlignmentKeyword()))
        {
            // The comparison default is the first surface named differently from the reference.
            // With a single surface it falls back to surfaces[0], which equals the reference.
            var against = await PromptSurfaceAsync(s, StringTable.ComparisonSurfacePrompt(), surfaces.FirstOrDefault(name => name != ground) ?? surfaces[0]);
            if (against is null)
            {
                return;
            }

            world = world with
            {
                Surfaces = [ground, against],
                Method = method.IsKeyword(StringTable.AlignmentKeyword()) ? StringTable.AlignmentMethod() : StringTable.SurfaceMethod(),
            };
            // Only the surface method asks about a grid; the alignment method goes to the polyline
            // pick instead.
            if (method.IsKeyword(StringTable.SurfaceKeyword()))
            {
                var factor = await s.GetKeywordAsync(new KeywordPrompt
                {
                    Message = StringTable.GridPrompt(),
                    Keywords = KeywordList.Parse(StringTable.GridKeywords(), StringTable.GridLocalKeywords()),
                    Default = StringTable.GridDefaultKeyword(),
                });
                if (factor.IsCancel)
                {
                    return;
                }

                // Cell is set only when the square grid is chosen and a positive size is entered;
                // cancelling the size prompt keeps the default Cell instead of aborting.
                if (factor.IsKeyword(StringTable.SquareGridKeyword())
                    && await PromptDistanceAsync(s, StringTable.CellSizePrompt(), 1, true) is double custom)
                {
                    world = world with { Cell = custom };
                }
            }
            else
            {
                var polyline = await ObjectSelector.PickOneAsync(
                    s,
                    PickFilters.Of<Polyline>(StringTable.AlignmentPolylineFilter()),
                    StringTable.SelectAlignmentPolyline(),
                    false);
                if (polyline?.Item1 is not Polyline alignmentPolyline)
                {
                    return;
                }

                // Each prompt runs only if the previous one was answered, so a null right offset
                // covers a cancel at any of the three.
                var interval = await PromptDistanceAsync(s, StringTable.StationIntervalPrompt(), 20, true);
                var left = interval is null ? null : await PromptDistanceAsync(s, StringTable.LeftOffsetPrompt(), 20, true);
                var right = left is null ? null : await PromptDistanceAsync(s, StringTable.RightOffsetPrompt(), 20, true);
                if (right is null)
                {
                    return;
                }

                // The null-forgiving operators hold because a non-null right implies non-null left
                // and interval.
                world = world with
                {
                    Alignment = alignmentPolyline.Handle.ToString(StringTable.GetString923(), CultureInfo.InvariantCulture),
                    Interval = interval!.Value,
                    Left = left!.Value,
                    Right = right.Value,
                };
            }
        }
        else if (method.IsKeyword(StringTable.PolylineKeyword()))
        {
            var marker = await ObjectSelector.PickOneAsync(
                s,
                PickFilters.Of<Polyline>(StringTable.ClosedPolylineFilter(), _ => _.IsClosed, null, StringTable.NotClosedPolyline()),
                StringTable.SelectExtentPolyline(),
                false);
            if (marker?.Item1 is not Polyline clip)
            {
                return;
            }

            // The default elevation is the polyline's own elevation rounded to two decimals; for
            // example, 12.3456 gives 12.35. Zero and negative values are allowed here.
            var elevation = await PromptDistanceAsync(s, StringTable.PolylineElevationPrompt(), Math.Round(clip.Elevation, 2), false);
            if (elevation is null)
            {
                return;
            }

            world = world with
            {
                Method = StringTable.PolylineMethod(),
                Alignment = clip.Handle.ToString(StringTable.GetString923(), CultureInfo.InvariantCulture),
                Elevation = elevation.Value,
            };
        }
        else
        {
            // The datum default is the reference surface's mean Z rounded to two decimals, or 0
            // when the surface has no model.
            var model = TerrainSurfaces.Model(doc, TerrainSurfaces.Find(doc, ground)!.Insert).Model;
            var elevation = await PromptDistanceAsync(s, StringTable.DatumElevationPrompt(), Math.Round(model is not null ? model.Statistics.MeanZ : 0, 2), false);
            if (elevation is null)
            {
                return;
            }

            world = world with
            {
                Method = StringTable.Elevation(),
                Elevation = elevation.Value,
            };
        }

        // Both factors default to 1 and must be positive; they are chained the same way, so a
        // cancel at either one stops before the insertion point.
        var cutFactor = await PromptDistanceAsync(s, StringTable.CutFactorPrompt(), 1, true);
        var fillFactor = cutFactor is null ? null : await PromptDistanceAsync(s, StringTable.FillFactorPrompt(), 1, true);
        if (fillFactor is null)
        {
            return;
        }

        // Only an Ok point leads to the export; any other result ends the command silently.
        var origin = await s.GetPointAsync(new PointPrompt { Message = StringTable.InsertionPointPrompt() });
        if (origin.IsOk)
        {
            await ExportAsync(s, world with
            {
                CutFactor = cutFactor!.Value,
                FillFactor = fillFactor.Value,
                OriginX = origin.Point.X,
                OriginY = origin.Point.Y,
            });
        }
    }
}
