namespace JalteTia.Assistant.Engineering;

/// 0.9.16: progresso visivel de tarefa longa do worker.
/// Text = frase exibida. Done/Total = base item-a-item opcional.
/// Total=0 => o status mostra apenas o texto fixo.
public readonly record struct WorkProgress(string Text, int Done = 0, int Total = 0) {
    /// <summary>
    /// Done is zero-based, so the shown item is Done + 1, clamped into 1..Total; Done=0, Total=5
    /// shows "item 1 de 5".
    /// </summary>
    public override string ToString() =>
        Total > 0 ? Text + " \u00b7 item " + Math.Clamp(Done + 1, 1, Total) + " de " + Total : Text;
}
