namespace JalteTia.Assistant.Engineering.SigefParcels;

/// <summary>Where the window stands: whether it is open, on a parcel page, the parcel's code,
/// and whether it is signed in.</summary>
public sealed record SigefPageState(bool WindowOpen, bool ParcelPage, string Code, bool SignedIn);
