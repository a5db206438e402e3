using System;

namespace JalteTia.Assistant.Engineering.Reurb
{
    /// <summary>
    /// Thrown when a granted REURB descriptive memorial no longer corresponds to the
    /// drawing.
    /// </summary>
    public sealed class ReurbLockedException : Exception
    {
        /// <summary>
        /// Carries only a message; the caller decides what text explains the mismatch.
        /// </summary>
        public ReurbLockedException(string message) : base(message) { }
    }
}
