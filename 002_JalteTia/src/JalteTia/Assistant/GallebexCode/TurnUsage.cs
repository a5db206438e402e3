using System.Collections.Generic;

namespace JalteTia.Assistant.GallebexCode
{
    /// <summary>
    /// Cumulative token usage for the current session, from the engine's spare <c>usage</c> frames.
    /// Carried as an arm of the provider <see cref="ChatEvent"/> stream.
    /// </summary>
    public sealed record TurnUsage(
        long Input, long CacheCreation, long CacheRead, long Output, int Turns, double? CostUsd, IReadOnlyList<string> Models)
        : ChatEvent
    {
        /// <summary>
        /// Sums all four counts with equal weight; cache reads and writes are included, so this
        /// exceeds the plain input-plus-output figure.
        /// </summary>
        public long Total => Input + CacheCreation + CacheRead + Output;
    }
}
