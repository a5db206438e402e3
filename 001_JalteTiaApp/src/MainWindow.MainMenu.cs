/*
 * Builds the main window's menu bar and the collapsible tool-kit strip, and keeps both in step
 * with the window state and the saved options. BuildMainMenu assembles eleven top-level menus into
 * GAc. The file menu and the window menu rebuild part of their contents each time they open, so
 * the recent files and the open drawings are read fresh. BuildToolKits clears Gam and draws a
 * header, a panel and a rule for each entry in RibbonToolGroups, leaving out commands listed in
 * _options.HiddenTools. The per-kit flyouts change that list through SetToolVisible and
 * RestoreTools, which save the options and rebuild the strip, and _hiddenToolsKey lets
 * RefreshToolKitsIfChanged skip a rebuild when nothing changed.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using JalteTia.App.Commands;
using JalteTia.App.Controls;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    /// <summary>
    /// Creates every top-level menu through the MenuItem helpers and then assigns them to GAc. An
    /// item given an object array becomes a submenu. The other items take a header, an action, key
    /// text such as "Ctrl+N" or null, and a fourth value. Separator objects sit in the same lists
    /// and act as dividers.
    /// </summary>
    private void BuildMainMenu()
    {
        // The file menu is built with eighteen entries, three of them separators. AddRecentFiles
        // uses that count to place the recent list near the end.
        MenuItem fileMenu = MenuItem("文件", new object[]
        {
            MenuItem("新建", cpk.iqh.awa(), "Ctrl+N", cpk.iqh.aXu()),
            MenuItem(cpk.iqh.axY(), cpk.iqh.aXX(), cpk.iqh.aXx(), cpk.iqh.aXY()),
            MenuItem(cpk.iqh.axy(), cpk.iqh.aXZ(), null, cpk.iqh.aXY()),
            MenuItem("打开", cpk.iqh.axC(), "Ctrl+O", cpk.iqh.oR()),
            new Separator(),
            MenuItem("保存", cpk.iqh.awA(), "Ctrl+S", cpk.iqh.aUC()),
            MenuItem("另存为…", cpk.iqh.VV(), "Ctrl+Shift+S", cpk.iqh.axb()),
            MenuItem("另存为副本…", cpk.iqh.aYB(), null, cpk.iqh.axK()),
            MenuItem("导出为…", cpk.iqh.axM(), null, cpk.iqh.axm()),
            MenuItem(cpk.iqh.aYC(), cpk.iqh.axn(), null, cpk.iqh.axK()),
            MenuItem(cpk.iqh.aYc(), cpk.iqh.axo(), null, cpk.iqh.axm()),
            MenuItem(cpk.iqh.aYD(), cpk.iqh.axp(), null, cpk.iqh.axm()),
            new Separator(),
            MenuItem(cpk.iqh.aYd(), cpk.iqh.awB(), cpk.iqh.axE(), cpk.iqh.bz()),
            MenuItem(cpk.iqh.aYE(), cpk.iqh.axF(), null, cpk.iqh.axf()),
            MenuItem(cpk.iqh.aYe(), cpk.iqh.axg(), null, cpk.iqh.axH()),
            new Separator(),
            MenuItem(cpk.iqh.aYF(), cpk.iqh.axV(), null, cpk.iqh.ats())
        });
        // This runs on every opening, so the recent-files submenu is rebuilt from current data
        // each time rather than built once here.
        fileMenu.SubmenuOpened += (_, _) => AddRecentFiles(fileMenu);

        MenuItem secondMenu = MenuItem(cpk.iqh.aYf(), new object[]
        {
            MenuItem(cpk.iqh.aYG(), cpk.iqh.awc(), cpk.iqh.aYg(), cpk.iqh.aEH()),
            MenuItem(cpk.iqh.aYH(), cpk.iqh.awC(), cpk.iqh.aYh(), cpk.iqh.aBQ()),
            new Separator(),
            MenuItem(cpk.iqh.aYI(), cpk.iqh.aQl(), null, cpk.iqh.it()),
            new Separator(),
            MenuItem(cpk.iqh.aYi(), cpk.iqh.aYJ(), null, cpk.iqh.aYj()),
            MenuItem(cpk.iqh.aYK(), cpk.iqh.aYk(), null, cpk.iqh.aYL()),
            new Separator(),
            MenuItem(cpk.iqh.aYl(), cpk.iqh.aYM(), null, null)
        });

        // Nested object arrays, here and in later menus, produce second-level submenus through the
        // same helper.
        MenuItem thirdMenu = MenuItem(cpk.iqh.aYm(), new object[]
        {
            MenuItem(cpk.iqh.aYN(), cpk.iqh.aYn(), null, cpk.iqh.tO()),
            MenuItem(cpk.iqh.aYO(), new object[]
            {
                MenuItem(cpk.iqh.aYo(), cpk.iqh.aYP(), null, cpk.iqh.aYp()),
                MenuItem(cpk.iqh.aYQ(), cpk.iqh.aYq(), null, cpk.iqh.aok()),
                MenuItem(cpk.iqh.aYR(), cpk.iqh.aYr(), null, cpk.iqh.aYS())
            }),
            MenuItem(cpk.iqh.aYs(), cpk.iqh.aYT(), null, cpk.iqh.aYt()),
            new Separator(),
            MenuItem(cpk.iqh.aYU(), new object[]
            {
                MenuItem(cpk.iqh.aYu(), cpk.iqh.aYV(), cpk.iqh.aYv(), cpk.iqh.fP()),
                MenuItem(cpk.iqh.aYW(), cpk.iqh.aYw(), null, cpk.iqh.aYX()),
                MenuItem(cpk.iqh.aYx(), ToggleToolKitPanel, null, cpk.iqh.aYY()),
                MenuItem(cpk.iqh.aYy(), ToggleCommandLine, cpk.iqh.aYZ(), cpk.iqh.aff())
            }),
            new Separator(),
            new Separator(),
            MenuItem(cpk.iqh.aye(), cpk.iqh.axR(), null, cpk.iqh.axr())
        });

        MenuItem fourthMenu = MenuItem(cpk.iqh.aFB(), new object[]
        {
            MenuItem(cpk.iqh.ayF(), cpk.iqh.ayf(), null, cpk.iqh.ayG()),
            MenuItem(cpk.iqh.ayg(), cpk.iqh.ayH(), null, cpk.iqh.ayh()),
            new Separator(),
            MenuItem(cpk.iqh.ayI(), cpk.iqh.ayi(), null, cpk.iqh.ayG())
        });

        MenuItem fifthMenu = MenuItem(cpk.iqh.ayJ(), new object[]
        {
            MenuItem(cpk.iqh.ayj(), cpk.iqh.aYw(), null, cpk.iqh.aYX()),
            MenuItem(cpk.iqh.ayK(), cpk.iqh.ayk(), null, cpk.iqh.ayL()),
            MenuItem(cpk.iqh.ayl(), cpk.iqh.ayM(), null, cpk.iqh.ajK()),
            MenuItem(cpk.iqh.aym(), cpk.iqh.ayN(), null, cpk.iqh.ayn())
        });

        MenuItem sixthMenu = MenuItem(cpk.iqh.ayO(), new object[]
        {
            MenuItem(cpk.iqh.ayo(), cpk.iqh.ayP(), null, cpk.iqh.acw()),
            new Separator(),
            MenuItem(cpk.iqh.ayp(), cpk.iqh.ayQ(), null, cpk.iqh.ayq()),
            MenuItem(cpk.iqh.ayR(), new object[]
            {
                MenuItem(cpk.iqh.ayR(), cpk.iqh.ayr(), null, null),
                MenuItem(cpk.iqh.ayS(), cpk.iqh.ays(), null, null),
                MenuItem(cpk.iqh.ayT(), cpk.iqh.ayt(), null, null)
            }),
            new Separator(),
            MenuItem(cpk.iqh.ayU(), cpk.iqh.axs(), null, cpk.iqh.axT())
        });

        MenuItem seventhMenu = MenuItem(cpk.iqh.ayu(), new object[]
        {
            MenuItem(cpk.iqh.ayV(), cpk.iqh.ayv(), null, cpk.iqh.hv()),
            MenuItem(cpk.iqh.ayW(), cpk.iqh.ayw(), null, cpk.iqh.rU()),
            MenuItem(cpk.iqh.ayX(), cpk.iqh.ayx(), null, cpk.iqh.Ib()),
            MenuItem(cpk.iqh.ayY(), cpk.iqh.ayy(), null, cpk.iqh.Id()),
            MenuItem(cpk.iqh.ayZ(), cpk.iqh.ayz(), null, cpk.iqh.aZA()),
            new Separator(),
            MenuItem(cpk.iqh.aZa(), cpk.iqh.aZB(), null, cpk.iqh.Ii()),
            MenuItem(cpk.iqh.aZb(), new object[]
            {
                MenuItem(cpk.iqh.aZC(), cpk.iqh.aZc(), null, cpk.iqh.aZD()),
                MenuItem(cpk.iqh.aZd(), cpk.iqh.aZE(), null, cpk.iqh.aZe())
            }),
            MenuItem(cpk.iqh.aZF(), new object[]
            {
                MenuItem(cpk.iqh.aZf(), cpk.iqh.aZG(), null, cpk.iqh.aZg()),
                MenuItem(cpk.iqh.aZH(), cpk.iqh.aZh(), null, cpk.iqh.ajK())
            }),
            MenuItem(cpk.iqh.aZI(), new object[]
            {
                MenuItem(cpk.iqh.aZi(), cpk.iqh.aZJ(), null, cpk.iqh.ru()),
                MenuItem(cpk.iqh.aZj(), cpk.iqh.aZK(), null, cpk.iqh.aZk()),
                MenuItem(cpk.iqh.aZL(), cpk.iqh.aZl(), null, null)
            })
        });

        MenuItem eighthMenu = MenuItem(cpk.iqh.aZM(), new object[]
        {
            MenuItem(cpk.iqh.aZm(), cpk.iqh.aZN(), null, cpk.iqh.ayn()),
            MenuItem(cpk.iqh.aZn(), cpk.iqh.aZO(), null, cpk.iqh.aZo()),
            MenuItem(cpk.iqh.aZP(), cpk.iqh.aZp(), null, cpk.iqh.aZQ()),
            MenuItem(cpk.iqh.aZq(), cpk.iqh.aZR(), null, cpk.iqh.aZr()),
            MenuItem(cpk.iqh.aZS(), cpk.iqh.aZs(), null, cpk.iqh.aZT()),
            MenuItem(cpk.iqh.aZt(), cpk.iqh.aZU(), null, cpk.iqh.aZu()),
            new Separator(),
            MenuItem(cpk.iqh.aZV(), cpk.iqh.aZv(), null, cpk.iqh.aZW()),
            MenuItem(cpk.iqh.aZw(), cpk.iqh.aZX(), null, cpk.iqh.aZx()),
            new Separator(),
            MenuItem(cpk.iqh.aZY(), cpk.iqh.aZy(), null, cpk.iqh.aZZ()),
            new Separator(),
            MenuItem(cpk.iqh.aZz(), cpk.iqh.ayN(), null, null),
            MenuItem(cpk.iqh.azA(), cpk.iqh.aza(), null, null),
            MenuItem(cpk.iqh.azB(), cpk.iqh.azb(), null, null)
        });

        MenuItem ninthMenu = MenuItem(cpk.iqh.azC(), new object[]
        {
            MenuItem(cpk.iqh.azc(), cpk.iqh.azD(), null, cpk.iqh.azd()),
            new Separator(),
            MenuItem(cpk.iqh.aYI(), cpk.iqh.aQl(), null, cpk.iqh.it()),
            MenuItem(cpk.iqh.azE(), cpk.iqh.aze(), null, cpk.iqh.IO()),
            MenuItem(cpk.iqh.azF(), cpk.iqh.azf(), null, cpk.iqh.It()),
            MenuItem(cpk.iqh.azG(), cpk.iqh.azg(), null, cpk.iqh.Iz()),
            MenuItem(cpk.iqh.Pd(), cpk.iqh.azH(), null, cpk.iqh.IM()),
            MenuItem(cpk.iqh.azh(), cpk.iqh.azI(), null, cpk.iqh.IQ()),
            MenuItem(cpk.iqh.azi(), cpk.iqh.azJ(), null, cpk.iqh.HN()),
            MenuItem(cpk.iqh.azj(), cpk.iqh.azK(), null, cpk.iqh.@if()),
            MenuItem(cpk.iqh.azk(), cpk.iqh.azL(), null, cpk.iqh.Iv()),
            MenuItem(cpk.iqh.azl(), cpk.iqh.azM(), null, cpk.iqh.Ix()),
            MenuItem(cpk.iqh.azm(), cpk.iqh.azN(), null, cpk.iqh.ip()),
            MenuItem(cpk.iqh.azn(), cpk.iqh.azO(), null, cpk.iqh.ir()),
            MenuItem(cpk.iqh.azo(), cpk.iqh.azP(), null, cpk.iqh.id()),
            MenuItem(cpk.iqh.azp(), cpk.iqh.azQ(), null, cpk.iqh.ib()),
            MenuItem(cpk.iqh.azq(), cpk.iqh.azR(), null, cpk.iqh.@in()),
            new Separator(),
            MenuItem(cpk.iqh.azr(), new object[]
            {
                MenuItem(cpk.iqh.aZF(), cpk.iqh.awl(), null, cpk.iqh.ajK()),
                MenuItem(cpk.iqh.azS(), cpk.iqh.awL(), null, cpk.iqh.Ii()),
                MenuItem(cpk.iqh.azs(), cpk.iqh.awN(), null, cpk.iqh.aZe())
            })
        });

        // Starts with an empty item list; all of its contents come from PopulateWindowMenu.
        MenuItem windowMenu = MenuItem(cpk.iqh.aYo(), Array.Empty<object>());
        // The menu is refilled on every opening, so the drawing list, the numbering and the
        // checked entry match _drawings and _activeDrawing at that moment.
        windowMenu.SubmenuOpened += (_, _) => PopulateWindowMenu(windowMenu);
        // The first fill here means the menu already has items before it is ever opened.
        PopulateWindowMenu(windowMenu);

        MenuItem extraMenu = MenuItem(cpk.iqh.azT(), CreateExtraMenuItems().ToArray());
        // The order of this array is the left-to-right order of the menu bar: the window menu is
        // tenth and the extra menu is last.
        GAc.ItemsSource = new MenuItem[] { fileMenu, secondMenu, thirdMenu, fourthMenu, fifthMenu, sixthMenu, seventhMenu, eighthMenu, ninthMenu, windowMenu, extraMenu };
    }

    /// <summary>
    /// Returns a new collection on each call, which BuildMainMenu copies into an array for the last
    /// top-level menu. The "编辑宏区" entry uses the same ToggleToolKitPanel as the view submenu, so
    /// both act on GaM in the same way.
    /// </summary>
    private IEnumerable<object> CreateExtraMenuItems()
    {
        return
        [
            MenuItem("画布修改", cpk.iqh.azU(), "F10", cpk.iqh.azV()),
            MenuItem("切换 3D 地图", ToggleGeoMap, null, cpk.iqh.azV()),
            new Separator(),
            MenuItem("编辑宏区", ToggleToolKitPanel, null, null),
            MenuItem("关闭宏区", cpk.iqh.azX(), null, null),
            MenuItem("最小化可展开区", cpk.iqh.azY(), null, null)
        ];
    }

    private void AddRecentFiles(MenuItem fileMenu)
    {
        // Finds an earlier recent-files entry by its header text, compared ordinally and ignoring
        // case, so that repeated openings replace it instead of stacking copies.
        MenuItem? existing = fileMenu.Items.OfType<MenuItem>().FirstOrDefault(static item => string.Equals(item.Header?.ToString(), "最近打开的文件", StringComparison.OrdinalIgnoreCase));
        if (existing is not null) 
        {
            fileMenu.Items.Remove(existing);
        }

        MenuItem recentMenu = RecentMenu();
        recentMenu.Tag = cpk.iqh.aEr();
        // With the eighteen entries built above, the index is 18 - 2 = 16. The submenu therefore
        // lands just before the last separator, ahead of the final entry. Any old copy is removed
        // first, so the count is back to eighteen and the position stays the same on later
        // openings. Math.Max keeps the index at zero for a menu with fewer than two items.
        fileMenu.Items.Insert(Math.Max(fileMenu.Items.Count - 2, 0), recentMenu);
    }

    /// <summary>
    /// Rebuilds the whole window menu: four fixed entries first, then one radio entry for each
    /// drawing in _drawings, in list order.
    /// </summary>
    private void PopulateWindowMenu(MenuItem windowMenu)
    {
        // Clearing first keeps entries from repeating, since this runs on every opening.
        windowMenu.Items.Clear();
        windowMenu.Items.Add(MenuItem("打开", cpk.iqh.axC(), "Ctrl+O", cpk.iqh.oR()));
        windowMenu.Items.Add(MenuItem("清空列表", cpk.iqh.azZ(), null, null));
        windowMenu.Items.Add(new Separator());
        windowMenu.Items.Add(MenuItem("收件箱", ShowInbox, null, cpk.iqh.BAA()));
        for (int i = 0; i < _drawings.Count; i++)
        {
            // The tab is declared inside the loop, so each Click lambda captures its own drawing
            // rather than a shared value.
            var tab = _drawings[i];

            var item = new MenuItem();
            // Numbering is one-based, so the first tab gets 1 and the third gets 3. The number
            // sits between the two cpk.iqh pieces and is followed by the tab name.
            item.Header = $"{cpk.iqh.Hq()}{i + 1}{cpk.iqh.BM()}{tab.Name}";
            item.ToggleType = MenuItemToggleType.Radio;
            // A tab is checked only when it is the current one and StartPage is hidden. While StartPage shows,
            // no tab entry is checked.
            item.IsChecked = tab == _activeDrawing && !StartPage.IsVisible;
            item.Click += (_, _) => ActivateDrawing(tab);
            windowMenu.Items.Add(item);
        }
    }

    /// <summary>
    /// Rebuilds the tool-kit strip in Gam from scratch. SetToolVisible and RestoreTools call it
    /// after each change, and RefreshToolKitsIfChanged calls it when the hidden set differs.
    /// </summary>
    private void BuildToolKits()
    {
        Gam.Children.Clear();
        // The set compares ignoring case, so "Line" in the options also hides a tool whose command
        // is "LINE".
        HashSet<string> hiddenTools = new(_options.HiddenTools, StringComparer.OrdinalIgnoreCase);
        // _hiddenToolsKey records the hidden set as sorted, '|'-joined text for the change check later. For
        // example, ["b", "A", "a"] becomes the set {b, A}, which is stored as "A|b".
        _hiddenToolsKey = string.Join('|', hiddenTools.Order(StringComparer.OrdinalIgnoreCase));

        // 3.【工具包】
        foreach (var (name, editTools, drawTools) in RibbonToolGroups)
        {
            // 3.1【堆栈面板】
            StackPanel panel = new() { IsVisible = !_collapsedToolKits.GetValueOrDefault(name) };
            // The panel just created is visible unless _collapsedToolKits marks it.
            // GetValueOrDefault gives false for a kit name that is not stored there, so such a kit
            // starts expanded.
            panel.Classes.Add("kit-panel");

            // 3.2【第一组】
            StackPanel first = new();
            first.Classes.Add("kit-line");
            first.Orientation = Orientation.Horizontal;
            // Filters on tool.Command as stored, checked against the case-insensitive hidden set.
            // A hidden tool gets no button at all.
            foreach (var tool in editTools.Where(tool => !hiddenTools.Contains(tool.Command)))
            {
                first.Children.Add(Button(tool, "直接使用", true, false));
            }

            // 3.3【第二组】
            WrapPanel second = new();
            second.Classes.Add("statusbar");
            foreach (var tool in drawTools.Where(tool => !hiddenTools.Contains(tool.Command)))
            {
                second.Children.Add(Button(tool, "直接使用", false, true));
            }

            // 3.4【显示】
            first.IsVisible = first.Children.Count > 0;
            // An empty row is hidden, so a kit whose tools are all hidden shows no blank line
            // inside its panel.
            second.IsVisible = second.Children.Count > 0;
            panel.Children.Add(first);
            panel.Children.Add(second);

            // 3.5【按钮】
            Icon header = new() { Kind = panel.IsVisible ? cpk.iqh.aLe() : cpk.iqh.aLE() };
            // The arrow icon chosen above follows panel.IsVisible, so it matches the expanded or
            // collapsed state at build time. The button Name appends the kit name, so each kit's
            // title gets its own name when the kit names differ.
            Button label = new()
            {
                Name = "ToolsPackage" + name,
                Classes = { "kit-title" },
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children = { header, new TextBlock { Text = name } }
                }
            };
            // The name captured in this iteration decides which kit ToggleToolKit acts on.
            label.Click += (_, _) => ToggleToolKit(name);

            Button settings = new()
            {
                Name = "ToolsPackageActions" + name,
                Classes = { "kit-settings", "symbol-icon", "no-tip" },
                Content = new Icon { Kind = cpk.iqh.axT() },
            };
            ToolTip.SetTip(settings, "打开工具包设置");
            // Edit tools come first and draw tools second, so the flyout lists them in the same
            // order as the buttons.
            Tool[] kitTools = [.. editTools, .. drawTools];
            settings.Flyout = ToolsKitMenu(name, kitTools, hiddenTools);
            // settings is docked right and added before label. A DockPanel's last child fills the
            // remaining space by default, so the title button takes the rest of the width.
            DockPanel.SetDock(settings, Dock.Right);
            // Each kit adds three children to Gam, in order: the header border, the tool panel and
            // a rule border.
            Gam.Children.Add(new Border
            {
                Classes = { "kit-status" },
                Child = new DockPanel { Children = { settings, label } }
            });
            Gam.Children.Add(panel);
            Gam.Children.Add(new Border { Classes = { "kit-rule" } });
        }
    }

    /// <summary>
    /// Builds a flyout with a disabled heading, one check entry per tool and a restore entry. A
    /// checked entry means the tool is shown.
    /// </summary>
    private MenuFlyout ToolsKitMenu(string kitName, Tool[] tools, HashSet<string> hiddenTools)
    {
        MenuFlyout flyout = new();
        flyout.Items.Add(new MenuItem { Header = "按钮显示", IsEnabled = false });
        foreach (var tool in tools)
        {
            // The check and the later update both use Primary(tool.Command), not the raw command,
            // when they look up or change the hidden list.
            string command = Primary(tool.Command);
            MenuItem item = new()
            {
                Name = "ToolsToggle" + command,
                Header = tool.Tip,
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = !hiddenTools.Contains(command),
                Icon = new Icon { Kind = tool.Icon }
            };
            // Passes IsChecked as it reads when the handler runs. True shows the tool; false or
            // null hides it.
            item.Click += (_, _) => SetToolVisible(command, item.IsChecked == true);
            flyout.Items.Add(item);
        }
        flyout.Items.Add(new Separator());
        MenuItem restore = new() { Name = "ToolsRestyle" + kitName, Header = "恢复这一组" };
        // The command list comes only from this kit's tools, so restoring one kit leaves the
        // hidden tools of other kits in place.
        restore.Click += (_, _) => RestoreTools([.. tools.Select(tool => Primary(tool.Command))]);
        flyout.Items.Add(restore);
        return flyout;
    }

    /// <summary>
    /// Keeps at most one entry per command in the hidden list. For example, with ["Line", "line"],
    /// SetToolVisible("LINE", false) removes both and adds "LINE", while a call with visible true
    /// leaves neither. The options are then saved and the strip is rebuilt, which also refreshes
    /// _hiddenToolsKey.
    /// </summary>
    internal void SetToolVisible(string command, bool visible)
    {
        _options.HiddenTools.RemoveAll(item => string.Equals(item, command, StringComparison.OrdinalIgnoreCase));
        if (!visible)
        {
            _options.HiddenTools.Add(command);
        }

        SaveOptions();
        BuildToolKits();
    }

    private void RestoreTools(IEnumerable<string> commands)
    {
        // Uses a case-insensitive set, so an entry "line" in the options is removed when the kit
        // command is "Line".
        HashSet<string> targets = new(commands, StringComparer.OrdinalIgnoreCase);
        _options.HiddenTools.RemoveAll(targets.Contains);
        SaveOptions();
        BuildToolKits();
    }

    private void RefreshToolKitsIfChanged()
    {
        // Builds the text with the same Distinct, order and separator as _hiddenToolsKey. Equal sets then give
        // equal strings, and the kits are rebuilt only when the hidden set really changed.
        string current = string.Join('|', _options.HiddenTools.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase));
        // The comparison also ignores case, so a change only in letter case does not trigger a
        // rebuild.
        if (!string.Equals(current, _hiddenToolsKey, StringComparison.OrdinalIgnoreCase))
        {
            BuildToolKits();
        }
    }

    private void OnToolKitPanelClose(object sender, RoutedEventArgs e)
    {
        // Hides GaM whatever the state of StartPage; the sender and event arguments are not used.
        GaM.IsVisible = false;
    }

    private void ToggleToolKitPanel()
    {
        // While StartPage is visible, this can only open GaM, and only when cp() returns true. It never
        // closes GaM in that state.
        if (StartPage.IsVisible)
        {
            if (LeaveStartPage())
            {
                GaM.IsVisible = true;
            }
            return;
        }
        // Outside StartPage each call flips GaM, so two calls return it to where it started.
        GaM.IsVisible = !GaM.IsVisible;
    }
}
