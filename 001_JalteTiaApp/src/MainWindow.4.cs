using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using JalteTia.App.Commands;
using JalteTia.App.Controls;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    private void BuildMainMenu()
    {
        MenuItem fileMenu = A("文件", new object[]
        {
            A("新建", cpk.iqh.awa(), "Ctrl+N", cpk.iqh.aXu()),
            A(cpk.iqh.axY(), cpk.iqh.aXX(), cpk.iqh.aXx(), cpk.iqh.aXY()),
            A(cpk.iqh.axy(), cpk.iqh.aXZ(), null, cpk.iqh.aXY()),
            A("打开", cpk.iqh.axC(), "Ctrl+O", cpk.iqh.oR()),
            new Separator(),
            A("保存", cpk.iqh.awA(), "Ctrl+S", cpk.iqh.aUC()),
            A("另存为…", cpk.iqh.VV(), "Ctrl+Shift+S", cpk.iqh.axb()),
            A("另存为副本…", cpk.iqh.aYB(), null, cpk.iqh.axK()),
            A("导出为…", cpk.iqh.axM(), null, cpk.iqh.axm()),
            A(cpk.iqh.aYC(), cpk.iqh.axn(), null, cpk.iqh.axK()),
            A(cpk.iqh.aYc(), cpk.iqh.axo(), null, cpk.iqh.axm()),
            A(cpk.iqh.aYD(), cpk.iqh.axp(), null, cpk.iqh.axm()),
            new Separator(),
            A(cpk.iqh.aYd(), cpk.iqh.awB(), cpk.iqh.axE(), cpk.iqh.bz()),
            A(cpk.iqh.aYE(), cpk.iqh.axF(), null, cpk.iqh.axf()),
            A(cpk.iqh.aYe(), cpk.iqh.axg(), null, cpk.iqh.axH()),
            new Separator(),
            A(cpk.iqh.aYF(), cpk.iqh.axV(), null, cpk.iqh.ats())
        });
        // The recent entry is rebuilt every time the file menu opens, so the list is built from
        // the state at that moment.
        fileMenu.SubmenuOpened += (_, _) => AddRecentFiles(fileMenu);

        MenuItem secondMenu = A(cpk.iqh.aYf(), new object[]
        {
            A(cpk.iqh.aYG(), cpk.iqh.awc(), cpk.iqh.aYg(), cpk.iqh.aEH()),
            A(cpk.iqh.aYH(), cpk.iqh.awC(), cpk.iqh.aYh(), cpk.iqh.aBQ()),
            new Separator(),
            A(cpk.iqh.aYI(), cpk.iqh.aQl(), null, cpk.iqh.it()),
            new Separator(),
            A(cpk.iqh.aYi(), cpk.iqh.aYJ(), null, cpk.iqh.aYj()),
            A(cpk.iqh.aYK(), cpk.iqh.aYk(), null, cpk.iqh.aYL()),
            new Separator(),
            A(cpk.iqh.aYl(), cpk.iqh.aYM(), null, null)
        });

        MenuItem thirdMenu = A(cpk.iqh.aYm(), new object[]
        {
            A(cpk.iqh.aYN(), cpk.iqh.aYn(), null, cpk.iqh.tO()),
            A(cpk.iqh.aYO(), new object[]
            {
                A(cpk.iqh.aYo(), cpk.iqh.aYP(), null, cpk.iqh.aYp()),
                A(cpk.iqh.aYQ(), cpk.iqh.aYq(), null, cpk.iqh.aok()),
                A(cpk.iqh.aYR(), cpk.iqh.aYr(), null, cpk.iqh.aYS())
            }),
            A(cpk.iqh.aYs(), cpk.iqh.aYT(), null, cpk.iqh.aYt()),
            new Separator(),
            A(cpk.iqh.aYU(), new object[]
            {
                A(cpk.iqh.aYu(), cpk.iqh.aYV(), cpk.iqh.aYv(), cpk.iqh.fP()),
                A(cpk.iqh.aYW(), cpk.iqh.aYw(), null, cpk.iqh.aYX()),
                A(cpk.iqh.aYx(), ToggleToolKitPanel, null, cpk.iqh.aYY()),
                A(cpk.iqh.aYy(), al, cpk.iqh.aYZ(), cpk.iqh.aff())
            }),
            new Separator(),
            new Separator(),
            A(cpk.iqh.aye(), cpk.iqh.axR(), null, cpk.iqh.axr())
        });

        MenuItem fourthMenu = A(cpk.iqh.aFB(), new object[]
        {
            A(cpk.iqh.ayF(), cpk.iqh.ayf(), null, cpk.iqh.ayG()),
            A(cpk.iqh.ayg(), cpk.iqh.ayH(), null, cpk.iqh.ayh()),
            new Separator(),
            A(cpk.iqh.ayI(), cpk.iqh.ayi(), null, cpk.iqh.ayG())
        });

        MenuItem fifthMenu = A(cpk.iqh.ayJ(), new object[]
        {
            A(cpk.iqh.ayj(), cpk.iqh.aYw(), null, cpk.iqh.aYX()),
            A(cpk.iqh.ayK(), cpk.iqh.ayk(), null, cpk.iqh.ayL()),
            A(cpk.iqh.ayl(), cpk.iqh.ayM(), null, cpk.iqh.ajK()),
            A(cpk.iqh.aym(), cpk.iqh.ayN(), null, cpk.iqh.ayn())
        });

        MenuItem sixthMenu = A(cpk.iqh.ayO(), new object[]
        {
            A(cpk.iqh.ayo(), cpk.iqh.ayP(), null, cpk.iqh.acw()),
            new Separator(),
            A(cpk.iqh.ayp(), cpk.iqh.ayQ(), null, cpk.iqh.ayq()),
            A(cpk.iqh.ayR(), new object[]
            {
                A(cpk.iqh.ayR(), cpk.iqh.ayr(), null, null),
                A(cpk.iqh.ayS(), cpk.iqh.ays(), null, null),
                A(cpk.iqh.ayT(), cpk.iqh.ayt(), null, null)
            }),
            new Separator(),
            A(cpk.iqh.ayU(), cpk.iqh.axs(), null, cpk.iqh.axT())
        });

        MenuItem seventhMenu = A(cpk.iqh.ayu(), new object[]
        {
            A(cpk.iqh.ayV(), cpk.iqh.ayv(), null, cpk.iqh.hv()),
            A(cpk.iqh.ayW(), cpk.iqh.ayw(), null, cpk.iqh.rU()),
            A(cpk.iqh.ayX(), cpk.iqh.ayx(), null, cpk.iqh.Ib()),
            A(cpk.iqh.ayY(), cpk.iqh.ayy(), null, cpk.iqh.Id()),
            A(cpk.iqh.ayZ(), cpk.iqh.ayz(), null, cpk.iqh.aZA()),
            new Separator(),
            A(cpk.iqh.aZa(), cpk.iqh.aZB(), null, cpk.iqh.Ii()),
            A(cpk.iqh.aZb(), new object[]
            {
                A(cpk.iqh.aZC(), cpk.iqh.aZc(), null, cpk.iqh.aZD()),
                A(cpk.iqh.aZd(), cpk.iqh.aZE(), null, cpk.iqh.aZe())
            }),
            A(cpk.iqh.aZF(), new object[]
            {
                A(cpk.iqh.aZf(), cpk.iqh.aZG(), null, cpk.iqh.aZg()),
                A(cpk.iqh.aZH(), cpk.iqh.aZh(), null, cpk.iqh.ajK())
            }),
            A(cpk.iqh.aZI(), new object[]
            {
                A(cpk.iqh.aZi(), cpk.iqh.aZJ(), null, cpk.iqh.ru()),
                A(cpk.iqh.aZj(), cpk.iqh.aZK(), null, cpk.iqh.aZk()),
                A(cpk.iqh.aZL(), cpk.iqh.aZl(), null, null)
            })
        });

        MenuItem eighthMenu = A(cpk.iqh.aZM(), new object[]
        {
            A(cpk.iqh.aZm(), cpk.iqh.aZN(), null, cpk.iqh.ayn()),
            A(cpk.iqh.aZn(), cpk.iqh.aZO(), null, cpk.iqh.aZo()),
            A(cpk.iqh.aZP(), cpk.iqh.aZp(), null, cpk.iqh.aZQ()),
            A(cpk.iqh.aZq(), cpk.iqh.aZR(), null, cpk.iqh.aZr()),
            A(cpk.iqh.aZS(), cpk.iqh.aZs(), null, cpk.iqh.aZT()),
            A(cpk.iqh.aZt(), cpk.iqh.aZU(), null, cpk.iqh.aZu()),
            new Separator(),
            A(cpk.iqh.aZV(), cpk.iqh.aZv(), null, cpk.iqh.aZW()),
            A(cpk.iqh.aZw(), cpk.iqh.aZX(), null, cpk.iqh.aZx()),
            new Separator(),
            A(cpk.iqh.aZY(), cpk.iqh.aZy(), null, cpk.iqh.aZZ()),
            new Separator(),
            A(cpk.iqh.aZz(), cpk.iqh.ayN(), null, null),
            A(cpk.iqh.azA(), cpk.iqh.aza(), null, null),
            A(cpk.iqh.azB(), cpk.iqh.azb(), null, null)
        });

        MenuItem ninthMenu = A(cpk.iqh.azC(), new object[]
        {
            A(cpk.iqh.azc(), cpk.iqh.azD(), null, cpk.iqh.azd()),
            new Separator(),
            A(cpk.iqh.aYI(), cpk.iqh.aQl(), null, cpk.iqh.it()),
            A(cpk.iqh.azE(), cpk.iqh.aze(), null, cpk.iqh.IO()),
            A(cpk.iqh.azF(), cpk.iqh.azf(), null, cpk.iqh.It()),
            A(cpk.iqh.azG(), cpk.iqh.azg(), null, cpk.iqh.Iz()),
            A(cpk.iqh.Pd(), cpk.iqh.azH(), null, cpk.iqh.IM()),
            A(cpk.iqh.azh(), cpk.iqh.azI(), null, cpk.iqh.IQ()),
            A(cpk.iqh.azi(), cpk.iqh.azJ(), null, cpk.iqh.HN()),
            A(cpk.iqh.azj(), cpk.iqh.azK(), null, cpk.iqh.@if()),
            A(cpk.iqh.azk(), cpk.iqh.azL(), null, cpk.iqh.Iv()),
            A(cpk.iqh.azl(), cpk.iqh.azM(), null, cpk.iqh.Ix()),
            A(cpk.iqh.azm(), cpk.iqh.azN(), null, cpk.iqh.ip()),
            A(cpk.iqh.azn(), cpk.iqh.azO(), null, cpk.iqh.ir()),
            A(cpk.iqh.azo(), cpk.iqh.azP(), null, cpk.iqh.id()),
            A(cpk.iqh.azp(), cpk.iqh.azQ(), null, cpk.iqh.ib()),
            A(cpk.iqh.azq(), cpk.iqh.azR(), null, cpk.iqh.@in()),
            new Separator(),
            A(cpk.iqh.azr(), new object[]
            {
                A(cpk.iqh.aZF(), cpk.iqh.awl(), null, cpk.iqh.ajK()),
                A(cpk.iqh.azS(), cpk.iqh.awL(), null, cpk.iqh.Ii()),
                A(cpk.iqh.azs(), cpk.iqh.awN(), null, cpk.iqh.aZe())
            })
        });

        MenuItem windowMenu = A(cpk.iqh.aYo(), Array.Empty<object>());
        windowMenu.SubmenuOpened += (_, _) => PopulateWindowMenu(windowMenu);
        // The menu is filled once here so it has items before it is first opened. The handler
        // above refills it on each opening, so the list follows tabs opened or closed since then.
        PopulateWindowMenu(windowMenu);

        MenuItem extraMenu = A(cpk.iqh.azT(), CreateExtraMenuItems().ToArray());
        // The order of this array is the order of the menus on the menu bar.
        GAc.ItemsSource = new MenuItem[] { fileMenu, secondMenu, thirdMenu, fourthMenu, fifthMenu, sixthMenu, seventhMenu, eighthMenu, ninthMenu, windowMenu, extraMenu };
    }

    private IEnumerable<object> CreateExtraMenuItems()
    {
        return
        [
            A("画布修改", cpk.iqh.azU(), "F10", cpk.iqh.azV()),
            A("切换 3D 地图", EM, null, cpk.iqh.azV()),
            new Separator(),
            A("编辑宏区", Em, null, null),
            A("关闭宏区", cpk.iqh.azX(), null, null),
            A("最小化可展开区", cpk.iqh.azY(), null, null)
        ];
    }

    private void AddRecentFiles(MenuItem fileMenu)
    {
        // Any previous entry is looked up by its header text, compared without case, and removed
        // first. Without this, each opening of the menu would add one more copy.
        MenuItem? existing = fileMenu.Items.OfType<MenuItem>().FirstOrDefault(static item => string.Equals(item.Header?.ToString(), "最近打开的文件", StringComparison.OrdinalIgnoreCase));
        if (existing is not null) 
        {
            fileMenu.Items.Remove(existing);
        }

        MenuItem recentMenu = ah();
        recentMenu.Tag = cpk.iqh.aEr();
        // Inserts two places from the end of the file menu, so the last separator and the last
        // item stay below it. Math.Max keeps the index at zero when the menu has fewer than two
        // entries.
        fileMenu.Items.Insert(Math.Max(fileMenu.Items.Count - 2, 0), recentMenu);
    }

    private void PopulateWindowMenu(MenuItem windowMenu)
    {
        // Clearing first makes each fill start from the fixed items, so repeated openings never
        // stack copies.
        windowMenu.Items.Clear();
        windowMenu.Items.Add(A("打开", cpk.iqh.axC(), "Ctrl+O", cpk.iqh.oR()));
        windowMenu.Items.Add(A("清空列表", cpk.iqh.azZ(), null, null));
        windowMenu.Items.Add(new Separator());
        windowMenu.Items.Add(A("收件箱", EN, null, cpk.iqh.BAA()));
        for (int i = 0; i < _drawings.Count; i++)
        {
            // The tab is copied to a local inside the loop so each click handler keeps its own
            // tab.
            var tab = _drawings[i];

            var fm = new MenuItem();
            // Numbering is 1-based. The first tab, at i = 0, is shown with 1 between the two fixed
            // strings and its name.
            fm.Header = $"{cpk.iqh.Hq()}{i + 1}{cpk.iqh.BM()}{tab.Name}";
            fm.ToggleType = MenuItemToggleType.Radio;
            // A tab is checked only when it is the current one and StartPage is hidden. While StartPage shows,
            // no tab entry is checked.
            fm.IsChecked = tab == _activeDrawing && !StartPage.IsVisible;
            fm.Click += (_, _) => EO(tab);
            windowMenu.Items.Add(fm);
        }
    }

    private void BuildToolKits()
    {
        // This method runs again after every visibility change, so old kit controls are removed
        // before new ones are added.
        Gam.Children.Clear();
        // Hidden tools are matched without case, so entries that differ only in case count as one.
        HashSet<string> hiddenTools = new(fYI.HiddenTools, StringComparer.OrdinalIgnoreCase);
        // fWD records the hidden set as sorted, '|'-joined text for the change check later. For
        // example, ["b", "A", "a"] becomes the set {b, A}, which is stored as "A|b".
        fWD = string.Join('|', hiddenTools.Order(StringComparer.OrdinalIgnoreCase));

        // 3.【工具包】
        foreach (var (name, editTools, drawTools) in fWb)
        {
            // 3.1【堆栈面板】
            StackPanel panel = new() { IsVisible = !fWc.GetValueOrDefault(name) };
            panel.Classes.Add("kit-panel");

            // 3.2【第一组】
            StackPanel first = new();
            first.Classes.Add("kit-line");
            first.Orientation = Orientation.Horizontal;
            foreach (var tool in editTools.Where(tool => !hiddenTools.Contains(tool.Command)))
            {
                first.Children.Add(A(tool, "直接使用", true, false));
            }

            // 3.3【第二组】
            WrapPanel second = new();
            second.Classes.Add("statusbar");
            foreach (var tool in drawTools.Where(tool => !hiddenTools.Contains(tool.Command)))
            {
                second.Children.Add(A(tool, "直接使用", false, true));
            }

            // 3.4【显示】
            first.IsVisible = first.Children.Count > 0;
            second.IsVisible = second.Children.Count > 0;
            panel.Children.Add(first);
            panel.Children.Add(second);

            // 3.5【按钮】
            Icon header = new() { Kind = panel.IsVisible ? cpk.iqh.aLe() : cpk.iqh.aLE() };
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
            label.Click += (_, _) => fbA(name);

            Button settings = new()
            {
                Name = "ToolsPackageActions" + name,
                Classes = { "kit-settings", "symbol-icon", "no-tip" },
                Content = new Icon { Kind = cpk.iqh.axT() },
            };
            ToolTip.SetTip(settings, "打开工具包设置");
            Tool[] kitTools = [.. editTools, .. drawTools];
            // The flyout is built from the same hidden set as the buttons. Every change rebuilds
            // both, so they stay in step.
            settings.Flyout = ToolsKitMenu(name, kitTools, hiddenTools);
            // Settings is docked right and added before the label, so the label fills the space
            // that is left.
            DockPanel.SetDock(settings, Dock.Right);
            Gam.Children.Add(new Border
            {
                Classes = { "kit-status" },
                Child = new DockPanel { Children = { settings, label } }
            });
            Gam.Children.Add(panel);
            Gam.Children.Add(new Border { Classes = { "kit-rule" } });
        }
    }

    private MenuFlyout ToolsKitMenu(string kitName, Tool[] tools, HashSet<string> hiddenTools)
    {
        MenuFlyout flyout = new();
        // A disabled first item serves as a heading, not as a command.
        flyout.Items.Add(new MenuItem { Header = "按钮显示", IsEnabled = false });
        foreach (var tool in tools)
        {
            string command = f(tool.Command);
            MenuItem item = new()
            {
                Name = "ToolsToggle" + command,
                Header = tool.Tip,
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = !hiddenTools.Contains(command),
                Icon = new Icon { Kind = tool.Icon }
            };
            // Passes the item's check state when it is clicked. A checked item means the tool is
            // shown.
            item.Click += (_, _) => SetToolVisible(command, item.IsChecked == true);
            flyout.Items.Add(item);
        }
        flyout.Items.Add(new Separator());
        MenuItem restore = new() { Name = "ToolsRestyle" + kitName, Header = "恢复这一组" };
        // Restores every tool of this kit, both edit and draw, in one step.
        restore.Click += (_, _) => RestoreTools([.. tools.Select(tool => f(tool.Command))]);
        flyout.Items.Add(restore);
        return flyout;
    }

    internal void SetToolVisible(string command, bool visible)
    {
        // Every entry that matches without case is removed before adding. Because of this, hiding
        // the same tool twice leaves only one entry, and showing it clears all of its variants.
        fYI.HiddenTools.RemoveAll(item => string.Equals(item, command, StringComparison.OrdinalIgnoreCase));
        if (!visible)
        {
            fYI.HiddenTools.Add(command);
        }

        // Cf runs before the rebuild, after the hidden list has changed.
        SaveOptions();
        BuildToolKits();
    }

    private void RestoreTools(IEnumerable<string> commands)
    {
        HashSet<string> targets = new(commands, StringComparer.OrdinalIgnoreCase);
        // Removes each hidden entry that matches any target without case, including duplicates.
        fYI.HiddenTools.RemoveAll(targets.Contains);
        SaveOptions();
        BuildToolKits();
    }

    private void RefreshToolKitsIfChanged()
    {
        // Builds the text with the same Distinct, order and separator as fWD. Equal sets then give
        // equal strings, and the kits are rebuilt only when the hidden set really changed.
        string current = string.Join('|', fYI.HiddenTools.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase));
        if (!string.Equals(current, fWD, StringComparison.OrdinalIgnoreCase))
        {
            BuildToolKits();
        }
    }

    private void N(object sender, RoutedEventArgs fj)
    {
        GaM.IsVisible = false;
    }

    private void ToggleToolKitPanel()
    {
        // While StartPage is visible, this can only open GaM, and only when cp() returns true. It never
        // closes GaM in that state.
        if (StartPage.IsVisible)
        {
            if (cp())
            {
                GaM.IsVisible = true;
            }
            return;
        }
        // Otherwise it flips GaM between shown and hidden.
        GaM.IsVisible = !GaM.IsVisible;
    }
}
