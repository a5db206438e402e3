/*
 * Builds the window's ribbon buttons and application menu, and sets up the display-list builder.
 * Each button or menu entry either runs a command string or calls an action directly. Button and
 * the command overload of MenuItem look up the first word of the command with Commands.TryResolve,
 * and disable the control when that word is unknown or a PlannedCommand. Every click on a command
 * control goes through RunCommand, which checks for an open drawing, cancels any active command
 * and then submits the words to the processor. OnMenuBarAppMenuClick builds a new context menu on
 * every open, including the recent-files submenu taken from RecentFiles.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.Rendering;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    // The display-list builder for the active tab, fitted to this window's
    // text engine.
    private DisplayListBuilder DisplayListBuilderFor(bool withoutGc = false)
        => new(_textEngine)
        {
            EmbedsPerBuild = _lineTypeTextLimit,
            ViewColor = JalteTia.Assistant.Engineering.GeoPerimeter.ViewColor,
            WithoutGc = withoutGc,
        };

    // A button for registry command `tool.Command`. Unknown and planned commands
    // get a disabled button with a placeholder tip.
    private Button Button(Tool tool, string prefix, bool variant = false, bool appMenu = false)
    {
        // Only the command word is used for lookup and naming. The click still passes the full
        // tool.Command, so its arguments reach the processor.
        var command = Primary(tool.Command);
        // cadCommand is set only when TryResolve succeeds, so `known` is what makes the `!`
        // dereference below valid.
        var known = Commands.TryResolve(command, out var cadCommand) && cadCommand is not PlannedCommand;
        var button = new Button
        {
            Name = prefix + command,
            Classes = { "RibbonButton" },
            Content = new Icon { Kind = tool.Icon },
            IsEnabled = known,
        };
        // If both flags are true, variant wins and the button gets only RibbonSmall.
        if (variant) button.Classes.Add("RibbonSmall");
        else if (appMenu) button.Classes.Add("AppIconTile");
        ToolTip.SetTip(button, known
            ? new CommandTip(command, tool.Tip, cadCommand!.Description, tool.Icon,
                cpk.iqh.aXr() + command + cpk.iqh.eR(), command)
            : $"{tool.Tip}\n{command}  —  placeholder");
        button.Click += (_, _) => RunCommand(tool.Command);
        return button;
    }

    // The `command` half of a Command string, for deciding whether a command resolves.
    private static string Primary(string command)
        => command.Split(' ')[0].TrimStart('_', (char)39, '.', '-');

    /// <summary>
    /// With no drawing tab open, only the four command words compared below may run. Anything else
    /// prints a hint and returns before any processor state changes.
    /// </summary>
    private void RunCommand(string command)
    {
        if (_activeDrawing == null)
        {
            var primary = Primary(command);
            if (primary != cpk.iqh.aXS() && primary != cpk.iqh.aXs()
                && primary != cpk.iqh.awO() && primary != cpk.iqh.IE())
            {
                WriteLine("No drawing tab is open (while a guide sheet is in the editor, "
                          + "Ctrl+E switches to the drawing)");
                return;
            }
        }

        // The active command is cancelled first so the new words start a fresh command instead of
        // being read as input to the old one.
        if (_processor.IsCommandActive) _processor.Cancel();

        // The split is on single spaces, so two spaces in a row produce an empty part, and that
        // part is submitted like any other.
        var ribbonParts = command.Split(' ');
        // Three or more words go to SubmitSequence in one call. With one or two words, each is
        // submitted in turn. For "A B", B is sent only if A left a command waiting for input.
        if (ribbonParts.Length > 2)
            _processor.SubmitSequence(ribbonParts);
        else
            foreach (var part in ribbonParts)
            {
                _processor.Submit(part);
                if (!_processor.IsCommandActive) break;
            }
        // Focus moves to GBO after every run, including when the loop stops early.
        GBO.Focus();
    }

    // -- Menu bar ------------------------------------------------------------

    private void OnMenuBarAppMenuClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The menu is rebuilt on each click, so the recent files and the enabled state of each
        // command are current when it opens.
        var menu = new ContextMenu { Name = "appMenu" };

        menu.Items.Add(MenuItem(cpk.iqh.aXt(), cpk.iqh.awa(), cpk.iqh.aXU(), cpk.iqh.aXu()));
        menu.Items.Add(MenuItem(cpk.iqh.aXV(), StartFromTemplate, icon: cpk.iqh.aXu()));
        menu.Items.Add(MenuItem(cpk.iqh.aXv(), StartBrowse, icon: cpk.iqh.aXW()));
        menu.Items.Add(MenuItem(cpk.iqh.aXw(), cpk.iqh.aXX(), cpk.iqh.aXx(), cpk.iqh.aXY()));
        menu.Items.Add(MenuItem(cpk.iqh.aXy(), cpk.iqh.aXZ(), icon: cpk.iqh.aXY()));
        menu.Items.Add(MenuItem(cpk.iqh.aXz(), cpk.iqh.awA(), cpk.iqh.axA(), cpk.iqh.aUC()));
        menu.Items.Add(MenuItem(cpk.iqh.axa(), cpk.iqh.VV(), cpk.iqh.axB(), cpk.iqh.axb()));
        menu.Items.Add(MenuItem(cpk.iqh.@or(), cpk.iqh.axC(), cpk.iqh.axc(), cpk.iqh.oR()));
        menu.Items.Add(new Separator());

        var firstGroup = MenuItem(cpk.iqh.axD(),
            MenuItem(cpk.iqh.axd(), cpk.iqh.awB(), cpk.iqh.axE(), cpk.iqh.bz()),
            MenuItem(cpk.iqh.axe(), cpk.iqh.axF(), icon: cpk.iqh.axf()),
            MenuItem(cpk.iqh.axG(), cpk.iqh.axg(), icon: cpk.iqh.axH()),
            MenuItem(cpk.iqh.axh(), cpk.iqh.axI(), icon: cpk.iqh.axi()),
            MenuItem(cpk.iqh.axJ(), cpk.iqh.axj(), icon: cpk.iqh.axK()));
        // The submenu overload takes only a header and items, so the group's name and icon are set
        // afterwards.
        firstGroup.Name = cpk.iqh.axk();
        firstGroup.Icon = new Icon { Kind = cpk.iqh.bz() };
        menu.Items.Add(firstGroup);

        var secondGroup = MenuItem(cpk.iqh.axL(),
            MenuItem(cpk.iqh.axl(), cpk.iqh.axM(), icon: cpk.iqh.axm()),
            MenuItem(cpk.iqh.axN(), cpk.iqh.axn(), icon: cpk.iqh.axK()),
            MenuItem(cpk.iqh.axO(), cpk.iqh.axo(), icon: cpk.iqh.axm()),
            MenuItem(cpk.iqh.axP(), cpk.iqh.axp(), icon: cpk.iqh.axm()));
        secondGroup.Name = cpk.iqh.axQ();
        secondGroup.Icon = new Icon { Kind = cpk.iqh.axm() };
        menu.Items.Add(secondGroup);

        menu.Items.Add(new Separator());
        menu.Items.Add(RecentMenu());
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem(cpk.iqh.axq(), cpk.iqh.axR(), icon: cpk.iqh.axr()));
        menu.Items.Add(MenuItem(cpk.iqh.axS(), cpk.iqh.axs(), icon: cpk.iqh.axT()));

        // The action overload gives the item no Name, unlike the command overload, which names
        // items "menu" plus the command word. This name is therefore assigned here.
        var actionItem = MenuItem(cpk.iqh.axt(), ReopenStartPage, icon: cpk.iqh.atN());
        actionItem.Name = cpk.iqh.axU();
        menu.Items.Add(actionItem);

        menu.Items.Add(MenuItem(cpk.iqh.axu(), cpk.iqh.axV(), icon: cpk.iqh.ats()));
        menu.Open(appMenuButton);
    }

    // The recently opened files, by file name with the full path as the tip;
    // disabled when there are none.
    private Avalonia.Controls.MenuItem RecentMenu()
    {
        var recent = new Avalonia.Controls.MenuItem
        {
            Header = cpk.iqh.axv(),
            Icon = new Icon { Kind = cpk.iqh.aEr() },
        };
        foreach (var path in RecentFiles)
        {
            // Only the last path segment is shown, so two recent files with the same name differ
            // only in their tips.
            var item = new Avalonia.Controls.MenuItem { Header = Path.GetFileName(path) };
            ToolTip.SetTip(item, path);
            // The open task is discarded. The handler returns before the file finishes opening.
            item.Click += (_, _) => _ = OpenFileAsync(path);
            recent.Items.Add(item);
        }
        // With no recent files the submenu is shown but disabled. Its entries show the name with
        // the path as the tip, and a click opens that file.
        recent.IsEnabled = recent.Items.Count > 0;
        return recent;
    }

    // A menu entry that runs a command through the command line. Unknown and
    // planned commands are disabled.
    private Avalonia.Controls.MenuItem MenuItem(string header, string command,
        string? gesture = null, string? icon = null)
    {
        var primary = Primary(command);
        var item = new Avalonia.Controls.MenuItem
        {
            Header = header,
            Name = "menu" + primary,
        };
        if (gesture != null) item.InputGesture = KeyGesture.Parse(gesture);
        if (icon != null) item.Icon = new Icon { Kind = icon };
        // The click handler is still attached to a disabled item, so enabling it later is enough
        // to make it run the command.
        if (!Commands.TryResolve(primary, out var cadCommand) || cadCommand is PlannedCommand)
        {
            item.IsEnabled = false;
            ToolTip.SetTip(item, cpk.iqh.axw());
        }
        item.Click += (_, _) => RunCommand(command);
        return item;
    }

    // A submenu.
    private static Avalonia.Controls.MenuItem MenuItem(string header, params object[] items)
    {
        var menu = new Avalonia.Controls.MenuItem { Header = header };
        // Items are added in the order given and can be any objects, such as entries or
        // separators.
        foreach (var item in items) menu.Items.Add(item);
        return menu;
    }

    // A menu entry that runs an action.
    private Avalonia.Controls.MenuItem MenuItem(string header, Action action,
        string? gesture = null, string? icon = null)
    {
        var item = new Avalonia.Controls.MenuItem { Header = header };
        if (gesture != null) item.InputGesture = KeyGesture.Parse(gesture);
        if (icon != null) item.Icon = new Icon { Kind = icon };
        item.Click += (_, _) => action();
        return item;
    }
}
