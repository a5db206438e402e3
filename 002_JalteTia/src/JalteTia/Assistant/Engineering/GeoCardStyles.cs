using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalteTia.Assistant.Engineering;

// Card visual styles (look & feel) of the geo descriptions: the five factory
// styles plus user presets of the same shape.
public static class GeoCardStyles
{
  public const string Umbrella = /*<!MC!>*/"umbrella";
  public const string Simple   = /*<!MC!>*/"simples";
  public const string Compact  = /*<!MC!>*/"compacto";
  public const string Table    = /*<!MC!>*/"tabela";

  // Same banner shape as the umbrella, but a single solid colour.
  public const string SolidTag = /*<!MC!>*/"tarja-solida";

  // Default transparency of a style's background colour.
  public const int BackgroundTransparency = 80;

  public static readonly IReadOnlyList<GeoCardStyle> Factory =
  [
    new GeoCardStyle{Id=Umbrella,Name=/*<!MC!>*/"Guarda-sol",Layout=GeoCardLayout.Tarja},
    new GeoCardStyle{Id=SolidTag,Name=/*<!MC!>*/"Tarja sólida",Layout=GeoCardLayout.TarjaSolida},
    new GeoCardStyle{Id=Simple,Name=/*<!MC!>*/"Simples",Layout=GeoCardLayout.Simples},
    new GeoCardStyle{Id=Compact,Name=/*<!MC!>*/"Compacto",Layout=GeoCardLayout.Compacto,
      Fields=[new GeoCardField(ConfrontanteFields.Name,/*<!MC!>*/"Confrontante")]},
    new GeoCardStyle{Id=Table,Name=/*<!MC!>*/"Tabela",Layout=GeoCardLayout.Tabela},
  ];

  // The two layouts drawn as a banner.
  public static bool IsTarja(GeoCardLayout layout) =>
    layout == GeoCardLayout.Tarja || layout == GeoCardLayout.TarjaSolida;

  // User presets.
  public static IReadOnlyList<GeoCardStyle> User { get; set; } = Array.Empty<GeoCardStyle>();

  // The user's own default card style (its id). Defaults to the Guarda-sol
  // factory style.
  public static string UserDefault { get; set; } = Umbrella;

  // The tokens a custom style can reference by themselves.
  public static IReadOnlyList<(string Key,string Label)> Keys { get; } =
  [
    (ConfrontanteFields.SubjectKey,/*<!MC!>*/"Confrontante"),
    (ConfrontanteFields.SubjectStreet,/*<!MC!>*/"Logradouro"),
    (ConfrontanteFields.Cadastro,/*<!MC!>*/"Nº de cadastro"),
    ..ConfrontanteFields.All
      .Where(f=>f.Key is not ConfrontanteFields.MatriculaKey and not ConfrontanteFields.StKey)
      .Select(f=>(f.Key,f.Label)),
    (ConfrontanteFields.CodLogr,/*<!MC!>*/"Código do logradouro"),
    (ConfrontanteFields.LayerStyle,/*<!MC!>*/"Estilo da camada"),
  ];

  // Every card style the form can name, in order: the five factory styles (a
  // user preset with the same id takes its place), this screen's presets and
  // then the drawing's. A style whose id is already listed is skipped.
  public static List<GeoCardStyle> Available(GeoState state=null)
  {
    // Each factory slot keeps its position but takes a user preset with the same id, so the form's
    // order stays fixed.
    var styles=Factory.Select(g=>User.FirstOrDefault(u=>u.Id==g.Id)??g).ToList();
    // The duplicate check runs against the growing list, so a later source never adds an id
    // already taken.
    styles.AddRange(User.Where(u=>styles.All(s=>s.Id!=u.Id)));
    // The drawing's styles come last, so here a screen preset wins over a drawing style with the
    // same id. Find uses the opposite order.
    styles.AddRange((state?.Settings.CardStyles??Array.Empty<GeoCardStyle>())
      .Where(u=>styles.All(s=>s.Id!=u.Id)));
    return styles;
  }

  // By id: the drawing's styles first, then the user's own, then the factory
  // styles.
  public static GeoCardStyle Find(string id,GeoState state=null)=>id is null
    ? null
    : state?.Settings.CardStyles?.FirstOrDefault(g=>g.Id==id)
      ?? User.FirstOrDefault(g=>g.Id==id)
      ?? Factory.FirstOrDefault(g=>g.Id==id);

  // By name or id in any case. Partial matches on the start of a name count
  // only when they are unique: a partial that hits two styles names none.
  public static GeoCardStyle Match(string text,GeoState state=null)
  {
    var option=text.Trim();
    var all=Available(state);
    var hit=all.FirstOrDefault(
      g=>string.Equals(g.Id,option,StringComparison.OrdinalIgnoreCase)
        ||string.Equals(g.Name,option,StringComparison.OrdinalIgnoreCase));
    if(hit!=null)return hit;
    // Prefix matching uses the current culture, while the exact match above is ordinal. For
    // example, with Simples and Sólida... listed, "s" may hit several names and so return null.
    var partial=all.Where(g=>g.Name.StartsWith(option,StringComparison.CurrentCultureIgnoreCase)).ToList();
    // Two or more prefix hits give null rather than the first, so an ambiguous entry never picks a
    // style silently.
    return partial.Count==1?partial[0]:null;
  }

  // What to draw from: the explicit style if there is one and it still exists
  // (otherwise the settings default, then the user's, then the umbrella).
  public static GeoCardStyle Resolve(GeoState state,string cardStyle)=>
    Find(cardStyle,state)??Find(state.Settings.CardStyle,state)??Find(UserDefault,state)??Factory[0];

