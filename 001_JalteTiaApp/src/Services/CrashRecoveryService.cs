/*
 * Immutable records holding crash details and recovery-file paths with their drawings.
 */
namespace JalteTia.App.Services;

using System.Collections.Generic;
using System.IO;

public sealed record CrashContext(string Drawing, IReadOnlyList<string> OpenDrawings, IReadOnlyList<string> RecentCommands);
public sealed record RecoveryFile(string Path, string Drawing);
