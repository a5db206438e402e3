/*
 * Two enums: a live mode from Off to Presentation, and a Trace or Fade kind.
 */
namespace JalteTia.Rendering.Live;

public enum LiveMode { Off, Fast, Normal, Presentation }

public enum LiveKind { Trace, Fade }
