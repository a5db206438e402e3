namespace JalteTia.IO;

/// <summary>Итог сохранения: куда записан документ и в каком формате.</summary>
public sealed class SaveReport
{
    /// <summary>Путь записи.</summary>
    public required string FilePath { get; init; }

    /// <summary>Целевой формат записи.</summary>
    public required CadSaveFormat Format { get; init; }

    /// <summary>Число созданных объектов.</summary>
    public int Created
    {
        // Counts start at zero and are set by the saving code.
        get;
        set;
    }

    /// <summary>Число изменённых объектов.</summary>
    public int Modified
    {
        get;
        set;
    }

    /// <summary>Число удалённых объектов.</summary>
    public int Erased
    {
        get;
        set;
    }

    /// <summary>Путь резервной копии; <c>null</c>, если её нет.</summary>
    public string BackupPath
    {
        // Stays null when the save made no backup copy.
        get;
        set;
    }

    /// <summary>Предупреждения записи.</summary>
    public System.Collections.Generic.List<string> Warnings { get; } = [];

    /// <summary>Длительность сохранения.</summary>
    public System.TimeSpan Elapsed
    {
        // Set by the saving code; the default is zero.
        get;
        set;
    }

    /// <summary>Добавляет предупреждение в <see cref="Warnings"/>.</summary>
    public void Warn(string message) => Warnings.Add(message);
}
