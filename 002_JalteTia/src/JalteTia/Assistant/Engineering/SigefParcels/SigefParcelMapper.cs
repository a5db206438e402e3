namespace JalteTia.Assistant.Engineering.SigefParcels;

/// <summary>Where an imported parcel is drawn and under which field its code is written.</summary>
public static class SigefParcelMapper
{
    /// <summary>The layer of the neighbouring parcels.</summary>
    public const string ConfrontanteLayer = GeoPerimeter.ConfrontanteLayer;

    /// <summary>The layer of the CAR areas imported as neighbours.</summary>
    public const string CaCarLayer = "UMB-GEO-CAR";

    /// <summary>The caption the parcel's code is shown under.</summary>
    public const string CodeCaption = "SIGEF";

    /// <summary>The record field of a SIGEF parcel's code.</summary>
    public const string CodeField = "sigefCode";

    /// <summary>The record field of a CAR area's code.</summary>
    public const string CarAreaCodeField = "carCode";

    /// <summary>The record field of a SIGEF area's code.</summary>
    public const string ArlCodeField = CodeField;
}
