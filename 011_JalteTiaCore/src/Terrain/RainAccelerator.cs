namespace JalteTia.Core.Terrain;

/// <summary>Settings for a virtual rain event.</summary>
public sealed record RainSettings
{
    /// <summary>How much rain falls, in millimetres depth.</summary>
    public double RainMm { get; init; } = 50.0;

    /// <summary>How long the storm lasts, in seconds.</summary>
    public double DurationSeconds { get; init; } = 3600.0;

    /// <summary>
    /// How fast the ground soaks it in, in millimetres per hour.
    /// </summary>
    public double InfiltrationMmPerHour { get; init; } = 0.0;

    /// <summary>
    /// Roughness of the ground — Manning's n.  Asphalt is about 0.012,
    /// smooth concrete 0.013, short grass 0.03–0.05, dense bush 0.10–0.20.
    /// </summary>
    public double Manning { get; init; } = 0.05;
}

/// <summary>
/// Running mass balance of a rain event.  A well-behaved simulation keeps
/// <c>Rain ≈ Stored + Outflow + Infiltrated</c>.
/// </summary>
public readonly record struct WaterBalance
{
    /// <summary>
    /// The explicit constructor and Deconstruct keep the positional shape of a record while the
    /// properties stay init-settable.
    /// </summary>
    public WaterBalance(double Rain, double Stored, double Outflow, double Infiltrated)
    {
        this.Rain = Rain; this.Stored = Stored;
        this.Outflow = Outflow; this.Infiltrated = Infiltrated;
    }

    /// <summary>Total rainfall, in cubic metres.</summary>
    public double Rain { get; init; }

    /// <summary>Water still standing over the area, in cubic metres.</summary>
    public double Stored { get; init; }

    /// <summary>Water that left through the boundary, in cubic metres.</summary>
    public double Outflow { get; init; }

    /// <summary>Water sunk into the ground, in cubic metres.</summary>
    public double Infiltrated { get; init; }

    /// <summary>
    /// Relative residual: <c>|Rain − Stored − Outflow − Infiltrated| / Rain</c>
    /// — unsigned, normalised by rainfall.  A non-positive
    /// <see cref="Rain"/> reports 0 rather than dividing by zero.
    /// </summary>
    public double Error
        => Rain <= 0.0 ? 0.0 : Math.Abs(Rain - Stored - Outflow - Infiltrated) / Rain;

    /// <summary>
    /// Lets callers write var (rain, stored, outflow, inf) = balance.
    /// </summary>
    public void Deconstruct(out double Rain, out double Stored, out double Outflow, out double Infiltrated)
    {
        Rain = this.Rain; Stored = this.Stored;
        Outflow = this.Outflow; Infiltrated = this.Infiltrated;
    }
}

/// <summary>
/// A snapshot of how far an accelerated run has progressed, offered to the
/// progress callback as it goes.
/// </summary>
public readonly record struct RainProgress
{
    /// <summary>
    /// Argument order matches Deconstruct, so a value can be taken apart and rebuilt with the same
    /// positions.
    /// </summary>
    public RainProgress(double Advanced, long Steps, double Rain, double Deepest)
    {
        this.Advanced = Advanced; this.Steps = Steps;
        this.Rain = Rain; this.Deepest = Deepest;
    }

    /// <summary>Elapsed storm time so far, in seconds.</summary>
    public double Advanced { get; init; }

    /// <summary>Timesteps integrated so far.</summary>
    public long Steps { get; init; }

    /// <summary>Rainfall applied so far.</summary>
    public double Rain { get; init; }

    /// <summary>Deepest ponding so far.</summary>
    public double Deepest { get; init; }

    public void Deconstruct(out double Advanced, out long Steps, out double Rain, out double Deepest)
    {
        Advanced = this.Advanced; Steps = this.Steps;
        Rain = this.Rain; Deepest = this.Deepest;
    }
}

/// <summary>
/// Raised when a virtual rain event cannot complete.
/// </summary>
public sealed class RainAcceleratorException : Exception
{
    /// <summary>
    /// The inner exception is optional, so a failure with no underlying cause can be raised from
    /// just a message.
    /// </summary>
    public RainAcceleratorException(string message, Exception? inner = null) : base(message, inner) { }
}
