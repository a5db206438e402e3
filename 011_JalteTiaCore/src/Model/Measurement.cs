namespace JalteTia.Core.Model;

/// <summary>MEASUREMENT values: the drawing's unit system (DrawingSettings.Measurement holds it as an int).</summary>
public enum Measurement
{
    Imperial = 0,
    Metric = 1,
}
