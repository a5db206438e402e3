namespace JalteTia.IO;

/// <summary>Итог <see cref="CadFileRecovery.Recover"/>: импортированный лист и текстовый журнал восстановления.</summary>
public sealed class RecoveryResult
{
    /// <summary>Импорт проблемного файла; <c>null</c>, если файл не читается даже приблизительно.</summary>
    public ImportResult Import { get; init; }

    /// <summary>Файл открылся обычным путём, без ремонта.</summary>
    public bool Intact { get; init; }

    /// <summary>Подробности ремонта (для DXF) либо <c>null</c>.</summary>
    public DxfRepairReport Repair { get; init; }

    /// <summary>Сообщения журнала восстановления (строки для сведений/лога).</summary>
    public System.Collections.Generic.List<string> Messages { get; } = [];
}
