namespace JalteTia.App.Commands;

/// <summary>How a drawing is saved: QSAVE, SAVE or SAVEAS.</summary>
public enum SaveMode { Quick, Save, SaveAs }
