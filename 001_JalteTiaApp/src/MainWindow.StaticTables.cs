/*
 * Holds the static lookup tables that the main window builds its ribbon, status bar, quick access
 * bar, command prompts and file pickers from. Almost every string comes from a cpk.iqh accessor
 * call. Tables that must line up, such as ColorLabels and ColorChoices, or StatusBarItems and
 * DefaultStatusBarHidden, match because they call the same accessor, not because they share
 * literal text. Most fields are static readonly and are built once when the type initializes. The
 * non-readonly statics are shared by every MainWindow instance and can be reassigned at run time.
 * A few small helpers wrap the account, browser and deferred-action calls, create a
 * theme-following label, and turn a projected point into a LonLat.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using JalteTia.App.Commands;
using JalteTia.App.Services.Voice;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Input;
using JalteTia.Geo;
using JalteTia.Geo.Areas;
using JalteTia.Licensing;
using JalteTia.Rendering.Plotting;

namespace JalteTia.App;

/// <summary>
/// JalteTia ana penceresi — ribbon · tablar · canvas · command panel · status bar.
/// </summary>
public partial class MainWindow : Window, ICadHost
{
    /// <summary>
    /// Replaceable clock. It is static and not readonly so it can be swapped out, and by default it
    /// returns the local time together with its UTC offset.
    /// </summary>
    private static System.Func<DateTimeOffset> NowProvider = () => DateTimeOffset.Now;
    /// <summary>
    /// Uses the same pattern accessor gT as ImportFileType, so the two filters differ only in their
    /// display name.
    /// </summary>
    private static readonly Avalonia.Platform.Storage.FilePickerFileType SvgFileType = new(cpk.iqh.BXM()) { Patterns = new[] { cpk.iqh.gT() } };
    /// <summary>
    /// This flag is static and mutable, so changing it affects every MainWindow instance at once.
    /// </summary>
    private static bool _nativeMessageBox = true;
    /// <summary>
    /// Combined from DefaultAssistantFolder when the type initializes. The field is not readonly,
    /// so the path can be reassigned later.
    /// </summary>
    private static string _whisperModelPath = System.IO.Path.Combine(DefaultAssistantFolder, cpk.iqh.BXm());
    /// <summary>
    /// Shared "nothing picked" result. Its flag is false and its point and entity arrays are empty
    /// rather than null, so callers can enumerate them without null checks.
    /// </summary>
    private static readonly UserPickResult NoPoint = new UserPickResult(false, Array.Empty<JalteTia.Core.Geometry.Vector3d>(), Array.Empty<JalteTia.Core.Entities.Entity>(), cpk.iqh.BXN());

    /// <summary>
    /// Each tuple is one ribbon group: a title, the tools in Main, and the tools in More. Groups
    /// without extra tools use Array.Empty rather than null, so code can iterate More without
    /// checking it. There are seven groups. The fourth has one Main tool and eighteen More tools.
    /// </summary>
    private static readonly (string Title, Tool[] Main, Tool[] More)[] RibbonToolGroups =
    [
        (cpk.iqh.BJX(), new Tool[]
        {
            new Tool(cpk.iqh.hv(), cpk.iqh.ayv(), cpk.iqh.aMj()),
            new Tool(cpk.iqh.rU(), cpk.iqh.ayw(), cpk.iqh.BJx()),
            new Tool(cpk.iqh.Ib(), cpk.iqh.ayx(), cpk.iqh.BJy()),
            new Tool(cpk.iqh.aZA(), cpk.iqh.ayz(), cpk.iqh.BjH()),
        }, new Tool[]
        {
            new Tool(cpk.iqh.Id(), cpk.iqh.ayy(), cpk.iqh.Bje()),
            new Tool(cpk.iqh.BjT(), cpk.iqh.Bjt(), cpk.iqh.BjU()),
            new Tool(cpk.iqh.Bju(), cpk.iqh.BjV(), cpk.iqh.Bjv()),
            new Tool(cpk.iqh.BjW(), cpk.iqh.Bjw(), cpk.iqh.Dj()),
            new Tool(cpk.iqh.aKw(), cpk.iqh.Bjl(), cpk.iqh.BjK()),
            new Tool(cpk.iqh.ajJ(), cpk.iqh.BjI(), cpk.iqh.Bji()),
            new Tool(cpk.iqh.BjX(), cpk.iqh.Bjx(), cpk.iqh.Yo()),
            new Tool(cpk.iqh.Bjy(), cpk.iqh.BjZ(), cpk.iqh.Bjz()),
            new Tool(cpk.iqh.BKA(), cpk.iqh.BKa(), cpk.iqh.BKB()),
            new Tool(cpk.iqh.BbG(), cpk.iqh.BKb(), cpk.iqh.BKC()),
            new Tool(cpk.iqh.BKc(), cpk.iqh.BKD(), cpk.iqh.BKd()),
        }),
        (cpk.iqh.Bjo(), new Tool[]
        {
            new Tool(cpk.iqh.Ii(), cpk.iqh.aZB(), cpk.iqh.Bjo()),
            new Tool(cpk.iqh.Bjp(), cpk.iqh.BjQ(), cpk.iqh.Bjq()),
            new Tool(cpk.iqh.BjR(), cpk.iqh.Bjr(), cpk.iqh.BjS()),
        }, Array.Empty<Tool>()),
        (cpk.iqh.BAw(), new Tool[]
        {
            new Tool(cpk.iqh.aZD(), cpk.iqh.aZc(), cpk.iqh.BXn()),
            new Tool(cpk.iqh.ayG(), cpk.iqh.ayf(), cpk.iqh.BXO()),
            new Tool(cpk.iqh.ayh(), cpk.iqh.ayH(), cpk.iqh.BXo()),
            new Tool(cpk.iqh.aZe(), cpk.iqh.aZE(), cpk.iqh.BLd()),
        }, Array.Empty<Tool>()),
        (cpk.iqh.BKE(), new Tool[]
        {
            new Tool(cpk.iqh.IM(), cpk.iqh.azH(), cpk.iqh.BGH()),
        }, new Tool[]
        {
            new Tool(cpk.iqh.IO(), cpk.iqh.aze(), cpk.iqh.Bfx()),
            new Tool(cpk.iqh.IQ(), cpk.iqh.azI(), cpk.iqh.BKe()),
            new Tool(cpk.iqh.Iv(), cpk.iqh.azL(), cpk.iqh.BKF()),
            new Tool(cpk.iqh.ib(), cpk.iqh.azQ(), cpk.iqh.BKg()),
            new Tool(cpk.iqh.ru(), cpk.iqh.aZJ(), cpk.iqh.BXP()),
            new Tool(cpk.iqh.It(), cpk.iqh.azf(), cpk.iqh.BKG()),
            new Tool(cpk.iqh.HN(), cpk.iqh.azJ(), cpk.iqh.dU()),
            new Tool(cpk.iqh.Ix(), cpk.iqh.azM(), cpk.iqh.BKf()),
            new Tool(cpk.iqh.Iz(), cpk.iqh.azg(), cpk.iqh.BKL()),
            new Tool(cpk.iqh.aZk(), cpk.iqh.aZK(), cpk.iqh.BXp()),
            new Tool(cpk.iqh.@if(), cpk.iqh.azK(), cpk.iqh.BKh()),
            new Tool(cpk.iqh.id(), cpk.iqh.azP(), cpk.iqh.BKH()),
            new Tool(cpk.iqh.@in(), cpk.iqh.azR(), cpk.iqh.BKk()),
            new Tool(cpk.iqh.ip(), cpk.iqh.azN(), cpk.iqh.BKl()),
            new Tool(cpk.iqh.ir(), cpk.iqh.azO(), cpk.iqh.BKM()),
            new Tool(cpk.iqh.it(), cpk.iqh.aQl(), cpk.iqh.aBK()),
            new Tool(cpk.iqh.BKm(), cpk.iqh.BKN(), cpk.iqh.BKn()),
            new Tool(cpk.iqh.azd(), cpk.iqh.azD(), cpk.iqh.BDZ()),
        }),
        (cpk.iqh.vE(), new Tool[]
        {
            new Tool(cpk.iqh.ajK(), cpk.iqh.aZh(), cpk.iqh.BKR()),
            new Tool(cpk.iqh.aZg(), cpk.iqh.aZG(), cpk.iqh.BKQ()),
        }, new Tool[]
        {
            new Tool(cpk.iqh.aUa(), cpk.iqh.BKx(), cpk.iqh.aiu()),
        }),
        (cpk.iqh.YO(), new Tool[]
        {
            new Tool(cpk.iqh.ayn(), cpk.iqh.aZN(), cpk.iqh.BKs()),
            new Tool(cpk.iqh.aZo(), cpk.iqh.aZO(), cpk.iqh.BKT()),
        }, new Tool[]
        {
            new Tool(cpk.iqh.aZr(), cpk.iqh.aZR(), cpk.iqh.Dj()),
            new Tool(cpk.iqh.aZT(), cpk.iqh.aZs(), cpk.iqh.Dk()),
            new Tool(cpk.iqh.aZu(), cpk.iqh.aZU(), cpk.iqh.BKt()),
            new Tool(cpk.iqh.BKU(), cpk.iqh.BKu(), cpk.iqh.BKV()),
            new Tool(cpk.iqh.aZQ(), cpk.iqh.aZp(), cpk.iqh.BKv()),
            new Tool(cpk.iqh.aZW(), cpk.iqh.aZv(), cpk.iqh.BLz()),
            new Tool(cpk.iqh.aZx(), cpk.iqh.aZX(), cpk.iqh.aLv()),
            new Tool(cpk.iqh.BlA(), cpk.iqh.Bla(), cpk.iqh.BlB()),
        }),
        (cpk.iqh.BKX(), new Tool[]
        {
            new Tool(cpk.iqh.BKW(), cpk.iqh.BKw(), cpk.iqh.BlE()),
        }, new Tool[]
        {
            new Tool(cpk.iqh.aZZ(), cpk.iqh.aZy(), cpk.iqh.Ble()),
        }),
    ];

    /// <summary>
    /// Parsed once from two accessor strings during static initialization. The resulting keyword
    /// list is shared by every prompt that reads this field.
    /// </summary>
    private static readonly JalteTia.Editor.Input.KeywordList AcadSettingsAcilisKeywords = JalteTia.Editor.Input.KeywordList.Parse(cpk.iqh.BXQ(), cpk.iqh.BXq());
    /// <summary>
    /// CultureInfo.GetCultureInfo returns a cached read-only culture. It throws
    /// CultureNotFoundException for an unknown name, and that exception would fail the type's
    /// initialization.
    /// </summary>
    private static readonly CultureInfo FormatCulture = CultureInfo.GetCultureInfo(cpk.iqh.bR());
    /// <summary>
    /// Display order of the status bar items, held as 27 names. A name here is tied to its label in
    /// StatusBarItems by coming from the same accessor; for example, BWC() appears first in both
    /// lists.
    /// </summary>
    internal static readonly IReadOnlyList<string> StatusBarItemOrder =
    [
        cpk.iqh.BWC(), cpk.iqh.BWU(), cpk.iqh.BWQ(), cpk.iqh.BWP(), cpk.iqh.BWm(), cpk.iqh.BWo(), cpk.iqh.BWO(), cpk.iqh.BWN(), cpk.iqh.BWM(),
        cpk.iqh.BWk(), cpk.iqh.BWK(), cpk.iqh.BWj(), cpk.iqh.BWJ(), cpk.iqh.BWi(), cpk.iqh.BQe(), cpk.iqh.BWg(), cpk.iqh.BWp(), cpk.iqh.BWI(),
        cpk.iqh.BWY(), cpk.iqh.BWc(), cpk.iqh.BQd(), cpk.iqh.BWF(), cpk.iqh.BWe(), cpk.iqh.BQE(), cpk.iqh.BWG(), cpk.iqh.BWH(), cpk.iqh.BWL()
    ];
    /// <summary>
    /// One HttpClient for the whole process, because the field is static. A request that runs
    /// longer than the 15-second Timeout is cancelled with a TaskCanceledException.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Pairs each of the five listed MapKind values with its display label. To find a label, search
    /// for the matching Kind; the label cannot be read from the enum value itself.
    /// </summary>
    private static readonly (MapKind Kind, string Label)[] MapKindLabels = new[]
    {
        (MapKind.Street, cpk.iqh.BXR()),
        (MapKind.Aerial, cpk.iqh.BXr()),
        (MapKind.Hybrid, cpk.iqh.BXS()),
        (MapKind.Terrain, cpk.iqh.BXs()),
        (MapKind.Topographic, cpk.iqh.Bqo())
    };
    /// <summary>
    /// Built the same way as the other keyword lists: KeywordList.Parse receives two accessor
    /// strings once, when the type initializes.
    /// </summary>
    private static readonly JalteTia.Editor.Input.KeywordList EntityTransparencyKeywords = JalteTia.Editor.Input.KeywordList.Parse(cpk.iqh.BXT(), cpk.iqh.BXt());
    private static readonly JalteTia.Editor.Input.KeywordList EntityLinetypeKeywords = JalteTia.Editor.Input.KeywordList.Parse(cpk.iqh.BXU(), cpk.iqh.BXu());
    private static readonly JalteTia.Editor.Input.KeywordList PromptKeywords4 = JalteTia.Editor.Input.KeywordList.Parse(cpk.iqh.BXV(), cpk.iqh.BXv());
    private static readonly JalteTia.Editor.Input.KeywordList PromptKeywords5 = JalteTia.Editor.Input.KeywordList.Parse(cpk.iqh.qg(), cpk.iqh.BXW());
    private static readonly JalteTia.Editor.Input.KeywordList PromptKeywords6 = JalteTia.Editor.Input.KeywordList.Parse(cpk.iqh.BXw(), cpk.iqh.BXX());
    /// <summary>
    /// Uses the same gT pattern as SvgFileType but shows a different display name in the picker.
    /// </summary>
    private static readonly Avalonia.Platform.Storage.FilePickerFileType ImportFileType = new Avalonia.Platform.Storage.FilePickerFileType(cpk.iqh.BXx()) { Patterns = new[] { cpk.iqh.gT() } };
    /// <summary>
    /// A static dictionary with case-insensitive keys, so the names "A" and "a" reach the same
    /// list. Each list holds Local/World point pairs. The contents stay for the life of the process
    /// and every window shares them.
    /// </summary>
    private static readonly Dictionary<string, List<(JalteTia.Core.Geometry.Vector3d Local, JalteTia.Core.Geometry.Vector3d World)>> PointPairsByName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Four names. The second comes from the same Bjq accessor as the third field of the second
    /// ribbon group's second tool.
    /// </summary>
    private static readonly string[] SpecialNames = new[] { cpk.iqh.BdU(), cpk.iqh.Bjq(), cpk.iqh.Cm(), cpk.iqh.Bdu() };
    private static readonly (string Name, string Label)[] ColorLabels = new[]
    {
        (cpk.iqh.CI(), cpk.iqh.CB()),
        (cpk.iqh.Ci(), cpk.iqh.Cb()),
        (cpk.iqh.BXY(), cpk.iqh.BPJ()),
        (cpk.iqh.BXy(), cpk.iqh.aqN()),
        (cpk.iqh.BXZ(), cpk.iqh.BXz()),
        (cpk.iqh.BxA(), cpk.iqh.Bxa()),
        (cpk.iqh.BxB(), cpk.iqh.QV()),
        (cpk.iqh.Bxb(), cpk.iqh.BxC()),
        (cpk.iqh.Bxc(), cpk.iqh.BxD())
    };
    /// <summary>
    /// Read from LicensingEnvironment.Current when the type initializes. The field is not readonly,
    /// so it can be replaced later.
    /// </summary>
    private static JalteTia.Licensing.LicensingEnvironment LicensingEnv = JalteTia.Licensing.LicensingEnvironment.Current;

    /// <summary>
    /// Uses OrdinalIgnoreCase, so a membership test ignores case. The aTZ and atA names also appear
    /// as the first values of two QuickAccessItems entries.
    /// </summary>
    private static readonly HashSet<string> SpecialCommandNames = new(StringComparer.OrdinalIgnoreCase) { cpk.iqh.aTZ(), cpk.iqh.aTz(), cpk.iqh.atA(), cpk.iqh.ata(), cpk.iqh.Ja(), cpk.iqh.iW(), cpk.iqh.ix() };
    /// <summary>
    /// Eight panel names, exposed internally so other parts of the class can use the same list.
    /// </summary>
    internal static readonly string[] PanelNames = new[] { cpk.iqh.awg(), cpk.iqh.awH(), cpk.iqh.awh(), cpk.iqh.BGq(), cpk.iqh.BGR(), cpk.iqh.Bxd(), cpk.iqh.BxE(), cpk.iqh.aKn() };
    /// <summary>
    /// Starts as the plot style library's default user folder and can be reassigned, because it is
    /// a mutable static.
    /// </summary>
    private static string _plotStyleFolder = JalteTia.Rendering.Plotting.PlotStyleLibrary.DefaultUserFolder;
    /// <summary>
    /// A one-entry List exposed as IReadOnlyCollection. Callers get Count and enumeration through
    /// this interface, but no Add.
    /// </summary>
    internal static readonly System.Collections.Generic.IReadOnlyCollection<string> DefaultEntries = new System.Collections.Generic.List<string>
    {
        cpk.iqh.Bxe()
    };
    /// <summary>
    /// Fourteen option names, held in a plain array.
    /// </summary>
    private static readonly string[] OptionNames = new[] { cpk.iqh.BxF(), cpk.iqh.aSw(), cpk.iqh.aex(), cpk.iqh.Bxf(), cpk.iqh.BxG(), cpk.iqh.Bxg(), cpk.iqh.BxH(), cpk.iqh.Bxh(), cpk.iqh.BxI(), cpk.iqh.Bxi(), cpk.iqh.BxJ(), cpk.iqh.Bxj(), cpk.iqh.BxK(), cpk.iqh.BAt() };
    /// <summary>
    /// A mutable static default. Changing it affects every window that reads it afterwards.
    /// </summary>
    private static int _defaultLimit = 400;
    private static readonly (string Color, string Active, string Hover)[] ThemeColors = new[]
    {
        (cpk.iqh.CK(), cpk.iqh.Bxk(), cpk.iqh.BxL()),
        (cpk.iqh.CM(), cpk.iqh.Bxl(), cpk.iqh.BxM()),
        (cpk.iqh.CL(), cpk.iqh.Bxm(), cpk.iqh.BxN())
    };
    /// <summary>
    /// A mutable static flag that starts as true and is shared across all instances.
    /// </summary>
    private static bool _enabled = true;
    private static readonly Avalonia.Platform.Storage.FilePickerFileType FirstFileType = new Avalonia.Platform.Storage.FilePickerFileType(cpk.iqh.Bxn()) { Patterns = new[] { cpk.iqh.BxO() } };
    private static readonly Avalonia.Platform.Storage.FilePickerFileType SecondFileType = new Avalonia.Platform.Storage.FilePickerFileType(cpk.iqh.Bxo()) { Patterns = new[] { cpk.iqh.BxP() } };
    /// <summary>
    /// Combines the pattern of SecondFileType (BxP) with that of FirstFileType (BxO). A picker
    /// using this filter therefore shows files that match either pattern.
    /// </summary>
    private static readonly Avalonia.Platform.Storage.FilePickerFileType AllSupportedFileType = new Avalonia.Platform.Storage.FilePickerFileType(cpk.iqh.Bxp()) { Patterns = new[] { cpk.iqh.BxP(), cpk.iqh.BxO() } };
    /// <summary>
    /// Four entries held in a List, but exposed publicly as IReadOnlyList.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> StartNewsItems = new List<string>
    {
        cpk.iqh.BxQ(),
        cpk.iqh.Bxq(),
        cpk.iqh.BxR(),
        cpk.iqh.Bxr()
    };
    private static readonly string[] ExtraNames = new[] { cpk.iqh.aEr(), cpk.iqh.aN(), cpk.iqh.BxS() };
    /// <summary>
    /// Pairs each status bar item name with its label. The public type is IReadOnlyList&lt;(string,
    /// string)&gt;, which has no element names, so callers read Item1 for the name and Item2 for
    /// the label.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<(string, string)> StatusBarItems = new (string Name, string Label)[]
    {
        (cpk.iqh.BWC(), cpk.iqh.Bxs()),
        (cpk.iqh.BWc(), cpk.iqh.aAz()),
        (cpk.iqh.BWd(), cpk.iqh.BxT()),
        (cpk.iqh.BWe(), cpk.iqh.aqq()),
        (cpk.iqh.BQd(), cpk.iqh.Bxt()),
        (cpk.iqh.BWf(), cpk.iqh.BxU()),
        (cpk.iqh.BQE(), cpk.iqh.Bxu()),
        (cpk.iqh.BQe(), cpk.iqh.BxV()),
        (cpk.iqh.BWH(), cpk.iqh.Bxv()),
        (cpk.iqh.BQF(), cpk.iqh.BxW()),
        (cpk.iqh.BWI(), cpk.iqh.Bxw()),
        (cpk.iqh.BWi(), cpk.iqh.CM()),
        (cpk.iqh.BWJ(), cpk.iqh.CN()),
        (cpk.iqh.BWj(), cpk.iqh.BxX()),
        (cpk.iqh.BWK(), cpk.iqh.Bxx()),
        (cpk.iqh.BWk(), cpk.iqh.BxY()),
        (cpk.iqh.BWL(), cpk.iqh.CY()),
        (cpk.iqh.BWM(), cpk.iqh.Bxy()),
        (cpk.iqh.BWm(), cpk.iqh.BxZ()),
        (cpk.iqh.BWN(), cpk.iqh.Bxz()),
        (cpk.iqh.BWO(), cpk.iqh.BYA()),
        (cpk.iqh.BWo(), cpk.iqh.BGD()),
        (cpk.iqh.BWP(), cpk.iqh.BYa()),
        (cpk.iqh.BWp(), cpk.iqh.BYB()),
        (cpk.iqh.BWQ(), cpk.iqh.BlX()),
        (cpk.iqh.BWR(), cpk.iqh.acX()),
        (cpk.iqh.BWU(), cpk.iqh.BYb()),
    };
    /// <summary>
    /// Unlike the case-insensitive sets in this file, this set compares ordinally, so case matters.
    /// Its four names (BWC, BWI, BWQ, BWU) all appear in StatusBarItems.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> DefaultStatusBarHidden =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            cpk.iqh.BWC(),
            cpk.iqh.BWI(),
            cpk.iqh.BWQ(),
            cpk.iqh.BWU(),
        };
    /// <summary>
    /// The snap angles are listed in descending order, and each one divides 360 evenly: 90 gives 4
    /// directions, 22.5 gives 16, and 5 gives 72.
    /// </summary>
    private static readonly double[] PolarAngles = new[] { 90.0, 45.0, 30.0, 22.5, 18.0, 15.0, 10.0, 5.0 };
    /// <summary>
    /// The entries are not in numeric order (4, 2, 3, 5, 1), so an entry must be found by its Style
    /// value, not by its index. For example, index 0 holds style 4.
    /// </summary>
    private static readonly (int Style, string Tip)[] StyleTips = new[]
    {
        (4, cpk.iqh.BYC()),
        (2, cpk.iqh.BYc()),
        (3, cpk.iqh.BYD()),
        (5, cpk.iqh.BYd()),
        (1, cpk.iqh.BYE())
    };
    /// <summary>
    /// Nine justification option strings, kept in a fixed array order.
    /// </summary>
    private static readonly string[] JustifyOptions = new[]
    {
        cpk.iqh.vk(),
        cpk.iqh.vL(),
        cpk.iqh.vl(),
        cpk.iqh.BYe(),
        cpk.iqh.vM(),
        cpk.iqh.HS(),
        cpk.iqh.vm(),
        cpk.iqh.vN(),
        cpk.iqh.vn()
    };
    /// <summary>
    /// Uses the same first-field accessors, in the same order, as ColorLabels, so index i in both
    /// tables describes the same choice. The int is the colour number stored for that choice.
    /// </summary>
    private static readonly (string Item, int Color)[] ColorChoices = new (string, int)[]
    {
        (cpk.iqh.CI(), 256),
        (cpk.iqh.Ci(), 0),
        (cpk.iqh.BXY(), 1),
        (cpk.iqh.BXy(), 2),
        (cpk.iqh.BXZ(), 3),
        (cpk.iqh.BxA(), 4),
        (cpk.iqh.BxB(), 5),
        (cpk.iqh.Bxb(), 6),
        (cpk.iqh.Bxc(), 7)
    };
    /// <summary>
    /// Ten string pairs, exposed internally as unnamed tuples, so callers read them through Item1
    /// and Item2.
    /// </summary>
    internal static readonly (string, string)[] LabelPairs = new (string, string)[]
    {
        (cpk.iqh.BYF(), cpk.iqh.BYf()),
        (cpk.iqh.BYG(), cpk.iqh.BYg()),
        (cpk.iqh.BYH(), cpk.iqh.BYh()),
        (cpk.iqh.BYI(), cpk.iqh.BYi()),
        (cpk.iqh.BYJ(), cpk.iqh.BYj()),
        (cpk.iqh.BYK(), cpk.iqh.BYk()),
        (cpk.iqh.BYL(), cpk.iqh.BYl()),
        (cpk.iqh.BYM(), cpk.iqh.BYm()),
        (cpk.iqh.BYN(), cpk.iqh.BYn()),
        (cpk.iqh.BYO(), cpk.iqh.BYo())
    };
    /// <summary>
    /// The nine attachments run row by row from top to bottom and left to right. The index is
    /// therefore row × 3 + column; for example, MiddleRight sits at 1 × 3 + 2 = 5.
    /// </summary>
    private static readonly (string Label, JalteTia.Core.Entities.MTextAttachment Attachment)[] AttachmentLabels = new (string, JalteTia.Core.Entities.MTextAttachment)[]
    {
        (cpk.iqh.BYP(), JalteTia.Core.Entities.MTextAttachment.TopLeft),
        (cpk.iqh.BYp(), JalteTia.Core.Entities.MTextAttachment.TopCenter),
        (cpk.iqh.BYQ(), JalteTia.Core.Entities.MTextAttachment.TopRight),
        (cpk.iqh.BYq(), JalteTia.Core.Entities.MTextAttachment.MiddleLeft),
        (cpk.iqh.BYR(), JalteTia.Core.Entities.MTextAttachment.MiddleCenter),
        (cpk.iqh.BYr(), JalteTia.Core.Entities.MTextAttachment.MiddleRight),
        (cpk.iqh.BYS(), JalteTia.Core.Entities.MTextAttachment.BottomLeft),
        (cpk.iqh.BYs(), JalteTia.Core.Entities.MTextAttachment.BottomCenter),
        (cpk.iqh.BYT(), JalteTia.Core.Entities.MTextAttachment.BottomRight)
    };
    /// <summary>
    /// Four spacing factors from 1.0 to 2.5, in steps of 0.5.
    /// </summary>
    private static readonly double[] LineSpacingFactors = new[] { 1.00, 1.50, 2.00, 2.50 };
    /// <summary>
    /// Each item takes five strings. In several entries the fourth and fifth arguments are the same
    /// accessor, and the last entry passes string.Empty as its third argument.
    /// </summary>
    private static readonly QuickAccessItem[] QuickAccessItems = new[]
    {
        new QuickAccessItem(cpk.iqh.aXS(), cpk.iqh.aXu(), cpk.iqh.awa(), cpk.iqh.aXt(), cpk.iqh.BYt()),
        new QuickAccessItem(cpk.iqh.aXs(), cpk.iqh.aXY(), cpk.iqh.aXX(), cpk.iqh.MJ(), cpk.iqh.BYU()),
        new QuickAccessItem(cpk.iqh.aTe(), cpk.iqh.aUC(), cpk.iqh.awA(), cpk.iqh.aXz(), cpk.iqh.BYu()),
        new QuickAccessItem(cpk.iqh.aTG(), cpk.iqh.axb(), cpk.iqh.VV(), cpk.iqh.VX(), cpk.iqh.BYV()),
        new QuickAccessItem(cpk.iqh.Bgo(), cpk.iqh.bz(), cpk.iqh.awB(), cpk.iqh.BmC(), cpk.iqh.BYv()),
        new QuickAccessItem(cpk.iqh.BYW(), cpk.iqh.axf(), cpk.iqh.axF(), cpk.iqh.BYw(), cpk.iqh.BYw()),
        new QuickAccessItem(cpk.iqh.aTZ(), cpk.iqh.aEH(), cpk.iqh.awc(), cpk.iqh.akN(), cpk.iqh.BYX()),
        new QuickAccessItem(cpk.iqh.atA(), cpk.iqh.aBQ(), cpk.iqh.awC(), cpk.iqh.akn(), cpk.iqh.BYx()),
        new QuickAccessItem(cpk.iqh.BYY(), cpk.iqh.fP(), cpk.iqh.aYV(), cpk.iqh.ov(), cpk.iqh.BYy()),
        new QuickAccessItem(cpk.iqh.aTu(), cpk.iqh.aYX(), cpk.iqh.aYw(), cpk.iqh.BYZ(), cpk.iqh.BYZ()),
        new QuickAccessItem(cpk.iqh.iU(), cpk.iqh.azd(), cpk.iqh.azD(), cpk.iqh.BDZ(), cpk.iqh.BDZ()),
        new QuickAccessItem(cpk.iqh.BUr(), cpk.iqh.BMG(), string.Empty, cpk.iqh.BMH(), cpk.iqh.BYz())
    };
    private void OpenAccount()
    {
        // Starts AccountAsync without awaiting it, so OpenAccount returns as soon as the call
        // hands back control.
        AccountAsync();
    }

    private void OpenGallebexBrowser()
    {
        // Like OpenAccount, this starts GallebexBrowserAsync and does not wait for it to finish.
        GallebexBrowserAsync();
    }

    private void RunDeferred()
    {
        // Runs any actions that were queued for later by calling FlushDeferredActions.
        this.FlushDeferredActions();
    }

    /// <summary>
    /// Create a TextBlock whose foreground follows the given resource key.
    /// </summary>
    internal static TextBlock CreateLabel(string name, string text, string brushKey)
    {
        // GetResourceObservable emits again whenever brushKey resolves to a different resource,
        // for example after a theme change, so the bound foreground stays current. Text wider than
        // 280 is cut off with a trailing ellipsis.
        TextBlock label = new TextBlock() { Name = name, Text = text, MaxWidth = 280, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis }; label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable(brushKey)); return label;
    }

    private static JalteTia.Geo.Areas.LonLat ToLonLat(JalteTia.Core.Geometry.Vector3d point, Func<JalteTia.Core.Geometry.Vector3d, (double, double)> project)
    {
        // The first item of the projection's result is taken as y and the second as x.
        var (y, x) = project(point);

        // LonLat receives x first and then y, which reverses the projection's order. For example,
        // a projection that returns (41.0, 29.0) produces LonLat(29.0, 41.0).
        return new LonLat(x, y);
    }
}
