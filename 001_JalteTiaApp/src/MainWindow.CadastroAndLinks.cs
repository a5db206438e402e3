using Avalonia.Controls;
using Avalonia.Platform.Storage;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Geo.Cadastro;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    /// <summary>
    /// Applies the Confrontante typed in the form to every chosen side of the perimeter.
    /// </summary>
    private async Task GeoConfrontante(
        Document db,
        EditorSession session,
        GeoState geo,
        IReadOnlyList<int> chosen,
        bool applyOnOpen)
    {
        int count = geo.Vertices.Count;
        var stretches = GeoPerimeter.Stretches(count, chosen);
        string preview = string.Concat(
            FormatStretchSummary(chosen.Count, chosen.Sum(geo.SideLength)),
            cpk.iqh.Mv(),
            GeoPerimeter.StretchCount(stretches.Count),
            cpk.iqh.aG(),
            string.Join(cpk.iqh.Bj(), stretches.Take(4).Select(stretch => GeoPerimeter.StretchText(geo, stretch))),
            stretches.Count > 4 ? $"{cpk.iqh.cJX()}{stretches.Count - 4}" : string.Empty);
        var shared = chosen.Select(side => geo.Sides[side]).Distinct().ToList();
        // A shared value prefills the form only when every chosen side has the same one; mixed
        // sides start from an empty side.
        GeoSide known = shared.Count == 1 ? shared[0] : new GeoSide();
        // With applyOnOpen set, an empty Kind gets a fixed default before the form opens.
        if (applyOnOpen && known.Kind.Length == 0) { known = known with { Kind = cpk.iqh.Qh() }; }
        var form = new GeoConfrontanteWindow(
            preview, GeoPerimeter.Names(db), known,
            Descritivo.TemplatesOf(geo),
            Descritivo.CustomFields(geo.Sides))
        { CardStyle = GeoCardStyles.Resolve(geo, null) };

        // A test hook, when set, replaces the modal window.
        GeoSide? typed = GeoConfrontanteDialog is { } geoConfrontanteDialog
            ? await geoConfrontanteDialog(form) : await form.ShowDialog<GeoSide?>(this);
        GaW.Focus();
        if (typed is null || typed.IsEmpty)
        {
            WriteLine(cpk.iqh.cGF());
            _geoPanel?.Reload();
            return;
        }
        // WithKnown runs before the conflict check, so conflicts are judged against the name as
        // completed from known owners.
        typed = GeoPerimeter.WithKnown(db, geo, typed);
        var targets = chosen.ToList();
        var conflicts = GeoPerimeter.Conflicts(geo, chosen, typed.Name);
        if (conflicts.Count > 0)
        {
            string answer = string.Concat(GeoPerimeter.ConflictText(geo, conflicts), cpk.iqh.cgp());
            WriteLine(answer);
            string decision = await Ask(new MessageRequest
            {
                Title = cpk.iqh.JR(),
                Heading = answer,
                Icon = MessageIcon.Warning,
                Choices = [new MessageChoice(cpk.iqh.Bau(), cpk.iqh.Bau(), IsDefault: true), new MessageChoice(cpk.iqh.Bav(), cpk.iqh.Bav()), MessageChoice.Cancel],
            });
            if (decision == cpk.iqh.Bav())
            {
                // Skipping removes every side named in any conflict, not just the first one, so
                // the remaining targets hold only sides with no other owner.
                var involved = conflicts.SelectMany(conflict => conflict.Stretch.Sides(count)).ToHashSet();
                targets = [.. targets.Where(vertex => !involved.Contains(vertex))];
            }
            else if (decision != cpk.iqh.Bau())
            {
                WriteLine(cpk.iqh.cGF());
                _geoPanel?.Reload();
                return;
            }
            // Reached only after a conflict decision; when skipping leaves nothing to change, no
            // transaction is started.
            if (targets.Count == 0)
            {
                WriteLine(cpk.iqh.cJx());
                _geoPanel?.Reload();
                return;
            }
        }
        int changed;
        // Setting the sides and applying the linked property share one transaction, so both commit
        // together; leaving the block without Commit drops both.
        using (var tx = db.StartTransaction(cpk.iqh.JR()))
        {
            changed = GeoPerimeter.SetSides(session, tx, geo, targets, typed);
            DrawCadastroReference(db, tx, form.LinkedProperty);
            tx.Commit();
        }
        WriteLine(string.Concat(
            cpk.iqh.BG(), typed.Name, cpk.iqh.chg(),
            FormatStretchSummary(changed, targets.Sum(geo.SideLength)),
            cpk.iqh.Bj(),
            GeoPerimeter.StretchCount(GeoPerimeter.Stretches(count, targets).Count),
            cpk.iqh.eR()));
        _geoPanel?.Reload();
    }

    /// <summary>
    /// Grava as alterações do croqui na fonte ligada. Com alterações pendentes, mostra o diff
    /// — ou usa a escolha do prompt configurado. Devolve a síntese da gravação, ou null quando
    /// ela não ocorreu.
    /// </summary>
    private async Task<CadastroSaveResult?> CadastroSave(
        Document db,
        string file)
    {
        try
        {
            CadastroDb cadastroDb = CadastroService.Db;
            CadastroPlan plan = CadastroProject.Plan(db, file, cadastroDb);
            IReadOnlySet<int>? accepted = null;
            // With no pending changes, accepted stays null and Save runs without a review.
            if (plan.Changed.Count > 0)
            {
                // Sem prompt configurado, o diff abre antes de gravar e o usuário aceita ou
                // recusa cada alteração.
                var preview = CadastroUpdatePrompt;
                if (preview is not null)
                {
                    accepted = preview(plan);
                }
                else
                {
                    var window = new CadastroDiffWindow(plan);
                    await window.ShowDialog(this);
                    accepted = window.Accepted;
                }
            }
            CadastroSaveResult result = CadastroProject.Save(plan, file, cadastroDb, accepted);
            WriteLine(result.Summary);
            return result;
        }
        catch (Exception exception) when (exception is CadastroException or IOException or
                                                   UnauthorizedAccessException or
                                                   Microsoft.Data.Sqlite.SqliteException)
        {
            WriteLine(string.Concat(cpk.iqh.awW(), exception.Message));
            return null;
        }
    }

    /// <summary>
    /// Asks where to save the publish list and writes it there; cancelling the picker saves nothing.
    /// </summary>
    private async Task PublishList(PublishList list)
    {
        var picker = new FilePickerSaveOptions
        {
            Title = cpk.iqh.cJY(),
            SuggestedFileName = cpk.iqh.cJy(),
            DefaultExtension = cpk.iqh.cJZ(),
            FileTypeChoices =
            [
                new FilePickerFileType(cpk.iqh.chI())
                {
                    Patterns = [cpk.iqh.chi()],
                },
            ],
        };
        IStorageFile? file = await StorageProvider.SaveFilePickerAsync(picker);
        string? programPath = file?.TryGetLocalPath();
        // A cancelled picker, or a file with no local path, writes nothing.
        if (programPath is not null)
        {
            list.Save(programPath);
            WriteLine(string.Concat(cpk.iqh.cJz(), programPath, cpk.iqh.atY()));
        }
    }

    /// <summary>
    /// Cria um modelo de usuário a partir do modelo dado (ou do atual da tabela) e liga a
    /// tabela a ele. Sem um nome novo vindo do chamador, pede-o na linha de comando.
    /// </summary>
    private async Task<string?> LinkTable(EditorSession session, Insert entry, GeoTableModel? model)
    {
        var data = GeoAnalyticTable.Read(entry);
        GeoTableModel current = model ?? data.Model;
        string? name = model?.Name;
        // A caller-supplied model that keeps the table's current model name still goes through the
        // prompt, so the copy is never silently given the same name as the model it replaces.
        if (model is null || model.Name == data.Model.Name)
        {
            PromptResult answer = await session.GetStringAsync(
                string.Concat(
                    cpk.iqh.cjB(),
                    current.Name,
                    cpk.iqh.cjb()),
                allowSpaces: true);
            if (answer.IsCancel) { return null; }
            string typed = answer.Text.Trim();
            // An empty answer does not abort: the current model name plus a fixed suffix becomes
            // the new name. Only a cancelled prompt returns null without creating a model.
            name = typed.Length > 0 ? typed : string.Concat(current.Name, cpk.iqh.bgb());
        }
        // The taken set is built from Available(null), so both shipped and user models count when
        // choosing the next free number.
        HashSet<string> taken = GeoTableModels.Available(null).Select(candidate => candidate.Id).ToHashSet(StringComparer.Ordinal);
        int number = 1;
        // Picks the first Id whose number is not taken by any available model, so with 1 and 2
        // taken the new one gets number 3. The check uses ordinal comparison and runs against
        // Ids, not names, of the available models.
        while (taken.Contains(string.Concat(cpk.iqh.bCv(), number))) { number++; }
        var created = current with {
            Id = string.Concat(cpk.iqh.bCv(), number),
            Name = name!
        };
        // The user list is replaced by a new array and written to settings before linking, so the
        // new model stays saved even when SetModel then reports an error.
        GeoTableModels.User = [.. GeoTableModels.User, created];
        _options.GeoTableModels = GeoTableModels.ToSettings(GeoTableModels.User);
        SaveOptions();
        string? linkError = GeoAnalyticTable.SetModel(session, created, [entry], drawingDefault: false, undoName: cpk.iqh.JX());
        if (linkError is not null) { return linkError; }
        WriteLine(string.Concat(cpk.iqh.CYv(), created.Name, cpk.iqh.cjC()));
        return null;
    }
}
