using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.App.Dialogs;

/// <summary>Input for PROJECTSETUP: current location, insertion units, drawing point and last system.</summary>
public sealed record ProjectSetupInput(GeoLocation Current, int InsertionUnits, Vector3d DrawingPoint, int LastSystem);

/// <summary>Result of PROJECTSETUP: chosen location / units / system, plus opt-in to open the map preview.</summary>
public sealed record ProjectSetupResult(GeoLocation Location, int Units, int System, bool OpenMap);
