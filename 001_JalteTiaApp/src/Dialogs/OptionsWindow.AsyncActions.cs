/*
 * Asynchronous handlers for the options dialog. Each one calls an optional callback on _host, does
 * nothing (or shows a status message) when that callback is absent, and writes the outcome into
 * one of the status text blocks. ApplyAsync and MakeProfileCurrentAsync replace the shared _state,
 * and EditSelectedPathAsync edits _listsByKey in place.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using JalteTia.App.Controls;

namespace JalteTia.App.Dialogs;

public sealed partial class OptionsWindow : UmbrellaWindow
{
    /// <summary>Collects the edited options and hands them to the host's apply callback.</summary>
    private async Task ApplyAsync()
    {
        // ValidateFileAssociations runs only when a state was built. If either step fails, the
        // method returns and leaves _state and the host untouched.
        var state = TryBuildState();
        if (state is null || !ValidateFileAssociations())
            return;

        // _state is stored before the apply callback is awaited. If that callback throws, _state
        // still holds the new values but FinishApply never runs.
        _state = state;
        var apply = _host.Apply;
        if (apply is not null)
            await apply(state);
        FinishApply();
    }

    /// <summary>Lets the user browse for a replacement (or new) path under the selected File Paths node.</summary>
    private async Task EditSelectedPathAsync()
    {
        if (SelectedPathNode is not { } node || _host.PickPath is not { } pickPath)
            return;

        // First throws InvalidOperationException when no editor row has the node's key.
        var row = PathEditors.First(r => r.Item1 == node.Item1);
        var picked = await pickPath(row.Item2, row.Item4);
        if (picked is null)
            return;

        // A non-negative Item2 is an index into the key's list, so that entry is overwritten. A
        // negative Item2 marks the group node itself, so the picked path is appended instead.
        if (node.Item2 >= 0)
        {
            _listsByKey[node.Item1][node.Item2] = picked;
            RebuildPathTree(node);
        }
        else
        {
            AddPath(picked);
        }
    }

    private async Task ExportProfileAsync()
    {
        var store = _host.Profiles;
        if (store is null || _host.PickExportPath is not { } pickExportPath)
            return;

        // When no profile is selected, the store's current profile is exported.
        var name = SelectedProfile ?? store.Current;
        var path = await pickExportPath(name);
        if (path is null)
            return;

        // Only I/O and access errors become status text. Any other exception escapes to the
        // caller.
        try
        {
            store.Export(name, path);
            _bblStatus.Text = $"{cpk.iqh.cmK()}{name}{cpk.iqh.cmk()}{path}{cpk.iqh.eR()}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _bblStatus.Text = string.Concat(cpk.iqh.cmL(), ex.Message);
        }
    }

    private async Task ImportProfileAsync()
    {
        var store = _host.Profiles;
        if (store is null || _host.PickImportPath is not { } pickImportPath)
            return;

        var path = await pickImportPath();
        if (path is null)
            return;

        try
        {
            var name = store.Import(path);
            // The list is reloaded before selecting, so the imported name is present when
            // SelectProfile looks for it.
            LoadProfiles();
            SelectProfile(name);
            _bblStatus.Text = string.Concat(cpk.iqh.cmK(), name, cpk.iqh.cml());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
                                       or InvalidOperationException)
        {
            _bblStatus.Text = string.Concat(cpk.iqh.bCx(), ex.Message);
        }
    }

    /// <summary>Shows <paramref name="busyText"/> while <paramref name="action"/> runs, then its result.</summary>
    private async Task RunStatusAsync(Func<Task<string>> action, string busyText)
    {
        if (action is null)
            return;

        // The busy text stays visible if the action throws, because the result assignment never
        // happens.
        _statusText.Text = busyText;
        var target = _statusText;
        target.Text = await action();
    }

    /// <summary>Runs one database action from the database settings.</summary>
    /// <param name="action">Name of the database action.</param>
    public async Task RunDatabaseActionAsync(string action)
    {
        var database = _host.Database;
        if (database is null)
        {
            _databaseStatus.Text = cpk.iqh.cmM();
            return;
        }

        var target = _databaseStatus;
        target.Text = await database(action, this);
    }

    /// <summary>Makes the selected profile current and reloads the dialog from it.</summary>
    private async Task MakeProfileCurrentAsync()
    {
        var name = SelectedProfile;
        if (name is null || _host.SetCurrentProfile is not { } setCurrent)
            return;

        // A null error means the switch succeeded. Only then is the dialog reloaded from the
        // host's current state. Otherwise just the profile list is refreshed.
        var error = await setCurrent(name);
        if (error is null && _host.Current is { } current)
        {
            _state = current();
            LoadFromState(_state);
        }
        else
        {
            LoadProfiles();
        }

        _bblStatus.Text = error ?? string.Concat(cpk.iqh.cmK(), name, cpk.iqh.cmm());
    }

    private async Task EditColorsAsync()
    {
        // With no host dialog, the built-in one is used. A null scheme means the user cancelled,
        // and the colours stay unchanged.
        var dialog = _host.ColorsDialog ?? ShowDefaultColorsDialog;
        var scheme = await dialog(BuildColorScheme());
        if (scheme is not null)
            ApplyColorScheme(scheme);
    }

    private async Task TestMapsKeyAsync()
    {
        var test = _host.TestMapsKey;
        if (test is null)
            return;

        _mapsKeyStatus.Text = cpk.iqh.cmN();
        // Blank or whitespace-only input becomes a null key, and other input is trimmed, e.g. "
        // abc " becomes "abc".
        var key = string.IsNullOrWhiteSpace(_mapsKeyBox.Text) ? null : _mapsKeyBox.Text.Trim();
        var result = await test(key);

        var target = _mapsKeyStatus;
        // A null result shows a fixed message. Otherwise the plain Summary is shown when a key was
        // typed, MapsKeyTail returns non-null, or UmbrellaKey is false. MapsKeyTail is only
        // invoked when the key is null.
        target.Text = result is null
            ? cpk.iqh.cmO()
            : key is not null || _host.MapsKeyTail?.Invoke() is not null || !UmbrellaKey
                ? result.Summary
                : string.Concat(cpk.iqh.cmn(), result.Summary);
    }
}