  // The style with a background colour. Zero or less clears it, back to the
  // default and to the matching factory style if there is one.
  public static GeoCardStyle WithBackground(GeoCardStyle style,int color,int transparency)
  {
    // Strip the background suffix from the id first so a style that already has a background is
    // rebuilt from its base and never ends up with the suffix twice.
    var id=style.Id.EndsWith(GeoState.WithBackgroundSuffix,StringComparison.Ordinal)
      ?style.Id[..^GeoState.WithBackgroundSuffix.Length]:style.Id;
    var name=style.Name.EndsWith(GeoState.WithBackgroundSuffix,StringComparison.Ordinal)
      ?style.Name[..^GeoState.WithBackgroundSuffix.Length]:style.Name;
    // A copy with the background cleared and the default transparency, so it can be compared
    // against the factory styles, which carry no background.
    var same=style with{Id=id,Name=name,BackgroundColor=0,
      BackgroundTransparency=BackgroundTransparency};
    // With no colour, a style equal to a factory style goes back to that factory entry itself, id
    // and name included.
    if(color<=0)return Factory.FirstOrDefault(g=>g.Same(same))??same;
    // The colour is kept within 1 to 255 and the transparency within 0 to 90. For example, a
    // colour of 300 becomes 255, and a transparency of 95 becomes 90.
    var named=same with{BackgroundColor=Math.Clamp(color,1,255),
      BackgroundTransparency=Math.Clamp(transparency,0,90)};
    // A style no factory style matches keeps its own identity.
    return Factory.Any(g=>g.Same(same))?named with{Id=id+GeoState.WithBackgroundSuffix,
      Name=name+GeoState.WithBackgroundSuffix}:named;
  }

  // Whether the style equals one of the factory styles.
  public static bool IsFactory(GeoCardStyle style)=>Factory.Any(g=>g.Same(style));

  // The value of one token for this side, the conditions aside.
  public static string Value(GeoSide side,string key)=>key switch
  {
    ConfrontanteFields.SubjectKey=>side.Name,
    ConfrontanteFields.SubjectStreet=>ConfrontanteFields.Subject(side).Item1,
    ConfrontanteFields.Cadastro=>ConfrontanteFields.Subject(side).Item2,
    ConfrontanteFields.CodLogr or ConfrontanteFields.LayerStyle=>
      ConfrontanteFields.Rows(side).FirstOrDefault(r=>r.Item1==key).Item3??string.Empty,
    _=>ConfrontanteFields.Get(side,key),
  };

  // The label a row has on its own: the field's label for the side's kind,
  // else the token's own label, else the key itself.
  public static string DefaultLabel(GeoSide side,string key)
  {
    var field=ConfrontanteFields.Find(key);
    // A key that is neither a field nor a listed token falls back to the key itself as its label.
    return field is null?Keys.FirstOrDefault(k=>k.Key==key).Label??key:field.LabelFor(side.Kind);
  }

  // The rows the card has: a custom style's fields, or the card every
  // confrontante has (the layouts other than the tarja ones lead with the
  // owner and street rows).
  public static List<(string Field,string Label,string Value)> Rows(GeoSide side,GeoCardStyle style)
  {
    if(style.Fields is null)
    {
      var rows=ConfrontanteFields.Rows(side);
      // Tarja layouts show the owner and street in the banner, so only the other layouts get them
      // as leading rows. A row is added only when its value is non-empty and its field applies to
      // the side's kind.
      if(!IsTarja(style.Layout))
        rows.InsertRange(0,new[]{ConfrontanteFields.Owner,ConfrontanteFields.Street}
          .Where(k=>ConfrontanteFields.Get(side,k).Length>0
            &&ConfrontanteFields.Find(k).AppliesTo(side.Kind))
          .Select(k=>(k,DefaultLabel(side,k),ConfrontanteFields.Get(side,k))));
      return rows;
    }
    // The subject key never becomes a row. In a tarja layout, the street and cadastro rows are
    // also left out, as the banner carries them. Rows with an empty value are dropped.
    return style.Fields
      .Where(g=>g.Key!=ConfrontanteFields.SubjectKey
        &&(!IsTarja(style.Layout)||g.Key is not (ConfrontanteFields.SubjectStreet or ConfrontanteFields.Cadastro)))
      .Select(g=>(g.Key,g.Label.Length>0?g.Label:DefaultLabel(side,g.Key),Value(side,g.Key)))
      .Where(r=>r.Item3.Length>0)
      .ToList();
  }

  // Each style as the JSON text the settings keep it in, keyed by id. Null
  // when there are none.
  public static Dictionary<string,string> ToSettings(IEnumerable<GeoCardStyle> styles)=>
    styles.ToDictionary(g=>g.Id,g=>g.ToJson().ToJsonString(),StringComparer.Ordinal) is {Count:>0}d?d:null;

  // Every style a settings dictionary names; definitions that fail to parse
  // yield nothing, so one broken definition never hides the rest.
  public static List<GeoCardStyle> FromSettings(IReadOnlyDictionary<string,string> settings)
  {
    var styles=new List<GeoCardStyle>();
    // A null dictionary yields an empty list. The try wraps each value, so a parse error skips
    // only that entry.
    foreach(var text in settings?.Values??Array.Empty<string>())try
    {
      // FromJson may return null for a definition that parses but is not a style, and such entries
      // are skipped.
      if(GeoCardStyle.FromJson(JsonNode.Parse(text)) is {} style)
        styles.Add(style);
    }
    catch(JsonException){}
    return styles;
  }
}
