namespace JalteTia.Core.Model;

/// <summary>Values of <see cref="DrawingSettings.Measurement"/> (MEASUREMENT): 0 imperial, 1 metric.</summary>
public static class Measurement
{
    public const int Imperial = 0;
    public const int Metric = 1;
}
