using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using JalteTia.App.Controls;
using JalteTia.App.Services;
using JalteTia.Geo;
using JalteTia.Geo.Areas;
using JalteTia.Geo.Locations;
using JalteTia.Assistant.Engineering.Areas;

namespace JalteTia.App.Dialogs;

public sealed partial class AreasWindow : UmbrellaWindow
{
	public const string ServiceName = "Consultar áreas";
	public const string MemoryKey = "ConsultarAreas";

	public const string ThemesLayer = "temas";

	private readonly AreasWindowActions _actions;
	private readonly AreaClient _client;
	private readonly bool _ownsClient;
	private readonly AreasWindowStart _start;
	private readonly MapTileService _tiles;
	private readonly DispatcherTimer _refreshTimer;
	private int _probeEpoch;
	/// <summary>
	/// Layer ids are compared exactly, while theme results and loaded themes below ignore case.
	/// </summary>
	private readonly HashSet<string> _enabledLayers = new(StringComparer.Ordinal);
	private readonly Dictionary<string, AreaLayerResult> _layerResults = new(StringComparer.Ordinal);
	private HashSet<string> _queriedLayers = new(StringComparer.Ordinal);
	private readonly List<AreaFeature> _selected = new();
	private CancellationTokenSource _queryCts;
	private AreaFeature _dataFeature;
	private AreaFeature _searchFeature;
	private string _searchMessage = string.Empty;
	private bool _searching;
	private readonly HashSet<string> _enabledThemes = new(StringComparer.Ordinal);
	private readonly Dictionary<string, AreaThemeResult> _themeResults = new(StringComparer.OrdinalIgnoreCase);
	private readonly HashSet<string> _loadedThemes = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, Button> _layerButtons = new(StringComparer.Ordinal);
	private readonly Dictionary<string, TextBlock> _layerCountLabels = new(StringComparer.Ordinal);
	private readonly Dictionary<string, TextBlock> _layerStatusLabels = new(StringComparer.Ordinal);
	private readonly Dictionary<string, TextBlock> _layerNoteLabels = new(StringComparer.Ordinal);
	private readonly Dictionary<string, string> _countTexts = new(StringComparer.Ordinal);
	private readonly Border _sidePanel = new() { Name = "painel-lateral-consultar-areas", Width = SideDefault };
	private readonly TextBlock _panelTitle = new()
	{
		Name = "titulo-do-painel-consultar-areas",
		FontWeight = FontWeight.SemiBold,
		FontSize = 14,
		VerticalAlignment = VerticalAlignment.Center,
		TextTrimming = TextTrimming.CharacterEllipsis
	};
	private readonly Grid _brandHeader = new()
	{
		Name = "cabecalho-do-branded-consultar-areas",
		ColumnDefinitions = new ColumnDefinitions("Auto,*"),
		ColumnSpacing = 10,
		Margin = new Thickness(0, 4, 0, 2)
	};
	private readonly Icon _brandIcon = new() { Width = 40, Height = 40, VerticalAlignment = VerticalAlignment.Top };
	private readonly TextBlock _serviceCaption = new() { Name = "demonstrativo-do-servico-consultar-areas", FontSize = 10.5, Classes = { "Muted" } };
	private readonly TextBlock _serviceFooter = new() { Name = "final-do-servico-consultar-areas", TextWrapping = TextWrapping.Wrap, Classes = { "Muted" } };
	private readonly StackPanel _brandPanels = new() { Name = "paineis-da-secao-branded-do-servico-consultar-areas", Spacing = 4 };
	private readonly StackPanel _serviceSection = new() { Name = "secao-do-servico-consultar-areas", Spacing = 4 };
	private bool _firstProbe = true;
	private readonly Dictionary<string, CheckBox> _layerChecks = new(StringComparer.Ordinal);
	private readonly Dictionary<string, TextBlock> _themeCountLabels = new(StringComparer.Ordinal);
	private readonly TextBox _searchBox = new() { Name = "caixa-de-texto-da-pesquisa-consultar-areas", Watermark = Strings.AreasSearchWatermark, MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
	private readonly Button _searchButton = new()
	{
		Name = "botao-de-pesquisa-consultar-areas",
		Classes = { "conectar" },
		Padding = new Thickness(5, 2),
		VerticalAlignment = VerticalAlignment.Center,
		Content = new Icon { Kind = IconKind.Search }
	};
	private readonly TextBlock _resultsHint = new()
	{
		Name = "dica-de-resultados-das-areas",
		TextWrapping = TextWrapping.Wrap,
		MaxLines = 3,
		TextTrimming = TextTrimming.CharacterEllipsis,
		Margin = new Thickness(6, 2, 6, 3),
		IsVisible = false
	};
	private readonly StackPanel _results = new() { Name = "resultados-consultar-areas", Spacing = 2 };
	private readonly Panel _mapHost = new() { Name = "lado-direito-de-possuiiidade-do-mapa" };
	private readonly StackPanel _datasets = new() { Name = "visitantes-consultar-areas", Spacing = 1 };
	private readonly TextBlock _datasetsTitle = new() { Name = "titulo-de-visitantes-consultar-areas", Text = Strings.DatasetsTitle, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
	private readonly Button _clearDatasets = new()
	{
		Name = "desmarca-visitantes-consultar-areas",
		Content = Strings.ClearAll,
		Classes = { "conectar" },
		Padding = new Thickness(6, 1),
		IsVisible = false
	};
	private readonly TextBlock _selectionHint = new() { Name = "area-da-selecao-consultar-areas", Text = Strings.IdentifyHint, TextWrapping = TextWrapping.Wrap, Classes = { "Muted" } };
	private readonly TextBlock _address = new() { Name = "endereco-consultar-areas", TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold, FontSize = 14 };
	private readonly Grid _addressRow = new() { Name = "linha-do-endereco-consultar-areas", ColumnDefinitions = new ColumnDefinitions("Auto,*") };
	private readonly StackPanel _dataPanel = new() { Name = "painel-dos-dados-consultar-areas", Spacing = 4, IsVisible = false };
	private readonly TextBlock _dataSources = new() { Name = "origens-dos-dados-consultar-areas", TextWrapping = TextWrapping.Wrap, Classes = { "Muted" } };
	private readonly StackPanel _report = new() { Name = "relatorio-consultar-areas", Spacing = 4, IsVisible = false };
	private readonly TextBlock _areaTitle = new() { Name = "titulo-da-area-consultar-areas", TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };
	private readonly TextBlock _areaCode = new() { Name = "codigo-da-area-consultar-areas", TextWrapping = TextWrapping.Wrap };
	private readonly StackPanel _areaInfo = new() { Name = "infos-da-area-consultar-areas", Spacing = 1 };
	private readonly TextBlock _fullText = new() { Name = "inteiro-teor-das-areas", TextWrapping = TextWrapping.Wrap, Classes = { "Muted" } };
	private readonly Button _copyData = new() { Name = "copiar-os-dados-das-areas", Content = Strings.CopyAreaData, Classes = { "conectar" }, Padding = new Thickness(6, 1) };
	private readonly TextBlock _status = new() { Name = "status-da-pesquisa-consultar-areas", VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
	private readonly TextBlock _searchSummary = new() { Name = "resumo-da-pesquisa-consultar-areas", VerticalAlignment = VerticalAlignment.Center, Classes = { "Muted" } };
	private readonly ContentControl _mapPresenter = new() { Name = "você", HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
	private readonly Border _sideDivider = new() { Name = "painel-de-divisao-do-lado-direito-das-areas" };
	private readonly GridSplitter _sideSplitter = new() { Name = "divisor-do-lado-direito-das-areas", Width = 5, ResizeDirection = GridResizeDirection.Columns, Background = Brushes.Transparent };
	private Grid _rootGrid;
	private readonly MapView _map;
	private WebMapHost _webHost;
	private Task _pending = Task.CompletedTask;
	private Task _themesPending = Task.CompletedTask;
	private Func<IReadOnlyList<AreaFeature>, Task<AreaFeature>> _chooseOverride;
	/// <summary>
	/// Side panel widths in device-independent pixels; the default must stay between SideMin and
	/// SideMax.
	/// </summary>
	public const double SideDefault = 340, SideMin = 280, SideMax = 620, LayersWidth = 340, SearchWidth = 340;
	/// <summary>
	/// Command strings dispatched from the map; CmdLayer is a prefix followed by a layer id.
	/// </summary>
	public const string CmdSatellite = "@areas:satelite", CmdRoad = "@areas:mapa", CmdLayer = "@areas:camada:",
		CmdImport = "@areas:importar", CmdOpenSigef = "@areas:sigef", CmdFitSelection = "@areas:enquadrar-selecao", CmdClear = "@areas:limpar", CmdPolygon = "@areas:poligono", CmdSelectOverlaps = "@areas:sobrepostas", CmdFitPolygon = "@areas:enquadrar-poligono", CmdRemovePolygon = "@areas:tirar-poligono",
		CmdSide = "@areas:painel", CmdLayers = "@areas:camadas";
	private IAreasMapChannel _mapChannel;
	/// <summary>
	/// Initial map frame: origin, unit and viewport size used before the map reports its first
	/// view.
	/// </summary>
	private (double OriginX, double OriginY, double Unit, double Width, double Height) _frame = (-14.5, -52.0, 4.0, 900, 640);
	/// <summary>
	/// Cached rings per key are tagged with the overlay epoch and densify level, so an entry is
	/// reused only while both match.
	/// </summary>
	private readonly Dictionary<string, (int Epoch, int Densify, HashSet<string> Rings)> _ringCache = new(StringComparer.Ordinal);
	private string _addressText = Strings.AddressNone, _pointAddress = Strings.AddressNone, _addressKey = string.Empty;
	private (MapKind Kind, int Scale, int X, int Y)? _lastTile;
	/// <summary>
	/// Marker shapes are cached per color and diameter, so each pair is built once.
	/// </summary>
	private readonly Dictionary<(string Color, int Diam), StreamGeometry> _markerCache = new();
	private int _overlayEpoch;
	private string _overlayKey = string.Empty;
	public const string OverlapLayer = "sobreposicao";
	public const string OverlapColor = "#E53935";
	private AreaDrawingPolygon _polygon;
	private readonly Dictionary<string, AreaLayerResult> _overlapResults = new(StringComparer.Ordinal);
	private HashSet<string> _overlapLayers = new(StringComparer.Ordinal);
	private IReadOnlyList<AreaOverlapItem> _overlaps = Array.Empty<AreaOverlapItem>();
	private double _overlapArea;
	private CancellationTokenSource _overlapCts;
	private bool _overlapBusy;
	private Task _overlapTask = Task.CompletedTask;
	private bool _overlapEnabled = true;
#if AREAS_PROBE // left out: nothing calls it, and the probe it makes (AreasWindowStart.Probe, AreasWindowActions.Probe, GeometryEnvelope, Page) exists in no part
	private void ScheduleProbe()
	{
		// Each call takes a new epoch; a delayed probe runs only if no later ScheduleProbe or
		// InvalidateProbe has bumped the epoch, so a burst of calls yields at most one probe, from
		// the last one.
		int p = ++_probeEpoch;
		BackgroundWork.GuardAsync(Dispatcher.UIThread, async () =>
		{
			// A cancelled delay ends the probe quietly instead of surfacing as a fault from the
			// background task.
			try { await Task.Delay(_start.Probe, default); } catch (TaskCanceledException) { return; }
			// The epoch is re-read after the delay because the UI may have changed meanwhile; a
			// stale probe must not report old bounds.
			if (p != _probeEpoch || _actions == null) return;
			Size size = _serviceSection.Bounds.Size;
			string text = _serviceFooter.Text;
			// The first probe runs before layout has settled, so it uses the desired size instead
			// of the arranged bounds, and a different text from the footer; the flag is cleared so
			// later probes use the real bounds.
			if (_firstProbe)
			{
				size = _serviceSection.DesiredSize; _firstProbe = false;
				text = cpk.iqh.bej();
			}
			// A null page is passed as an empty string so the envelope is always built.
			await _actions.Probe(GeometryEnvelope.OfPage(Page ?? string.Empty, size.Width, size.Height), text);
		});
	}
	/// <summary>
	/// Bumping the epoch without scheduling cancels any probe still waiting on its delay.
	/// </summary>
	private void InvalidateProbe()
	{
		_probeEpoch++;
	}
#endif
	/// <summary>
	/// The parameterless form builds its own client, runs with no tile service and no start state,
	/// and always uses the native map.
	/// </summary>
	public AreasWindow() : this(new AreasWindowActions(), null, null, AreasWindowStart.None) { }
	public AreasWindow(AreasWindowActions actions, AreaClient client, MapTileService tiles, AreasWindowStart start, bool webMap = false)
	{
		Name = MemoryKey; Title = ServiceName; HelpCommand = cpk.iqh.Kc(); Width = 1320; Height = 820; MinWidth = 1000; MinHeight = 560;
		CanResize = true; AllowMaximize = true; CloseOnEscape = false; WindowStartupLocation = WindowStartupLocation.CenterScreen;
		// The window owns the client only when it created it; a client passed in belongs to the
		// caller.
		_actions = actions; _ownsClient = client == null;
		_client = client ?? new AreaClient(); _start = start; _tiles = tiles;
		// The map kind comes from saved memory: only the stored road value picks the road map, and
		// anything else, including no stored value, falls back to satellite.
		_map = new MapView { Name = cpk.iqh.bDC(), Service = tiles, BoxSelection = true, DoubleClickZoom = true, MarkOnRightClick = false, Kind = SectionMemory.Value(cpk.iqh.bDc(), WebMapBrowser.KindRoad) == WebMapBrowser.KindRoad ? MapKind.Road : MapKind.Aerial, Overlay = DrawScene };
		_refreshTimer = new DispatcherTimer { Interval = Debounce }; _refreshTimer.Tick += OnRefreshTick;
		Map.ViewChanged += OnViewChanged; Map.Clicked += OnMapClicked; Map.BoxSelected += SelectRect; Map.Hovered += HoverAtScreen;
		// Saved layer ids are a comma list; blanks are dropped, entries trimmed, and ids no longer
		// in the catalog are ignored, so stale memory cannot enable an unknown layer. The set
		// keeps the catalog's own id.
		foreach (string s in (SectionMemory.Value(cpk.iqh.bDc(), cpk.iqh.ap()) ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			if (AreaCatalog.Find(s) is { } layer) _enabledLayers.Add(layer.Id);
		}
		// Saved themes are restored the same way, keeping only ids the catalog still knows.
		foreach (string s in (SectionMemory.Value(cpk.iqh.bDc(), cpk.iqh.bl()) ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			if (AreaCatalog.Theme(s) is { } theme) _enabledThemes.Add(theme.Id);
		}
		// The polygon from the start state is set before the content is built, so the first layout
		// can already show it.
		_polygon = start.Polygon; Content = BuildLayout(); SyncLayerToggles();
		// The web map is used only when asked for and when a browser runtime is present; otherwise
		// the native map host is shown instead.
		if (webMap && WebMapBrowser.RuntimeVersion() != null)
		{
			// Handlers are attached before the host is placed in the tree, so a ready or failed
			// signal raised on attach is not missed.
			WebMapHost h = new(); h.Ready += AttachBrowser; h.Failed += OnWebMapFailed; WebHost = h; _mapPresenter.Content = h;
		}
		else _mapPresenter.Content = _mapHost;
		Opened += OnWindowOpened; Map.PropertyChanged += OnMapPropertyChanged;
		Closed += OnWindowClosed; RefreshSidePanel();
	}
	public MapView Map => _map;
	public WebMapHost WebHost { get => _webHost; private set => _webHost = value; }
	public Task Pending { get => _pending; private set => _pending = value; }
	public Task ThemesPending { get => _themesPending; private set => _themesPending = value; }
	public IReadOnlyCollection<string> Enabled => _enabledLayers;
	public IReadOnlyList<AreaFeature> Selected => _selected;
	/// <summary>
	/// Data shown for a clicked feature takes priority over the one found by search.
	/// </summary>
	public AreaFeature DataFeature => _dataFeature ?? _searchFeature;
	public string Status => _status.Text ?? string.Empty;
	public string SearchMessage => _searchMessage;
	public AreaClient Client => _client;
	public Func<IReadOnlyList<AreaFeature>, Task<AreaFeature>> ChooseOverride
	{
		get => _chooseOverride;
		set => _chooseOverride = value;
	}
	/// <summary>
	/// An unqueried layer yields an empty list, never null.
	/// </summary>
	public IReadOnlyList<AreaFeature> Features(string layer) => _layerResults.TryGetValue(layer, out AreaLayerResult r) ? r.Features : Array.Empty<AreaFeature>();
	public AreaLayerResult Result(string layer) => _layerResults.GetValueOrDefault(layer);
	public string CountText(string layer) => _countTexts.GetValueOrDefault(layer, string.Empty);
	/// <summary>
	/// The side panel counts as visible when its divider is, since the two are shown and hidden
	/// together.
	/// </summary>
	public bool SideVisible => _sideDivider.IsVisible;
}
