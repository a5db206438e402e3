using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Positional record: equality compares UserFavorites by list reference, not contents, so two
/// inputs with equal favourites in different list instances are unequal.
/// </summary>
public sealed record GeoLocationDialogInput(
    /// <summary>Current location</summary>
    GeoLocation Current,
    /// <summary>Drawing insertion units</summary>
    int InsertionUnits,
    /// <summary>Current lat/long format</summary>
    int LatLongFormat,
    /// <summary>User favorite location codes</summary>
    IReadOnlyList<int> UserFavorites,
    /// <summary>Default design point</summary>
    Vector3d DefaultDesignPoint);

/// <summary>
/// Returned from the dialog; record members are init-only, but the favourites list itself is not
/// copied here.
/// </summary>
public sealed record GeoLocationDialogResult(
    /// <summary>The chosen location</summary>
    GeoLocation Location,
    /// <summary>Lat/long format</summary>
    int LatLongFormat,
    /// <summary>Favorites list</summary>
    IReadOnlyList<int> UserFavorites);
