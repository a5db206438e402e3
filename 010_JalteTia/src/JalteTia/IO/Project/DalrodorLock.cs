using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalteTia.IO.Project;

/// <summary>
/// Arquivo oculto de aviso de edição, ao lado do pacote (caminho do pacote + <c>.lock</c>).
/// O lock existe para que outro processo perceba que o pacote está em uso.
/// </summary>
public static class DalrodorLock
{
    /// <summary>
    /// The full lock path is always the package path plus this suffix, so a rename of the package
    /// must move the lock too.
    /// </summary>
    public const string Suffix = ".lock";

    public static string PathOf(string packagePath) => packagePath + Suffix;

    /// <summary>
    /// Quem detém um lock que ainda vale; null quando o caminho está livre.
    /// </summary>
    public static DalrodorLockInfo? Holder(string packagePath)
    {
        var info = Read(PathOf(packagePath));
        // A lock left by this process, or one whose owner has exited, counts as free so a crash
        // never blocks reopening.
        if (info is null || IsMine(info) || IsStale(info)) return null;
        return info;
    }

    /// <summary>Grava o lock deste processo ao lado do pacote.</summary>
    public static void Take(string packagePath)
    {
        var path = PathOf(packagePath);
        var info = new DalrodorLockInfo
        {
            User = Environment.UserName,
            Machine = Environment.MachineName,
            ProcessId = Environment.ProcessId,
            Since = DateTimeOffset.Now,
        };

        try
        {
            // A hidden file can refuse overwriting on Windows, so the attribute is cleared before
            // writing and set again afterwards.
            if (File.Exists(path)) File.SetAttributes(path, FileAttributes.Normal);
            // The lock shares the manifest's JSON options, yet it is read back with default
            // options, so a naming policy in those options would keep it from being read.
            File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(info, DalrodorPackage.manifestJsonOptions));
            File.SetAttributes(path, FileAttributes.Hidden);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Sem o lock o app segue o mesmo.
        }
    }

    /// <summary>Só solta o lock que foi seu; o de outro processo nunca é tocado.</summary>
    public static void Release(string packagePath)
    {
        var path = PathOf(packagePath);
        var info = Read(path);
        // A missing or unreadable lock is treated as not ours and left alone.
        if (info is null || !IsMine(info)) return;

        try
        {
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Um lock que fica para trás é inofensivo: passa a valer como obsoleto.
        }
    }

    /// <summary>Null se não dá para ler: lock ausente, bloqueado ou escrito pela metade.</summary>
    private static DalrodorLockInfo? Read(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<DalrodorLockInfo>(File.ReadAllBytes(path))
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Matching the PID alone is not enough, because the same PID can exist on another machine
    /// sharing the folder.
    /// </summary>
    private static bool IsMine(DalrodorLockInfo info)
        => info.ProcessId == Environment.ProcessId &&
           string.Equals(info.Machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lock deixado por um processo que já saiu. O PID só conta na mesma máquina,
    /// e um PID reciclado é reconhecido pelo horário de início do processo.
    /// </summary>
    private static bool IsStale(DalrodorLockInfo info)
    {
        // A PID from another machine cannot be checked here, so such a lock always counts as live.
        if (!string.Equals(info.Machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            return false;

        try
        {
            // The one-minute margin allows for clock rounding between the recorded time and the
            // process start time.
            using var process = Process.GetProcessById(info.ProcessId);
            // Processo iniciado depois do lock é outro, com o PID reutilizado.
            return process.HasExited || process.StartTime > info.Since.LocalDateTime.AddMinutes(1);
        }
        catch (ArgumentException) { return true; }           // PID já morreu
        catch (InvalidOperationException) { return true; }    // idem
        catch (Win32Exception) { return false; }              // sem permissão, então ativo
    }
}
