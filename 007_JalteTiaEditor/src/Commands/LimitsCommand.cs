/*
 * Asks for the two corners of the model-space limits and stores them on the document settings as
 * one undoable transaction. Pressing Enter at either prompt keeps that corner's current value.
 * Choosing the Ligado/Desligado keyword only prints a message and ends the command. Cancelling or
 * entering bad corners leaves the limits unchanged.
 */
using JalteTia.Core.Geometry;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>LIMITS ("Redefinir limites do espaço do modelo:") — prompt the lower-left and
/// upper-right corners of the model-space limits.</summary>
public sealed class LimitsCommand : EditorCommand
{
    public override string Name => "LIMITS";
    public override string LocalName => "LIMITES";
    public override string Description => "Redefinir limites do espaço do modelo.";

    public const string Header = "Redefinir limites do espaço do modelo:";

    private static readonly KeywordList OnOff = KeywordList.Parse("Ligado/Desligado", "_On/_Off");

    public override async Task RunAsync(EditorSession s)
    {
        var settings = s.Document.Settings;
        s.WriteLine(Header);
        PromptResult lo = await s.GetPointAsync(new PointPrompt
        {
            Message = $"Especificar canto inferior esquerdo ou [{OnOff.Display}] <{s.FormatLinear(settings.LimitsMin.X)},{s.FormatLinear(settings.LimitsMin.Y)}>: ",
            Keywords = OnOff,
            AllowNone = true,
        });
        if (lo.IsCancel) return;
        if (lo.Status == PromptStatus.Keyword) { s.WriteLine("LIMITS: a funcionalidade de verificar limites LimitCheck não está ativada."); return; }
        // An empty reply (AllowNone) keeps the stored lower-left corner.
        Vector3d min = lo.IsOk ? lo.Point! : settings.LimitsMin;

        PromptResult hi = await s.GetPointAsync(new PointPrompt
        {
            Message = $"Especificar canto superior direito <{s.FormatLinear(settings.LimitsMax.X)},{s.FormatLinear(settings.LimitsMax.Y)}>: ",
            AllowNone = true,
            BasePoint = min,
        });
        if (hi.IsCancel) return;
        Vector3d max = hi.IsOk ? hi.Point! : settings.LimitsMax;
        // Both axes must grow strictly: min (0,0) with max (10,0) fails on Y, and nothing is
        // written.
        if (max.X <= min.X || max.Y <= min.Y) { s.WriteLine("LIMITS: o segundo canto deve ser maior que o primeiro."); return; }

        // The old corners are captured before the assignments below, so the undo action restores
        // them.
        var oldMin = settings.LimitsMin; var oldMax = settings.LimitsMax;
        // Z is always stored as 0 whatever the picked points carried.
        var newMin = new Vector3d(min.X, min.Y, 0); var newMax = new Vector3d(max.X, max.Y, 0);
        using var tx = s.StartTransaction(Name);
        settings.LimitsMin = newMin;
        settings.LimitsMax = newMax;
        // The first action restores the old corners and the second reapplies the new ones.
        tx.Record(() => { settings.LimitsMin = oldMin; settings.LimitsMax = oldMax; },
                  () => { settings.LimitsMin = newMin; settings.LimitsMax = newMax; },
                  true);
        tx.Commit();
    }
}
