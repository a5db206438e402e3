using System.Collections.Concurrent;
using System.Diagnostics;

namespace JalteTia.App.Services;

/// <summary>
/// Registra marcas nomeadas, cada uma com o instante do <see cref="Stopwatch"/>
/// em que foi feita.
/// </summary>
internal sealed class FrameProbe
{
    /// <summary>
    /// ConcurrentQueue lets marks come from any thread, kept in enqueue order. Timestamps are raw
    /// Stopwatch ticks; divide differences by Stopwatch.Frequency to get seconds.
    /// </summary>
    public void Mark(ProbeMark mark) =>
        _marks.Enqueue((mark, Stopwatch.GetTimestamp()));

    /// <summary>
    /// This exposes the live queue, not a copy. Enumerating it sees a snapshot taken at that
    /// moment.
    /// </summary>
    public IReadOnlyCollection<(ProbeMark, long)> Marks => _marks;

    private readonly ConcurrentQueue<(ProbeMark, long)> _marks = new();
}
