using JalteTia.Geo.Cadastro;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Resultado da importação do memorial do SIGEF: o preview usado, as glebas encaixadas,
/// os vértices novos, os confrontantes renumerados e os campos gravados.
/// </summary>
public sealed record SigefMemorialImportResult(
    SigefMemorialMode Mode,
    SigefMemorialPreview Preview,
    int Glebas,
    int NewPoints,
    int Confrontantes,
    int Fields,
    IReadOnlyList<string> Notes,
    IReadOnlyList<string> Errors)
{
    /// <summary>Path do output gravado na importação (null quando não chegou a gravar).</summary>
    public string? Saved { get; init; }

    /// <summary>Engenheiro novo incluído na carteira por esta operação (null quando já estava cadastrado).</summary>
    public CadTechnician? NewTechnician { get; init; }

    /// <summary>Path da carteira atualizada com o engenheiro novo.</summary>
    public string? TechnicianSaved { get; init; }

    /// <summary>
    /// Mensagem curta da operação: resumo do modo, da verificação, das advertências das glebas,
    /// do mascaramento, das pendências (modo novo), das observações e dos erros.
    /// </summary>
    public string Summary
    {
        get
        {
            var preview = Preview;
            var lines = new List<string>
            {
                Mode == SigefMemorialMode.Project
                    ? $"Memorial importado com {preview.File.Parcels.Count} glebas, {Glebas} encaixadas e {preview.File.DistinctVertices} vértices ({NewPoints} novos), {Confrontantes} confrontantes renumerados e {Fields} campos do livro de confrontação"
                    : $"Memorial encaixado em {Glebas} de {preview.File.Parcels.Count} glebas retificadas",
                preview.Check.Summary.TrimEnd('.'),
            };
            // Per-parcel differences come from the check result, not from Parcels, and are listed
            // in both modes.
            lines.AddRange(preview.Check.Parcels.SelectMany(p => p.Differences).Select(d => d.TrimEnd('.')));
            lines.AddRange(preview.Masked.Select(d => d.TrimEnd('.')));
            // Pending items are reported only when a new property is created. In the other mode
            // they are left out of the summary, although the preview's Warnings still lists them.
            if (Mode == SigefMemorialMode.Project)
                lines.AddRange(preview.Pending.Select(d => d.TrimEnd('.')));
            // Preview notes come before this operation's notes, and errors come last.
            lines.AddRange(preview.Notes.Concat(Notes).Concat(Errors).Select(d => d.TrimEnd('.')));
            if (Saved != null)
                lines.Add(Saved.TrimEnd('.'));
            // When the portfolio path is set, it replaces the "registered" line for the new
            // technician, so only one of the two ever appears.
            if (TechnicianSaved != null)
                lines.Add(TechnicianSaved.TrimEnd('.'));
            else if (NewTechnician is { } t)
                lines.Add("Engenheiro " + t.Name + " cadastrado na carteira");
            // Each line had its trailing periods trimmed, so joining with ". " and ending with one
            // period gives clean punctuation. For example, "Check ok." and "Saved" become "Check
            // ok. Saved.".
            return string.Join(". ", lines) + ".";
        }
    }
}
