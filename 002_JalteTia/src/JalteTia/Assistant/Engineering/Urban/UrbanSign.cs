namespace JalteTia.Assistant.Engineering.Urban;

// The two XData marks of the urban perimeter — the prefix is the urban suite's
// (URB_, a document of its own), the value is its vocabulary, as the other
// suites keep theirs.
public static class UrbanSign
{
    /// <summary>The season that the perimeter is being signed by its neighbours.</summary>
    public const string Signs = "assina";

    /// <summary>The season that the others are being asked to sign.</summary>
    public const string Notify = "notificar";
}
