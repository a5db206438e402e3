using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;
using JalteTia.Core.Geometry;
using JalteTia.Geo.Sigef;
namespace JalteTia.Assistant.Engineering.SigefParcels;

/// <summary>One parcel of a plan: its file, the parcel, and where it sits in the planned frame.</summary>
public sealed record SigefPlannedParcel(string Key, SigefParcel Parcel, SigefParcelFile File, IReadOnlyList<Vector3d> Positions, IReadOnlyList<SigefVertexConflict> Conflicts, double OverlapM2, Geometry Overlap)
{
    /// <summary>
    /// Worked out from the parcel each time it is read.
    /// </summary>
    public string Row => SigefParcelImport.RowText(Parcel);

    /// <summary>Its interior rings, in planned coordinates.</summary>
    public IReadOnlyList<IReadOnlyList<Vector3d>> Holes { get; init; } = [];

    /// <summary>Set when the parcel already sits as a lot: its recorded mode beats the fit.</summary>
    public SigefParcelMode? Existing { get; init; }
}

/// <summary>
/// Where several SIGEF parcels go: each in its own place, or overlapping one another.
/// <para>
/// The join is the eixo: each file's reference is the point its system centres on, and the
/// files are drawn so those points line up. Their positions are not the same code set, so
/// the conflicts are read off each parcel's own points, never across the files.
/// A parcel with no place sits at the origin of its own datum.
/// </para>
/// </summary>
public sealed class SigefParcelPlan
{
    /// <summary>
    /// Every parcel taken into the plan, in plan order. That order decides which duplicate conflict
    /// survives.
    /// </summary>
    public required IReadOnlyList<SigefPlannedParcel> Parcels { get; init; }

    /// <summary>Kept out of the plan, with the exhibit, for saying so.</summary>
    public IReadOnlyList<SigefParcelFile> Unread { get; init; } = [];

    public required string SystemNote { get; init; }
    public bool NeedsZone { get; init; }

    /// <summary>The zone the parcels are in, read from their own data. Null when there is none.</summary>
    public int? Epsg { get; init; }

    /// <summary>False when no parcel has one, so there is nothing to fetch.</summary>
    public bool HasPerimeter { get; init; }

    /// <summary>The property it is given, around its parcels.</summary>
    public IReadOnlyList<IReadOnlyList<Vector3d>> Property { get; init; } = [];

    /// <summary>The registered parcels the file is faced against, in planned coordinates.</summary>
    public IReadOnlyList<IReadOnlyList<Vector3d>> Earlier { get; init; } = [];
    /// <summary>
    /// Defaults to 1, so planned coordinates are read as metres unless a plan says otherwise.
    /// </summary>
    public double MetersPerUnit { get; init; } = 1;

    /// <summary>
    /// Where the plan was put, if it was: the parcels drawn where they stand. Null when they
    /// were aligned to an anchor instead, which is what the work sets out from.
    /// </summary>
    public LatLongToGeo? Place { get; init; }

    /// <summary>All of them, written once.</summary>
    public IReadOnlyList<SigefVertexConflict> Conflicts
    {
        get
        {
            // Built fresh on each read, so a change to the parcels shows the next time it is
            // asked.
            List<SigefVertexConflict> d = [];
            // One conflict per vertex code, compared without regard to case. The first parcel in
            // plan order to report a code is the one kept, and later parcels repeat it unseen.
            d.AddRange(Parcels.SelectMany(p => p.Conflicts)
                              .GroupBy(c => c.Code, StringComparer.OrdinalIgnoreCase)
                              .Select(g => g.First()));
            // Handed out behind a read-only view so callers cannot add to or drop from the list.
            return new System.Collections.ObjectModel.ReadOnlyCollection<SigefVertexConflict>(d);
        }
    }
}
