/*
 * Holds the state of an Avalonia documents editor panel and decides which document kinds appear as
 * tabs. Fields keep the child controls, the current kind and template, field values, zoom and
 * page-rendering state, and optional async callbacks the host assigns for actions such as signing,
 * inserting images and publishing versions. TabTitles chooses the tab list from the urban and
 * reurb flags, and UrbanTabTitles narrows it further by the current mode string. Setting
 * ShowPersonal relabels the base-plan button and triggers a live refresh, but only when the value
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Rendering;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Avalonia.Threading;
using SkiaSharp;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;

namespace JalteTia.App.Controls;

/// <summary>
/// Documents editor panel: document-type tabs, templates, fields, inserts, review of
/// suggested changes and a live page preview.
/// </summary>
public sealed partial class DocumentsPanel : DockPanel
{
    public const string PanelName = "DocsPanelContent";
    /// <summary>Preferred content width of the panel.</summary>
    public const double PreferredWidth = 920;
    private readonly Func<Document?> _doc;
    private readonly Avalonia.Controls.WrapPanel _tabBar;
    /// <summary>
    /// Starts hidden. Its padding, including the negative right inset, is the same as the padding
    /// used by _fType and _fAlign.
    /// </summary>
    private readonly Avalonia.Controls.ComboBox _kind = new() { Padding = new Avalonia.Thickness(0, 6, -20, 2), IsVisible = false };
    private readonly Avalonia.Controls.ListBox _docList;
    private readonly Avalonia.Controls.StackPanel _sidePanel;
    private readonly Avalonia.Controls.ScrollViewer _previewScroll;
    private readonly Avalonia.Controls.TextBlock _status;
    private readonly Avalonia.Controls.TextBox _fLbl = Txt(cpk.iqh.azP());
    private readonly Avalonia.Controls.TextBlock _hint;
    private readonly Avalonia.Controls.Expander _insExp;
    private readonly Avalonia.Controls.StackPanel _fieldsHost;
    private readonly Avalonia.Controls.Border _profileCard;
    private readonly Avalonia.Controls.TextBlock _profileText;
    private readonly Avalonia.Controls.TextBlock _licenseText;
    private readonly Avalonia.Controls.Border _exportCard;
    private readonly Avalonia.Controls.TextBlock _exportText;
    private readonly Avalonia.Controls.Border _versionCard;
    private readonly Avalonia.Controls.TextBlock _versionText;
    private readonly Avalonia.Controls.TextBox _fDef = Txt(cpk.iqh.ePL());
    private readonly Avalonia.Controls.StackPanel _insList = new();
    private readonly Avalonia.Controls.StackPanel _versionList;
    private readonly Avalonia.Controls.Expander _tplExp = new() { Header = cpk.iqh.afx(), Margin = new Avalonia.Thickness(8, 0, 8, 6), IsExpanded = false };
    private readonly Avalonia.Controls.ListBox _fList = new() { MaxHeight = 140 };
    private readonly Avalonia.Controls.ComboBox _fType = new() { Padding = new Avalonia.Thickness(0, 6, -20, 2) };
    private readonly Avalonia.Controls.ComboBox _fAlign = new() { Padding = new Avalonia.Thickness(0, 6, -20, 2) };
    private readonly Avalonia.Controls.ComboBox _tpl = new() { Width = 130, Padding = new Avalonia.Thickness(0, 8) };
    private readonly Avalonia.Controls.StackPanel _rEditList = new();
    private readonly Avalonia.Controls.Border _rEditCard = new() { IsVisible = false };
    /// <summary>
    /// Starts as an empty collection rather than null, so code can iterate over it before any
    /// suggested changes have been loaded.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<JalteTia.Assistant.Engineering.DocChange> _rEditItems = [];
    private readonly Avalonia.Controls.TextBlock _rEditTitle;
    /// <summary>
    /// Accepts whole numbers from 0 to 720 in steps of 10, starts at 0, and shows no spinner
    /// buttons, so values are typed in.
    /// </summary>
    private readonly Avalonia.Controls.NumericUpDown _fImgW = new() { Width = 82, Minimum = 0, Maximum = 720, Value = 0, Increment = 10, FormatString = "0", ShowButtonSpinner = false };
    private readonly Avalonia.Controls.TextBox _fMulti = Txt(cpk.iqh.ePN());
    private readonly Avalonia.Controls.StackPanel _fieldEditor;
    private readonly Avalonia.Controls.TextBlock _fMultiLbl = new() { Text = cpk.iqh.afy(), Foreground = BrushCache.Get("#^"), FontSize = 10, Margin = new Avalonia.Thickness(0, 0, 0, 2) };
    private readonly Avalonia.Controls.TextBlock _fKind = new() { Foreground = BrushCache.Get("#レ"), FontSize = 11, FontWeight = FontWeight.SemiBold };
    private readonly DispatcherTimer _refreshTimer;
    private readonly DispatcherTimer _saveTimer;
    private Dictionary<string, string> _fields;
    private HashSet<string> _dirtyFields;
    private JalteTia.Assistant.Engineering.DocKind _curKind;
    private string _curTemplate;
    private string _lastExportPath;
    private double _zoom;
    private ZoomFit _zoomFit;
    private bool _isExporting;
    private readonly Avalonia.Controls.Border _codeBadge = new() { VerticalAlignment = VerticalAlignment.Center, Padding = new Avalonia.Thickness(8, 2), CornerRadius = new Avalonia.CornerRadius(6), IsVisible = false };
    private readonly Avalonia.Controls.TextBlock _codeBadgeText = new() { Foreground = BrushCache.Get("#匠"), FontSize = 10 };
    private readonly Avalonia.Controls.ProgressBar _progress;
    private readonly Avalonia.Controls.Border _overlay;
    private readonly Avalonia.Controls.DockPanel _pagesDock;
    private readonly Avalonia.Controls.StackPanel _pagesHost;
    private readonly Avalonia.Controls.StackPanel _toolbar;
    private readonly Avalonia.Controls.StackPanel _footer;
    /// <summary>
    /// Maps a string key to an already built page list, so a page sequence can be reused instead of
    /// being rebuilt.
    /// </summary>
    private Dictionary<string, IReadOnlyList<DocPage>> _pageCache;
    private DocBrand _brand;
    /// <summary>
    /// Pairs each page view with the border that frames it, so the two can be added, resized or
    /// removed together.
    /// </summary>
    private readonly List<(DocPageView View, Avalonia.Controls.Border Frame)> _pageViews;
    private readonly DispatcherTimer _renderTimer;
    private IReadOnlyList<DocPage> _renderedPages;
    private int _pageIx;
    private int _pageCount;
    private bool _suppress;
    private bool _panning;
    private double _fitScale;
    private bool _loaded;
    private bool _hasLot;
    private bool _isReurb;
    private bool _isUrban;
    private string _mode;
    private readonly Avalonia.Controls.ComboBox _facts = new() { Width = 220, Padding = new Avalonia.Thickness(0, 8), IsVisible = false };
    private readonly Avalonia.Controls.ComboBox _lotPick;
    private readonly Avalonia.Controls.ComboBox _versionPick;
    private Avalonia.Controls.StackPanel _personalList;
    private ulong? _followedLot;
    private bool _showPersonal;
    private bool _preferUrban;
    private TimeSpan _exportCooldown;
    private bool _busy;
    /// <summary>
    /// Each host callback below is nullable. Code that invokes one has to allow for it never having
    /// been assigned.
    /// </summary>
    private System.Action<DocWarning>? _onDocNotify;
    private System.Func<Task>? _onSign;
    private System.Func<Task>? _onSignForBuilding;
    private System.Func<Task>? _onInsertImage;
    private System.Func<Task>? _onInsertStampSeal;
    private System.Action? _onCloudChanged;
    private System.Func<DocKind, Task>? _onPublishVersion;
    private System.Func<Task>? _onSyncFacts;
    private System.Func<Task>? _onOpenFactRegistry;
    private System.Func<Task>? _onOpenInReader;
    private System.Func<Task>? _onDownloadAcTemplate;
    private System.Func<string, Task>? _onImportAcTemplate;
    private System.Func<Task>? _onBrowseAcTemplate;
    private System.Action? _onChanged;
    private JalteTia.Assistant.Engineering.DocSet? _docSet;
    /// <summary>
    /// Starts empty. _activePagesHash is stored alongside it, so a new page set can be compared
    /// with the current one by its hash.
    /// </summary>
    private IReadOnlyList<DocPage> _activePages = [];
    private int _activePagesHash;
    /// <summary>
    /// Zoom is bounded to the range 0.25–3.0. _dragThreshold is the minimum movement needed before
    /// a drag counts.
    /// </summary>
    private const double _minZ = 0.25, _maxZ = 3.0; private const double _dragThreshold = 0.005;
    private Avalonia.Vector? _dragFrom;
    private IReadOnlyList<DocVersion> _versions = [];
    private DocDiffResult? _diff;
    /// <summary>
    /// Unlike the other callbacks, this one is readonly, so it can only be assigned in an
    /// initializer or a constructor.
    /// </summary>
    private readonly System.Action<Transaction, IReadOnlyList<(string Key, string Val)>>? _onEditorReview;
    private System.Func<Task>? _onReviewBack;
    private System.Func<DocInsert, Task<DocInsert?>>? _onInsertFigure;

    /// <summary>
    /// Returns four tabs (Ic, Decision, Affidavit, EoAo) when _mode differs from the aT() string,
    /// and six tabs (adding Oslc and Clcaa) when it matches. Affidavit and EoAo use the same titles
    /// in both lists, while Ic and Decision use different ones. Each call builds a new array.
    /// </summary>
    private (JalteTia.Assistant.Engineering.DocKind k, string t)[] UrbanTabTitles()
    {
        if (_mode != cpk.iqh.aT())
        {
            return [
                (JalteTia.Assistant.Engineering.DocKind.Ic, cpk.iqh.uv()), (JalteTia.Assistant.Engineering.DocKind.Decision, cpk.iqh.aft()),
                (JalteTia.Assistant.Engineering.DocKind.Affidavit, cpk.iqh.afU()), (JalteTia.Assistant.Engineering.DocKind.EoAo, cpk.iqh.afu())];
        }
        return [
            (JalteTia.Assistant.Engineering.DocKind.Ic, cpk.iqh.afV()), (JalteTia.Assistant.Engineering.DocKind.Decision, cpk.iqh.afv()),
            (JalteTia.Assistant.Engineering.DocKind.Oslc, cpk.iqh.afW()), (JalteTia.Assistant.Engineering.DocKind.Clcaa, cpk.iqh.afw()),
            (JalteTia.Assistant.Engineering.DocKind.Affidavit, cpk.iqh.afU()), (JalteTia.Assistant.Engineering.DocKind.EoAo, cpk.iqh.afu())];
    }

    /// <summary>
    /// Urban takes precedence over reurb. With _isUrban true and _isReurb true, the urban list is
    /// used. With _isUrban false and _isReurb true, ExtraKinds is used. With both false, BaseKinds
    /// is used. The list is recomputed on every read, so flag or mode changes take effect at the
    /// next read.
    /// </summary>
    private (JalteTia.Assistant.Engineering.DocKind k, string t)[] TabTitles => _isUrban ? UrbanTabTitles() : (_isReurb ? ExtraKinds : BaseKinds);

    public bool IsReurbMode => _isReurb;

    public bool IsUrbanMode => _isUrban;

    /// <summary>
    /// A plain stored flag. Setting it does not change _isUrban and does not trigger a refresh,
    /// unlike ShowPersonal.
    /// </summary>
    public bool PreferUrban
    {
        get => _preferUrban;
        set => _preferUrban = value;
    }

    /// <summary>
    /// Read-only view of the followed lot. It is null when no lot is being followed.
    /// </summary>
    public ulong? FollowedLot => _followedLot;

    public bool ShowPersonal
    {
        get => _showPersonal;
        set
        {
            // Returning early on an unchanged value avoids relabelling the button and re-running
            // the live refresh.
            if (_showPersonal == value) return;
            _showPersonal = value;
            // When true, the button shows the afx() text, the same text used as the templates
            // expander header. When false, it shows afX().
            _basePlanButton.Content = value ? cpk.iqh.afx() : cpk.iqh.afX();
            // Called after the caption is updated, so the refresh runs with both the new flag and
            // the new label already in place.
            RefreshLive();
        }
    }
}
