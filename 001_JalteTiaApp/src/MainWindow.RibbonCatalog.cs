/*
 * Declares the ribbon layout as data. Each tab factory returns a RibbonTabDef made of panels, and
 * each panel holds primary and secondary rows of RibbonItem entries built through the Item, Split
 * and Panel helpers below. Every label, icon, command and description string comes from a cpk.iqh
 * call rather than a literal. RibbonCatalog exposes the tab list by calling RibbonTabs, and
 * ResolveText maps a key to one of two fixed strings.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Events;
using JalteTia.Core;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    /// <summary>
    /// Builds five panels, each given KeepLabels through a with-copy of the record that Panel
    /// returns. The with { Description = ... } applied to each Split result replaces only the
    /// description the face took from its first variant, while the variants keep their own. The
    /// trailing false fills the same constructor slot that the follow-me tab sets to true.
    /// </summary>
    private RibbonTabDef RibbonModeler() => new(cpk.iqh.au(), cpk.iqh.anF(), new[]
    {
        Panel(cpk.iqh.BiQ(),
            new[] { Item(cpk.iqh.aLz(), cpk.iqh.amq(), cpk.iqh.ams(), cpk.iqh.Biq()) },
            new[] { Item(cpk.iqh.BFg(), cpk.iqh.Bio(), cpk.iqh.BiR(), cpk.iqh.Bir()) })
            with { KeepLabels = true },
        Panel(cpk.iqh.BiS(),
            new[]
            {
                Item(cpk.iqh.alB(), cpk.iqh.aOq(), cpk.iqh.aOR(), cpk.iqh.Bis()),
                Item(cpk.iqh.ala(), cpk.iqh.aNX(), cpk.iqh.aNw(), cpk.iqh.BiT())
            },
            new[]
            {
                Item(cpk.iqh.alA(), cpk.iqh.aNY(), cpk.iqh.Bit(), cpk.iqh.BiU()),
                Item(cpk.iqh.aoL(), cpk.iqh.aNp(), cpk.iqh.Biu(), cpk.iqh.BiV())
            })
            with { KeepLabels = true },
        Panel(cpk.iqh.Biv(),
            new[] { Item(cpk.iqh.aol(), cpk.iqh.aNR(), cpk.iqh.anX(), cpk.iqh.BiW()) },
            new[]
            {
                Split(cpk.iqh.Biw(), cpk.iqh.BiX(), Item(cpk.iqh.Bix(), cpk.iqh.BiY(), cpk.iqh.Biy(), cpk.iqh.BiZ()),
                                                    Item(cpk.iqh.Biz(), cpk.iqh.BJA(), cpk.iqh.BJa(), cpk.iqh.BJB()),
                                                    Item(cpk.iqh.BJb(), cpk.iqh.BJC(), cpk.iqh.BJc(), cpk.iqh.BJD())) with { Description = cpk.iqh.BJd() }
            })
            with { KeepLabels = true },
        Panel(cpk.iqh.BJE(),
            new[] { Item(cpk.iqh.amt(), cpk.iqh.amu(), cpk.iqh.sk(), cpk.iqh.BJe()) },
            System.Array.Empty<RibbonItem>())
            with { KeepLabels = true },
        Panel(cpk.iqh.BJF(),
            new[] { Item(cpk.iqh.alc(), cpk.iqh.aoE(), cpk.iqh.uW(), cpk.iqh.BJf()) },
            new[]
            {
                Item(cpk.iqh.alc(), cpk.iqh.BJG(), cpk.iqh.ais(), cpk.iqh.BJg()),
                Split(cpk.iqh.BJH(), cpk.iqh.BJh(), Item(cpk.iqh.alc(), cpk.iqh.aNT(), cpk.iqh.BJI(), cpk.iqh.BJi()),
                                                    Item(cpk.iqh.Bix(), cpk.iqh.BJJ(), cpk.iqh.BJj(), cpk.iqh.BJK())) with { Description = cpk.iqh.BJk() }
            })
            with { KeepLabels = true }
    }, false);

    /// <summary>
    /// Builds one panel whose primary row holds a single item and whose secondary row holds nine.
    /// Several entries share an icon key but differ in command, so the icon alone does not identify
    /// an action.
    /// </summary>
    private RibbonTabDef RibbonFollowme() => new(cpk.iqh.Bia(), cpk.iqh.BJL(), new[]
    {
        Panel(cpk.iqh.BJl(),
            new[] { Item(cpk.iqh.aoL(), cpk.iqh.aNp(), cpk.iqh.Biu(), cpk.iqh.BJM()) },
            new[]
            {
                Item(cpk.iqh.alC(), cpk.iqh.aNh(), cpk.iqh.UU(), cpk.iqh.BJm()),
                Item(cpk.iqh.amv(), cpk.iqh.aNS(), cpk.iqh.BJN(), cpk.iqh.BJn()),
                Item(cpk.iqh.BJO(), cpk.iqh.BJo(), cpk.iqh.BJP(), cpk.iqh.BJp()),
                Item(cpk.iqh.aol(), cpk.iqh.aNR(), cpk.iqh.anX(), cpk.iqh.BJQ()),
                Item(cpk.iqh.alc(), cpk.iqh.aoE(), cpk.iqh.BJq(), cpk.iqh.BJR()),
                Item(cpk.iqh.alc(), cpk.iqh.aNT(), cpk.iqh.BJr(), cpk.iqh.BJS()),
                Item(cpk.iqh.bz(), cpk.iqh.amw(), cpk.iqh.BJs(), cpk.iqh.BJT()),
                Item(cpk.iqh.alb(), cpk.iqh.BJt(), cpk.iqh.BJU(), cpk.iqh.BJu()),
                Item(cpk.iqh.alC(), cpk.iqh.amY(), cpk.iqh.BJV(), cpk.iqh.BJv())
            })
            with { KeepLabels = true }
    }, true);

    /// <summary>
    /// Anyone can read this property, but only this class can assign it.
    /// </summary>
    public string Workspace
    {
        get => _workspace;
        // Writes the _workspace backing field directly, with no validation or change notification.
        private set => _workspace = value;
    }

    /// <summary>
    /// The optional description defaults to null, although every call in this file passes all four
    /// arguments.
    /// </summary>
    private static RibbonItem Item(string icon, string command, string label, string description = null)
        => new RibbonItem(icon, command, label, description);

    // Split button: the trigger face takes the first variant's icon, command and description.
    private static RibbonItem Split(string splitKey, string label, params RibbonItem[] variants)
        => new RibbonItem(variants[0].Icon, variants[0].Command, label, variants[0].Description)
        {
            Variants = variants,
            SplitKey = splitKey
        };

    /// <summary>
    /// Replaces a null overflow with an empty array, so RibbonPanelDef never receives null for it;
    /// every panel in this file leaves overflow out.
    /// </summary>
    private static RibbonPanelDef Panel(string title, RibbonItem[] primary, RibbonItem[] secondary, RibbonItem[] overflow = null)
        => new RibbonPanelDef(title, primary, secondary, overflow ?? System.Array.Empty<RibbonItem>());

    /// <summary>
    /// Each read calls RibbonTabs again instead of returning a stored list.
    /// </summary>
    internal System.Collections.Generic.IReadOnlyList<RibbonTabDef> RibbonCatalog => RibbonTabs();

    /// <summary>
    /// Compares the key with a single fixed key by string equality: a match returns the BJw string,
    /// and any other key returns BJW.
    /// </summary>
    private static string ResolveText(string key)
    {
        if (!(key == cpk.iqh.qE()))
        {
            return cpk.iqh.BJW();
        }
        return cpk.iqh.BJw();
    }
}
