namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>How the detection cares about each of stretch division.</summary>
public enum ReurbFrontDecision
{
    /// <summary>
    /// (road edge outside the mass, outer street setback).
    /// </summary>
    Automatic,

    /// <summary>
    /// runs until the answer is accepted.
    /// </summary>
    Confirm,

    /// <summary>
    /// set not to ask even when it is unknown.
    /// </summary>
    Ask
}
