/*
 * Gathers the drawing's named quadras into form options, each labelled with its lot count, and
 * settles the current value: a matching quadra, an empty entry when allowed, or a new name. New
 * quadras, whether made here or through the new-option entry, go into _added, so later
 * suggestions, name checks and lookups through All and Names see them with the drawing's. The
 * settings entry is always last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalteTia.Core.Model;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Reurb;

public sealed record ReurbQuadraInfo(string Name, int Lots, IReadOnlyList<string> Numbers)
{
    /// <summary>Texto completo para mostrar na lista.</summary>
    public string Label => "Quadra " + (Name.Length > 0 ? Name : "(sem nome)")
                         + " – " + ReurbText.Lots(Lots);
}

/// <summary>Monta a caixa de quadras do formulário, com o total de lotes na linha;
/// o diálogo usa o nome como valor.</summary>
public sealed class ReurbQuadraChoice
{
    public ReurbQuadraChoice(Document doc, string? current, bool keepEmpty = false)
    {
        // Unnamed quadras are left out, so every existing option has a non-empty key.
        _existing = ReurbQuadras.List(doc).Where(q => q.Name.Length > 0).ToList();
        _options = _existing.Select(q => new FormOption(q.Name, q.Label)).ToList();

        string current0 = (current ?? string.Empty).Trim();
        // The empty entry appears only when keepEmpty is set; otherwise an empty current value
        // falls through to a generated name.
        if (current0.Length == 0 && keepEmpty)
        {
            _current = string.Empty;
            _options.Insert(0, new FormOption(string.Empty, "(sem nome)"));
        }
        else
        {
            // The found name, not the typed text, becomes the value.
            string? found = ReurbQuadras.Find(_existing, current0);
            if (found is not null)
                _current = found;
            else
            {
                // A typed name the drawing lacks is formatted against the known names, and an
                // empty one gets the next free name.
                _current = current0.Length > 0 ? ReurbQuadras.Format(Names, current0) : ReurbQuadras.NextName(Names);
                // Recording it with zero lots lets NextName and NewNameProblem count it.
                _added.Add(new ReurbQuadraInfo(Current, 0, Array.Empty<string>()));
                _options.Add(Option(Current));
            }
        }
        _options.Add(new FormOption(Hub.NewOptionKeyword, Hub.SettingsEllipsis));
    }

    /// <summary>Nome que o diálogo usa como valor.</summary>
    public string Current => _current;
    public IReadOnlyList<FormOption> Options => _options;

    /// <summary>
    /// Rebuilt on each read, existing quadras first, then added ones.
    /// </summary>
    private List<ReurbQuadraInfo> All
    {
        get { var a = _existing; var n = _added; var r = new List<ReurbQuadraInfo>(a.Count + n.Count); r.AddRange(a); r.AddRange(n); return r; }
    }
    private List<string> Names => All.Select(q => q.Name).ToList();

    /// <summary>
    /// Only the drawing's quadras are searched, so an added quadra gives null.
    /// </summary>
    public ReurbQuadraInfo? Info(string name) => _existing.FirstOrDefault(q => ReurbQuadras.Same(q.Name, name));
    private readonly List<ReurbQuadraInfo> _existing;
    private readonly List<FormOption> _options;
    private readonly string _current;
    private readonly List<ReurbQuadraInfo> _added = new List<ReurbQuadraInfo>();

    /// <summary>
    /// Create appends to _added, so later Suggest, Problem and Existing calls see the new name.
    /// </summary>
    public FormNewOption NewOption => new(Hub.NewOptionKeyword, Hub.NewOptionEllipsis,
        Hub.NewNameTitle, Suggest: () => ReurbQuadras.NextName(Names),
        Problem: n => ReurbQuadras.NewNameProblem(All, n),
        Create: n => { string name = ReurbQuadras.Format(Names, n); _added.Add(new ReurbQuadraInfo(name, 0, Array.Empty<string>())); return Option(name); })
    { Existing = n => ReurbQuadras.Find(All, n) };

    /// <summary>Campo de quadra no formulário, com as quadras do desenho nas opções
    /// e a criação de uma nova.</summary>
    public FormField Field(string key = "quadra", string tab = "", string note = "", double width = 0) => new()
    {
        Key = key, Label = Hub.QuadraLabel, Kind = FormFieldKind.Text, Value = Current, Options = Options,
        Tab = tab, Note = note, Width = width, NewOption = NewOption, Tip = Hub.QuadraTip,
    };

    /// <summary>Opção da lista para uma quadra pelo nome.</summary>
    private static FormOption Option(string name) => new(name, "Quadra " + name + " (nova)");
}
